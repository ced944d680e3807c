// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB.Electrical;

/// <summary>The project's cable tray sizes (one set per document).</summary>
public class CableTraySizes : IEnumerable<MEPSize>
{
	static readonly ConditionalWeakTable<Document, CableTraySizes> settings = new();
	readonly List<MEPSize> sizes = new();

	public static CableTraySizes GetCableTraySizes(Document document) => settings.GetValue(document, _ => new CableTraySizes());

	public bool AddSize(MEPSize size)
	{
		if (sizes.Any(s => s.NominalDiameter == size.NominalDiameter)) return false;
		sizes.Add(size);
		return true;
	}

	public IEnumerator<MEPSize> GetEnumerator() => sizes.OrderBy(s => s.NominalDiameter).ToList().GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
