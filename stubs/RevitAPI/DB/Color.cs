// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>An RGB colour; a colour made with no values is not valid.</summary>
public class Color
{
	public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; IsValid = true; }

	public static Color InvalidColorValue => new Color(0, 0, 0) { IsValid = false };

	public byte Red { get; set; }
	public byte Green { get; set; }
	public byte Blue { get; set; }
	public bool IsValid { get; private set; }
}
