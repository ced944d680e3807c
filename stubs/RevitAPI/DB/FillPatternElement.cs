// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class FillPatternElement : Element
{
	FillPattern pattern;

	public FillPatternElement(Document document) : base(document) { }

	/// <summary>
	/// A name already in use is taken here, unlike Revit, which throws.
	/// </summary>
	public static FillPatternElement Create(Document document, FillPattern fillPattern) => new FillPatternElement(document) { Name = fillPattern.Name, pattern = fillPattern };

	public FillPattern GetFillPattern() => pattern;

	public static FillPatternElement GetFillPatternElementByName(Document document, FillPatternTarget target, string name)
		=> new FilteredElementCollector(document).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().FirstOrDefault(e => e.Name == name && e.pattern?.Target == target);
}
