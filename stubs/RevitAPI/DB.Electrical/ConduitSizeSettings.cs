// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB.Electrical;

/// <summary>The project's conduit sizes by standard name (one set per document).</summary>
public class ConduitSizeSettings : IEnumerable<KeyValuePair<string, ConduitSizes>>
{
	static readonly ConditionalWeakTable<Document, ConduitSizeSettings> settings = new();
	readonly Dictionary<string, ConduitSizes> standards = new();

	public static ConduitSizeSettings GetConduitSizeSettings(Document document) => settings.GetValue(document, _ => new ConduitSizeSettings());

	public bool AddSize(string standardName, ConduitSize size)
	{
		if (!standards.TryGetValue(standardName, out ConduitSizes sizes)) standards[standardName] = sizes = new ConduitSizes();
		if (sizes.Sizes.Any(s => s.NominalDiameter == size.NominalDiameter)) return false;
		sizes.Sizes.Add(size);
		return true;
	}

	public IEnumerator<KeyValuePair<string, ConduitSizes>> GetEnumerator() => standards.ToList().GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
