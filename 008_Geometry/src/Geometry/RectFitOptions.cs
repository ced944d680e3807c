using System;
namespace Geometry {
    /// <summary>
    /// Tuning values for the rectangular-profile fit. Field initializers are the values a plain
    /// instance starts with; CreateDefault overrides many of them with a tighter set.
    /// </summary>
    public sealed class RectFitOptions {
        public TormeTia.Core.Fitting.Rect.RectProfileKind ProfileKind;
        public bool SnapToLevel;
        public double MinWidthRatio = 1.2;
        public double MaxWidthRatio = 2.2;
        public double SampleSpacing = 0.05;
        public double SpacingJitter = 0.1;
        public double AxisTolerance = 0.01;
        public int MinClusterSize = 20;
        public double SearchRadius = 4.0;
        public double LevelTolerance = 0.04;
        public double NeighborCount = 4.0;
        public int MinSupportPoints = 4;
        public double MaxTiltDeg = 15.0;
        public double TiltDeg = 15.0;
        public double MaxRollDeg = 25.0;
        public double EdgeTolerance = 0.012;
        public double SpreadLimit = 0.004;
        public double FaceSpread = 0.025;
        public double ShrinkRatio = 0.1;
        public double InlierRatio = 0.3;
        public double OutlierRatio = 0.06;
        public double RmsLimit = 0.08;
        public double WidthScale = 2.0;
        public double HeightTolerance = 0.08;
        public double LengthRatio = 1.2;
        public double ConfidenceFloor = 0.2;
        public int MinPoints = 100;
        public double RollTolerance = 0.05;
        public double CoverageRatio = 0.6;
        public double MinFaceArea = 0.006;
        public double FocusRatio = 0.6;
        public double DecimateStep = 0.01;
        public double ConfidenceWeight = 0.7;
        public double BaseScale;
        public double OutlierSigma = 5.0;
        public int RandomSeed = 12345;
        public static RectFitOptions Create() { return new RectFitOptions(); }
        /// <summary>
        /// Differs from Create: sets Hollow, SnapToLevel and tighter tolerances, e.g. MaxWidthRatio
        /// drops from 2.2 to 1.2 and RmsLimit from 0.08 to 0.04.
        /// </summary>
        public static RectFitOptions CreateDefault() {
            RectFitOptions options = new RectFitOptions();
            options.ProfileKind = TormeTia.Core.Fitting.Rect.RectProfileKind.Hollow;
            options.SnapToLevel = true;
            options.MinWidthRatio = 0.7;
            options.MaxWidthRatio = 1.2;
            options.SampleSpacing = 0.03;
            options.AxisTolerance = 0.005;
            options.LevelTolerance = 0.02;
            options.EdgeTolerance = 0.008;
            options.SpreadLimit = 0.003;
            options.FaceSpread = 0.02;
            options.RmsLimit = 0.04;
            options.WidthScale = 1.0;
            options.HeightTolerance = 0.02;
            options.LengthRatio = 0.3;
            options.RollTolerance = 0.03;
            options.CoverageRatio = 0.5;
            options.MinFaceArea = 0.005;
            options.DecimateStep = 0.008;
            options.FocusRatio = 0.5;
            return options;
        }
        /// <summary>
        /// MemberwiseClone copies every field; all fields here are value types or enums, so the
        /// copy shares no mutable state.
        /// </summary>
        public RectFitOptions Clone() { return (RectFitOptions)MemberwiseClone(); }
        /// <summary>
        /// Returns MinSupportPoints whatever spacing is passed.
        /// </summary>
        internal int ResolveMinCount(double spacing) { return MinSupportPoints; }
        /// <summary>
        /// Converts TiltDeg to radians before the cosine, e.g. 15 degrees gives about 0.966.
        /// </summary>
        public double CosineOfTilt { get { return Math.Cos(this.TiltDeg * Math.PI / 180.0); } }
    }
}
