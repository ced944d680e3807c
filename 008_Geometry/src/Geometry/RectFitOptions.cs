/*
 * Mutable bag of fit settings held in public fields. Create returns the field-initializer values.
 * CreateDefault starts from those, switches to a hollow profile with level snapping and tightens a
 * subset of values. Clone copies all fields into a new instance.
 */
using System;
namespace Geometry {
    public sealed class RectFitOptions {
        /// <summary>
        /// Left at the type's default value by Create and set only by CreateDefault.
        /// </summary>
        public TormeTia.Core.Fitting.Rect.RectProfileKind ProfileKind;
        public bool SnapToLevel;
        public double ReadRadius = 1.2;
        public double WiderReadRadius = 2.2;
        public double EdgeMargin = 0.05;
        public double EndExtension = 0.1;
        public double VoxelSize = 0.01;
        public int OutlierNeighbors = 20;
        public double OutlierStdRatio = 4.0;
        public double NormalRadius = 0.04;
        public double ClusterRadiusFactor = 4.0;
        public int MinSupportPoints = 4;
        public double MaxTiltDeg = 15.0;
        public double TiltDeg = 15.0;
        public double MaxRollDeg = 25.0;
        public double EdgeTolerance = 0.012;
        public double FaceBinSize = 0.004;
        public double MaxExtentGap = 0.025;
        public double AlongCellSize = 0.1;
        public double MinFaceCoverage = 0.3;
        public double MaxBelowBottom = 0.06;
        public double MinWidth = 0.08;
        public double MaxWidth = 2.0;
        public double MinHeight = 0.08;
        public double MaxHeight = 1.2;
        public double MinRunLength = 0.2;
        public int MinPoints = 100;
        public double CandidateTolerance = 0.05;
        public double MinInlierRatio = 0.6;
        public double MaxRms = 0.006;
        public double MinFaceShare = 0.6;
        public double MaxSpread = 0.01;
        public double MinConfidence = 0.7;
        /// <summary>
        /// No initializer, so it is 0 in both factories.
        /// </summary>
        public double AssumedHeight;
        public double RollSnapDeg = 5.0;
        public int RandomSeed = 12345;
        /// <summary>
        /// Same as calling the constructor: every field keeps its initializer value.
        /// </summary>
        public static RectFitOptions Create() { return new RectFitOptions(); }
        /// <summary>
        /// Differs from Create: sets Hollow, SnapToLevel and tighter tolerances, e.g. WiderReadRadius
        /// drops from 2.2 to 1.2 and MinWidth from 0.08 to 0.04.
        /// </summary>
        public static RectFitOptions CreateDefault() {
            // Starts from the initializer values, so any field not assigned below keeps Create's
            // value, e.g. OutlierNeighbors 20 and MinPoints 100.
            RectFitOptions options = new RectFitOptions();
            options.ProfileKind = TormeTia.Core.Fitting.Rect.RectProfileKind.Hollow;
            options.SnapToLevel = true;
            options.ReadRadius = 0.7;
            options.WiderReadRadius = 1.2;
            options.EdgeMargin = 0.03;
            options.VoxelSize = 0.005;
            options.NormalRadius = 0.02;
            options.EdgeTolerance = 0.008;
            options.FaceBinSize = 0.003;
            options.MaxExtentGap = 0.02;
            options.MinWidth = 0.04;
            options.MaxWidth = 1.0;
            options.MinHeight = 0.02;
            options.MaxHeight = 0.3;
            options.CandidateTolerance = 0.03;
            options.MinInlierRatio = 0.5;
            options.MaxRms = 0.005;
            options.MaxSpread = 0.008;
            options.MinFaceShare = 0.5;
            return options;
        }
        /// <summary>
        /// MemberwiseClone copies the double, int and bool fields by value, so changing the clone
        /// leaves the original as it was.
        /// </summary>
        public RectFitOptions Clone() { return (RectFitOptions)MemberwiseClone(); }
        /// <summary>
        /// Ignores `spacing` and always returns MinSupportPoints.
        /// </summary>
        internal int ResolveMinCount(double spacing) { return MinSupportPoints; }
        /// <summary>
        /// Reads TiltDeg, not MaxTiltDeg, converted to radians. The default 15 degrees gives about
        /// 0.9659.
        /// </summary>
        public double CosineOfTilt { get { return Math.Cos(this.TiltDeg * Math.PI / 180.0); } }
    }
}
