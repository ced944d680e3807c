using App.Commands;
using Autodesk.Revit.DB;
using Framing;

namespace WindowGeometry;

/// <summary>
/// The units choice: `Auto` follows the active project (metric for a metric project,
/// feet-and-inches for an imperial one), or forces one system.
/// </summary>
public static class LengthUnits {
    public const string AutoMode = "Auto";
    public const string MetricMode = "Metric";
    public const string ImperialMode = "Imperial";

    private static string storedChoice = AutoMode;

    /// <summary>The stored choice.</summary>
    public static string UnitMode() => storedChoice;

    public static void UnitMode(string mode) => storedChoice = mode;

    private static Document? activeDocument;

    /// <summary>The fallback document when none is passed or the passed one is no longer valid (null: none).</summary>
    public static Document? ActiveDocument() => activeDocument;

    public static void ActiveDocument(Document? document) => activeDocument = document;

    private static Document? ResolveDocument(Document? document) {
        if (document == null || !document.IsValidObject)
            return activeDocument != null && activeDocument.IsValidObject ? activeDocument : null;
        return document;
    }

    /// <summary>Normalizes a stored choice to Auto/Metric/Imperial — absence, garbage and any
    /// other spelling all read as Auto.</summary>
    public static string NormalizeUnitMode(string? mode) =>
        string.Equals(mode, MetricMode, StringComparison.OrdinalIgnoreCase) ? MetricMode
        : string.Equals(mode, ImperialMode, StringComparison.OrdinalIgnoreCase) ? ImperialMode
        : AutoMode;

    /// <summary>Whether `spec` is currently shown in feet and inches — under Auto, that's the document's format; explicit choices are absolute.</summary>
    public static bool IsImperialFor(Document? document, ForgeTypeId spec) =>
        UnitMode() == MetricMode ? false
        : UnitMode() == ImperialMode ? true
        : (document = ResolveDocument(document)) != null && UnitConversion.IsImperialSpec(document, spec);

    public static bool IsImperial(Document? document = null) =>
        IsImperialFor(document, SpecTypeId.Length);

    private static Units GetDisplayUnits(Document? document) {
        document = ResolveDocument(document);
        // The project's own units are used only under Auto with an imperial project; every other
        // imperial case gets generic feet-and-inches formatting.
        return UnitMode() == AutoMode && document != null && UnitConversion.IsImperialSpec(document, SpecTypeId.Length) ? document.GetUnits()
            : new Units(UnitSystem.Imperial);
    }

    /// <summary>A length in millimetres formatted for display in the active unit system.</summary>
    public static string FormatLength(double value) => FormatDisplay(null, value);

    public static string FormatLengthWithUnit(double value) => FormatDisplayWithUnit(null, value);

    public static bool TryParseLength(string? text, out double value) => TryParseDisplay(null, text, out value);

    public static string FormatDisplay(Document? document, double value) =>
        !IsImperial(document) ? value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            : UnitFormatUtils.Format(GetDisplayUnits(document), SpecTypeId.Length, UnitConversion.ToInternalMillimeters(value), false);

    /// <summary>`FormatDisplay` with “ mm” appended under metric; the feet-and-inches form carries its own.</summary>
    public static string FormatDisplayWithUnit(Document? document, double value) =>
        !IsImperial(document) ? FormatDisplay(document, value) + " mm" : FormatDisplay(document, value);

    /// <summary>Parses a length the user typed (under metric: decimal mm) back into millimetres; false on a number
    /// neither form makes sense of.</summary>
    public static bool TryParseDisplay(Document? document, string? text, out double value) {
        value = 0;
        if (text == null)
            return false;
        if (!IsImperial(document))
            return DialogHelpers.TryParseDecimal(text, out value);
        // The value is trimmed because Revit's parser can reject text with spaces around it.
        if (!UnitFormatUtils.TryParse(GetDisplayUnits(document), SpecTypeId.Length, text.Trim(), out double parsed))
            return false;
        // Revit parses into internal units; this converts that result back to millimetres.
        value = UnitConversion.FromInternalMillimeters(parsed);
        return true;
    }

    /// <summary>Any unit-typed quantity, in the active unit system.</summary>
    public static string FormatForSpec(ForgeTypeId spec, double value) =>
        !IsImperialFor(null, spec) ? value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            : UnitFormatUtils.Format(UnitMode() == AutoMode && ResolveDocument(null) is Document document && UnitConversion.IsImperialSpec(document, spec)
                ? document.GetUnits() : new Units(UnitSystem.Imperial), spec, UnitConversion.ToInternalMillimeters(value), false);

    /// <summary>The user's text in their system back into millimetres (see `TryParseDisplay` above).</summary>
    public static bool TryParseForSpec(ForgeTypeId spec, string? text, out double value) {
        value = 0;
        if (text == null)
            return false;
        if (!IsImperialFor(null, spec))
            return DialogHelpers.TryParseDecimal(text, out value);
        Document? document = ResolveDocument(null);
        if (!UnitFormatUtils.TryParse(
            UnitMode() == AutoMode && document != null && UnitConversion.IsImperialSpec(document, spec) ? document.GetUnits()
            : new Units(UnitSystem.Imperial), spec, text.Trim(), out double parsed))
            return false;
        value = UnitConversion.FromInternalMillimeters(parsed);
        return true;
    }

    /// <summary>The display suffix for a unit-typed spec — empty when the value already carries
    /// its own, as the feet-and-inches format does.</summary>
    public static string UnitSuffix(ForgeTypeId spec) => !IsImperialFor(null, spec) ? " mm" : "";

    /// <summary>Any of the add-in's own millimetre numbers as a display string: the mm-naming form
    /// under metric, else the unit's own form.</summary>
    public static string FormatMillimetres(double value, string format = "0") => !IsImperial(null)
        ? value.ToString(format, System.Globalization.CultureInfo.InvariantCulture) + " mm"
        : FormatDisplay(null, value);

    /// <summary>An internal length in metres at two decimals, or the unit's own form under feet and inches.</summary>
    public static string FormatMetres(double value) => !IsImperial(null)
        ? UnitConversion.FromInternalMeters(value).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m"
        : FormatDisplay(null, UnitConversion.FromInternalMillimeters(value));

    /// <summary>The unit suffix a window's own length fields append themselves — empty under
    /// feet and inches, where the value already carries its own.</summary>
    public static string CurrentSuffix() => !IsImperial(null) ? " mm" : "";

    /// <summary>The same, for prose ("in millimetres").</summary>
    public static string UnitDescription() => !IsImperial(null) ? "millimetres" : "feet and inches (e.g. 0'-6\" or 1'-2 1/2\")";

    /// <summary>Which unit form a length shows in: "mm" or "ft-in".</summary>
    public static string UnitLabel(Document? document = null) => !IsImperial(document) ? "mm" : "ft-in";
}
