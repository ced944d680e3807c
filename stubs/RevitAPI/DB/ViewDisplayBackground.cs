// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>The background of a 3D view: a colour (off Revit: one colour, white by default).</summary>
public class ViewDisplayBackground
{
	public static ViewDisplayBackground CreateColor(Color color) => new ViewDisplayBackground { BackgroundColor = color };

	public Color BackgroundColor { get; set; } = new Color(255, 255, 255);
}
