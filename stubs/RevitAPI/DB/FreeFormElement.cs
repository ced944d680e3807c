// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A form in a family document made from a solid; its faces carry the form's material.</summary>
public class FreeFormElement : GenericForm
{
	Solid solid;

	public FreeFormElement() { }

	public static FreeFormElement Create(Document document, Solid solid)
	{
		if (!document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Free-form elements are made in family documents.");
		if (document.OpenTransaction == null) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException();
		if (solid == null || solid.Volume <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The solid has no volume.");
		FreeFormElement form = document.AddElement(new FreeFormElement { solid = solid });
		form.Category = Category.GetCategory(document, BuiltInCategory.OST_GenericModel);
		form.AddParameter("Material", StorageType.ElementId, null, BuiltInParameter.MATERIAL_ID_PARAM).Set(ElementId.InvalidElementId);
		return form;
	}

	public override GeometryElement get_Geometry(Options options)
	{
		foreach (Face face in solid.Faces)
		{
			face.MaterialElementId = get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM).AsElementId();
			if (options?.ComputeReferences == true) face.Reference = new Reference(this) { Face = face };
		}
		return new GeometryElement(new GeometryObject[] { solid });
	}
	/// <summary>
	/// Any view gives the solid's model box here; Revit, given a view, gives the box as shown in
	/// it.
	/// </summary>
	public override BoundingBoxXYZ get_BoundingBox(View view) => solid.GetBoundingBox();
}
