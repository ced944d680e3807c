// Stand-in for the Revit API, for building and testing off Revit.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

/// <summary>Revit's colour picker. Off Revit no one can pick: Show answers Canceled and the colour stays the original.</summary>
public class ColorSelectionDialog : IDisposable
{
	public Color OriginalColor { get; set; } = Color.InvalidColorValue;
	public Color SelectedColor { get; private set; } = Color.InvalidColorValue;

	public ItemSelectionDialogResult Show()
	{
		SelectedColor = OriginalColor;
		return ItemSelectionDialogResult.Canceled;
	}

	public void Dispose() { }
}
