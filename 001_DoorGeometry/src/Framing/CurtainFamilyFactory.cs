using System;
using System.Globalization;
using System.Linq;

namespace Framing;

/// <summary>
/// The doors and windows a curtain wall's cells can hold (the kinds the plan view draws symbols for): their
/// short and long names, and the name of the curtain panel family made for each.
/// </summary>
internal static class CurtainFamilyFactory
{
	public static readonly string[] DoorTypes = ["Door1", "Door2", "Slide2", "AutoSlide"];
	public static readonly string[] WindowTypes = ["Awning", "Hopper", "Casement", "TiltTurn", "Louver"];

	public static bool IsDoorType(string kind) => DoorTypes.Contains(kind);

	public static bool IsSupportedType(string kind) => IsDoorType(kind) || WindowTypes.Contains(kind);

	/// <summary>The kind's button label; a plain panel kind (Glass, Solid, Empty) is its own label.</summary>
	public static string ShortTypeName(string kind) => kind switch
	{
		"Door1" => "Door",
		"Door2" => "Double door",
		"Slide2" => "Sliding",
		"AutoSlide" => "Auto slide",
		"TiltTurn" => "Tilt-turn",
		_ => kind
	};

	public static string DescribeType(string kind) => kind switch
	{
		"Door1" => "Single swing door",
		"Door2" => "Double swing door",
		"Slide2" => "Sliding door, 2 leaves",
		"AutoSlide" => "Automatic sliding door, 2 leaves",
		"Awning" => "Awning window, top-hung",
		"Hopper" => "Hopper window, bottom-hung",
		"Casement" => "Casement window, side-hung",
		"TiltTurn" => "Tilt-turn window",
		"Louver" => "Louver",
		_ => kind
	};

	/// <summary>The family name of the kind's curtain panel; a height (mm) above zero is added to it.</summary>
	public static string CurtainDisplayName(string kind, double height) =>
		"Curtain " + ShortTypeName(kind) + (height > 0 ? " " + Math.Round(height).ToString(CultureInfo.InvariantCulture) : "");
}
