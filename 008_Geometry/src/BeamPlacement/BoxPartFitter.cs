using System.Collections.Generic;
using Geometry;

namespace BeamPlacement
{
    /// <summary>
    /// These are the default fitting ratios. The fields are public and mutable, so each caller
    /// should use its own instance.
    /// </summary>
    public sealed class FitDefaults
    {
        public double ShapeWeight = 0.6;
        public double EdgeRatio = 0.3;
        public double Coverage = 0.85;
        public double Threshold = 0.5;
        public double Scale = 1.0;
        public double Margin = 0.3;
        public double MaxRatio = 1.5;
    }


    public sealed class FitResult
    {
        public bool IsFitted;
        public string Status;
        public SectionMode Defaults;
        public Vector3D Center;
        public Vector3D Target;
        public bool IsValid = false;
        public bool IsConverged;
        public List<string> Warnings = new List<string>();
        public List<Vector3D> Points = new List<Vector3D>();
        public List<string> EstimateLog = new List<string>();
        public Candidate Settings;

        /// <summary>
        /// This is the straight-line distance between Center and Target. It is zero when both are
        /// left at their default value.
        /// </summary>
        public double Distance() => (this.Target - this.Center).Length();

        /// <summary>
        /// Marks the result as estimated and records the note twice: raw in Warnings and with an
        /// "estimated: " prefix in EstimateLog. Each call appends again, so duplicate notes repeat.
        /// </summary>
        public void MarkEstimated(string note)
        {
            this.Defaults = SectionMode.Estimated;

            this.Warnings.Add(note);
            this.EstimateLog.Add("estimated: " + note);
        }
    }
}
