// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A named pattern of dashes, dots and spaces.</summary>
public class LinePattern
{
	readonly List<LinePatternSegment> segments = new();

	public LinePattern(string name) { Name = name; }

	public string Name { get; set; }
	public IList<LinePatternSegment> GetSegments() => segments.ToList();
	public void SetSegments(IList<LinePatternSegment> newSegments)
	{
		segments.Clear();
		segments.AddRange(newSegments);
	}
}
