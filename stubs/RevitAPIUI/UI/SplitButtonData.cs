// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI;

public class SplitButtonData : ButtonData
{
	public SplitButtonData(string name, string text) : base(name, text) { }
}
