/*
 * Holds an immutable snapshot of the pipe size settings for one document. Create maps the saved
 * mode name to one of three modes and converts the tolerances and the rounding step to internal
 * units. It takes the inch or millimetre step depending on the document's pipe size units.
 * AllowsNewSizes and ToString let callers tell whether a size not yet in the document may be
 * created.
 */
using System;
using App.Commands;
using Autodesk.Revit.DB;
using TormeTia.Revit.Infrastructure;

namespace WindowGeometry
{
    /// <summary>How a fitting tool picks a pipe size: round to a step, match
    /// exactly, or use only the sizes that already exist.</summary>
    public sealed class PipeSizeRule
    {
        /// <summary>
        /// Saved mode names, which Create compares without regard to case.
        /// </summary>
        public const string RoundedMode = "Rounded";
        public const string ExactMode = "Exact";
        public const string ExistingOnlyMode = "ExistingOnly";

        private PipeSizeRule(string mode, double matchTolerance, double roundTolerancePercent, double roundStep, bool useInches)
        {
            Mode = mode;
            MatchToleranceMm = matchTolerance;
            RoundTolerancePercent = roundTolerancePercent;
            RoundStepMm = roundStep;
            UseInches = useInches;
        }

        public string Mode { get; }

        /// <summary>
        /// Holds a converted length, not the raw millimetre setting; ToString converts it back.
        /// </summary>
        public double MatchToleranceMm { get; }

        /// <summary>
        /// A percentage stored as given; zero in Exact mode.
        /// </summary>
        public double RoundTolerancePercent { get; }

        public double RoundStepMm { get; }

        public bool UseInches { get; }

        public bool AllowsNewSizes
        {
            // False only for ExistingOnly.
            get { return Mode != ExistingOnlyMode; }
        }

        public static PipeSizeRule Create(FitSettings settings, Document doc)
        {
            // Null or unknown names fall back to Rounded, e.g. "exact" gives Exact and "" gives
            // Rounded.
            string mode = string.Equals(settings.PipeSizeMode, ExactMode, StringComparison.OrdinalIgnoreCase)
                ? ExactMode
                : string.Equals(settings.PipeSizeMode, ExistingOnlyMode, StringComparison.OrdinalIgnoreCase)
                    ? ExistingOnlyMode
                    : RoundedMode;
            bool useInches = UnitConversion.UsesImperialPipeSize(doc);
            // Exact mode reads its own tolerance and step settings and has no percentage
            // tolerance.
            if (mode == ExactMode)
            {
                return new PipeSizeRule(mode,
                    UnitConversion.ToInternalMillimeters(settings.PipeSizeMatchToleranceMm),
                    0d,
                    useInches
                        ? UnitConversion.ToInternalInches(settings.PipeSizeStepInches)
                        : UnitConversion.ToInternalMillimeters(settings.PipeSizeStepMm),
                    useInches);
            }
            // Rounded and ExistingOnly share the rounding settings and differ only through
            // AllowsNewSizes.
            return new PipeSizeRule(mode,
                UnitConversion.ToInternalMillimeters(settings.PipeSizeRoundToleranceMm),
                settings.PipeSizeRoundTolerancePercent,
                useInches
                    ? UnitConversion.ToInternalInches(settings.PipeSizeRoundStepInches)
                    : UnitConversion.ToInternalMillimeters(settings.PipeSizeRoundStepMm),
                useInches);
        }

        public override string ToString()
        {
            if (!AllowsNewSizes)
            {
                return "size mode ExistingOnly: the nearest existing size, never a new one";
            }
            // Lengths are shown in millimetres with at most three decimals. With inch sizing the
            // step is shown the same way and " (inches)" is appended.
            string format = "size mode {0}: an existing size within max({1:0.###} mm, {2:0.###} %), otherwise a new size rounded to {3:0.###} mm{4}";
            return string.Format(format,
                Mode,
                UnitConversion.FromInternalMillimeters(MatchToleranceMm),
                RoundTolerancePercent,
                UnitConversion.FromInternalMillimeters(RoundStepMm),
                UseInches ? " (inches)" : "");
        }
    }
}
