/*
 * Converts lengths between meters, millimeters, inches and Revit's internal length units through
 * UnitUtils, and reports whether a document formats a given spec in imperial units. GetSizeSpec
 * maps an MEP kind to its size spec, and ToInternalLength uses an imperial flag to choose between
 * an inch value and a millimeter value.
 */
using Autodesk.Revit.DB;
using TormeTia.Core.Fitting;
using WindowGeometry;

namespace App.Commands;

public static class UnitConversion
{
    public static double ToInternalMeters(double m) => UnitUtils.ConvertToInternalUnits(m, UnitTypeId.Meters);
    public static double FromInternalMeters(double f) => UnitUtils.ConvertFromInternalUnits(f, UnitTypeId.Meters);

    public static double ToInternalMillimeters(double mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
    public static double FromInternalMillimeters(double f) => UnitUtils.ConvertFromInternalUnits(f, UnitTypeId.Millimeters);

    public static double ToInternalInches(double i) => UnitUtils.ConvertToInternalUnits(i, UnitTypeId.Inches);

    public static bool UsesImperialPipeSize(Document doc) => LengthUnits.IsImperialFor(doc, SpecTypeId.PipeSize);

    public static bool IsImperialSpec(Document doc, ForgeTypeId spec)
    {
        var unitType = doc.GetUnits().GetFormatOptions(spec).GetUnitTypeId();
        // Only these four unit ids count as imperial, so meters, centimeters or any other format
        // returns false.
        return unitType == UnitTypeId.Inches || unitType == UnitTypeId.FractionalInches || unitType == UnitTypeId.Feet || unitType == UnitTypeId.FeetFractionalInches;
    }

    public static bool IsImperialDocument(Document doc) => LengthUnits.IsImperial(doc);

    public static ForgeTypeId GetSizeSpec(MepKind kind)
        => kind switch
        {
            MepKind.Duct or MepKind.DuctUserGroup => SpecTypeId.DuctSize,
            MepKind.CableTray => SpecTypeId.CableTraySize,
            MepKind.Conduit => SpecTypeId.ConduitSize,
            _ => SpecTypeId.PipeSize
        };

    /// <summary>
    /// The caller passes the same size in both systems, and only the one matching the flag is
    /// converted.
    /// </summary>
    public static double ToInternalLength(bool imperial, double valueMm, double valueInch)
        => imperial ? ToInternalInches(valueInch) : ToInternalMillimeters(valueMm);

    /// <summary>
    /// Computed again on every access instead of cached.
    /// </summary>
    public static double OneMeterInternal => ToInternalMeters(1d);

    public static double OneMeterFromInternal => FromInternalMeters(1d);
}
