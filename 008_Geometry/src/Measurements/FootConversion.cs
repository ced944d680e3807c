/*
 * Converts lengths between millimetres and feet by the fixed 304.8 mm per foot; MmToFeet divides
 * by it and FeetToMm multiplies, so each undoes the other.
 */
namespace Measurements
{
    public static class FootConversion
    {
        // 1 foot = 304.8 millimetres (statute foot).
        public const double MillimetersPerFoot = 304.8;

        // Display helpers.
        public static double MmToFeet(double millimeters) => millimeters / FootConversion.MillimetersPerFoot;
        public static double FeetToMm(double feet) => feet * FootConversion.MillimetersPerFoot;
        public static double FeetToMils(double value) => value * 1000.0 / FootConversion.MillimetersPerFoot;
    }
}
