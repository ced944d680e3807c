/*
 * Formats millimetre lengths as fractional inches, feet and inches, or millimetres to one decimal,
 * always with invariant-culture digits. The inch forms first round to a whole count of
 * 1/denominator-inch units, away from zero, then split that count and reduce the fraction by the
 * greatest common divisor.
 */
using System;
using System.Globalization;

namespace Measurements
{
    public static class LengthFormatter
    {
        private const double MillimetersPerInch = 25.4; // mm per inch

        public static string ToFractionalInches(double millimeters, int denominator = 32)
        {
            // Example: 38.1 mm at denominator 32 is 48 units, so whole 1 and remainder 16; divisor
            // 16 reduces 16/32 to 1/2, giving 1 1/2". Below one inch the remainder keeps its sign,
            // so -12.7 mm gives -1/2".
            long units = (long)Math.Round(millimeters / MillimetersPerInch * (double)denominator, MidpointRounding.AwayFromZero);
            long whole = units / denominator;
            long remainder = units % denominator;
            if (remainder == 0L)
            {
                return whole.ToString(CultureInfo.InvariantCulture) + "\"";
            }

            long divisor = GreatestCommonDivisor(Math.Abs(remainder), denominator);
            string fraction = ((whole == 0L ? remainder : Math.Abs(remainder)) / divisor).ToString(CultureInfo.InvariantCulture) + "/" + (denominator / divisor).ToString(CultureInfo.InvariantCulture);
            return (whole == 0L ? "" : whole.ToString(CultureInfo.InvariantCulture) + " ") + fraction + "\"";
        }

        public static string ToFeetAndInches(double millimeters, int denominator = 8)
        {
            long units = (long)Math.Round(millimeters / MillimetersPerInch * (double)denominator, MidpointRounding.AwayFromZero);
            long unitsPerFoot = 12L * denominator;
            long feet = units / unitsPerFoot;
            // Leftover units go back to millimetres so ToFractionalInches can format them; 1000 mm
            // at denominator 8 is 315 units, 3 feet and 27 left, giving 3'-3 3/8".
            string inches = ToFractionalInches(units % unitsPerFoot * MillimetersPerInch / denominator, denominator);
            return feet.ToString(CultureInfo.InvariantCulture) + "'-" + inches;
        }

        public static string ToMillimeterText(double millimeters)
        {
            // 12.04 gives "12 mm" and 12.06 gives "12.1 mm"; the decimal shows only when the
            // rounded value is not whole.
            double rounded = Math.Round(millimeters, 1);
            return ((rounded == Math.Round(rounded) ? rounded.ToString("0", CultureInfo.InvariantCulture) : rounded.ToString("0.0", CultureInfo.InvariantCulture))) + " mm";
        }

        private static long GreatestCommonDivisor(long left, long right)
        {
            long remainder;
            for (; right != 0L; right = remainder)
            {
                remainder = left % right;
                left = right;
            }

            return left;
        }
    }
}
