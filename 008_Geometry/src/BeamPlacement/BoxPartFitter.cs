/*
 * Holds the tuning values for a fit and the record that a fit produces. The record carries whether
 * the fit succeeded, its section mode, its start and end points, and the mirrored and rolled
 * flags. It also holds the placed candidate and lists of warnings, points and estimate notes.
 * MarkEstimated moves a result into the estimated mode.
 */
using System.Collections.Generic;
using Geometry;

namespace BeamPlacement
{
    public sealed class FitDefaults
    {
        public double LocalReach = 0.6;
        public double MinSeenShare = 0.3;
        public double Coverage = 0.85;
        public double MinPointShare = 0.5;
        public double Scale = 1.0;
        public double Margin = 0.3;
        public double MinRefitLength = 1.5;
    }


    public sealed class FitResult
    {
        public bool IsFitted;
        public string Status;
        public SectionMode Mode;
        public Vector3D Start;
        public Vector3D End;
        public bool IsMirrored = false;
        public bool IsRolled;
        public List<string> Warnings = new List<string>();
        public List<Vector3D> Points = new List<Vector3D>();
        public List<string> EstimateLog = new List<string>();
        public Candidate Placed;

        /// <summary>
        /// This is the straight-line distance between Start and End. It is zero when both are
        /// left at their default value.
        /// </summary>
        public double Distance() => (this.End - this.Start).Length();

        /// <summary>
        /// Each call appends one warning and one prefixed log entry, so repeated calls keep every
        /// earlier note and the two lists stay the same length.
        /// </summary>
        public void MarkEstimated(string note)
        {
            this.Mode = SectionMode.Estimated;

            this.Warnings.Add(note);
            this.EstimateLog.Add("estimated: " + note);
        }
    }
}
