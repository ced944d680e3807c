// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI;

/// <summary>What a ribbon item is made from.</summary>
public abstract class RibbonItemData
{
	protected RibbonItemData(string name) { Name = name; }

	public string Name { get; }
	public string ToolTip { get; set; }
	public string LongDescription { get; set; }
}
