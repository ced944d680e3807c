// Stand-in for the Revit API, for building and testing off Revit.
using System.Windows.Media;

namespace Autodesk.Revit.UI;

public abstract class ButtonData : RibbonItemData
{
	protected ButtonData(string name, string text) : base(name) { Text = text; }

	public string Text { get; set; }
	public ImageSource Image { get; set; }
	public ImageSource LargeImage { get; set; }
}
