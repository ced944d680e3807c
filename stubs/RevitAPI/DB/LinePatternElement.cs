// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A line pattern kept in a document, under its name.</summary>
public class LinePatternElement : Element
{
	public LinePatternElement() { }

	LinePattern pattern;
	public LinePattern GetLinePattern() => pattern;

	public static LinePatternElement Create(Document document, LinePattern linePattern)
	{
		if (GetLinePatternElementByName(document, linePattern.Name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A line pattern named " + linePattern.Name + " already exists.");
		LinePatternElement element = document.AddElement(new LinePatternElement { pattern = linePattern });
		element.Name = linePattern.Name;
		return element;
	}

	public static LinePatternElement GetLinePatternElementByName(Document document, string name) =>
		document.AllElements.OfType<LinePatternElement>().FirstOrDefault(e => e.Name == name);
}
