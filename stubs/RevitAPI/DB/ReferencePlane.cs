// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A named plane of a family, through its bubble and free ends, square to the cut vector's cross.</summary>
public class ReferencePlane : Element
{
	public ReferencePlane() { }

	public XYZ BubbleEnd { get; internal set; }
	public XYZ FreeEnd { get; internal set; }
	public XYZ Normal { get; internal set; }
	public Plane GetPlane() => Plane.CreateByNormalAndOrigin(Normal, BubbleEnd);
	public Reference GetReference() => new Reference(this);
}
