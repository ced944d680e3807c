// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A work plane in the model.</summary>
public class SketchPlane : Element
{
	Plane plane;

	public SketchPlane() { }

	public static SketchPlane Create(Document document, Plane plane)
	{
		SketchPlane sketchPlane = document.AddElement(new SketchPlane { plane = plane });
		sketchPlane.Name = "Plane " + sketchPlane.Id.Value;
		return sketchPlane;
	}

	public Plane GetPlane() => plane;
}
