using System;
using RevitBoard.Viewpoints;

namespace RevitBoard.Checks
{
    /// <summary>The marker and the camera for one gap, both built from where the segment is.</summary>
    public static class GapViews
    {
        const double FeetPerMetre = 3.280839895013123;

        /// <summary>The red box that marks the gap, laid along the segment and tapered across it.</summary>
        public static Box MarkerFor(GapFinding f)
        {
            Direction(f, out P2 along, out P2 across, out double length);

            // This decides which end lies on the negative side of along after Direction may have
            // flipped it, so each end's gap goes to the matching end of the taper.
            bool nearFirst = P2.Dot(f.Start - f.Middle, along) <= 0;
            // A floor of 2 mm keeps the marker from going flat where the gap is zero.
            double tipA = Math.Max(nearFirst ? f.StartGap : f.EndGap, 2 / 304.8);
            double tipB = Math.Max(nearFirst ? f.EndGap : f.StartGap, 2 / 304.8);
            // Half the depth is half the ceiling thickness, counting at least 50 mm, plus 10 mm. A
            // 20 mm ceiling gives 25 + 10 = 35 mm.
            double half = Math.Max(f.Ceiling.Thickness, 50 / 304.8) / 2 + 10 / 304.8;

            bool above = f.Kind == FindingKind.Gap;
            // A gap's box extends outward from the ceiling edge and an overlap's extends back into
            // it, which is why the taper sign flips too.
            double yMin = above ? 0 : -tipB, yMax = above ? tipB : 0;

            return new Box
            {
                Origin = new Vec(f.Middle.X, f.Middle.Y, f.Z),
                BasisX = new Vec(along.X, along.Y, 0), BasisY = new Vec(across.X, across.Y, 0), BasisZ = new Vec(0, 0, 1),
                Min = new Vec(-length / 2, yMin, -half), Max = new Vec(length / 2, yMax, half),
                TaperY = above ? tipA : -tipA
            };
        }

        /// <summary>Along runs with the segment, across points outward; along is flipped so that the
        /// pair is always turned the same way.</summary>
        static void Direction(GapFinding f, out P2 along, out P2 across, out double length)
        {
            var seg = f.End - f.Start;
            length = seg.Length;
            // A zero-length segment has no direction, so along is taken from Outward turned a
            // quarter turn.
            along = length > 1e-9 ? seg * (1 / length) : new P2(f.Outward.Y, -f.Outward.X);
            across = f.Outward;
            // Keeping along × across positive fixes the handedness, so the box and camera axes
            // never come out mirrored.
            if (P2.Cross(along, across) < 0) along = along * -1;
        }

        /// <summary>The camera that shows the gap: an orthographic view tilted 35 degrees, looking across
        /// the gap from six metres back, with a section box around the segment.</summary>
        public static Camera CameraFor(GapFinding f)
        {
            Direction(f, out P2 along, out P2 across, out double length);
            var mid = f.Middle;

            double tilt = 35 * Math.PI / 180;
            double ct = Math.Cos(tilt), st = Math.Sin(tilt);
            // The view looks across the gap and rises 35 degrees. Forward stays unit length only
            // while across is unit length.
            double dx = across.X * ct, dy = across.Y * ct, dz = st;

            // Up is the vertical with its share along the view taken out.
            double ux = -dz * dx, uy = -dz * dy, uz = 1 - dz * dz;
            // Up is normalised because removing the forward share shortens it.
            double un = Math.Sqrt(ux * ux + uy * uy + uz * uz);

            // The eye sits 6 m back along the view, below and in front of the gap.
            const double off = 6 * FeetPerMetre;                 // back, in feet

            // Section box extents in feet: half its length capped at 1.2 m, 1.5 m behind, 0.4 m ahead,
            // 1.2 m below and 0.3 m above.
            double rad = Math.Min(length / 2 + 0.5 * FeetPerMetre, 1.2 * FeetPerMetre);
            const double behind = 1.5 * FeetPerMetre;
            const double ahead = 0.4 * FeetPerMetre;
            const double below = 1.2 * FeetPerMetre;
            const double top = 0.3 * FeetPerMetre;

            return new Camera
            {
                IsPerspective = false,
                Eye = new Vec(mid.X - dx * off, mid.Y - dy * off, f.Z - dz * off),
                Forward = new Vec(dx, dy, dz), Up = new Vec(ux / un, uy / un, uz / un),
                SectionBoxActive = true,
                SectionBox = new Box
                {
                    Origin = new Vec(mid.X, mid.Y, f.Z),
                    BasisX = new Vec(along.X, along.Y, 0), BasisY = new Vec(across.X, across.Y, 0), BasisZ = new Vec(0, 0, 1),
                    Min = new Vec(-rad, -behind, -below), Max = new Vec(rad, ahead, top)
                },
                ZoomMin = new Vec(mid.X - along.X * (rad + 0.4 * FeetPerMetre) - across.X * 1.2 * FeetPerMetre,
                    mid.Y - along.Y * (rad + 0.4 * FeetPerMetre) - across.Y * 1.2 * FeetPerMetre, f.Z - FeetPerMetre),
                ZoomMax = new Vec(mid.X + along.X * (rad + 0.4 * FeetPerMetre) + across.X * 0.4 * FeetPerMetre,
                    mid.Y + along.Y * (rad + 0.4 * FeetPerMetre) + across.Y * 0.4 * FeetPerMetre, f.Z + top),
                DisplayStyle = 4, SourceViewName = "Ceiling gap check"
            };
        }
    }
}
