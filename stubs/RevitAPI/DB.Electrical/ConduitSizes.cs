// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB.Electrical;

public class ConduitSizes : IEnumerable<ConduitSize>
{
	internal readonly List<ConduitSize> Sizes = new();

	public int Count => Sizes.Count;
	public IEnumerator<ConduitSize> GetEnumerator() => Sizes.OrderBy(s => s.NominalDiameter).ToList().GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
