using System;
using TormeTia.Revit.Infrastructure;
using WindowGeometry;

namespace Accounts;

/// <summary>
/// The wall twin of <see cref="ColumnFitOptions"/>: the Fast Wall settings a new wall type is
/// chosen and named by.
/// </summary>
public sealed class WallFitOptions
{
    /// <summary>The type new types are copied from; empty means the project's default wall type.</summary>
    public string SourceType = "";

    public string NamePrefix = "Wall";

    public string NameSeparator = "-";

    public string NameUnitSeparator = "-";

    public string NameUnit = "mm";

    public bool ShowUnit = true;

    /// <summary>Reads the wall options from the persisted settings.</summary>
    public static WallFitOptions FromSettings(FitSettings settings)
    {
        return new WallFitOptions
        {
            SourceType = settings.FastWallSourceType ?? "",
            NamePrefix = settings.FastWallNamePrefix ?? "",
            NameSeparator = DecodeSeparator(settings.FastWallNameSeparator),
            NameUnitSeparator = DecodeSeparator(settings.FastWallNameUnitSeparator),
            NameUnit = settings.FastWallNameUnit is "cm" or "m" ? settings.FastWallNameUnit : "mm",
            ShowUnit = settings.FastWallNameShowUnit
        };
    }

    /// <summary>
    /// A type name for the given thickness in millimetres: name + thickness + unit, e.g.
    /// "Wall-200-mm"; in feet and inches when the project shows inches.
    /// </summary>
    public string TypeNameFor(double thicknessMm, bool inches)
    {
        string size = inches ? LengthUnits.FormatLength(thicknessMm)
            : (NameUnit == "cm" ? thicknessMm / 10 : NameUnit == "m" ? thicknessMm / 1000 : thicknessMm).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        string name = string.IsNullOrWhiteSpace(NamePrefix) ? size : NamePrefix.Trim() + NameSeparator + size;
        if (ShowUnit && !inches)
        {
            name = name + NameUnitSeparator + NameUnit;
        }
        foreach (char invalid in @"\:{}[]|;<>?`~")
        {
            name = name.Replace(invalid, '_');
        }
        return name;
    }

    /// <summary>A separator as stored in the settings: a space is kept as {space}.</summary>
    public static string EncodeSeparator(string separator)
    {
        return (separator ?? "").Replace(" ", "{space}");
    }

    public static string DecodeSeparator(string stored)
    {
        return (stored ?? "").Replace("{space}", " ");
    }
}
