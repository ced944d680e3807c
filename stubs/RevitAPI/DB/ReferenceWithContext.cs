// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A ray's hit: the element's reference and the distance along the ray.</summary>
public class ReferenceWithContext
{
	readonly Reference reference;

	internal ReferenceWithContext(Reference reference, double proximity) { this.reference = reference; Proximity = proximity; }

	public double Proximity { get; }
	public Reference GetReference() => reference;
}
