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
    private static void ReportPocketCut(Document aa, Wall ab, FamilyInstance ac, DoorSizes ad)
    {
        if (!ad.Pocket)
        {
            return;
        }
        string ae;
        try
        {
            // Regenerate first so the wall and the just-placed or retyped door have current
            // geometry; otherwise the existence check can answer from stale geometry.
            aa.Regenerate();
            if (InstanceVoidCutUtils.InstanceVoidCutExists(ab, ac))
            {
                ae = "the door cuts the wall already";
            }
            else if (!InstanceVoidCutUtils.CanBeCutWithVoid(ab))
            {
                ae = "the wall cannot be cut with a void";
            }
            else
            {
                InstanceVoidCutUtils.AddInstanceVoidCut(aa, ab, ac);
                // The cut is checked again after adding it, so the log shows whether it actually
                // took rather than only that the call returned.
                ae = "cut added (" + InstanceVoidCutUtils.InstanceVoidCutExists(ab, ac) + ")";
            }
        }
        catch (Exception f) when (f is not OutOfMemoryException)
        {
            ae = "refused: " + f.GetType().Name + ": " + f.Message;
        }

        ////////////////////////////////////////////////////////////////////
        // ^ report
        Log.Info("Fast Door: pocket cut in the project: " + ae);
    }

    ////////////////////////////////////////////////////////////////////////////
    // Fast Door: for a pocket door, logs the host wall's volume before and after, and the pockets' own volume; it changes nothing.
    private static void ReportPocketVolume(DoorSizes aa, Wall ab, Double ac, double ad)
    {
        if (!aa.Pocket)
        {
            return;
        }
        // This is one metre in internal length units, cubed on the next line, so dividing an
        // internal volume by it gives cubic metres.
        Double ae = UnitConversion.ToInternalMillimeters(1000d);
        ae = ae * ae * ae;
        // The bounds are in millimetres. Each pocket is its length × (leaf thickness + 20) ×
        // (height + 20), in metres. For example, bounds 0..900 with a 40 mm leaf and a 2100 mm
        // height give 0.9 × 0.06 × 2.12 = 0.11448 m3.
        Double af = DoorLayout.PocketBounds(aa).Sum((double[] bounds) => (bounds[1] - bounds[0]) / 1000d * (aa.LeafThickness + 20d) / 1000d * (aa.Height + 20d) / 1000d);
        Log.Info(string.Format(CultureInfo.InvariantCulture, "Fast Door: pocket check: the wall's volume {0:0.000} -> {1:0.000} m3 (the pockets alone {2:0.000} m3; the opening is cut either way)", ac / ae, ad / ae, af));
    }

    ////////////////////////////////////////////////////////////////////////////
    // Fast Door: turns the door so its facing agrees with the given direction (negated when the sizes ask for a flipped facing) and its hand with the sizes' hand flip, then logs the result.
    private static void ApplyFlips(FamilyInstance aa, DoorSizes ab, XYZ ac)
    {
        if (ac is not null && aa.CanFlipFacing)
        {
            var ad = ab.FlipFacing ? ac.Negate() : ac;
            // Only a facing that points against the wanted direction is flipped. A facing exactly
            // perpendicular to it (dot product 0) is left alone.
            if (aa.FacingOrientation.DotProduct(ad) < 0d)
            {
                aa.flipFacing();
            }
        }

        // The hand is set absolutely to the sizes' flag, so calling this twice gives the same
        // result.
        if (aa.CanFlipHand && aa.HandFlipped != ab.FlipHand)
        {
            aa.flipHand();
        }

        Log.Info(string.Format("Fast Door: door {0} facing ({1:0.00}, {2:0.00}), hand flipped {3}", RevitHelpers.GetIdValue(((Element)aa).Id), aa.FacingOrientation.X, aa.FacingOrientation.Y, aa.HandFlipped));
    }

    ////////////////////////////////////////////////////////////////////////////
    // Fast Door: type edit: the measures go on a type of the door's family named after them (an existing type of that name is reused, else the door's type is duplicated), and the door is switched to that type.
    public static FamilySymbol EditDoorType(Document aa, FamilyInstance ab, DoorSizes ac)
    {
        FamilySymbol ad = ab.Symbol;
        // An explicit name in the sizes wins, with surrounding spaces trimmed. Without one, the
        // name is built from width and height, as in "900 x 2100".
        string ae = (string.IsNullOrWhiteSpace(ac.Name) ? string.Format(CultureInfo.InvariantCulture, "{0} x {1}", LengthUnits.FormatLength(ac.Width), LengthUnits.FormatLength(ac.Height)) : ac.Name.Trim());
        using (Transaction af = new Transaction(aa, "TormeTia: Edit Door"))
        {
            af.Start();

            // A type is reused on an exact name match, even when its measures differ, because they
            // are overwritten below. With no match, the door's current type is duplicated.
            FamilySymbol ag = ad.Family.GetFamilySymbolIds().Select(id => aa.GetElement(id)).OfType<FamilySymbol>().ToList().FirstOrDefault((FamilySymbol symbol) => symbol.Name == ae) ?? (FamilySymbol)ad.Duplicate(ae);

            //////////////////////////////////////////////////////////////////
            // sizes: only writable length parameters the type has, and only positive values
            var ah = new Dictionary<string, double>
            {
                { "Width", ac.Width },
                { "Height", ac.Height },
                { "Rough_Width", ac.RoughWidth },
                { "Rough_Height", ac.RoughHeight }
            };
            foreach (var item in ah)
            {
                // Only Width and Height have built-in fallbacks. The rough sizes are set only when
                // the family defines parameters with those names.
                Parameter ai = ((Element)ag).LookupParameter(item.Key)
                    ?? (item.Key == "Width" ? ((Element)ag).get_Parameter(BuiltInParameter.DOOR_WIDTH) : item.Key == "Height" ? ((Element)ag).get_Parameter(BuiltInParameter.DOOR_HEIGHT) : null);
                // A zero or negative measure leaves the type's existing value in place instead of
                // writing it.
                if (ai != null && !ai.IsReadOnly && ai.StorageType == StorageType.Double && item.Value > 0d)
                {
                    ai.Set(UnitConversion.ToInternalMillimeters(item.Value));
                }
            }

            // A Fast Door type's stored data follows, since ReadDoorSizes reads the sizes from it.
            ((Element)ag).LookupParameter("FastDoor_Data")?.Set(ac.ToData());

            //////////////////////////////////////////////////////////////////
            // the door changes type only when the type differs
            if (((Element)ab.Symbol).Id != ((Element)ag).Id)
            {
                ((Element)ab).ChangeTypeId(ag.Id);
            }

            //////////////////////////////////////////////////////////////////
            // ^ notes, return
            af.Commit();
            // The family name is read from the door's original type. The type name is the one the
            // door now uses.
            Log.Info(string.Format("Fast Door: Edit Door on '{0}': type '{1}' {2}", ((ElementType)ad).FamilyName, ((Element)ag).Name, ac));
            return ag;
        }
    }

    ////////////////////////////////////////////////////////////////////////////
    // Fast Door: edit: reads a placed door's measures: the data stored on its type wins, else the type's length parameters are read; it changes nothing.
    public static DoorSizes ReadDoorSizes(FamilyInstance aa, out bool ab)
    {
        FamilySymbol ac = aa.Symbol;
        // The stored data string decides the source: when it is present, the length parameters are
        // not read at all.
        string ad = ((Element)ac).LookupParameter("FastDoor_Data")?.AsString();
        ab = !string.IsNullOrEmpty(ad);
        DoorSizes ae = (!ab ? new DoorSizes
            {
                Name = ((Element)ac).Name
            } : DoorSizes.FromData(ad));

        if (!ab)
        {
            Func<string, Autodesk.Revit.DB.BuiltInParameter, double> ai = delegate (string name, Autodesk.Revit.DB.BuiltInParameter builtIn)
            {
                Parameter parameter = ((Element)ac).LookupParameter(name) ?? ((builtIn == Autodesk.Revit.DB.BuiltInParameter.INVALID) ? null : ((Element)ac).get_Parameter(builtIn));
                // A missing or non-length parameter reads as 0. EditDoorType then treats that 0 as
                // "leave unchanged".
                return (parameter != null && parameter.StorageType == StorageType.Double) ? UnitConversion.FromInternalMillimeters(parameter.AsDouble()) : 0d;
            };
            ae.Width = ai.Invoke("Width", Autodesk.Revit.DB.BuiltInParameter.DOOR_WIDTH);
            ae.Height = ai.Invoke("Height", Autodesk.Revit.DB.BuiltInParameter.DOOR_HEIGHT);
            ae.RoughWidth = ai.Invoke("Rough_Width", Autodesk.Revit.DB.BuiltInParameter.INVALID);
            ae.RoughHeight = ai.Invoke("Rough_Height", Autodesk.Revit.DB.BuiltInParameter.INVALID);
        }

        // A placed door's facing is taken as the reference, so the read sizes never ask for a
        // facing flip. The hand flag is taken from the instance itself.
        ae.FlipFacing = false;
        ae.FlipHand = aa.HandFlipped;
        return ae;
    }

    ////////////////////////////////////////////////////////////////////////////
    // Fast Door: applies the sizes' facing and hand flips to a placed door in its own transaction.
    public static void FlipDoor(Document aa, FamilyInstance ab, DoorSizes ac, XYZ ad)
    {
        using var ae = new Transaction(aa, "TormeTia: Fast Door flip");
        ae.Start();
        ApplyFlips(ab, ac, ad);
        ae.Commit();
    }

    ////////////////////////////////////////////////////////////////////////////
    // Flip facing / Flip hand: flips the given door one way and returns a status line; a door that cannot be flipped that way is left as it was.
    public static string FlipDoorFacingOrHand(Document aa, ElementId ab, bool ac)
    {
        // A null id and an element that is not a family instance get the same message.
        FamilyInstance ad = ((ab == null) ? null : aa.GetElement(ab) as FamilyInstance);
        if (ad == null)
        {
            return "✗ Create a door first.";
        }
        using (Transaction ae = new Transaction(aa, ac ? "TormeTia: flip door facing" : "TormeTia: flip door hand"))
        {
            ae.Start();
            if (ac && ad.CanFlipFacing)
            {
                ad.flipFacing();
            }
            else if (!ac && ad.CanFlipHand)
            {
                ad.flipHand();
            }
            else
            {
                // Nothing was changed, so the transaction is rolled back rather than committed
                // empty.
                ae.RollBack();
                return "✗ This door cannot be flipped that way.";
            }
            ae.Commit();
        }

        Log.Info("Fast Door: door " + RevitHelpers.GetIdValue(((Element)ad).Id) + (ac ? " facing flipped" : " hand flipped"));
        if (ac)
        {
            return "✓ Facing flipped";
        }
        return "✓ Hand flipped";
    }

    ////////////////////////////////////////////////////////////////////////////
    // Fast Door: type: returns the first type of the "Template_Door" family whose four measures match the asked ones within half a millimetre; otherwise duplicates the first type under the first free "{width} x {height}" name and sets the measures, refusing when a parameter cannot be set.
    private static FamilySymbol FindOrCreateDoorType(Document aa, DoorSizes ab)
    {
        // This call may load the family, so it has to run while the caller's transaction is open.
        List<FamilySymbol> ac = GetDoorFamily(aa).GetFamilySymbolIds().Select(id => aa.GetElement(id)).OfType<FamilySymbol>().ToList();
        if (ac.Count == 0)
        {
            throw new UtilityException("The family 'Template_Door' has no type. Nothing was created.");
        }
        double[] ad = { ab.Width, ab.Height, ab.RoughWidth, ab.RoughHeight };
        foreach (FamilySymbol symbol in ac)
        {
            // A type missing any of the four parameters reads NaN for it, and NaN never matches,
            // so such a type is never reused. The tolerance is half a millimetre: 900.4 matches
            // 900, while 900.6 does not.
            if (SizeParameterNames.Select((string name) => ((Element)symbol).LookupParameter(name)).Select((Autodesk.Revit.DB.Parameter parameter) => (parameter == null) ? double.NaN : UnitConversion.FromInternalMillimeters(parameter.AsDouble())).ToArray().Zip(ad, (double actual, double wanted) => Math.Abs(actual - wanted) <= 0.5).All((Boolean matches) => matches))
            {
                Log.Info("Fast Door: type '" + ((Element)symbol).Name + "' reused (" + ab + ")");
                return symbol;
            }
        }

        //////////////////////////////////////////////////////////////////////
        // no match: first free number suffixed on a name collision, then every size parameter set
        string af = string.Format(CultureInfo.InvariantCulture, "{0} x {1}", LengthUnits.FormatLength(ab.Width), LengthUnits.FormatLength(ab.Height));
        string aaa = af;
        // The lambda reads the current candidate each time round, giving "900 x 2100", then "900 x
        // 2100 (2)", "(3)" and so on until the name is free.
        for (int h = 2; ac.Any((FamilySymbol symbol) => ((Element)symbol).Name == aaa); h++)
        {
            aaa = af + " (" + h + ")";
        }

        // The first type is the template for the duplicate. Every size parameter is then
        // overwritten, so its own measures do not carry over.
        FamilySymbol ag = (FamilySymbol)((ElementType)ac[0]).Duplicate(aaa);
        for (int i = 0; i < SizeParameterNames.Length; i++)
        {
            Parameter ah = ((Element)ag).LookupParameter(SizeParameterNames[i]);
            if (ah == null || ah.IsReadOnly || ah.StorageType != StorageType.Double)
            {
                // Every one of the four parameters must be settable. The first one that is not
                // stops the whole step.
                throw new UtilityException(string.Format("The family '{0}' has no type parameter '{1}' that can be set. Nothing was created.", "Template_Door", SizeParameterNames[i]));
            }
            ah.Set(UnitConversion.ToInternalMillimeters(ad[i]));
        }

        Log.Info("Fast Door: type '" + aaa + "' made (" + ab + ")");
        return ag;
    }

    ////////////////////////////////////////////////////////////////////////////
    // Fast Door: family: a loaded "Template_Door" family is used; otherwise it is loaded from the families folder, refusing plainly when the file is missing or does not load, and warning when its category is not Doors.
    private static Family GetDoorFamily(Document aa)
    {
        Family a = FamilyLoader.FindFamilyByName(aa, "Template_Door");
        if (a != null)
        {
            return a;
        }

        //////////////////////////////////////////////////////////////////
        // load
        string a2 = Path.Combine(FamilyLoader.GetFamiliesFolder(), "Template_Door.rfa");
        if (!File.Exists(a2))
        {
            throw new UtilityException("The door family file is missing: " + a2 + ". Reinstall the add-in. Nothing was created.");
        }
        // A false result or a null family are both treated as a failed load.
        if (!aa.LoadFamily(a2, out var v) || v == null)
        {
            throw new UtilityException("The door family could not be loaded from " + a2 + ". Nothing was created.");
        }
        Log.Info("Fast Door: family loaded from " + a2 + ", category " + v.FamilyCategory?.Name);

        //////////////////////////////////////////////////////////////////////
        // category check, return
        if (v.FamilyCategory == null || (long)RevitHelpers.GetIdValue(v.FamilyCategory) != (long)BuiltInCategory.OST_Doors)
        {
            Log.Warn("Fast Door: the family's category is " + v.FamilyCategory?.Name + ", not Doors");
        }

        return v;
    }
}
