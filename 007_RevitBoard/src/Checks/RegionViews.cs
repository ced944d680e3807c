using System;
using System.Collections.Generic;
using System.Linq;
using RevitBoard.Viewpoints;

namespace RevitBoard.Checks
{
    /// <summary>
    /// The camera and the marker box used to show a region in the model: an
    /// orthographic isometric with a section box around the spot, and a box
    /// marking the spot itself.
    /// </summary>
    public static class RegionViews
    {
        /// <summary>
        /// Feet per metre.
        /// </summary>
        const double FeetPerMetre = 3.280839895013123;

        public static Camera CameraFor(DeviationRegion r)
        {
            // The view and section box are centred on the middle of the region's bounds.
            double cx = (r.MinX + r.MaxX) / 2, cy = (r.MinY + r.MaxY) / 2, cz = (r.MinZ + r.MaxZ) / 2;
            // the box 30 cm larger than the spot on each side, and at least 80 cm across
            double hx = Math.Max((r.MaxX - r.MinX) / 2 + 0.3 * FeetPerMetre, 0.4 * FeetPerMetre);
            double hy = Math.Max((r.MaxY - r.MinY) / 2 + 0.3 * FeetPerMetre, 0.4 * FeetPerMetre);
            double hz = Math.Max((r.MaxZ - r.MinZ) / 2 + 0.3 * FeetPerMetre, 0.4 * FeetPerMetre);
            // iso: looking down, down by 1.15 per unit across
            double vx = 1, vy = 1, vz = -1.15, vl = Math.Sqrt(vx * vx + vy * vy + vz * vz);
            vx /= vl; vy /= vl; vz /= vl;
            // up = right × forward, normalised, with cross(forward, worldUp) as right
            double rx = -vz * vx, ry = -vz * vy, rz = 1 - vz * vz, rl = Math.Sqrt(rx * rx + ry * ry + rz * rz);
            // 20 m behind the spot along the view
            double back = 20 * FeetPerMetre;
            return new Camera
            {
                IsPerspective = false,
                Eye = new Vec(cx - vx * back, cy - vy * back, cz - vz * back),
                Forward = new Vec(vx, vy, vz),
                Up = new Vec(rx / rl, ry / rl, rz / rl),
                SectionBoxActive = true,
                SectionBox = new Box { Origin = new Vec(cx, cy, cz), BasisX = new Vec(1, 0, 0), BasisY = new Vec(0, 1, 0), BasisZ = new Vec(0, 0, 1),
                                       Min = new Vec(-hx, -hy, -hz), Max = new Vec(hx, hy, hz) },
                ZoomMin = new Vec(cx - hx, cy - hy, cz - hz),
                ZoomMax = new Vec(cx + hx, cy + hy, cz + hz),
                DisplayStyle = 4,
                SourceViewName = "Deviation snapshot",
                Selection = new List<string>(r.ElementIds ?? new List<string>())
            };
        }

        /// <summary>
        /// A box around the spot, two centimetres larger than it on each side.
        /// </summary>
        public static Box MarkerFor(DeviationRegion r)
        {
            // Two centimetres in feet, added on every side. A flat region with a zero extent still
            // gets a 4 cm thick box.
            double halfDepth = 0.02 * FeetPerMetre;
            double x = (r.MinX + r.MaxX) / 2, y = (r.MinY + r.MaxY) / 2, z = (r.MinZ + r.MaxZ) / 2;
            return new Box
            {
                Origin = new Vec(x, y, z),
                BasisX = new Vec(1, 0, 0), BasisY = new Vec(0, 1, 0), BasisZ = new Vec(0, 0, 1),
                Min = new Vec(r.MinX - x - halfDepth, r.MinY - y - halfDepth, r.MinZ - z - halfDepth),
                Max = new Vec(r.MaxX - x + halfDepth, r.MaxY - y + halfDepth, r.MaxZ - z + halfDepth)
            };
        }

        public static string KindName(RegionKind k)
        {
            switch (k)
            {
                case RegionKind.YellowRed: return "Yellow and red";
                case RegionKind.Red: return "Red";
                // The default covers every kind other than the two coloured ones, including
                // Missing.
                default: return "Not modelled";
            }
        }
    }
}
