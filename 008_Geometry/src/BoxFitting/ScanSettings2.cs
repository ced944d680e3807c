/*
 * Collects tuning values for scan planning. The distance-like defaults are base figures multiplied
 * by the scale passed to the constructor; the remaining defaults are fixed and ignore scale. Scale
 * itself is fixed at construction, so values assigned later are not rescaled. Coarsen makes a copy
 * tuned for a coarser pass, and Unscale turns a scaled figure back into base units.
 */
using System;

namespace BoxFitting
{
    public sealed class ScanSettings2
    {
        /// <summary>
        /// With scale 0.5, FrontOffset becomes 20 and Ceiling 1000. With scale zero, all of these
        /// values are zero, and Unscale returns infinity or NaN.
        /// </summary>
        public ScanSettings2(double scale)
        {
            Scale = scale;
            FrontOffset = 40d * scale;
            SideOffset = 30d * scale;
            BaseSpacing = 20d * scale;
            RowSpacing = 40d * scale;
            MinSpacing = 10d * scale;
            Clearance = 20d * scale;
            StepDistance = 40d * scale;
            ApproachDistance = 4d * scale;
            ReachDistance = 120d * scale;
            LookAhead = 100d * scale;
            MaxRange = 100d * scale;
            MinRange = 5d * scale;
            Margin = 10d * scale;
            SearchRadius = 60d * scale;
            Tolerance = 5d * scale;
            Stride = 10d * scale;
            Ceiling = 2000d * scale;
            Elevation = 30d * scale;
            Lift = 30d * scale;
            Resolution = 10d * scale;
            Horizon = 60d * scale;
            Inset = 5d * scale;
            BoundaryWidth = 50d * scale;
            Radius = 250d * scale;
            Padding = 30d * scale;
            Span = 750d * scale;
            Depth = 60d * scale;
            Gap = 30d * scale;
            Offset = 15d * scale;
            Slack = 8d * scale;
        }

        public double SearchRadius { get; set; }

        public SegmentPosition Payload { get; set; }

        public double Passes { get; set; } = 2d;

        public bool UseSmoothing { get; set; } = true;

        public bool AllowReverse { get; set; } = true;

        /// <summary>
        /// Returns a shallow copy, so the Levels array is shared: changing an entry in the copy's
        /// Levels also changes this object's Levels. Scale carries over unchanged.
        /// </summary>
        public ScanSettings2 Coarsen(double factor)
        {
            ScanSettings2 copy = (ScanSettings2)MemberwiseClone();
            // Factors below 1 are raised to 1, so Coarsen never refines. With factor 1, only Rows
            // can change, and only from zero or a negative count up to 1.
            factor = Math.Max(1d, factor);
            copy.MinSpacing = copy.MinSpacing * factor;
            copy.StepDistance = copy.StepDistance * factor;
            // Rows is divided by the factor, rounded up and kept at 1 or more: 3 rows with factor
            // 2 gives ceil(1.5) = 2, and factor 4 gives ceil(0.75) = 1.
            copy.Rows = Math.Max(1, (int)Math.Ceiling((double)Rows / factor));
            // ApproachDistance and Period are divided rather than multiplied, so they shrink while
            // the spacings grow. At scale 1 with factor 2, ApproachDistance goes from 4 to 2 and
            // Period from 12 to 6.
            copy.ApproachDistance = copy.ApproachDistance / factor;
            copy.RowSpacing = copy.RowSpacing * factor;
            copy.ReachDistance = copy.ReachDistance * factor;
            copy.FrontOffset = copy.FrontOffset * factor;
            copy.SideOffset = copy.SideOffset * factor;
            copy.Period = copy.Period / factor;
            return copy;
        }

        public double Tolerance { get; set; }

        public double Coverage { get; set; } = 0.4;

        public int Retries { get; set; } = 3;

        public double Jitter { get; set; } = 0.2;

        public double Stride { get; set; }

        public double Ceiling { get; set; }

        public double Elevation { get; set; }

        public double Lift { get; set; }

        public double Resolution { get; set; }

        public double Inset { get; set; }

        public double Confidence { get; set; } = 0.7;

        public double Span { get; set; }

        public double Depth { get; set; }

        public double Gap { get; set; }

        public double Offset { get; set; }

        public int AngularSteps { get; set; } = 72;

        public double Threshold { get; set; } = 0.4;

        public double Slack { get; set; }

        public double MaxSpeed { get; set; } = 20d;

        public double BoundaryWidth { get; set; }

        public double Radius { get; set; }

        public double Padding { get; set; }

        public double Cooldown { get; set; } = 15d;

        public double Horizon { get; set; }

        public double MinRange { get; set; }

        public double Margin { get; set; }

        public double Damping { get; set; } = 0.3;

        public double MaxRange { get; set; }

        public int Layers { get; set; } = 3;

        public double StepDistance { get; set; }

        public int Rows { get; set; } = 3;

        public double ApproachDistance { get; set; }

        public double ReachDistance { get; set; }

        public double[] Levels { get; set; } = new double[] { 20d, 35d, 50d };

        public double Clearance { get; set; }

        public int GroupCount { get; set; } = 3;

        public double LookAhead { get; set; }

        public double Scale { get; }

        public double FrontOffset { get; set; }

        public double SideOffset { get; set; }

        public double Noise { get; set; } = 0.02;

        public double BaseSpacing { get; set; }

        public double RowSpacing { get; set; }

        public double MinSpacing { get; set; }

        public double Smoothness { get; set; } = 0.15;

        public int FrameCount { get; set; } = 30;

        public double Lead { get; set; } = 10d;

        public int BatchSize { get; set; } = 10;

        public double Factor { get; set; } = 2d;

        public double Multiplier { get; set; } = 3d;

        public double Period { get; set; } = 12d;

        /// <summary>
        /// Reverses the constructor's scaling for a single value: with scale 2, FrontOffset is 80
        /// and Unscale(80) returns 40. A value enlarged by Coarsen comes back still multiplied by
        /// the factor.
        /// </summary>
        internal double Unscale(double value) => value / Scale;
    }
}
