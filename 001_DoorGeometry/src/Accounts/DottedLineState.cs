/*
 * Holds the options for fitting columns: which family and parameters receive the size, how
 * measured sizes snap to a step, how type names are formed, and which levels and offsets bound the
 * column. FromSettings and ApplyTo copy every option except UseInches between this object and a
 * FitSettings record. BuildName and RoundSize both take sizes in millimetres, and UseInches
 * switches rounding to inch steps and names to inch text. ShadingOptions and ElementSizing are
 * plain field holders with no logic of their own here.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using TormeTia.Revit.Infrastructure;
using Framing;

namespace Accounts;

public sealed class ShadingOptions
{
    public string? Name;

    public bool Enabled;

    public bool Transparent;

    public bool Halftone;

    public int Transparency;

    public string Notes = "";

    public IList<string> Options = new List<string>();
}

public sealed class ElementSizing
{
    public string? Name;

    public double Width;

    public double Height;

    public double Depth;

    public bool Rounded;
}

public sealed partial class ColumnFitOptions
{
    public bool IsStructural = true;
    
    public string Family = "";

    public string WidthParam = "";

    public string DepthParam = "";

    /// <summary>
    /// Step in millimetres used by RoundSize when UseInches is false; a step of zero or less makes
    /// RoundSize round to 0.1 mm instead, and FromSettings clamps negative stored values to zero.
    /// </summary>
    public double RoundStepMm = 5;

    /// <summary>
    /// Step in whole inches used when UseInches is set; RoundSize converts it at 25.4 mm per inch.
    /// </summary>
    public double RoundStepInches = 1;

    public bool UseInches;

    public bool SuggestEnabled = true;

    /// <summary>
    /// Tolerance in millimetres; FromSettings clamps negative stored values to zero.
    /// </summary>
    public double SuggestToleranceMm = 10;

    /// <summary>
    /// When DepthParam equals this marker the column is treated as round, so WidthParam carries the
    /// diameter and no depth parameter is used.
    /// </summary>
    public const string RoundDepthMarker = "-";

    public string NamePrefix = "C";

    public string NameSeparator = "-";

    public string NameUnitSeparator = "-";

    public string NameUnit = "mm";

    public bool ShowUnit = true;

    public string BaseLevel = "";

    public bool BaseFromScan = true;

    public double BaseOffsetMm;

    public string TopLevel = "";

    public bool TopFromScan = true;

    public double TopOffsetMm;

    public bool IsRound() => DepthParam == RoundDepthMarker;

    /// <summary>
    /// Maps only the level and offset options into a ColumnOptions; the base offset becomes
    /// MinOffset and the top offset MaxOffset.
    /// </summary>
    public ColumnOptions ToSpec() => new()
    {
        BaseLevelName = BaseLevel,
        SnapToBase = BaseFromScan,
        MinOffset = BaseOffsetMm,
        TopLevelName = TopLevel,
        SnapToTop = TopFromScan,
        MaxOffset = TopOffsetMm
    };

    /// <summary>A type name for a column of the given size: width × depth, or a diameter for a
    /// round column.</summary>
    public string BuildName(double width, double depth, bool round)
    {
        // Sizes are formatted first: with the defaults, width 400 and depth 600 give "400x600",
        // then "C-400x600" after the prefix and "C-400x600-mm" after the unit, while a round
        // column of 500 ends as "C-D500-mm".
        var t = round ? $"D{FormatSize(width)}" : $"{FormatSize(width)}x{FormatSize(depth)}";
        // A blank or whitespace prefix drops both the prefix and its separator; a non-blank prefix
        // is trimmed first.
        if (!string.IsNullOrWhiteSpace(NamePrefix))
        {
            t = $"{NamePrefix.Trim()}{NameSeparator}{t}";
        }

        // No unit suffix in inch mode, because FormatSize already appends an inch mark to each
        // size.
        if (ShowUnit && !UseInches)
        {
            t = $"{t}{NameUnitSeparator}{NameUnit}";
        }

        // Each of these characters is replaced by an underscore, including any that arrive through
        // the prefix or separators.
        foreach (var invalid in @"\:{}[]|;<>?`~")
        {
            t = t.Replace(invalid, '_');
        }

        return t;
    }

    /// <summary>Snap a millimetre size to the configured step (whole inches when inches are
    /// used).</summary>
    public double RoundSize(double size)
    {
        // With a 1 inch step the step is 25.4 mm, so 412 mm gives 412/25.4 ≈ 16.22, rounded to 16,
        // giving 406.4 mm; with a 5 mm step 412 gives 82.4, rounded to 82, giving 410. Math.Round
        // rounds midpoints to even, so 412.5 gives 82.5, then 82, then 410.
        var step = UseInches ? 25.4 * RoundStepInches : RoundStepMm;
        return step > 0 ? Math.Round(size / step) * step : Math.Round(size, 1);
    }

    /// <summary>A size in millimetres as a type name writes it: in the name's unit (mm, cm or m), or in
    /// inches.</summary>
    private string FormatSize(double size) => UseInches
        ? (size / 25.4).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "\""
        : (NameUnit == "cm" ? size / 10 : NameUnit == "m" ? size / 1000 : size).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Shallow copy of every field; all fields are value types or strings, so reassigning a field
    /// on the copy leaves this instance unchanged.
    /// </summary>
    public ColumnFitOptions Clone() => (ColumnFitOptions)MemberwiseClone();

    /// <summary>Reads the column options from the persisted settings.</summary>
    public static ColumnFitOptions FromSettings(FitSettings settings)
    {
        // Any category other than "Architectural", including null, yields structural columns.
        var options = new ColumnFitOptions { IsStructural = settings.ColumnCategory != "Architectural" };
        options.Family = settings.ColumnFamily ?? "";
        options.WidthParam = settings.ColumnWidthParam ?? "";
        options.DepthParam = settings.ColumnDepthParam ?? "";
        // Negative steps and tolerance are clamped to zero; a zero step later makes RoundSize fall
        // back to 0.1 mm rounding.
        options.RoundStepMm = Math.Max(0, settings.ColumnRoundStepMm);
        options.RoundStepInches = Math.Max(0, settings.ColumnRoundStepInches);
        options.SuggestEnabled = settings.ColumnSuggest;
        options.SuggestToleranceMm = Math.Max(0, settings.ColumnSuggestToleranceMm);
        options.NamePrefix = settings.ColumnNamePrefix ?? "";
        // Separators are stored encoded and decoded through WallFitOptions; ApplyTo encodes them
        // back the same way.
        options.NameSeparator = WallFitOptions.DecodeSeparator(settings.ColumnNameSeparator);
        options.NameUnitSeparator = WallFitOptions.DecodeSeparator(settings.ColumnNameUnitSeparator);
        // Only "cm" and "m" are kept; anything else, including null, becomes "mm".
        options.NameUnit = settings.ColumnNameUnit is "cm" or "m" ? settings.ColumnNameUnit : "mm";
        options.ShowUnit = settings.ColumnNameShowUnit;
        options.BaseLevel = settings.ColumnBaseLevel ?? "";
        options.BaseFromScan = settings.ColumnBaseFromScan;
        options.BaseOffsetMm = settings.ColumnBaseOffsetMm;
        options.TopLevel = settings.ColumnTopLevel ?? "";
        options.TopFromScan = settings.ColumnTopFromScan;
        options.TopOffsetMm = settings.ColumnTopOffsetMm;
        return options;
    }

    /// <summary>Store these options back into the persisted settings.</summary>
    public void ApplyTo(FitSettings settings)
    {
        // Writes the category as an explicit "Structural" or "Architectural", which FromSettings
        // reads back to the same flag.
        settings.ColumnCategory = IsStructural ? "Structural" : "Architectural";
        settings.ColumnFamily = Family;
        settings.ColumnWidthParam = WidthParam;
        settings.ColumnDepthParam = DepthParam;
        settings.ColumnRoundStepMm = RoundStepMm;
        settings.ColumnRoundStepInches = RoundStepInches;
        settings.ColumnSuggest = SuggestEnabled;
        settings.ColumnSuggestToleranceMm = SuggestToleranceMm;
        settings.ColumnNamePrefix = NamePrefix;
        settings.ColumnNameSeparator = WallFitOptions.EncodeSeparator(NameSeparator);
        settings.ColumnNameUnitSeparator = WallFitOptions.EncodeSeparator(NameUnitSeparator);
        settings.ColumnNameUnit = NameUnit;
        settings.ColumnNameShowUnit = ShowUnit;
        settings.ColumnBaseLevel = BaseLevel;
        settings.ColumnBaseFromScan = BaseFromScan;
        settings.ColumnBaseOffsetMm = BaseOffsetMm;
        settings.ColumnTopLevel = TopLevel;
        settings.ColumnTopFromScan = TopFromScan;
        settings.ColumnTopOffsetMm = TopOffsetMm;
    }

    /// <summary>
    /// One-line summary of the settings; the sample name comes from BuildName with 400 × 600 or a
    /// 500 diameter, so it reflects the current prefix, separators and unit.
    /// </summary>
    public override string ToString() => string.Format(
        "{0} columns; family '{1}' ({2}: {3} '{4}'{5}); sizes rounded to {6}; existing types {7}; name like '{8}'; base '{9}' + {10}; top '{11}' + {12}",
        IsStructural ? "structural" : "architectural", Family,
        IsRound() ? "round" : "rectangular", IsRound() ? "diameter" : "b", WidthParam, IsRound() ? "" : $", h '{DepthParam}'",
        UseInches ? RoundStepInches.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " in" : RoundStepMm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " mm",
        SuggestEnabled ? $"within {SuggestToleranceMm:0} mm" : "off",
        IsRound() ? BuildName(500, 500, true) : BuildName(400, 600, false),
        BaseLevel == "" ? "(current level)" : BaseLevel, BaseFromScan ? "from scan" : $"{BaseOffsetMm:0} mm",
        TopLevel == "" ? "(level above)" : TopLevel, TopFromScan ? "from scan" : $"{TopOffsetMm:0} mm");
}
