/*
 * These tests cover settings persistence, internal-unit conversion and length text. FitSettings
 * are saved to the temporary app-data folder and loaded back. Conversions between millimetres,
 * metres and internal feet are checked to nine decimals. LengthUnits formatting and parsing is
 * exercised in metric, imperial and auto modes. The mode is process-wide static state, so the
 * class shares the "TormeTia units" collection, and the imperial test puts auto mode back when it
 * ends.
 */
using Xunit;
using App.Commands;
using Autodesk.Revit.DB;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Infrastructure;
using WindowGeometry;

namespace Program.Tests.TormeTia.Base;

[Collection("TormeTia units")]
public class SettingsAndUnitsTests
{
    [Fact]
    public void FitSettingsAreSavedAndLoadedBack()
    {
        // Load, change two fields, then Save. A fresh Load must return the saved values.
        FitSettings settings = FitSettings.Load();
        settings.FastWallNamePrefix = "Mur";
        settings.Section3DHalfDepthMm = 123.5;
        settings.Save();
        // The file lives in PanelDataFolder as settings.xml.
        string file = Path.Combine(StoragePaths.PanelDataFolder(), "settings.xml");
        try
        {
            FitSettings back = FitSettings.Load();

            // The module initializer in TestAppData points APPDATA and XDG_CONFIG_HOME at the temp
            // folder, so the panel folder sits beneath it.
            Assert.StartsWith(TestAppData.Folder, StoragePaths.PanelDataFolder());
            Assert.True(File.Exists(file));
            Assert.Equal("Mur", back.FastWallNamePrefix);
            Assert.Equal(123.5, back.Section3DHalfDepthMm);
        }
        finally
        {
            // The other tests read the default settings.
            File.Delete(file);
            // A .bak copy may sit beside the file. File.Delete does nothing when a file is
            // missing.
            File.Delete(file + ".bak");
        }
    }

    [Fact]
    public void UnitConversionRoundTripsThroughFeet()
    {
        // 304.8 mm is one foot, the internal unit: 304.8 / 304.8 = 1.
        Assert.Equal(1, UnitConversion.ToInternalMillimeters(304.8), 9);
        Assert.Equal(1234.5, UnitConversion.FromInternalMillimeters(UnitConversion.ToInternalMillimeters(1234.5)), 9);
        Assert.Equal(2.5, UnitConversion.FromInternalMeters(UnitConversion.ToInternalMeters(2.5)), 9);
        // Only the value of the document's unit system is used.
        Assert.Equal(1 / 12.0, UnitConversion.ToInternalLength(true, 999, 1), 9);
        // Each MepKind maps to its own size spec.
        Assert.Equal(SpecTypeId.DuctSize, UnitConversion.GetSizeSpec(MepKind.Duct));
        Assert.Equal(SpecTypeId.PipeSize, UnitConversion.GetSizeSpec(MepKind.Pipe));
    }

    [Fact]
    public void MetricLengthsFormatAndParseInMillimetres()
    {
        // In metric mode, 1234.5 mm formats with no suffix; the suffix comes separately from
        // UnitSuffix. A comma is read as the decimal point, so "12,5" parses to 12.5.
        LengthUnits.UnitMode(LengthUnits.MetricMode);
        Assert.Equal("1234.5", LengthUnits.FormatLength(1234.5));
        Assert.Equal("25.4 mm", LengthUnits.FormatForSpec(SpecTypeId.PipeSize, 25.4) + LengthUnits.UnitSuffix(SpecTypeId.PipeSize));
        Assert.True(LengthUnits.TryParseLength("12,5", out double typed));
        Assert.Equal(12.5, typed);
        Assert.False(LengthUnits.TryParseLength("twelve", out _));
    }

    [Fact]
    public void ImperialLengthsRoundTripInFeetAndInches()
    {
        LengthUnits.UnitMode(LengthUnits.ImperialMode);
        try
        {
            // 457.2 mm / 25.4 = 18 inches, which is one foot six, and the text must parse back to
            // 457.2.
            string shown = LengthUnits.FormatLength(457.2);
            Assert.Equal("1' - 6\"", shown);
            Assert.True(LengthUnits.TryParseLength(shown, out double back));
            Assert.Equal(457.2, back, 6);
            // A size spec is shown in the document's form, not as a bare millimetre number.
            Assert.Equal("2\"", LengthUnits.FormatForSpec(SpecTypeId.DuctSize, 50.8));
        }
        finally
        {
            // Auto mode is restored even on failure, so later tests do not inherit imperial text.
            LengthUnits.UnitMode(LengthUnits.AutoMode);
        }
    }

    [Fact]
    public void AutoFollowsTheDocumentsUnits()
    {
        // In auto mode, a new Document reads as metric. Setting imperial Units switches
        // IsImperial, pipe sizes and the "ft-in" label.
        LengthUnits.UnitMode(LengthUnits.AutoMode);
        Document metric = new Document();
        Document imperial = new Document();
        imperial.SetUnits(new Units(UnitSystem.Imperial));

        Assert.False(LengthUnits.IsImperial(metric));
        Assert.True(LengthUnits.IsImperial(imperial));
        Assert.True(UnitConversion.UsesImperialPipeSize(imperial));
        Assert.Equal("ft-in", LengthUnits.UnitLabel(imperial));
    }
}
