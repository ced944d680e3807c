using System;

namespace RevitBoard.Checks
{
    /// <summary>
    /// The colour rules of a deviation map: the three bands and the heat scale.
    /// Colours are 0xRRGGBB. Partial: the measuring (ctor, Measure) that the add-in calls joins this
    /// class here in RevitBoard, as the Deviation window needs Heat too.
    /// </summary>
    public sealed partial class DeviationMath
    {
        /// <summary>0 within ±good, 1 within ±warn, 2 beyond.</summary>
        public static int Band(double mm, double goodMm, double warnMm)
        {
            double a = Math.Abs(mm);
            return a <= goodMm ? 0 : a <= warnMm ? 1 : 2;
        }

        /// <summary>Inside the element (−range, blue) through on it (0, green) to outside (+range, red);
        /// past the range the end colour holds.</summary>
        public static int Heat(double mm, double rangeMm)
        {
            double t = rangeMm > 0 ? Math.Max(-1, Math.Min(1, mm / rangeMm)) : Math.Sign(mm);
            double hue = 120 - 120 * t;                 // 240 blue .. 120 green .. 0 red
            double h = hue / 60, x = 1 - Math.Abs(h % 2 - 1);
            double r, g, b;
            if (h < 1) { r = 1; g = x; b = 0; }
            else if (h < 2) { r = x; g = 1; b = 0; }
            else if (h < 3) { r = 0; g = 1; b = x; }
            else { r = 0; g = x; b = 1; }
            return ((int)Math.Round(r * 255) << 16) | ((int)Math.Round(g * 255) << 8) | (int)Math.Round(b * 255);
        }
    }
}
