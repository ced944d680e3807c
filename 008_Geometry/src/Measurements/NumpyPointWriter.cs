using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Geometry;

namespace Measurements
{
    /// <summary>
    /// Writes points to the engine as points.npy:
    /// shape (N, 3), dtype float64 (&lt;f8), C order, coordinates in meters.
    /// </summary>
    public static class NumpyPointWriter
    {
        private const int HeaderLength = 64;        // header is padded to a multiple of this
        /// <summary>
        /// Points are converted in chunks of this size, so the scratch buffers stay at 4096 × 3
        /// doubles whatever N is.
        /// </summary>
        private const int BatchPoints = 4096;

        /// <summary>
        /// Writes the points to a new file at <paramref name="path"/>, converted
        /// to meters. <paramref name="unitsToMeters"/> is the points' native
        /// unit scale.
        /// </summary>
        public static void WriteNumpyFile(string path,
            IReadOnlyList<Vector3D> points,
            double unitsToMeters = 1.0)
        {
            using (var stream = File.Create(path))
            {
                WriteNumpy(stream, points, unitsToMeters);
            }
        }

        public static void WriteNumpy(Stream stream,
            IReadOnlyList<Vector3D> points,
            double unitsToMeters = 1.0)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }
            if (points == null)
            {
                throw new ArgumentNullException(nameof(points));
            }

            // Emit batched, rows in input order.
            byte[] header = NpyHeader(points.Count);
            stream.Write(header, 0, header.Length);

            var values = new double[BatchPoints * 3];
            // Eight bytes per float64, matching the '<f8' dtype declared in the header.
            byte[] rowBytes = new byte[values.Length * 8];
            for (int written = 0; written < points.Count; written += BatchPoints)
            {
                // The last chunk may be partial, e.g. 10000 points give chunks of 4096, 4096 and
                // 1808.
                int n = Math.Min(BatchPoints, points.Count - written);
                for (int i = 0; i < n; i++)
                {
                    var p = points[written + i];
                    values[3 * i] = p.X * unitsToMeters;
                    values[3 * i + 1] = p.Y * unitsToMeters;
                    values[3 * i + 2] = p.Z * unitsToMeters;
                }
                int bytesUsed = n * 3 * 8;
                Buffer.BlockCopy(values, 0, rowBytes, 0, bytesUsed);
                if (!BitConverter.IsLittleEndian)
                {
                    // NPY records are little-endian; flip in place per double.
                    for (int b = 0; b < bytesUsed; b += 8)
                    {
                        Array.Reverse(rowBytes, b, 8);
                    }
                }
                stream.Write(rowBytes, 0, bytesUsed);
            }
        }

        /// <summary>
        /// NPY v1.0 header for float64, C order, shape (rows, 3). Magic +
        /// version + HEADER_LEN + '\n'-padded header dict, total length a
        /// multiple of 64.
        /// </summary>
        private static byte[] NpyHeader(int rows)
        {
            string dict = "{'descr': '<f8', 'fortran_order': False, 'shape': (" +
                rows.ToString(CultureInfo.InvariantCulture) + ", 3), }";
            int unpadded = 10 + dict.Length + 1;   // magic(6)+ver(2)+len(2)+dict+'\n'
            // Takes the total header up to the next multiple of 64. For example, an unpadded
            // length of 75 gets 53 spaces and becomes 128 bytes; an exact multiple gets none.
            int padding = (HeaderLength - unpadded % HeaderLength) % HeaderLength;
            string full = dict + new string(' ', padding) + "\n";

            byte[] header = new byte[10 + full.Length];
            header[0] = 0x93;
            Encoding.ASCII.GetBytes("NUMPY", 0, 5, header, 1);
            header[6] = 1;                          // version major
            header[7] = 0;                          // version minor
            // The header length is a 16-bit little-endian field in NPY v1.0, low byte first. This
            // caps the dict at 65535 bytes, far above what one shape line needs.
            header[8] = (byte)(full.Length & 0xFF);
            header[9] = (byte)(full.Length >> 8);
            Encoding.ASCII.GetBytes(full, 0, full.Length, header, 10);
            return header;
        }
    }
}
