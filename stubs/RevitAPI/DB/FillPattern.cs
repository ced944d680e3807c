// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class FillPattern
{
	public FillPattern(string name, FillPatternTarget target, bool isSolidFill) { Name = name; Target = target; IsSolidFill = isSolidFill; }

	public string Name { get; }
	public FillPatternTarget Target { get; }
	public bool IsSolidFill { get; }
}
