/*
 * Keeps a support's sizes in millimetres as public fields. From the run width and clear height it
 * derives the channel's width, depth and thickness, its name code, and a bolt count. The sizes
 * round-trip through comma-separated text of eight numbers: ToString writes them in a fixed order,
 * and Parse reads them back by position and clamps each one. Copy makes a duplicate through that
 * round trip.
 */
using System;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace WindowGeometry
{
    /// <summary>
    /// A support's dimensions, in millimetres, with the sizes offered for each.
    /// A value that is missing or negative when parsed falls back to its default.
    /// </summary>
    public sealed class SupportDimensions
    {
        public double BaseOffset;
        public double StrutSpacing, ChannelKind;
        /// <summary>
        /// These field defaults match the fallbacks Parse uses.
        /// </summary>
        public double ChannelHeight = 41.0, ClearHeight = 40, PostWidth = 10, BarLength = 80, RunWidth = 100;

        public static readonly double[] RodSizes = { 0, 8, 10, 12, 16, 20 };
        public static readonly double[] ChannelHeights = { 21, 41, 62, 82 };
        public static readonly double[] ClearHeights = { 30, 40, 50, 63 };
        public static readonly double[] PlateThicknesses = { 8, 10, 12, 16 };
        public static readonly double[] RunWidths = { 80, 100, 120, 150 };
        public static readonly double[] BarLengths = { 0, 150, 200, 250, 300 };
        public static readonly double[] StrutSpacings = { 0, 1, 2, 3 };
        public static readonly double[] SpanSizes = { 80, 100, 125, 150 };

        /// <summary>
        /// A run width of 80 or less picks the smaller channel. For example, a run width of 100
        /// gives width 50, depth 20 and thickness 2, so FormatCode writes C100x50x20x2; a run width
        /// of 150 gives thickness 2.5, written as C150x50x20x2.5.
        /// </summary>
        public double ChannelWidth() => RunWidth <= 80 ? 40 : 50;
        public double ChannelDepth() => RunWidth <= 80 ? 15 : 20;
        public double ChannelThickness() => RunWidth >= 150 ? 2.5 : 2;

        /// <summary>The channel's name code: run width x channel width x depth x thickness.</summary>
        public string FormatCode() => string.Format(CultureInfo.InvariantCulture, "C{0:0}x{1:0}x{2:0}x{3:0.#}",
            RunWidth, ChannelWidth(), ChannelDepth(), ChannelThickness());
        /// <summary>
        /// Steps on the clear height: 63 and up gives 6, 50 up to 63 gives 5, 40 up to 50 gives 4,
        /// and anything lower gives 3. The default of 40 gives 4.
        /// </summary>
        public double BoltCount() => ClearHeight >= 63 ? 6 : ClearHeight >= 50 ? 5 : ClearHeight >= 40 ? 4 : 3;
        /// <summary>
        /// Writes the eight values in the order Parse reads them, in the invariant culture with at
        /// most three decimals, so 12.3456 becomes 12.346.
        /// </summary>
        public override string ToString() => string.Join(",",
            new[] { BaseOffset, ChannelHeight, ClearHeight, PostWidth, BarLength, StrutSpacing, ChannelKind, RunWidth }
            .Select(value => value.ToString("0.###", CultureInfo.InvariantCulture)));

        public static SupportDimensions Parse(string text)
        {
            double[] values = (text ?? "").Split(',')
                .Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : double.NaN)
                .ToArray();
            SupportDimensions result = new SupportDimensions();
            // A position past the end, an unparsable part (NaN) or a negative number takes the
            // fallback. For example, Parse("5,10") gives BaseOffset 5, ChannelHeight Max(21, 10) =
            // 21, and defaults for the rest.
            double Value(int index, double fallback) => index < values.Length && !double.IsNaN(values[index]) && values[index] >= 0 ? values[index] : fallback;
            result.BaseOffset = Value(0, 0);
            result.ChannelHeight = Math.Max(21, Value(1, 41));
            result.ClearHeight = Math.Max(30, Value(2, 40));
            result.PostWidth = Math.Max(6, Value(3, 10));
            result.BarLength = Math.Max(50, Value(4, 80));
            result.StrutSpacing = Value(5, 0);
            // Math.Min caps the channel kind at 3, unlike the floors above.
            result.ChannelKind = Math.Min(3, Value(6, 0));
            result.RunWidth = Math.Max(80, Value(7, 100));
            return result;
        }

        /// <summary>
        /// Copies through text, so the values are rounded to three decimals and clamped again on
        /// the way.
        /// </summary>
        public SupportDimensions Copy() => SupportDimensions.Parse(ToString());
    }
}
