/*
 * Holds two helpers. Log appends timestamped lines to a daily file and passes errors on to
 * Host.TrackError. FittingOptions reads fitting settings for one MEP kind from a shared
 * FitSettings object. For pipes it returns the pipe properties directly, while for other kinds it
 * looks up a property named prefix plus field by reflection, so FitSettings must define each such
 * property with the matching type.
 */
using System;
using System.IO;
using App.Commands;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Infrastructure;

namespace WindowGeometry
{
    /// <summary>
    /// WriteLock serializes writes from any thread, and a failed write is swallowed.
    /// </summary>
    public static class Log
    {
        private static readonly object WriteLock = new object();

        /// <summary>
        /// A new file starts each local calendar day, named from the local date.
        /// </summary>
        public static string LogFilePath => Path.Combine(StoragePaths.LogFolder(), "TormeTia-" + DateTime.Now.ToString("yyyyMMdd") + ".log");

        public static void Info(string message) { Write("INFO", message); }

        public static void Warn(string message) { Write("WARN", message); }

        public static void LogError(Exception ex, string context = null)
        {
            // The exception's ToString carries its type, message, inner exceptions and stack
            // trace.
            Write("ERROR", (context == null ? "" : context + ": ") + ex);
            // Runs even when the file write failed.
            Host.TrackError(ex, context);
        }

        private static void Write(string level, string message)
        {
            try
            {
                lock (WriteLock)
                {
                    Directory.CreateDirectory(StoragePaths.LogFolder());
                    File.AppendAllText(LogFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine);
                }
            }
            catch { /* logging must never break the tool */ }
        }
    }

    /// <summary>Reader/writer adapter for one kind (pipe/duct/tray/conduit).</summary>
    public sealed class FittingOptions
    {
        private readonly FitSettings _settings;
        private readonly string _prefix;

        public FittingOptions(FitSettings settings, MepKind kind)
        {
            _settings = settings;
            // Any kind other than these four, pipe included, gets a null prefix and so reads the
            // pipe settings.
            _prefix = kind == MepKind.RoundDuct ? "RoundDuct"
                : kind == MepKind.RectDuct ? "RectDuct"
                : kind == MepKind.Conduit ? "Conduit"
                : kind == MepKind.CableTray ? "CableTray" : null;
        }

        /// <summary>Pipe: reader names. Other kinds: prefix + name.</summary>
        public bool IsPipe => _prefix == null;

        /// <summary>
        /// For RectDuct this reads the property RectDuctFastSeedRadiusMm, while for pipe it returns
        /// FastPipeSeedRadiusMm.
        /// </summary>
        public double SeedRadiusMm => Get("FastSeedRadiusMm", _settings.FastPipeSeedRadiusMm);

        public double MaxGapMm => Get("FastMaxGapMm", _settings.FastPipeMaxGapMm);

        public double ThinEndPercent => Get("FastThinEndPercent", _settings.FastPipeThinEndPercent);

        public double MaxLengthMm => Get("FastMaxLengthMm", _settings.FastPipeMaxLengthMm);

        public double SizeMatchToleranceMm => Get("SizeMatchToleranceMm", _settings.MepSizeMatchToleranceMm);

        public double SizeStepMm => Get("SizeStepMm", _settings.MepSizeStepMm);

        /// <summary>
        /// Uses reflection for every kind; for pipe the property read is PipeStraighten.
        /// </summary>
        public bool Straighten => (bool)typeof(FitSettings).GetProperty((_prefix ?? "Pipe") + "Straighten").GetValue(_settings);

        public double StraightenLevelDegrees => Get("StraightenLevelDegrees", _settings.PipeStraightenLevelDegrees);

        public double StraightenPlanDegrees => Get("StraightenPlanDegrees", _settings.PipeStraightenPlanDegrees);

        public double StraightenNeighbourMm => Get("StraightenNeighbourMm", _settings.PipeStraightenNeighbourMm);

        public double StraightenMaxShiftMm => Get("StraightenMaxShiftMm", _settings.PipeStraightenMaxShiftMm);

        public string SizeMode
        {
            get
            {
                // Both reading and storing pass through NormalizeSizeMode, so only the three known
                // modes are ever returned or stored.
                return NormalizeSizeMode(_prefix == null
                    ? _settings.PipeSizeMode
                    : (string)typeof(FitSettings).GetProperty(_prefix + "SizeMode").GetValue(_settings));
            }
            set
            {
                if (_prefix == null) _settings.PipeSizeMode = NormalizeSizeMode(value);
                else
                    typeof(FitSettings).GetProperty(_prefix + "SizeMode")
                        .SetValue(_settings, NormalizeSizeMode(value));
            }
        }

        public double ExactSizeMatchMm => Get("ExactSizeMatchMm", _settings.PipeSizeMatchToleranceMm);

        public double ExactSizeStepMm => Get("ExactSizeStepMm", _settings.PipeSizeStepMm);

        public double SizeStepInches => Get("SizeStepInches", _settings.PipeSizeRoundStepInches);

        public double ExactSizeStepInches => Get("ExactSizeStepInches", _settings.PipeSizeStepInches);

        /// <summary>
        /// Matching ignores case, and anything else, null included, becomes "Rounded".
        /// </summary>
        public static string NormalizeSizeMode(string mode)
        {
            if (string.Equals(mode, "Exact", StringComparison.OrdinalIgnoreCase)) return "Exact";
            return string.Equals(mode, "ExistingOnly", StringComparison.OrdinalIgnoreCase) ? "ExistingOnly" : "Rounded";
        }

        private double Get(string field, double fallback)
        {
            // For non-pipe kinds, FitSettings must have a double property named prefix plus field,
            // or the lookup or cast fails.
            return _prefix == null ? fallback : (double)typeof(FitSettings).GetProperty(_prefix + field).GetValue(_settings);
        }
    }
}
