using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using App.Commands;
using DoorGeometry;
using WindowGeometry;

namespace Framing;

/// <summary>Places a column instance between two levels and checks where Revit put it.</summary>
static class ColumnPlacer
{
    /// <summary>
    /// Places the instance at the spec's point on its base level, sets the given parameters, its
    /// offsets and its top level, turns it by the angle unless told not to, and rejects it when Revit
    /// put it more than a millimetre off or turned it more than half a degree off.
    /// </summary>
    public static FamilyInstance PlaceColumn (Document document, string title, ColumnSpec spec, Family family, FamilySymbol symbol, bool structural, double angle,
        bool skipRotation, Dictionary<string, double> parameters, string description, string detail)
    {
        XYZ location = spec.Location;
        // Revit cannot create an instance of an inactive symbol; the regeneration makes the
        // activation take effect first.
        if (!symbol.IsActive)
        {
            symbol.Activate();
            document.Regenerate();
        }

        FamilyInstance instance = document.Create.NewFamilyInstance(location, symbol, spec.BaseLevel,
            structural ? StructuralType.Column : StructuralType.NonStructural);
        foreach (KeyValuePair<string, double> parameter in parameters)
        {
            FamilySymbolPlacer.SetParameter(instance, parameter.Key, parameter.Value);
        }

        // The null checks skip families that lack these parameters, leaving those values at
        // Revit's defaults.
        instance.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(spec.BaseOffset);
        instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(spec.TopLevel.Id);
        instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(spec.TopOffset);
        document.Regenerate();
        // The parameters are set a second time, once the level and offset changes have been
        // regenerated.
        FamilySymbolPlacer.SetParameters(instance, parameters);

        double turned = 0.0; // the angle the column ends up turned to, read back after the rotation
        // Angles under 1e-6 radians count as no turn, so turned stays 0 and the check below
        // measures against that near-zero angle.
        if (!skipRotation && Math.Abs(angle) > 1e-06)
        {
            ElementTransformUtils.RotateElement(
                document,
                instance.Id,
                Autodesk.Revit.DB.Line.CreateBound(location, location + XYZ.BasisZ),
                angle);
            document.Regenerate();

            Transform transform = instance.GetTransform();
            // The plan angle of the instance's X axis, in -π..π.
            turned = Math.Atan2(transform.BasisX.Y, transform.BasisX.X);
        }

        // the distance on plan between where the column was asked for and where Revit put it
        XYZ placed = (instance.Location as LocationPoint)?.Point ?? location;
        double offset = new XYZ(placed.X - location.X, placed.Y - location.Y, 0.0).GetLength();

        // Taken modulo π, a column half a turn off counts as right: asked 90°, turned -90° gives a
        // difference of -π and an error of 0. The error is never above 90°.
        double turnError = skipRotation ? 0.0 : Math.Abs(Math.IEEERemainder(turned - angle, Math.PI)) * 180.0 / Math.PI;
        BoundingBoxXYZ box = instance.get_BoundingBox(null);
        Log.Info($"{title}: column {instance.Id} '{family.Name}: {symbol.Name}' ({description}; {detail}), " +
            $"base '{spec.BaseLevel.Name}' + {UnitConversion.FromInternalMillimeters(spec.BaseOffset):0} mm, top '{spec.TopLevel.Name}' + {UnitConversion.FromInternalMillimeters(spec.TopOffset):0} mm, {UnitConversion.FromInternalMillimeters(offset):0.00} mm off, " +
            $"turned {turned * 180.0 / Math.PI:0.00} deg ({turnError:0.00} off), box z " +
            $"{(box != null ? UnitConversion.FromInternalMillimeters(box.Min.Z) : 0.0):0} .. {(box != null ? UnitConversion.FromInternalMillimeters(box.Max.Z) : 0.0):0} mm");

        // Both sides are in internal units, so the limit is 1 mm in either unit system.
        if (offset > UnitConversion.ToInternalMillimeters(1.0))
        {
            throw new UtilityException($"Revit placed the column {LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(offset), "0.0")} off the scan: not created.");
        }
        if (turnError > 0.5)
        {
            throw new UtilityException($"Revit turned the column {turnError:0.0} deg off the scan: not created.");
        }

        return instance;
    }
}
