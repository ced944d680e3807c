// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>
/// Keeps a 3D view's orientation, section box and perspective flag as plain fields; SetOrientation
/// also rebuilds the crop box's transform from the eye, and the toggles run without any template
/// check.
/// </summary>
public class View3D : View
{
	BoundingBoxXYZ sectionBox;

	public View3D() { ViewType = ViewType.ThreeD; }
	public View3D(Document document) : base(document) { ViewType = ViewType.ThreeD; }

	public bool IsSectionBoxActive { get; set; }
	public bool IsPerspective { get; set; }
	ViewOrientation3D orientation = new ViewOrientation3D(XYZ.Zero, XYZ.BasisY, -XYZ.BasisZ);

	public ViewOrientation3D GetOrientation() => orientation;

	/// <summary>Turns the view: its crop box takes the eye as origin, right, up and back along the view direction as axes.</summary>
	public void SetOrientation(ViewOrientation3D o)
	{
		orientation = o;
		Origin = o.EyePosition; UpDirection = o.UpDirection; ViewDirection = o.ForwardDirection.Negate();
		RightDirection = o.ForwardDirection.CrossProduct(o.UpDirection).Normalize();
		Transform t = Transform.Identity;
		t.Origin = o.EyePosition; t.BasisX = RightDirection; t.BasisY = o.UpDirection; t.BasisZ = ViewDirection;
		CropBox = new BoundingBoxXYZ { Min = CropBox.Min, Max = CropBox.Max, Transform = t };
	}
	public BoundingBoxXYZ GetSectionBox() => sectionBox;
	public void SetSectionBox(BoundingBoxXYZ box) { sectionBox = box; IsSectionBoxActive = box != null; }

	public bool CanToggleBetweenPerspectiveAndIsometric() => !IsTemplate;
	public void ToggleToPerspective() => IsPerspective = true;
	public void ToggleToIsometric() => IsPerspective = false;

	public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId)
	{
		View3D view = CreateIsometric(document, viewFamilyTypeId);
		view.IsPerspective = true;
		return view;
	}

	public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
	{
		View3D view = new View3D(document);
		view.ChangeTypeId(viewFamilyTypeId);
		view.Name = "{3D} " + view.Id.Value;
		return view;
	}
}
