// Stand-in for the Revit API, for building and testing off Revit.
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB.Mechanical;

/// <summary>The project's duct sizes, per shape (one set per document).</summary>
public class DuctSizeSettings
{
	static readonly ConditionalWeakTable<Document, DuctSizeSettings> settings = new();
	readonly Dictionary<DuctShape, DuctSizes> shapes = new();

	public static DuctSizeSettings GetDuctSizeSettings(Document document) => settings.GetValue(document, _ => new DuctSizeSettings());

	public DuctSizes this[DuctShape shape] => shapes.TryGetValue(shape, out DuctSizes s) ? s : shapes[shape] = new DuctSizes();

	public bool AddSize(DuctShape shape, MEPSize size)
	{
		DuctSizes sizes = this[shape];
		if (sizes.Sizes.Any(s => s.NominalDiameter == size.NominalDiameter)) return false;
		sizes.Sizes.Add(size);
		return true;
	}
}
