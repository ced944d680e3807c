using System;
using RevitBoard.Checks;

namespace QuateRix.Core
{
    /// <summary>What a station's 360 photo sees towards a point: a flat (pinhole)
    /// picture cut out of the panorama, the point at its centre.</summary>
    public static class PhotoLook
    {
        /// <summary>
        /// Bgra32 pixels, width by height (height is three quarters of the width), with the
        /// horizontal field of view in degrees. The panorama's column runs from +180° at the
        /// left to -180° at the right about the photo's Z, its row from +90° at the top.
        /// </summary>
        public static int[] At(Panorama pano, PanoStation station, double x, double y, double z, double fovDeg, int width, out int height)
        {
            height = Math.Max(1, width * 3 / 4);
            double[] f = Unit(x - station.X, y - station.Y, z - station.Z);
            // Up is the vertical made square to the view; looking straight up or down uses Y.
            double[] up = Unit(-f[2] * f[0], -f[2] * f[1], 1 - f[2] * f[2]);
            if (double.IsNaN(up[0])) up = new double[] { 0, 1, 0 };
            double[] right = { f[1] * up[2] - f[2] * up[1], f[2] * up[0] - f[0] * up[2], f[0] * up[1] - f[1] * up[0] };
            double half = Math.Tan(fovDeg * Math.PI / 360);
            double[] r = station.Rotation;
            var pixels = new int[width * height];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                {
                    double u = ((i + 0.5) / width * 2 - 1) * half, v = (1 - (j + 0.5) / height * 2) * half * height / width;
                    double wx = f[0] + right[0] * u + up[0] * v, wy = f[1] + right[1] * u + up[1] * v, wz = f[2] + right[2] * u + up[2] * v;
                    // Into the photo's axes: the rotation's transpose.
                    double px = r[0] * wx + r[3] * wy + r[6] * wz, py = r[1] * wx + r[4] * wy + r[7] * wz, pz = r[2] * wx + r[5] * wy + r[8] * wz;
                    double lon = Math.Atan2(py, px), lat = Math.Atan2(pz, Math.Sqrt(px * px + py * py));
                    int col = Math.Min(pano.Width - 1, Math.Max(0, (int)((Math.PI - lon) / (2 * Math.PI) * pano.Width)));
                    int row = Math.Min(pano.Height - 1, Math.Max(0, (int)((Math.PI / 2 - lat) / Math.PI * pano.Height)));
                    pixels[j * width + i] = pano.Pixels[row * pano.Width + col];
                }
            return pixels;
        }

        static double[] Unit(double x, double y, double z)
        {
            double n = Math.Sqrt(x * x + y * y + z * z);
            return new[] { x / n, y / n, z / n };
        }
    }
}
