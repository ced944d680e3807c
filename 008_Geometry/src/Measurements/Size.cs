/*
 * Immutable triple of value, tolerance and nominal; SizeLookup.FindNearest matches on the nominal,
 * while FitFinder's closeness check compares the value.
 */
namespace Measurements
{
    public sealed class Size
    {
        private readonly double value;

        private readonly double tolerance;

        private readonly double nominal;

        public double Value() => this.value;

        public double Tolerance() => this.tolerance;

        public double Nominal() => this.nominal;

        public Size(double value, double tolerance, double nominal)
        {
            this.value = value;
            this.tolerance = tolerance;
            this.nominal = nominal;
        }
    }
}
