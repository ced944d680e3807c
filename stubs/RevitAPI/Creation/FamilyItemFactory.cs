// Stand-in for the Revit API, for building and testing off Revit.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation;

/// <summary>The factory of a family document: each New method adds the element to the family.</summary>
public class FamilyItemFactory
{
	readonly Autodesk.Revit.DB.Document document;

	internal FamilyItemFactory(Autodesk.Revit.DB.Document document) { this.document = document; }

	/// <summary>A solid or a void: the profile on the sketch plane, pushed along its normal from 0 to the end.</summary>
	public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
	{
		if (profile == null || profile.IsEmpty) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is empty.");
		Extrusion extrusion = document.AddElement(new Extrusion { IsSolid = isSolid, Profile = profile, SketchPlane = sketchPlane });
		extrusion.Category = document.OwnerFamily?.FamilyCategory;
		extrusion.AddParameter("Extrusion Start", StorageType.Double, SpecTypeId.Length, BuiltInParameter.EXTRUSION_START_PARAM).Set(0.0);
		extrusion.AddParameter("Extrusion End", StorageType.Double, SpecTypeId.Length, BuiltInParameter.EXTRUSION_END_PARAM).Set(end);
		extrusion.AddParameter("Visible", StorageType.Integer, SpecTypeId.Boolean.YesNo, BuiltInParameter.IS_VISIBLE_PARAM).Set(1);
		return extrusion;
	}

	public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView)
	{
		XYZ along = freeEnd - bubbleEnd;
		if (along.GetLength() < 1e-9 || along.CrossProduct(cutVec).GetLength() < 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentException("The ends and the cut vector do not make a plane.");
		return document.AddElement(new ReferencePlane { BubbleEnd = bubbleEnd, FreeEnd = freeEnd, Normal = along.CrossProduct(cutVec).Normalize(), OwnerViewId = ElementId.InvalidElementId });
	}

	public Autodesk.Revit.DB.Dimension NewDimension(View view, Line line, ReferenceArray references)
	{
		if (references.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs two references.");
		// Only the count of references is checked here, while Revit also refuses references that
		// it cannot measure along the line.
		return document.AddElement(new Autodesk.Revit.DB.Dimension { View = view, Curve = line, References = references });
	}

	/// <summary>An alignment: the two references are kept on one plane.</summary>
	public Autodesk.Revit.DB.Dimension NewAlignment(View view, Reference reference1, Reference reference2)
	{
		ReferenceArray references = new ReferenceArray { reference1, reference2 };
		// The pair is only recorded here, and nothing keeps the references on one plane
		// afterwards, whereas Revit refuses references it cannot align and then holds them
		// together.
		return document.AddElement(new Autodesk.Revit.DB.Dimension { View = view, References = references });
	}

	public SymbolicCurve NewSymbolicCurve(Curve curve, SketchPlane sketchPlane) =>
		document.AddElement(new SymbolicCurve { GeometryCurve = curve, SketchPlane = sketchPlane });

	public DetailCurve NewDetailCurve(View view, Curve curve)
	{
		DetailCurve line = document.AddElement(new DetailCurve { GeometryCurve = curve, OwnerViewId = view?.Id ?? ElementId.InvalidElementId });
		curve.Reference = new Reference(line);
		return line;
	}

	public DetailCurveArray NewDetailCurveArray(View view, CurveArray curves)
	{
		DetailCurveArray made = new DetailCurveArray();
		foreach (Curve curve in curves) made.Append(NewDetailCurve(view, curve));
		return made;
	}

	public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
		document.Create.NewFamilyInstance(location, symbol, structuralType);

	/// <summary>A view-based (detail) instance, shown only in the view.</summary>
	public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView)
	{
		if (specView == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The view is missing.");
		FamilyInstance instance = document.Create.NewFamilyInstance(origin, symbol, StructuralType.NonStructural);
		instance.OwnerViewId = specView.Id;
		return instance;
	}
}
