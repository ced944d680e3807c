using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using TormeTia.Revit.Services;
using Framing;
using WindowGeometry;

namespace DoorGeometry;

/// <summary>
/// TormeTia: the Fast Door command's tools for the door host family (<c>Template_Door</c>).
/// They read a placed door's measures, put them on a matching type (reused when its
/// measures match, duplicated otherwise), flip the door's facing and hand, load the
/// family when the document lacks it, and report pocket cuts and pocket volumes.
/// Door types are named "{width} x {height}".
/// </summary>
////////////////////////////////////////////////////////////////////////////////
internal static class FastDoorTools
{
    /// <summary>The door host family this command loads and places.</summary>
    public const string DoorTemplateName = "Template_Door";

    public static string LastLogMessage;

    /// <summary>
    /// The order here must match the measures array in FindOrCreateDoorType, because the two are
    /// paired by position.
    /// </summary>
    private static readonly string[] SizeParameterNames = new string[] { "Width", "Height", "Rough_Width", "Rough_Height" };

    ////////////////////////////////////////////////////////////////////////////
    // Fast Door: for a pocket door, adds the door's void cut to the host wall when it is missing and logs the outcome.
    private static void ReportPocketCut(Document document, Wall wall, FamilyInstance door, DoorSizes sizes)
    {
        if (!sizes.Pocket)
        {
            return;
        }
        string outcome;
        try
        {
            // Regenerate first so the wall and the just-placed or retyped door have current
            // geometry; otherwise the existence check can answer from stale geometry.
            document.Regenerate();
            if (InstanceVoidCutUtils.InstanceVoidCutExists(wall, door))
            {
                outcome = "the door cuts the wall already";
            }
            else if (!InstanceVoidCutUtils.CanBeCutWithVoid(wall))
            {
                outcome = "the wall cannot be cut with a void";
            }
            else
            {
                InstanceVoidCutUtils.AddInstanceVoidCut(document, wall, door);
                // The cut is checked again after adding it, so the log shows whether it actually
                // took rather than only that the call returned.
                outcome = "cut added (" + InstanceVoidCutUtils.InstanceVoidCutExists(wall, door) + ")";
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            outcome = "refused: " + ex.GetType().Name + ": " + ex.Message;
        }

        ////////////////////////////////////////////////////////////////////
        // ^ report
        Log.Info("Fast Door: pocket cut in the project: " + outcome);
    }

    ////////////////////////////////////////////////////////////////////////////
    // Fast Door: for a pocket door, logs the host wall's volume before and after, and the pockets' own volume; it changes nothing.
    private static void ReportPocketVolume(DoorSizes sizes, Wall wall, Double volumeBefore, double volumeAfter)
    {
        if (!sizes.Pocket)
        {
            return;
        }
        // This is one metre in internal length units, cubed on the next line, so dividing an
        // internal volume by it gives cubic metres.
        Double cubicMetre = UnitConversion.ToInternalMillimeters(1000d);
        cubicMetre = cubicMetre * cubicMetre * cubicMetre;
        // The bounds are in millimetres. Each pocket is its length × (leaf thickness + 20) ×
        // (height + 20), in metres. For example, bounds 0..900 with a 40 mm leaf and a 2100 mm
        // height give 0.9 × 0.06 × 2.12 = 0.11448 m3.
        Double pocketVolume = DoorLayout.PocketBounds(sizes).Sum((double[] bounds) => (bounds[1] - bounds[0]) / 1000d * (sizes.LeafThickness + 20d) / 1000d * (sizes.Height + 20d) / 1000d);
        Log.Info(string.Format(CultureInfo.InvariantCulture, "Fast Door: pocket check: the wall's volume {0:0.000} -> {1:0.000} m3 (the pockets alone {2:0.000} m3; the opening is cut either way)", volumeBefore / cubicMetre, volumeAfter / cubicMetre, pocketVolume));
    }

    ////////////////////////////////////////////////////////////////////////////
    // Fast Door: turns the door so its facing agrees with the given direction (negated when the sizes ask for a flipped facing) and its hand with the sizes' hand flip, then logs the result.
    private static void ApplyFlips(FamilyInstance door, DoorSizes sizes, XYZ facing)
    {
        if (facing is not null && door.CanFlipFacing)
        {
            var wantedFacing = sizes.FlipFacing ? facing.Negate() : facing;
            // Only a facing that points against the wanted direction is flipped. A facing exactly
            // perpendicular to it (dot product 0) is left alone.
            if (door.FacingOrientation.DotProduct(wantedFacing) < 0d)
            {
                door.flipFacing();
            }
        }

        // The hand is set absolutely to the sizes' flag, so calling this twice gives the same
        // result.
        if (door.CanFlipHand && door.HandFlipped != sizes.FlipHand)
        {
            door.flipHand();
        }

        Log.Info(string.Format("Fast Door: door {0} facing ({1:0.00}, {2:0.00}), hand flipped {3}", RevitHelpers.GetIdValue(((Element)door).Id), door.FacingOrientation.X, door.FacingOrientation.Y, door.HandFlipped));
    }

    ////////////////////////////////////////////////////////////////////////////
    // Fast Door: type edit: the measures go on a type of the door's family named after them (an existing type of that name is reused, else the door's type is duplicated), and the door is switched to that type.
    public static FamilySymbol EditDoorType(Document document, FamilyInstance door, DoorSizes sizes)
    {
        FamilySymbol originalType = door.Symbol;
        // An explicit name in the sizes wins, with surrounding spaces trimmed. Without one, the
        // name is built from width and height, as in "900 x 2100".
        string typeName = (string.IsNullOrWhiteSpace(sizes.Name) ? string.Format(CultureInfo.InvariantCulture, "{0} x {1}", LengthUnits.FormatLength(sizes.Width), LengthUnits.FormatLength(sizes.Height)) : sizes.Name.Trim());
        using (Transaction transaction = new Transaction(document, "TormeTia: Edit Door"))
        {
            transaction.Start();

            // A type is reused on an exact name match, even when its measures differ, because they
            // are overwritten below. With no match, the door's current type is duplicated.
            FamilySymbol targetType = originalType.Family.GetFamilySymbolIds().Select(id => document.GetElement(id)).OfType<FamilySymbol>().ToList().FirstOrDefault((FamilySymbol symbol) => symbol.Name == typeName) ?? (FamilySymbol)originalType.Duplicate(typeName);

            //////////////////////////////////////////////////////////////////
            // sizes: only writable length parameters the type has, and only positive values
            var measures = new Dictionary<string, double>
            {
                { "Width", sizes.Width },
                { "Height", sizes.Height },
                { "Rough_Width", sizes.RoughWidth },
                { "Rough_Height", sizes.RoughHeight }
            };
            foreach (var item in measures)
            {
                // Only Width and Height have built-in fallbacks. The rough sizes are set only when
                // the family defines parameters with those names.
                Parameter parameter = ((Element)targetType).LookupParameter(item.Key)
                    ?? (item.Key == "Width" ? ((Element)targetType).get_Parameter(BuiltInParameter.DOOR_WIDTH) : item.Key == "Height" ? ((Element)targetType).get_Parameter(BuiltInParameter.DOOR_HEIGHT) : null);
                // A zero or negative measure leaves the type's existing value in place instead of
                // writing it.
                if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.Double && item.Value > 0d)
                {
                    parameter.Set(UnitConversion.ToInternalMillimeters(item.Value));
                }
            }

            // A Fast Door type's stored data follows, since ReadDoorSizes reads the sizes from it.
            ((Element)targetType).LookupParameter("FastDoor_Data")?.Set(sizes.ToData());

            //////////////////////////////////////////////////////////////////
            // the door changes type only when the type differs
            if (((Element)door.Symbol).Id != ((Element)targetType).Id)
            {
                ((Element)door).ChangeTypeId(targetType.Id);
            }

            //////////////////////////////////////////////////////////////////
            // ^ notes, return
            transaction.Commit();
            // The family name is read from the door's original type. The type name is the one the
            // door now uses.
            Log.Info(string.Format("Fast Door: Edit Door on '{0}': type '{1}' {2}", ((ElementType)originalType).FamilyName, ((Element)targetType).Name, sizes));
            return targetType;
        }
    }

    ////////////////////////////////////////////////////////////////////////////
    // Fast Door: edit: reads a placed door's measures: the data stored on its type wins, else the type's length parameters are read; it changes nothing.
    public static DoorSizes ReadDoorSizes(FamilyInstance door, out bool isFastDoor)
    {
        FamilySymbol type = door.Symbol;
        // The stored data string decides the source: when it is present, the length parameters are
        // not read at all.
        string data = ((Element)type).LookupParameter("FastDoor_Data")?.AsString();
        isFastDoor = !string.IsNullOrEmpty(data);
        DoorSizes sizes = (!isFastDoor ? new DoorSizes
            {
                Name = ((Element)type).Name
            } : DoorSizes.FromData(data));

        if (!isFastDoor)
        {
            Func<string, Autodesk.Revit.DB.BuiltInParameter, double> readLength = delegate (string name, Autodesk.Revit.DB.BuiltInParameter builtIn)
            {
                Parameter parameter = ((Element)type).LookupParameter(name) ?? ((builtIn == Autodesk.Revit.DB.BuiltInParameter.INVALID) ? null : ((Element)type).get_Parameter(builtIn));
                // A missing or non-length parameter reads as 0. EditDoorType then treats that 0 as
                // "leave unchanged".
                return (parameter != null && parameter.StorageType == StorageType.Double) ? UnitConversion.FromInternalMillimeters(parameter.AsDouble()) : 0d;
            };
            sizes.Width = readLength.Invoke("Width", Autodesk.Revit.DB.BuiltInParameter.DOOR_WIDTH);
            sizes.Height = readLength.Invoke("Height", Autodesk.Revit.DB.BuiltInParameter.DOOR_HEIGHT);
            sizes.RoughWidth = readLength.Invoke("Rough_Width", Autodesk.Revit.DB.BuiltInParameter.INVALID);
            sizes.RoughHeight = readLength.Invoke("Rough_Height", Autodesk.Revit.DB.BuiltInParameter.INVALID);
        }

        // A placed door's facing is taken as the reference, so the read sizes never ask for a
        // facing flip. The hand flag is taken from the instance itself.
        sizes.FlipFacing = false;
        sizes.FlipHand = door.HandFlipped;
        return sizes;
    }

    ////////////////////////////////////////////////////////////////////////////
    // Fast Door: applies the sizes' facing and hand flips to a placed door in its own transaction.
    public static void FlipDoor(Document document, FamilyInstance door, DoorSizes sizes, XYZ facing)
    {
        using var transaction = new Transaction(document, "TormeTia: Fast Door flip");
        transaction.Start();
        ApplyFlips(door, sizes, facing);
        transaction.Commit();
    }

    ////////////////////////////////////////////////////////////////////////////
    // Flip facing / Flip hand: flips the given door one way and returns a status line; a door that cannot be flipped that way is left as it was.
    public static string FlipDoorFacingOrHand(Document document, ElementId doorId, bool facing)
    {
        // A null id and an element that is not a family instance get the same message.
        FamilyInstance door = ((doorId == null) ? null : document.GetElement(doorId) as FamilyInstance);
        if (door == null)
        {
            return "✗ Create a door first.";
        }
        using (Transaction transaction = new Transaction(document, facing ? "TormeTia: flip door facing" : "TormeTia: flip door hand"))
        {
            transaction.Start();
            if (facing && door.CanFlipFacing)
            {
                door.flipFacing();
            }
            else if (!facing && door.CanFlipHand)
            {
                door.flipHand();
            }
            else
            {
                // Nothing was changed, so the transaction is rolled back rather than committed
                // empty.
                transaction.RollBack();
                return "✗ This door cannot be flipped that way.";
            }
            transaction.Commit();
        }

        Log.Info("Fast Door: door " + RevitHelpers.GetIdValue(((Element)door).Id) + (facing ? " facing flipped" : " hand flipped"));
        if (facing)
        {
            return "✓ Facing flipped";
        }
        return "✓ Hand flipped";
    }

    ////////////////////////////////////////////////////////////////////////////
    // Fast Door: type: returns the first type of the "Template_Door" family whose four measures match the asked ones within half a millimetre; otherwise duplicates the first type under the first free "{width} x {height}" name and sets the measures, refusing when a parameter cannot be set.
    private static FamilySymbol FindOrCreateDoorType(Document document, DoorSizes sizes)
    {
        // This call may load the family, so it has to run while the caller's transaction is open.
        List<FamilySymbol> types = GetDoorFamily(document).GetFamilySymbolIds().Select(id => document.GetElement(id)).OfType<FamilySymbol>().ToList();
        if (types.Count == 0)
        {
            throw new UtilityException("The family 'Template_Door' has no type. Nothing was created.");
        }
        double[] measures = { sizes.Width, sizes.Height, sizes.RoughWidth, sizes.RoughHeight };
        foreach (FamilySymbol symbol in types)
        {
            // A type missing any of the four parameters reads NaN for it, and NaN never matches,
            // so such a type is never reused. The tolerance is half a millimetre: 900.4 matches
            // 900, while 900.6 does not.
            if (SizeParameterNames.Select((string name) => ((Element)symbol).LookupParameter(name)).Select((Autodesk.Revit.DB.Parameter parameter) => (parameter == null) ? double.NaN : UnitConversion.FromInternalMillimeters(parameter.AsDouble())).ToArray().Zip(measures, (double actual, double wanted) => Math.Abs(actual - wanted) <= 0.5).All((Boolean matches) => matches))
            {
                Log.Info("Fast Door: type '" + ((Element)symbol).Name + "' reused (" + sizes + ")");
                return symbol;
            }
        }

        //////////////////////////////////////////////////////////////////////
        // no match: first free number suffixed on a name collision, then every size parameter set
        string baseName = string.Format(CultureInfo.InvariantCulture, "{0} x {1}", LengthUnits.FormatLength(sizes.Width), LengthUnits.FormatLength(sizes.Height));
        string typeName = baseName;
        // The lambda reads the current candidate each time round, giving "900 x 2100", then "900 x
        // 2100 (2)", "(3)" and so on until the name is free.
        for (int number = 2; types.Any((FamilySymbol symbol) => ((Element)symbol).Name == typeName); number++)
        {
            typeName = baseName + " (" + number + ")";
        }

        // The first type is the template for the duplicate. Every size parameter is then
        // overwritten, so its own measures do not carry over.
        FamilySymbol newType = (FamilySymbol)((ElementType)types[0]).Duplicate(typeName);
        for (int i = 0; i < SizeParameterNames.Length; i++)
        {
            Parameter parameter = ((Element)newType).LookupParameter(SizeParameterNames[i]);
            if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.Double)
            {
                // Every one of the four parameters must be settable. The first one that is not
                // stops the whole step.
                throw new UtilityException(string.Format("The family '{0}' has no type parameter '{1}' that can be set. Nothing was created.", "Template_Door", SizeParameterNames[i]));
            }
            parameter.Set(UnitConversion.ToInternalMillimeters(measures[i]));
        }

        Log.Info("Fast Door: type '" + typeName + "' made (" + sizes + ")");
        return newType;
    }

    ////////////////////////////////////////////////////////////////////////////
    // Fast Door: family: a loaded "Template_Door" family is used; otherwise it is loaded from the families folder, refusing plainly when the file is missing or does not load, and warning when its category is not Doors.
    private static Family GetDoorFamily(Document document)
    {
        Family family = FamilyLoader.FindFamilyByName(document, "Template_Door");
        if (family != null)
        {
            return family;
        }

        //////////////////////////////////////////////////////////////////
        // load
        string path = Path.Combine(FamilyLoader.GetFamiliesFolder(), "Template_Door.rfa");
        if (!File.Exists(path))
        {
            throw new UtilityException("The door family file is missing: " + path + ". Reinstall the add-in. Nothing was created.");
        }
        // A false result or a null family are both treated as a failed load.
        if (!document.LoadFamily(path, out var loadedFamily) || loadedFamily == null)
        {
            throw new UtilityException("The door family could not be loaded from " + path + ". Nothing was created.");
        }
        Log.Info("Fast Door: family loaded from " + path + ", category " + loadedFamily.FamilyCategory?.Name);

        //////////////////////////////////////////////////////////////////////
        // category check, return
        if (loadedFamily.FamilyCategory == null || (long)RevitHelpers.GetIdValue(loadedFamily.FamilyCategory) != (long)BuiltInCategory.OST_Doors)
        {
            Log.Warn("Fast Door: the family's category is " + loadedFamily.FamilyCategory?.Name + ", not Doors");
        }

        return loadedFamily;
    }
}
