// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI;

/// <summary>An item on a ribbon panel.</summary>
public abstract class RibbonItem
{
	protected RibbonItem(RibbonItemData data)
	{
		Name = data.Name;
		ToolTip = data.ToolTip;
		LongDescription = data.LongDescription;
		ItemText = (data as ButtonData)?.Text;
	}

	public string Name { get; }
	public string ItemText { get; set; }
	public string ToolTip { get; set; }
	public string LongDescription { get; set; }
	public bool Enabled { get; set; } = true;
	public bool Visible { get; set; } = true;
}
