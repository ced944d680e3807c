using System;

namespace RevitBoard.Checks
{
    /// <summary>Rotations as row-major 3x3 matrices (nine numbers).</summary>
    public static class Rot
    {
        /// <summary>A fresh identity each time, so no caller can change another's.</summary>
        public static double[] Identity => new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

        /// <summary>The rotation of a unit quaternion (w, x, y, z); a zero one gives the identity.</summary>
        public static double[] FromQuaternion(double w, double x, double y, double z)
        {
            double n = Math.Sqrt(w * w + x * x + y * y + z * z);
            if (n < 1e-12) return Identity;
            w /= n; x /= n; y /= n; z /= n;
            return new[]
            {
                1 - 2 * (y * y + z * z), 2 * (x * y - w * z), 2 * (x * z + w * y),
                2 * (x * y + w * z), 1 - 2 * (x * x + z * z), 2 * (y * z - w * x),
                2 * (x * z - w * y), 2 * (y * z + w * x), 1 - 2 * (x * x + y * y)
            };
        }

        /// <summary>a·b: b applied first, then a.</summary>
        public static double[] Multiply(double[] a, double[] b)
        {
            var m = new double[9];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    m[r * 3 + c] = a[r * 3] * b[c] + a[r * 3 + 1] * b[3 + c] + a[r * 3 + 2] * b[6 + c];
            return m;
        }

        /// <summary>A turn about the vertical, counter-clockwise seen from above.</summary>
        public static double[] AboutZ(double degrees)
        {
            double a = degrees * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
            return new[] { c, -s, 0, s, c, 0, 0, 0, 1 };
        }

        /// <summary>The transpose (inverse) of r applied to (x, y, z).</summary>
        public static double[] ApplyInverse(double[] r, double x, double y, double z) => new[]
        {
            r[0] * x + r[3] * y + r[6] * z,
            r[1] * x + r[4] * y + r[7] * z,
            r[2] * x + r[5] * y + r[8] * z,
        };
    }
}
