// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class LinePatternSegment
{
	public LinePatternSegment(LinePatternSegmentType type, double length) { Type = type; Length = length; }

	public LinePatternSegmentType Type { get; set; }
	public double Length { get; set; }
}
