/*
 * Groups tunable numeric limits as public mutable fields with preset defaults, so a caller can
 * create one and override single values before use.
 */
namespace BoxFitting
{
    public sealed class DetectionThresholds
    {
        public double MaxAngle = 1.0;
        public double MinWidth = 0.6;
        public double NoiseTolerance = 0.015;
        public double StepSize = 0.015;
        public double ProbeDistance = 0.1;
        public double MaxRange = 2.0;
        public double MinHeight = 0.5;
        public double MinDepth = 0.25;
        public double EdgeMargin = 0.05;
    }
}
