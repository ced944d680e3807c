// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A form in a family document made from a solid.</summary>
public class FreeFormElement : Element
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
		return form;
	}

	public override GeometryElement get_Geometry(Options options) => new GeometryElement(new GeometryObject[] { solid });
	public override BoundingBoxXYZ get_BoundingBox(View view) => solid.GetBoundingBox();
}
