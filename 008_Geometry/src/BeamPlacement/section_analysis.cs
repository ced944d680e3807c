/*
 * Joins loose 2D line segments into closed rings for a cross-section outline, makes outer rings'
 * signed area positive and holes' negative, and keeps any segments that never close as plain
 * two-point pieces. The other types mostly hold values: measurement options, a web measurement,
 * scored candidate placements and a section fit. SectionFit turns a candidate's 2D origin into 3D
 * start and end points. Outline.Build is the only entry point that does real work, and it calls
 * SignedArea and IsInside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;

namespace BeamPlacement
{
    public sealed class Outline
    {
        public string Name = "";
        public string Source = "";
        public List<Vector2D[]> Segments = new List<Vector2D[]>();

        public static Outline Build(string name, string source, List<Vector2D[]> segments)
        {
            var outline = new Outline { Name = name, Source = source };
            // Segments shorter than 1e-7 are dropped so zero-length pieces can neither start nor
            // extend a chain. Only the first two points of each segment are read.
            var open = new List<Vector2D[]>(segments.Where(s => (s[1] - s[0]).Length > 1e-7));
            var rings = new List<Vector2D[]>();
            while (open.Count > 0)
            {
                // Each chain starts from the first remaining segment and grows only from its last
                // point, never backwards from its first.
                var chain = new List<Vector2D> { open[0][0], open[0][1] };
                open.RemoveAt(0);
                var grown = true;
                // Growth stops once the end comes back within 0.0002 of the start, or when a full
                // scan finds no segment touching the end.
                while (grown && (chain[chain.Count - 1] - chain[0]).Length > 0.0002)
                {
                    grown = false;
                    var end = chain[chain.Count - 1];
                    for (int i = 0; i < open.Count; i++)
                    {
                        // Either endpoint may match, so segment direction does not matter. The
                        // first match in list order wins.
                        if ((open[i][0] - end).Length <= 0.0002)
                            chain.Add(open[i][1]);
                        else if ((open[i][1] - end).Length <= 0.0002)
                            chain.Add(open[i][0]);
                        else
                            continue;
                        // Removing the segment and breaking out makes the outer loop rescan from
                        // the new end, so the loop index is never reused after the list shifts.
                        open.RemoveAt(i);
                        grown = true;
                        break;
                    }
                }
                // Four or more points means at least three distinct vertices plus the repeated
                // closing point. For example, a triangle from three segments gives four points,
                // and the closing duplicate is removed.
                if ((chain[chain.Count - 1] - chain[0]).Length <= 0.0002 && chain.Count >= 4)
                {
                    chain.RemoveAt(chain.Count - 1);
                    rings.Add(chain.ToArray());
                }
                else
                {
                    // An unclosed chain of n points goes back as n-1 two-point segments.
                    for (int i = 0; i + 1 < chain.Count; i++)
                        outline.Segments.Add(new[] { chain[i], chain[i + 1] });
                }
            }
            foreach (var ring in rings)
            {
                var current = ring;
                // A ring counts as a hole when its first vertex lies inside another ring whose
                // absolute area is larger.
                bool isHole = rings.Exists(other => other != current && IsInside(current[0], other) && Math.Abs(SignedArea(other)) > Math.Abs(SignedArea(current)));
                var area = SignedArea(current);
                // Holes end with negative signed area and outer rings with positive, reversing the
                // vertex order in place where needed.
                if (isHole ? area > 0 : area < 0)
                    Array.Reverse(current);
                // Inserting at index 0 puts every ring ahead of the open segments, with rings in
                // reverse order of discovery.
                outline.Segments.Insert(0, current);
            }
            return outline;
        }

        /// <summary>
        /// Shoelace formula. For the square (0,0),(1,0),(1,1),(0,1) the sum is 2, so the result is
        /// 1. Counter-clockwise order with Y up gives a positive value.
        /// </summary>
        static double SignedArea(Vector2D[] ring)
        {
            double sum = 0;
            for (int i = 0; i < ring.Length; i++)
            {
                var p = ring[i];
                var q = ring[(i + 1) % ring.Length];
                sum += p.X * q.Y - q.X * p.Y;
            }
            return sum / 2;
        }

        /// <summary>
        /// Even-odd ray cast toward +X. An edge flips the state only if it straddles point.Y, so
        /// horizontal edges are never divided by zero.
        /// </summary>
        static bool IsInside(Vector2D point, Vector2D[] ring)
        {
            bool inside = false;
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                if (ring[i].Y > point.Y != ring[j].Y > point.Y && point.X < (ring[j].X - ring[i].X) * (point.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Height is the X extent and Width the Y extent over all points. On an outline with no
        /// segments, LINQ's Max throws.
        /// </summary>
        public double Height => Segments.SelectMany(s => s).Max(p => p.X) - Segments.SelectMany(s => s).Min(p => p.X);

        public double Width => Segments.SelectMany(s => s).Max(p => p.Y) - Segments.SelectMany(s => s).Min(p => p.Y);
    }

    public sealed class MeasureOptions
    {
        public Vector3D Anchor;
        public bool AllowMirrored;
        public bool AllowRolled;
        public double SampleRadius = 0.6;
        public double MaxGapRatio = 0.05;
        public double MaxRmsError = 0.005;
        public double MaxAspect = 4;
        public double ScaleFactor = 1;
        public double ChordRatio = 0.04;
        public double MinWebThickness = 0.02;
        public double EdgeTolerance = 0.01;
        public double WidthTolerance = 0.015;
        public int MaxIterations = 3000;
        public int MinPointCount = 3;
        public double HeightTolerance = 0.015;
        public double MinWebHeight = 0.025;
        public double MinFlangeThickness = 0.003;
        public double MaxScore = 0.006;
        public double MaxOriginOffset = 0.008;
        public double MaxOffset = 0.01;
    }

    /// <summary>
    /// Lengths are kept in metres, and ToString multiplies them by 1000 to print millimetres. NaN
    /// marks a value that was not found.
    /// </summary>
    public sealed class WebMeasurement
    {
        public double WebCentre;
        public double SeenStart;
        public double SeenEnd;
        public double WebThickness;
        public bool Found;
        public double Underside = double.NaN;
        public double Width = double.NaN;
        public double TopFlangeUnderside = double.NaN;

        /// <summary>
        /// NaN when either flange side is missing, because NaN carries through the subtraction.
        /// </summary>
        public double InnerHeight => TopFlangeUnderside - Underside;

        public override string ToString() => string.Format("web at {0:0} mm across (seen {1:0} .. {2:0} mm up); underside {3}; width {4}; top flange's underside {5}; inner height {6}",
            WebCentre * 1000, SeenStart * 1000, SeenEnd * 1000,
            double.IsNaN(Underside) ? "not found" : string.Format("{0:0} mm", Underside * 1000),
            double.IsNaN(Width) ? "not measured" : string.Format("{0:0} mm", Width * 1000),
            double.IsNaN(TopFlangeUnderside) ? "not found" : string.Format("{0:0} mm", TopFlangeUnderside * 1000),
            double.IsNaN(InnerHeight) ? "-" : string.Format("{0:0} mm", InnerHeight * 1000));
    }

    public sealed class Candidate
    {
        public Outline Outline;
        public bool IsMirrored;
        public bool IsRolled;
        public Vector2D Origin;
        public double PointShare;
        public double SeenShare;
        public double RmsMetres;
        public double Score;
        public double InsideShare;
        public double WidthError;
        public bool HasWidthError;
        public bool HasFixedOrigin;
        public Vector3D FixedStart;
        public Vector3D FixedEnd;
        public double HeightError = double.NaN;

        /// <summary>
        /// Format indices are out of order: {9} to {11} come before {5}. PointShare, SeenShare and
        /// InsideShare are fractions, so 0.85 prints as 85 %.
        /// </summary>
        public override string ToString() => string.Format("{0}{1}{2}: {3:0} % of the points on it, {4:0} % of it seen, {9:0.0} % inside it, width {10}, inner height {11}, rms {5:0.0} mm, score {6:0.000}, origin ({7:0}, {8:0}) mm",
            Outline.Source, IsMirrored ? " mirrored" : "", IsRolled ? " rolled 180" : "",
            PointShare * 100, SeenShare * 100, RmsMetres * 1000, Score, Origin.X * 1000, Origin.Y * 1000, InsideShare * 100,
            HasWidthError ? string.Format("{0:+0;-0} mm", WidthError * 1000) : "-",
            double.IsNaN(HeightError) ? "-" : string.Format("{0:+0;-0} mm", HeightError * 1000));
    }

    public sealed class SectionFit
    {
        public bool TypeFits;
        public string Label;
        public Vector3D BaseOrigin;
        public Vector3D AlongAxis;
        public Vector3D AcrossAxis;
        public Vector3D UpAxis;
        public double Length;
        public bool IsValid;
        public WebMeasurement Measurement;
        public double UndersideWidth;
        public double PointsHeight;
        public List<Vector3D> Points = new List<Vector3D>();
        public List<Candidate> Candidates = new List<Candidate>();
        public List<string> Labels = new List<string>();

        public void GetEndpoints(Candidate candidate, out Vector3D start, out Vector3D end)
        {
            // A fixed origin returns its stored end points as they are, ignoring Origin,
            // BaseOrigin and Length.
            if (candidate.HasFixedOrigin)
            {
                start = candidate.FixedStart;
                end = candidate.FixedEnd;
                return;
            }
            // The candidate's 2D origin is applied as offsets along AcrossAxis and UpAxis. For
            // example, Origin (0.01, 0.02) gives BaseOrigin + 0.01·AcrossAxis + 0.02·UpAxis.
            var origin = BaseOrigin + AcrossAxis * candidate.Origin.X + UpAxis * candidate.Origin.Y;
            start = origin;
            // The end runs Length along AlongAxis from the start.
            end = origin + AlongAxis * Length;
        }
    }
}
