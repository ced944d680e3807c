// Stand-in for the Revit API, for building and testing off Revit.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB;

/// <summary>Formats and parses lengths in a document's units (feet and inches to 1/256").</summary>
public static class UnitFormatUtils
{
	public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
		=> Format(units, specTypeId, value, forEditing, new FormatValueOptions());

	/// <summary>
	/// forEditing is not used here, whereas Revit uses it to choose a text fit for editing.
	/// </summary>
	public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing, FormatValueOptions options)
	{
		FormatOptions format = options.Options ?? units.GetFormatOptions(specTypeId);
		ForgeTypeId unit = format.GetUnitTypeId();
		if (unit == UnitTypeId.FeetFractionalInches || unit == UnitTypeId.FractionalInches)
		{
			// Fractions always round to 1/256 inch, and other units below to at most three
			// decimals, whatever accuracy the format options set. Revit rounds to that accuracy.
			long sixteenths = (long)Math.Round(Math.Abs(value) * 12 * 256);
			long feet = unit == UnitTypeId.FeetFractionalInches ? sixteenths / (12 * 256) : 0;
			long rest = sixteenths - feet * 12 * 256;
			long inches = rest / 256, part = rest % 256, denominator = 256;
			while (part > 0 && part % 2 == 0) { part /= 2; denominator /= 2; }
			string inchText = inches + (part > 0 ? " " + part + "/" + denominator : "") + "\"";
			return (value < 0 ? "-" : "") + (unit == UnitTypeId.FeetFractionalInches ? feet + "' - " + inchText : inchText);
		}
		string number = UnitUtils.ConvertFromInternalUnits(value, unit).ToString("0.###", CultureInfo.InvariantCulture);
		string symbol = format.GetSymbolTypeId().Empty() ? "" : UnitTypeId.SymbolOf(unit);
		return symbol == "" ? number : number + " " + symbol;
	}

	/// <summary>Reads "1' - 2 1/2\"", "6\"", "2'" or a plain number in the spec's unit; false when the text is none of these.</summary>
	public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
	{
		value = 0;
		ForgeTypeId unit = units.GetFormatOptions(specTypeId).GetUnitTypeId();
		string text = (stringToParse ?? "").Trim();
		if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double plain))
		{
			value = UnitUtils.ConvertToInternalUnits(plain, unit);
			return true;
		}
		Match m = Regex.Match(text, "^(-)?\\s*(?:(\\d+(?:\\.\\d+)?)\\s*')?\\s*-?\\s*(?:(\\d+(?:\\.\\d+)?)?\\s*(?:(\\d+)/(\\d+))?\\s*\")?$");
		if (!m.Success || text.Length == 0 || m.Groups[5].Success && double.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture) == 0)
			return false;
		double Number(int group) => m.Groups[group].Success ? double.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture) : 0;
		value = (Number(2) + (Number(3) + (m.Groups[4].Success ? Number(4) / Number(5) : 0)) / 12) * (m.Groups[1].Success ? -1 : 1);
		return true;
	}
}
