using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RevitBoard.Storage
{
    /// <summary>
    /// In-memory image repository. Identical bytes are stored once
    /// (content hash), decoded bitmaps are cached and frozen.
    /// </summary>
    public sealed class ImageStore
    {
        readonly Dictionary<string, byte[]> _bytes =
            new Dictionary<string, byte[]>();
        readonly Dictionary<string, BitmapSource> _cache =
            new Dictionary<string, BitmapSource>();

        /// <summary>A store shared across the application.</summary>
        public static readonly ImageStore Shared = new ImageStore();

        /// <summary>Stores the raw file bytes, returns the content id.</summary>
        public string Add(byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            string id;
            using (SHA1 sha = SHA1.Create())
                id = BitConverter.ToString(sha.ComputeHash(data))
                                 .Replace("-", "").ToLowerInvariant();
            // Identical bytes hash to the same id, so a repeat add returns the existing id without
            // decoding again.
            if (!_bytes.ContainsKey(id))
            {
                // Bytes that do not decode are never stored, so every id that Add returns can be
                // decoded by Get.
                if (Decode(data) == null) return null;  // not a readable image
                _bytes[id] = data;
            }
            return id;
        }

        /// <summary>Stores bytes under an explicit id.</summary>
        public void Put(string id, byte[] data)
        {
            // Put stores without decoding or checking that the id matches the hash, and it
            // replaces any bytes already under that id. A bitmap already cached for the id is not
            // dropped.
            if (!string.IsNullOrEmpty(id) && data != null)
                _bytes[id] = data;
        }

        public byte[] GetBytes(string id)
        {
            byte[] d;
            return (id != null && _bytes.TryGetValue(id, out d)) ? d : null;
        }

        public BitmapSource Get(string id)
        {
            if (id == null) return null;
            BitmapSource cached;
            if (_cache.TryGetValue(id, out cached)) return cached;
            byte[] d = GetBytes(id);
            if (d == null) return null;
            cached = Decode(d);
            if (cached != null) _cache[id] = cached;
            return cached;
        }

        static BitmapSource Decode(byte[] data)
        {
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream is no longer
                // needed afterwards, and Freeze lets the bitmap be used from other threads.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                bi.StreamSource = new MemoryStream(data);
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch { return null; }   // unreadable picture
        }

        public static byte[] EncodePng(BitmapSource source)
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(source));
            using (var ms = new MemoryStream())
            {
                enc.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A BGRA bitmap whose alpha is 0 for every pixel comes back as an
        /// opaque Bgr32 bitmap; any other bitmap is returned unchanged.
        /// </summary>
        public static BitmapSource FixClipboardAlpha(BitmapSource src)
        {
            if (src == null) return null;
            if (src.Format != PixelFormats.Bgra32 && src.Format != PixelFormats.Pbgra32)
                return src;                      // only BGRA carries alpha
            // Four bytes per pixel suits both accepted formats, and the loop steps over byte 3 of
            // each pixel, which is the alpha byte in BGRA order.
            int stride = src.PixelWidth * 4;
            var px = new byte[stride * src.PixelHeight];
            src.CopyPixels(px, stride, 0);
            for (int i = 3; i < px.Length; i += 4)
                if (px[i] != 0) return src;      // alpha means something
            // Bgr32 ignores the fourth byte, so a picture whose alpha bytes are all zero shows its
            // colours instead of appearing fully transparent.
            var opaque = new FormatConvertedBitmap(src, PixelFormats.Bgr32, null, 0);
            opaque.Freeze();
            return opaque;
        }
    }
}
