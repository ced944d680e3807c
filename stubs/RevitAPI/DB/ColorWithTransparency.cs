// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>An RGB colour with a transparency (0 opaque, 255 fully transparent).</summary>
public class ColorWithTransparency
{
	public ColorWithTransparency() { }
	public ColorWithTransparency(uint red, uint green, uint blue, uint transparency) { Red = red; Green = green; Blue = blue; Transparency = transparency; }

	public uint Red { get; set; }
	public uint Green { get; set; }
	public uint Blue { get; set; }
	public uint Transparency { get; set; }
}
