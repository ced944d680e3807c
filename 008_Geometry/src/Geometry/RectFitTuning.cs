/*
 * Public fields with default margins, sample and pass counts, roll and tilt steps, angle limits
 * and a seed. There is no behavior.
 */
namespace Geometry {
    public sealed class RectFitTuning {
        public double ExtentMargin = 0.05;
        public double OffsetMargin = 0.05;
        public int SampleCount = 20;
        public double RollStep = 0.004;
        public double TiltStep = 0.003;
        public int AngleSteps = 24;
        public double MaxAngleDeg = 90.0;
        public int PassCount = 3;
        public int Seed = 12345;
    }
}
