// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A line drawn in a document: a model, symbolic or detail curve.</summary>
public class CurveElement : Element
{
	public CurveElement() { }

	public Curve GeometryCurve { get; internal set; }
	public SketchPlane SketchPlane { get; internal set; }
	public GraphicsStyle Subcategory { get; set; }
	public FamilyElementVisibility Visibility { get; private set; }
	public void SetVisibility(FamilyElementVisibility visibility) => Visibility = visibility;
	public FamilyElementVisibility GetVisibility() => Visibility;
}
