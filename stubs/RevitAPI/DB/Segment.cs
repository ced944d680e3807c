// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A segment: the sizes a run of it can take.</summary>
public class Segment : Element
{
	readonly List<MEPSize> sizes = new();

	public Segment() { }

	public ICollection<MEPSize> GetSizes() => sizes.OrderBy(s => s.NominalDiameter).ToList();
	public void AddSize(MEPSize size) { sizes.RemoveAll(s => s.NominalDiameter == size.NominalDiameter); sizes.Add(size); }
	public void RemoveSize(double nominalDiameter) => sizes.RemoveAll(s => s.NominalDiameter == nominalDiameter);
}
