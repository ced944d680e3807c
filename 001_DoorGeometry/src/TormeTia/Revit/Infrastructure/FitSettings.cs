/*
 * Holds every remembered tool option as public read/write properties and stores them in
 * settings.xml with XmlSerializer. Load calls ReadFile, which takes the shared lock and falls back
 * to settings.xml.bak when the main file cannot be deserialized. The result then goes through
 * Sane, which resets out-of-range values to the defaults of a fresh instance, and then through
 * numbered migrations keyed on MepSettingsVersion, which save after each step. Save writes a
 * temporary file and swaps it in under the same lock; a successful File.Replace leaves the
 * previous file as the .bak that ReadFile restores from. Any failure in Load yields a fresh set at
 * MepSettingsVersion 4, and failures in Save are only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using WindowGeometry;

namespace TormeTia.Revit.Infrastructure
{
    // <summary>
    // The last-used fit settings, saved as settings.xml and read back on the next run.
    // </summary>
    public sealed class FitSettings
    {
        /// <summary>
        /// The current default door width list, the same text as the DoorStandardWidthsMm
        /// initializer; Load writes it over a loaded value that still holds the older six-width
        /// list ending at 1000.
        /// </summary>
        private const string DoubleDoorWidths = "700, 750, 800, 850, 900, 1000, 1200, 1400, 1500, 1600, 1800";

        // ---- What was used last ----
        public string LastPipeTypeName { get; set; }
        public string LastSystemTypeName { get; set; }

        // ---- Drawing ----
        public bool KeepPipeFitFiles { get; set; }
        public bool PipeFitBySectionBox { get; set; }

        // ---- Engine ----
        public bool UsePythonPipeEngine { get; set; }

        // ---- MEP search radius ------------------------------------
        public double RoundDuctSearchRadiusMm { get; set; }
        public double RectDuctSearchRadiusMm { get; set; }
        public double ConduitSearchRadiusMm { get; set; }
        public double CableTraySearchRadiusMm { get; set; }
        /// <summary>
        /// Schema step of the stored settings, which Load reads to decide which migrations run. A
        /// file without this element deserializes as 0 and so goes through all four steps; the
        /// fallback set in Load is created at 4, the latest step.
        /// </summary>
        public int MepSettingsVersion { get; set; }

        // ---- Support -----
        public bool SupportTopPlateOn { get; set; }
        public bool SupportBundle { get; set; }
        public double CableTrayAssumedHeightMm { get; set; }

        // ---- Remembered choices ---
        public string LastBoxFamilyName { get; set; }
        public bool BoxUseCategory { get; set; }
        public bool BoxUseName { get; set; }
        public string LastCylBoxFamilyName { get; set; }
        public bool CylBoxUseCategory { get; set; }
        public bool CylBoxUseName { get; set; }
        public string LastSurfaceFloorType { get; set; }
        public string LastSurfaceRoofType { get; set; }
        public string LastSurfaceTopoType { get; set; }
        public string LastTransferFamilyName { get; set; }
        public string LastTransferFamilyCategory { get; set; }

        /// <summary>
        /// An int with a default of 0, so Sane applies no range test to it.
        /// </summary>
        public int Section3DPlane { get; set; }
        public bool MepRunPanelPinned { get; set; }

        // ---- Updates ---------------------------------------------
        public string SkippedUpdateVersion { get; set; }
        public bool ColorCategoryEach { get; set; }

        // ---- Fallbacks --------------------------------------------
        public double ColumnBaseOffsetMm { get; set; }
        public double ColumnTopOffsetMm { get; set; }

        // ---- Fast Wall Offsets ----------
        public double FastWallBaseOffsetMm { get; set; }
        public double FastWallTopOffsetMm { get; set; }
        public double FastWallHeightMm { get; set; }

        public bool FastWallStructural { get; set; }

        private static string FilePath
        {
            // Built on each access from the folder that StoragePaths.PanelDataFolder returns; the
            // .bak, .tmp and .broken-* files sit beside it under the same base name.
            get { return Path.Combine(StoragePaths.PanelDataFolder(), "settings.xml"); }
        }

        // One lock around every read and write of the file.
        private static readonly object FileSync = new object();

        // Reads the file, or returns null when there isn't one.
        private static FitSettings ReadFile()
        {
            // The static lock is shared with Save, so reading and writing the file never overlap
            // within this process.
            lock (FileSync)
            {
                // A missing file is a normal first run: null tells Load to build defaults, and no
                // error is logged.
                if (!File.Exists(FilePath)) return null;
                try
                {
                    // Elements absent from the file leave their properties at the values set by
                    // the parameterless constructor and initializers, so options added later load
                    // with their defaults.
                    using (var fs = File.OpenRead(FilePath))
                    {
                        var serializer = new XmlSerializer(typeof(FitSettings));
                        return (FitSettings)serializer.Deserialize(fs);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Load settings: settings.xml cannot be read");
                    string backup = FilePath + ".bak";
                    try
                    {
                        // The unreadable file is copied, not moved, to a name stamped with the
                        // local time as yyyyMMdd-HHmmss. Each failed read keeps its own copy
                        // unless two fall in the same second, when overwrite: true replaces the
                        // earlier one.
                        File.Copy(FilePath, FilePath + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture), overwrite: true);
                        // Recovery needs a .bak from an earlier successful File.Replace in Save;
                        // without one, the original error is rethrown below.
                        if (File.Exists(backup))
                        {
                            FitSettings restored;
                            using (var backupStream = File.OpenRead(backup))
                            {
                                var backupSerializer = new XmlSerializer(typeof(FitSettings));
                                // The backup is parsed before it is copied over settings.xml, so a
                                // backup that is also unreadable leaves settings.xml untouched and
                                // lands in the catch below.
                                restored = (FitSettings)backupSerializer.Deserialize(backupStream);
                            }
                            // Copying the good backup over settings.xml lets the next run read it
                            // directly instead of repeating this recovery.
                            File.Copy(backup, FilePath, overwrite: true);
                            Log.Info("Load settings: restored from settings.xml.bak (the unreadable file kept as settings.xml.broken-*)");
                            // The restored object still goes through Sane and the migrations in
                            // Load, the same as a normally read file.
                            return restored;
                        }
                    }
                    catch (Exception backupError)
                    {
                        Log.LogError(backupError, "Load settings: settings.xml.bak");
                    }
                    // Rethrows the first deserialization error, not the backup error, whether
                    // there was no backup or the recovery failed; Load catches it and falls back
                    // to defaults.
                    throw;
                }
            }
        }

        // The last-used settings, or a fresh set when nothing could be read.
        public static FitSettings Load()
        {
            try
            {
                FitSettings fitSettings = ReadFile();
                if (fitSettings != null)
                {
                    // Sane fixes out-of-range values in place before the migrations and the units
                    // call read them.
                    var settings = Sane(fitSettings);
                    // Passes the stored UnitsMode, normalized by NormalizeUnitMode, to
                    // LengthUnits.UnitMode; Save does the same, and the failure path below passes
                    // Auto directly.
                    LengthUnits.UnitMode(LengthUnits.NormalizeUnitMode(settings.UnitsMode));
                    // Migrations run in ascending order, and each raises the version and saves, so
                    // a crash between steps resumes at the next one on the following load.
                    // Example: a file at version 0 runs Migrate (to 1), the straighten step (to
                    // 2), the options step (to 3) and the preset step (to 4), saving three times.
                    if (settings.MepSettingsVersion < 2)
                    {
                        // Version 1 is reached only through Migrate; a file already at 1 skips the
                        // copy and just gets the two straighten flags.
                        if (settings.MepSettingsVersion < 1)
                        {
                            settings.Migrate();
                        }
                        // Set after Migrate, which gives RoundDuct and Conduit a false Straighten
                        // flag, so both end up true whenever a file passes through this step.
                        settings.RoundDuctStraighten = true;
                        settings.ConduitStraighten = true;
                        settings.MepSettingsVersion = 2;
                        Log.Info("Settings: Draw straight turned on for round ducts and conduits (0.63.0)");
                        settings.Save();
                    }
                    // These are separate if-blocks, not else-if, so one load can carry a file
                    // through several steps.
                    if (settings.MepSettingsVersion < 3)
                    {
                        // Both panels are turned on for any file below step 3, whatever value it
                        // stored.
                        settings.ChooseMepOptions = true;
                        settings.FastWallAskOptions = true;
                        settings.MepSettingsVersion = 3;
                        Log.Info("Settings: options panels turned on for MEP tools and Fast Wall (0.128.0)");
                        settings.Save();
                    }
                    if (settings.MepSettingsVersion < 4)
                    {
                        // Only the exact value Urban is replaced; any other preset is kept, and
                        // the version rises either way.
                        if (settings.FastSurfacePreset == "Urban")
                        {
                            settings.FastSurfacePreset = "Auto";
                        }
                        settings.MepSettingsVersion = 4;
                        Log.Info("Settings: Fast Surface preset Auto (0.141.0)");
                        settings.Save();
                    }
                    // An old default list of door widths is replaced by the current one.
                    if (settings.DoorStandardWidthsMm == "700, 750, 800, 850, 900, 1000")
                    {
                        // An exact string match, so a user-edited list, even one with different
                        // spacing, is kept. The change is made in memory only and reaches the file
                        // on the next Save.
                        settings.DoorStandardWidthsMm = DoubleDoorWidths;
                    }
                    return settings;
                }
            }
            catch (Exception ex)
            {
                // Any exception from ReadFile, Sane or a migration step lands here; the partly
                // migrated object is dropped and defaults are used instead.
                Log.LogError(ex, "Load settings");
            }
            LengthUnits.UnitMode("Auto");
            // Defaults start at MepSettingsVersion 4, so a file saved from them skips every
            // migration on the next Load.
            return new FitSettings
            {
                MepSettingsVersion = 4
            };
        }

        // Copies the shared duct / tray / conduit settings into each system's own settings.
        private void Migrate()
        {
            // Each prefix names one system, and the per-system property names are built as prefix
            // plus suffix. Every prefix must therefore have all eleven matching properties, or Set
            // fails when it looks the name up.
            foreach (string prefix in new string[]
            {
                "RoundDuct",
                "RectDuct",
                "CableTray",
                "Conduit"
            })
            {
                // True for RectDuct and CableTray only.
                bool rect = prefix == "RectDuct" || prefix == "CableTray";
                this.Set(prefix + "FastSeedRadiusMm", FastPipeSeedRadiusMm);
                this.Set(prefix + "FastMaxGapMm", FastPipeMaxGapMm);
                this.Set(prefix + "FastThinEndPercent", FastPipeThinEndPercent);
                this.Set(prefix + "FastMaxLengthMm", FastPipeMaxLengthMm);
                this.Set(prefix + "SizeMatchToleranceMm", MepSizeMatchToleranceMm);
                this.Set(prefix + "SizeStepMm", MepSizeStepMm);
                // Only the rectangular systems inherit StraightenRuns; RoundDuct and Conduit get
                // false here, and Load's next step overrides that with true.
                this.Set(prefix + "Straighten", rect && StraightenRuns);
                this.Set(prefix + "StraightenLevelDegrees", StraightenLevelDegrees);
                this.Set(prefix + "StraightenPlanDegrees", StraightenPlanDegrees);
                this.Set(prefix + "StraightenNeighbourMm", StraightenNeighbourMm);
                this.Set(prefix + "StraightenMaxShiftMm", StraightenMaxShiftMm);
            }
            // Migrate does not save; Load saves once the following step raises the version to 2.
            MepSettingsVersion = 1;
            Log.Info("Settings: the shared duct / tray / conduit settings were copied into each system's own (0.39.0).");
        }

        private void Set(string name, object value)
        {
            // Looks up the public property by name and assigns the boxed value, whose runtime type
            // must match the property type, here double or bool.
            typeof(FitSettings).GetProperty(name).SetValue(this, value);
        }

        // <summary>
        // Puts back to its default every number in a loaded settings.xml that is NaN, infinite,
        // or - where the default is above zero - negative or more than a thousand times the default,
        // and every string longer than 20000 characters.
        // </summary>
        // <param name="s">The loaded settings.</param>
        // <returns>The same reference s, or fresh defaults when s is null.</returns>
        internal static FitSettings Sane(FitSettings s)
        {
            if (s == null) return new FitSettings();
            // A fresh instance supplies each property's initializer value, which serves both as
            // the reference for the range test and as the replacement.
            var defaults = new FitSettings();
            // GetProperties returns only public properties, so private members such as FilePath
            // are not visited.
            foreach (var prop in typeof(FitSettings).GetProperties())
            {
                if (!prop.CanRead || !prop.CanWrite) continue;
                if (prop.GetIndexParameters().Length != 0) continue;
                object value = prop.GetValue(s);
                object onDefault = prop.GetValue(defaults);
                bool off = false;
                switch (value)
                {
                    // Example: InlierToleranceMm defaults to 5.0, so a loaded 5000 is kept and
                    // 5000.1 or -1 is reset to 5.0. A default of 0, as for the search radii, turns
                    // off the range test and leaves only the NaN and infinity checks.
                    case double number when onDefault is double defaultNumber:
                        off = double.IsNaN(number) || double.IsInfinity(number) || (defaultNumber > 0.0 && (number < 0.0 || number > defaultNumber * 1000.0));
                        break;
                    // The limit is computed as a long so that defaultInt times 1000 cannot
                    // overflow int. Example: BoxCornerMinPoints defaults to 3, so 3000 is kept and
                    // 3001 is reset. MaxPoints also has a fixed window of 1000 to 5,000,000,
                    // tighter than its 1000-times limit of 100,000,000. A default of 0 or below,
                    // as for FastWallPatternLayer at -1, skips the general test.
                    case int _ when onDefault is int:
                        int i = (int)value;
                        int defaultInt = (int)onDefault;
                        off = (defaultInt > 0 && (i < 0 || i > defaultInt * 1000L)) || (prop.Name == "MaxPoints" && (i < 1000 || i > 5000000));
                        break;
                    default:
                        // Bools, lists and null values fall through unchanged; a null string does
                        // not match the pattern and is kept.
                        if (value is string str)
                        {
                            off = str.Length > 20000;
                        }
                        break;
                }
                if (!off) continue;
                // Strings are logged by length rather than by content, and numbers are formatted
                // with the invariant culture.
                Log.Warn(string.Format("settings.xml: {0} = {1} is out of range; the default {2} is used.", prop.Name, (value is string text) ? text.Length.ToString() + " characters" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), onDefault));
                // Writes into s itself, so the caller's object is changed in place.
                prop.SetValue(s, onDefault);
            }
            return s;
        }

        // Saves this to settings.xml, keeping the previous file as settings.xml.bak. A failure is logged, not thrown.
        public void Save()
        {
            try
            {
                // Runs before any file work, so the units mode is applied even when the write
                // below fails.
                LengthUnits.UnitMode(LengthUnits.NormalizeUnitMode(UnitsMode));
                Directory.CreateDirectory(StoragePaths.PanelDataFolder());
                // Created outside the lock; only the file operations are serialized.
                var serializer = new XmlSerializer(typeof(FitSettings));
                lock (FileSync)
                {
                    // Write to a temporary file and swap it into place once flushed, so settings.xml is never half-written.
                    string tempPath = FilePath + ".tmp";
                    // File.Create overwrites any .tmp left over from an earlier interrupted save.
                    using (FileStream fileStream = File.Create(tempPath))
                    {
                        serializer.Serialize(fileStream, this);
                        // Flush(true) pushes the data through the operating system buffers to disk
                        // before the file is swapped in.
                        fileStream.Flush(true);
                    }
                    if (File.Exists(FilePath))
                    {
                        try
                        {
                            // File.Replace moves the temp file onto settings.xml and renames the
                            // old settings.xml to settings.xml.bak in one call; this is the only
                            // path that refreshes the backup ReadFile restores from.
                            File.Replace(tempPath, FilePath, FilePath + ".bak", ignoreMetadataErrors: true);
                        }
                        catch (IOException ex)
                        {
                            Log.Info("Save settings: swap refused (" + ex.Message + "), copied over");
                            // On an IOException the temp content is copied over settings.xml
                            // instead, and .bak stays as it was; other exception types go to the
                            // outer catch.
                            File.Copy(tempPath, FilePath, overwrite: true);
                            File.Delete(tempPath);
                        }
                    }
                    else
                    {
                        // On the first save there is nothing to back up, so the temp file is
                        // simply renamed.
                        File.Move(tempPath, FilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so callers such as Load's migrations carry on with the
                // in-memory values even when the file was not updated.
                Log.LogError(ex, "Save settings");
            }
        }

        public double InlierToleranceMm { get; set; } = 5.0;

        public string EngineExecutable { get; set; } = "";

        public string EngineArguments { get; set; } = "";

        public string EngineWorkingDirectory { get; set; } = "";

        public double SnapAngleDegrees { get; set; } = 2.0;

        public double PointSpacingMm { get; set; } = 3.0;
        public int MaxPoints { get; set; } = 100000;
        public double PipeCorridorRadiusMm { get; set; } = 300.0;
        public double PipeEndExtensionMm { get; set; } = 100.0;
        public string PipeConfigFile { get; set; } = "";
        public double AdjustMepStepMm { get; set; } = 10.0;
        public double CustomPipeSearchRadiusMm { get; set; } = 50.0;
        public double TrimShiftMaxMm { get; set; } = 50.0;
        /// <summary>
        /// Migrate copies this flag into the Straighten flag of the rectangular systems only.
        /// </summary>
        public bool StraightenRuns { get; set; } = true;
        public double StraightenLevelDegrees { get; set; } = 2.0;
        public double StraightenPlanDegrees { get; set; } = 1.0;
        public double StraightenNeighbourMm { get; set; } = 50.0;
        public double StraightenMaxShiftMm { get; set; } = 50.0;
        public double CustomRoundDuctSearchRadiusMm { get; set; } = 600.0;
        public double CustomConduitSearchRadiusMm { get; set; } = 60.0;
        public double CustomPipePointSpacingMm { get; set; } = 2.0;
        /// <summary>
        /// This value and the other shared FastPipe values, MepSizeMatchToleranceMm, MepSizeStepMm
        /// and the shared Straighten values, are what Migrate copies into each system's own
        /// properties.
        /// </summary>
        public double FastPipeSeedRadiusMm { get; set; } = 400.0;
        public double FastPipeMaxGapMm { get; set; } = 500.0;
        public double FastPipeThinEndPercent { get; set; } = 15.0;
        public double FastPipeMaxLengthMm { get; set; } = 30000.0;
        public double RibbonButtonMinWidth { get; set; } = 56.0;
        public string PipeSizeMode { get; set; } = "Rounded";
        public string RoundDuctSizeMode { get; set; } = "Rounded";
        public double RoundDuctExactSizeMatchMm { get; set; } = 1.5;
        public double RoundDuctExactSizeStepMm { get; set; } = 1.0;
        public double RoundDuctExactSizeStepInches { get; set; } = 0.125;
        public string RectDuctSizeMode { get; set; } = "Rounded";
        public double RectDuctExactSizeMatchMm { get; set; } = 1.5;
        public double RectDuctExactSizeStepMm { get; set; } = 1.0;
        public double RectDuctExactSizeStepInches { get; set; } = 0.125;
        public string CableTraySizeMode { get; set; } = "Rounded";
        public double CableTrayExactSizeMatchMm { get; set; } = 1.5;
        public double CableTrayExactSizeStepMm { get; set; } = 1.0;
        public double CableTrayExactSizeStepInches { get; set; } = 0.125;
        public string ConduitSizeMode { get; set; } = "ExistingOnly";
        public double ConduitExactSizeMatchMm { get; set; } = 1.5;
        public double ConduitExactSizeStepMm { get; set; } = 1.0;
        public double ConduitExactSizeStepInches { get; set; } = 0.125;
        public double PipeSizeRoundToleranceMm { get; set; } = 3.0;
        public double PipeSizeRoundTolerancePercent { get; set; } = 3.0;
        public double PipeSizeRoundStepMm { get; set; } = 5.0;
        public double PipeSizeRoundStepInches { get; set; } = 0.25;
        public double PipeSizeMatchToleranceMm { get; set; } = 1.5;
        public double PipeSizeStepMm { get; set; } = 1.0;
        public double PipeSizeStepInches { get; set; } = 0.0625;
        public double MepSizeMatchToleranceMm { get; set; } = 5.0;
        public double MepSizeStepMm { get; set; } = 10.0;
        public double RoundDuctSizeMatchPercent { get; set; } = 2.0;

        public bool PipeStraighten { get; set; } = true;
        public string LastBeamTypeName { get; set; } = "";

        public string SupportSystem { get; set; } = "Round";

        public string SupportKind { get; set; } = "Hanging";

        public string SupportType { get; set; } = "round-clevis";

        public bool SupportUseCloud { get; set; } = true;

        public bool SupportUBolt { get; set; } = true;

        public string SupportSteel { get; set; } = "";

        public bool BeamDisallowJoin { get; set; } = true;
        public double AdjustBeamStepMm { get; set; } = 10.0;
        public double AdjustBeamRollDegrees { get; set; } = 5.0;
        #region Doors
        public string LastDoorKind { get; set; } = "";

        public double DoorCutHeightMm { get; set; } = 1000.0;

        /// <summary>
        /// Stored as one comma-separated string, so Sane only checks its length, which must not
        /// exceed 20000 characters.
        /// </summary>
        public string DoorStandardWidthsMm { get; set; } = "700, 750, 800, 850, 900, 1000, 1200, 1400, 1500, 1600, 1800";
        public string DoorStandardHeightsMm { get; set; } = "2000, 2100, 2200, 2400";

        public double DoorSnapToleranceMm { get; set; } = 10.0;
        #endregion
        public string PointInfoUnits { get; set; } = "Project";
        public double PipeStraightenLevelDegrees { get; set; } = 2.0;
        public double PipeStraightenPlanDegrees { get; set; } = 1.0;
        public double PipeStraightenNeighbourMm { get; set; } = 50.0;
        public double PipeStraightenMaxShiftMm { get; set; } = 50.0;
        public double RoundDuctFastSeedRadiusMm { get; set; } = 400.0;
        public double RoundDuctFastMaxGapMm { get; set; } = 500.0;
        public double RoundDuctFastThinEndPercent { get; set; } = 15.0;
        public double RoundDuctFastMaxLengthMm { get; set; } = 30000.0;
        public double RoundDuctSizeMatchToleranceMm { get; set; } = 5.0;
        public double RoundDuctSizeStepMm { get; set; } = 10.0;
        public double RoundDuctSizeStepInches { get; set; } = 1.0;
        /// <summary>
        /// Forced to true by Load's version-2 step, as is ConduitStraighten.
        /// </summary>
        public bool RoundDuctStraighten { get; set; } = true;
        public double RoundDuctStraightenLevelDegrees { get; set; } = 2.0;
        public double RoundDuctStraightenPlanDegrees { get; set; } = 1.0;
        public double RoundDuctStraightenNeighbourMm { get; set; } = 50.0;
        public double RoundDuctStraightenMaxShiftMm { get; set; } = 50.0;
        public double RectDuctFastSeedRadiusMm { get; set; } = 400.0;
        public double RectDuctFastMaxGapMm { get; set; } = 500.0;
        public double RectDuctFastThinEndPercent { get; set; } = 15.0;
        public double RectDuctFastMaxLengthMm { get; set; } = 30000.0;
        public double RectDuctSizeMatchToleranceMm { get; set; } = 5.0;
        public double RectDuctSizeStepMm { get; set; } = 10.0;
        public double RectDuctSizeStepInches { get; set; } = 1.0;
        public bool RectDuctStraighten { get; set; } = true;
        public double RectDuctStraightenLevelDegrees { get; set; } = 2.0;
        public double RectDuctStraightenPlanDegrees { get; set; } = 1.0;
        public double RectDuctStraightenNeighbourMm { get; set; } = 50.0;
        public double RectDuctStraightenMaxShiftMm { get; set; } = 50.0;
        public double CableTrayFastSeedRadiusMm { get; set; } = 400.0;
        public double CableTrayFastMaxGapMm { get; set; } = 500.0;
        public double CableTrayFastThinEndPercent { get; set; } = 15.0;
        public double CableTrayFastMaxLengthMm { get; set; } = 30000.0;
        public double CableTraySizeMatchToleranceMm { get; set; } = 5.0;
        public double CableTraySizeStepMm { get; set; } = 10.0;
        public double CableTraySizeStepInches { get; set; } = 1.0;
        public bool CableTrayStraighten { get; set; } = true;
        public double CableTrayStraightenLevelDegrees { get; set; } = 2.0;
        public double CableTrayStraightenPlanDegrees { get; set; } = 1.0;
        public double CableTrayStraightenNeighbourMm { get; set; } = 50.0;
        public double CableTrayStraightenMaxShiftMm { get; set; } = 50.0;
        public double ConduitFastSeedRadiusMm { get; set; } = 400.0;
        public double ConduitFastMaxGapMm { get; set; } = 500.0;
        public double ConduitFastThinEndPercent { get; set; } = 15.0;
        public double ConduitFastMaxLengthMm { get; set; } = 30000.0;
        public double ConduitSizeMatchToleranceMm { get; set; } = 5.0;
        public double ConduitSizeStepMm { get; set; } = 10.0;
        public double ConduitSizeStepInches { get; set; } = 1.0;
        public bool ConduitStraighten { get; set; } = true;
        public double ConduitStraightenLevelDegrees { get; set; } = 2.0;
        public double ConduitStraightenPlanDegrees { get; set; } = 1.0;
        public double ConduitStraightenNeighbourMm { get; set; } = 50.0;
        public double ConduitStraightenMaxShiftMm { get; set; } = 50.0;
        public string BoxCategory { get; set; } = "";
        public string BoxFamilyName { get; set; } = "";
        public string BoxWidthParameter { get; set; } = "W";
        public string BoxDepthParameter { get; set; } = "D";
        public string BoxHeightParameter { get; set; } = "H";
        public string CylBoxDiameterParameter { get; set; } = "";
        public string CylBoxHeightParameter { get; set; } = "";
        public string CylBoxCategory { get; set; } = "";
        public string CylBoxFamilyName { get; set; } = "";
        public double BoxRoundStepMm { get; set; } = 5.0;
        public double BoxRoundStepInches { get; set; } = 0.25;
        public double BoxSnapAngleDegrees { get; set; } = 1.0;
        public string BoxFaceMode { get; set; } = "ScanThenClicks";
        public double BoxFaceNoiseMm { get; set; } = 10.0;
        public double BoxPlaneSearchFrontMm { get; set; } = 40.0;
        public double BoxPlaneSearchBehindMm { get; set; } = 120.0;
        public bool BoxCheckCorners { get; set; } = true;
        public double BoxCornerRadiusMm { get; set; } = 40.0;
        public int BoxCornerMinPoints { get; set; } = 3;
        public bool BoxSnapEdges { get; set; } = true;
        public double BoxEdgeSearchMm { get; set; } = 60.0;
        public double BoxFaceRelaxFactor { get; set; } = 2.0;
        public string LastSurfaceKind { get; set; } = "Floor";
        public string LastTransferTemplate { get; set; } = "";
        public bool ChooseMepOptions { get; set; } = true;
        public string UnitsMode { get; set; } = "Auto";
        public double Section3DHalfDepthMm { get; set; } = 300.0;
        public double Section3DMarginMm { get; set; } = 300.0;
        public bool Section3DTurnView { get; set; } = true;
        public bool CheckForUpdates { get; set; } = true;
        /// <summary>
        /// Sane skips lists, so neither the length nor the entries of this list are checked.
        /// </summary>
        public List<string> MepRunMemory { get; set; } = new List<string>();
        public bool TransferDeleteInPlace { get; set; } = true;
        public double FastWallDefaultThicknessMm { get; set; } = 200.0;
        public double FastWallMaxThicknessMm { get; set; } = 700.0;
        public double FastWallMaxGapMm { get; set; } = 1500.0;
        public double FastWallSnapLevelMm { get; set; } = 50.0;
        public double FastWallThicknessRoundMm { get; set; } = 1.0;
        public double FastWallThicknessRoundInches { get; set; } = 0.125;
        public double FastWallPointSpacingMm { get; set; } = 15.0;
        public double FastWallFaceToleranceMm { get; set; } = 15.0;
        public double FastWallMinThicknessMm { get; set; } = 40.0;
        public double FastWallMaxLengthMm { get; set; } = 30000.0;
        public double FastWallVerticalGapMm { get; set; } = 250.0;
        public double FastWallMinFaceHeightMm { get; set; } = 300.0;
        public double FastWallGapReadDepthMm { get; set; } = 600.0;
        public double FastWallClickClearanceMm { get; set; } = 15.0;
        public int FastWallFaceMinPoints { get; set; } = 30;
        public double FastWallSeedRadiusMm { get; set; } = 350.0;
        public double FastWallMaxTiltDegrees { get; set; } = 5.0;
        public string ColorGroupBy { get; set; } = "Family";
        public string ColorFilterPrefix { get; set; } = "";
        public string ColorFilterStyle { get; set; } = "";
        public string ColorCategoryStyle { get; set; } = "";
        public double ColumnReadRadiusMm { get; set; } = 1000.0;
        public double ColumnMaxSizeMm { get; set; } = 2000.0;
        public double ColumnDrawSnapMm { get; set; } = 50.0;
        public double ColumnFaceToleranceMm { get; set; } = 15.0;
        public double ColumnReadDepthMm { get; set; } = 600.0;
        public double ColumnVerticalGapMm { get; set; } = 250.0;
        public string ColumnCategory { get; set; } = "Structural";
        public string ColumnFamily { get; set; } = "";
        public string ColumnWidthParam { get; set; } = "";
        public string ColumnDepthParam { get; set; } = "";
        public double ColumnRoundStepMm { get; set; } = 5.0;
        public double ColumnRoundStepInches { get; set; } = 1.0;
        public bool ColumnSuggest { get; set; } = true;
        public double ColumnSuggestToleranceMm { get; set; } = 10.0;
        public string ColumnNamePrefix { get; set; } = "C";
        public string ColumnNameSeparator { get; set; } = "-";
        public string ColumnNameUnitSeparator { get; set; } = "-";
        public string ColumnNameUnit { get; set; } = "mm";
        public bool ColumnNameShowUnit { get; set; } = true;
        public string ColumnBaseLevel { get; set; } = "";
        public bool ColumnBaseFromScan { get; set; } = true;
        public string ColumnTopLevel { get; set; } = "";
        public bool ColumnTopFromScan { get; set; } = true;
        public bool FastWallAskOptions { get; set; } = true;
        public string FastWallTypeMode { get; set; } = "Exact";
        public string FastWallPatternRoles { get; set; } = "";
        /// <summary>
        /// The default is -1, so Sane applies no range test and accepts any int.
        /// </summary>
        public int FastWallPatternLayer { get; set; } = -1;
        public double FastWallPatternToleranceMm { get; set; } = 5.0;
        public string FastWallSourceType { get; set; } = "";
        public string FastWallNamePrefix { get; set; } = "Wall";
        public string FastWallNameSeparator { get; set; } = "-";
        public string FastWallNameUnitSeparator { get; set; } = "-";
        public string FastWallNameUnit { get; set; } = "mm";
        public bool FastWallNameShowUnit { get; set; } = true;
        public string FastWallBaseLevel { get; set; } = "";
        public bool FastWallBaseOffsetFromScan { get; set; } = true;
        public bool FastWallTopOffsetFromScan { get; set; } = true;
        public string FastWallTopLevel { get; set; } = "";
        public string FastWallLocationLine { get; set; } = "WallCenterline";
        public bool FastWallRoomBounding { get; set; } = true;
        public bool FastWallJoinEnds { get; set; } = true;
        public string FastWallComments { get; set; } = "";
        public string FastWallMark { get; set; } = "";
        public double SurfaceMinPointSpacingMm { get; set; } = 50.0;
        public double SurfaceCheckMm { get; set; } = 5.0;
        public double FastSurfaceToleranceMm { get; set; } = 20.0;
        public int FastSurfaceMaxPoints { get; set; } = 2000;
        public double FastSurfaceCellMm { get; set; } = 250.0;
        public double FastSurfaceWindowM { get; set; } = 8.0;
        /// <summary>
        /// The default is 0.15, so Sane's upper limit here is 150.
        /// </summary>
        public double FastSurfaceSlope { get; set; } = 0.15;
        public double FastSurfaceThresholdMm { get; set; } = 100.0;
        public double FastSurfaceReadSpacingMm { get; set; } = 50.0;
        public double FastSurfaceFloorBandMm { get; set; } = 500.0;
        public double FastSurfaceEdgeClearanceMm { get; set; } = 100.0;
        public double FastSurfaceSlopeBandM { get; set; } = 0.5;
        public double FastSurfaceNoiseBandMm { get; set; } = 50.0;
        public double FastSurfaceLowOutlierMm { get; set; } = 500.0;
        public double FastSurfaceMarginM { get; set; } = 1.0;
        /// <summary>
        /// Load's version-4 step turns a stored Urban into Auto.
        /// </summary>
        public string FastSurfacePreset { get; set; } = "Auto";
        public string FastSurfaceAccuracy { get; set; } = "Auto";
        /// <summary>
        /// With a default of 0.05, Sane resets values above 50 or below 0.
        /// </summary>
        public double FilterCopyOffsetMm { get; set; } = 0.05;

        public bool PickWithoutHighlight { get; set; } = true;
        public bool TelemetryEnabled { get; set; } = true;
        public string BatchJoinPairs { get; set; } = "";

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor. The property initializers run on
        /// each construction, giving Sane its defaults and giving absent XML elements their values.
        /// </summary>
        public FitSettings()
        {
        }
    }
}
