/*
 * Links two processes through one duplex stream. WsMessage is a single JSON data contract shared
 * by all message kinds, and WsElement and WsFrame are nested in it. WsChannel frames each message
 * as a 4-byte length followed by the JSON body. Listen pumps Receive on a background thread until
 * a read fails, and Dispose closes the stream. WsFiles writes raw binary vertex, colour and index
 * blocks to files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;

namespace RevitBoard.Workspace
{
    /// <summary>
    /// A link message. Framed JSON (4-byte length prefix + serialized body) over a byte stream.
    /// Fields left at their defaults are not emitted.
    /// </summary>
    [DataContract]
    public sealed class WsMessage
    {
        /// <summary>
        /// With EmitDefaultValue off, null strings and arrays, zero numbers and false flags are
        /// left out of the JSON, and the reader sees them as defaults. Fields a given message kind
        /// does not use simply stay default.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public string Type;
        [DataMember(EmitDefaultValue = false)] public string Text;
        [DataMember(EmitDefaultValue = false)] public string Model;
        [DataMember(EmitDefaultValue = false)] public string BoardsFolder;
        [DataMember(EmitDefaultValue = false)] public string User;
        [DataMember(EmitDefaultValue = false)] public string TempFolder;
        [DataMember(EmitDefaultValue = false)] public double[] Origin;
        [DataMember(EmitDefaultValue = false)] public string File;
        [DataMember(EmitDefaultValue = false)] public int VertexCount;
        [DataMember(EmitDefaultValue = false)] public int IndexCount;
        [DataMember(EmitDefaultValue = false)] public int PointCount;
        [DataMember(EmitDefaultValue = false)] public List<WsElement> Elements;
        [DataMember(EmitDefaultValue = false)] public long[] Ids;
        [DataMember(EmitDefaultValue = false)] public double[] Eye, Forward, Up;
        [DataMember(EmitDefaultValue = false)] public bool Perspective;
        [DataMember(EmitDefaultValue = false)] public List<WsFrame> Frames;
        [DataMember(EmitDefaultValue = false)] public double Spacing;
        [DataMember(EmitDefaultValue = false)] public int Count;
        [DataMember(EmitDefaultValue = false)] public bool First;
        [DataMember(EmitDefaultValue = false)] public bool Last;
        [DataMember(EmitDefaultValue = false)] public string Id;
        [DataMember(EmitDefaultValue = false)] public double[] At;
    }

    [DataContract]
    public sealed class WsElement
    {
        /// <summary>
        /// Id, Color and the four range fields are always emitted, even when zero, unlike Category
        /// and Transparency.
        /// </summary>
        [DataMember] public long Id;
        [DataMember(EmitDefaultValue = false)] public string Category;
        [DataMember] public int Color;
        [DataMember(EmitDefaultValue = false)] public int Transparency;
        [DataMember] public int V0, VN, I0, IN;
    }

    [DataContract]
    public sealed class WsFrame
    {
        [DataMember] public string Id;
        [DataMember] public string Name;
        [DataMember] public double[] Rotation;
        [DataMember] public double Ox, Oy, Oz;
    }

    /// <summary>Length-prefixed framing over one duplex stream.</summary>
    public sealed class WsChannel : IDisposable
    {
        /// <summary>
        /// One static serializer is shared by every channel's Send and Receive.
        /// </summary>
        static readonly DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(WsMessage));
        readonly Stream io;
        readonly object writeLock = new object();

        public WsChannel(Stream s)
        {
            io = s;
        }

        public bool Connected
        {
            get
            {
                // Pipes report a real connection state. Any other stream falls back to CanRead,
                // which only shows the stream is still readable.
                var p = io as System.IO.Pipes.PipeStream;
                return p != null ? p.IsConnected : io.CanRead;
            }
        }

        public void Send(WsMessage m)
        {
            // The body is serialized into memory first, so its length is known for the prefix and
            // the lock covers only the writes.
            byte[] body;
            using (var ms = new MemoryStream())
            {
                js.WriteObject(ms, m);
                body = ms.ToArray();
            }
            // The lock keeps each prefix directly ahead of its body when several threads send at
            // once.
            lock (writeLock)
            {
                // BitConverter uses the machine's byte order. Receive decodes with the same call,
                // so both ends must share that order.
                io.Write(BitConverter.GetBytes(body.Length), 0, 4);
                io.Write(body, 0, body.Length);
                io.Flush();
            }
        }

        /// <summary>Reads one message, or null when the peer is gone.</summary>
        public WsMessage Receive()
        {
            var len = Read(4);
            if (len == null) return null;
            // 256 << 20 is 268,435,456 bytes. A rejected length returns null with the stream left
            // mid-frame, which ends a Listen loop.
            var n = BitConverter.ToInt32(len, 0);
            // A bogus length would otherwise allocate hundreds of megabytes or hang the read.
            if (n <= 0 || n > (256 << 20)) return null;
            var body = Read(n);
            if (body == null) return null;
            using (var ms = new MemoryStream(body))
                return (WsMessage)js.ReadObject(ms);
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops. For example, n = 4 can
        /// arrive as 3 bytes and then 1. A zero read means end of stream, and that or an IO or
        /// disposal error returns null.
        /// </summary>
        byte[] Read(int n)
        {
            var b = new byte[n];
            var at = 0;
            while (at < n)
            {
                int k;
                try { k = io.Read(b, at, n - at); }
                catch (IOException) { return null; }
                catch (ObjectDisposedException) { return null; }
                if (k <= 0) return null;
                at += k;
            }
            return b;
        }

        /// <summary>
        /// Pumps inbound messages on a background thread until the link closes, calling gone at the end.
        /// </summary>
        public Thread Listen(Action<WsMessage> received, Action gone)
        {
            var th = new Thread(() =>
            {
                while (true)
                {
                    WsMessage m;
                    // Any exception from Receive, including a body that does not deserialize, is
                    // treated as the link closing.
                    try { m = Receive(); } catch { m = null; }
                    if (m == null) break;
                    // Handler exceptions are swallowed so that one bad message does not stop the
                    // pump.
                    try { received(m); } catch { }
                }
                // gone runs once, on the listener thread, after the loop ends.
                try { if (gone != null) gone(); } catch { }
            }) { IsBackground = true, Name = "LorreNia Workspace link" };
            th.Start();
            return th;
        }

        public void Dispose()
        {
            // If a pending or later read then fails with an IO or disposal error, Read returns
            // null and the listener stops.
            try { io.Dispose(); } catch { }
        }

        /// <summary>The local link's pipe name. Named per Revit process.</summary>
        public static string PipeName(int revitProcessId) => "LorreNia.Workspace." + revitProcessId;
    }

    /// <summary>Raw little-endian float/color blocks.</summary>
    public static class WsFiles
    {
        /// <summary>
        /// The layout is xyz as 4-byte floats, then 3 bytes per colour, then padding, then each
        /// index as a uint32. BinaryWriter writes little-endian. Each colour int is read as
        /// 0xRRGGBB, and its top byte is ignored.
        /// </summary>
        public static void WriteMesh(string path, IList<float> xyz, IList<int> rgb, IList<int> indices)
        {
            // Colours pad to a 4-byte boundary, so the indices behind them read back aligned.
            using (var w = new BinaryWriter(File.Create(path)))
            {
                foreach (var f in xyz) w.Write(f);
                foreach (var c in rgb)
                {
                    w.Write((byte)((c >> 16) & 0xFF));
                    w.Write((byte)((c >> 8) & 0xFF));
                    w.Write((byte)(c & 0xFF));
                }
                // Five colours take 15 bytes, 15 % 4 = 1, so one zero byte brings the block to 16.
                // A count that is already a multiple of 4 adds nothing.
                for (var pad = (3 * rgb.Count) % 4; pad != 0 && pad < 4; pad++) w.Write((byte)0);
                foreach (var i in indices) w.Write((uint)i);
            }
        }

        /// <summary>
        /// This is the same float and colour layout as WriteMesh, with no padding or index block,
        /// so the file ends right after the last colour byte.
        /// </summary>
        public static void WritePoints(string path, IList<float> xyz, IList<int> rgb)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                foreach (var f in xyz) w.Write(f);
                foreach (var c in rgb)
                {
                    w.Write((byte)((c >> 16) & 0xFF));
                    w.Write((byte)((c >> 8) & 0xFF));
                    w.Write((byte)(c & 0xFF));
                }
            }
        }
    }
}
