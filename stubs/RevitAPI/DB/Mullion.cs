// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A mullion along a segment of a curtain grid line.</summary>
public class Mullion : FamilyInstance
{
	public Mullion() { }

	public Curve LocationCurve => (Location as LocationCurve)?.Curve;
	public MullionType MullionType => Document?.GetElement(GetTypeId()) as MullionType;
}
