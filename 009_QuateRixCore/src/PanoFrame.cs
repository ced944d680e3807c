using System;
using RevitBoard.Checks;

namespace QuateRix.Core
{
    /// <summary>Where scanner coordinates sit in the model: a rotation whose columns
    /// are the scanner's unit axes, and an origin (feet).</summary>
    public sealed class PanoFrame
    {
        public string Id;
        public string Name;
        public double[] Rotation = Rot.Identity;
        public double Ox, Oy, Oz;

        /// <summary>A frame from three axes and an origin; each axis is made unit and the
        /// length of the X axis is given back as the scale taken out.</summary>
        public static PanoFrame FromPlacement(string id, string name, double[] bx, double[] by, double[] bz, double ox, double oy, double oz, out double scale)
        {
            scale = Length(bx);
            double sx = Math.Max(1e-12, scale), sy = Math.Max(1e-12, Length(by)), sz = Math.Max(1e-12, Length(bz));
            return new PanoFrame
            {
                Id = id, Name = name, Ox = ox, Oy = oy, Oz = oz,
                Rotation = new[] { bx[0] / sx, by[0] / sy, bz[0] / sz, bx[1] / sx, by[1] / sy, bz[1] / sz, bx[2] / sx, by[2] / sy, bz[2] / sz }
            };
        }

        /// <summary>A scanner point (feet) in the model.</summary>
        public double[] Apply(double x, double y, double z)
        {
            double[] r = Rotation;
            return new[] { Ox + r[0] * x + r[1] * y + r[2] * z, Oy + r[3] * x + r[4] * y + r[5] * z, Oz + r[6] * x + r[7] * y + r[8] * z };
        }

        static double Length(double[] v) { return Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]); }
    }
}
