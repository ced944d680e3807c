/*
 * Holds mutable tuning values for cluster analysis: bin counts, angular gaps, fractions,
 * tolerances and minimum sample counts, each with a default.
 */
namespace BoxFitting
{
    public sealed class ClusterOptions
    {
        public int AnalysisBins = 12;
        public double MaxGapDegrees = 15.0;
        public double MinimumSeparation = 3.0;
        public double OutlierFraction = 0.25;
        public double ConfidenceLevel = 0.6;
        public double ResidualTolerance = 0.04;
        public double ClusterWidth = 3.0;
        public double AcceptanceRatio = 0.6;
        public double Epsilon = 0.02;
        public int MinimumSamples = 30;
    }
}
