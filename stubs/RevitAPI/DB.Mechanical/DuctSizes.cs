// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB.Mechanical;

public class DuctSizes : IEnumerable<MEPSize>
{
	internal readonly List<MEPSize> Sizes = new();

	public int Count => Sizes.Count;
	public IEnumerator<MEPSize> GetEnumerator() => Sizes.OrderBy(s => s.NominalDiameter).ToList().GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
