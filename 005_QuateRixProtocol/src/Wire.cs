/*
 * Sends request and response objects as length-prefixed UTF-8 JSON frames over any stream. Write
 * serializes with ToJson, prefixes the body with its byte count in four bytes, and flushes. Read
 * takes those four bytes, checks the length against MaxFrame, reads exactly that many bytes and
 * deserializes with FromJson. PipeRequest carries a tool name and string arguments, and its
 * helpers parse those into trimmed strings, invariant-culture numbers, flags and comma lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

// The agent bridge: each message is a length-prefixed UTF-8 JSON frame.
// Requests and responses are DataContract classes written with
// DataContractJsonSerializer.
namespace QuateRix.Protocol
{
    [DataContract]
    public sealed class PipeRequest
    {
        [DataMember]
        public int Id;

        [DataMember]
        public string Tool;

        /// <summary>
        /// The initializer runs only for objects built with new. DataContractJsonSerializer creates
        /// instances without running constructors or field initializers, so a deserialized request
        /// with no Args member has Args null; Get checks for that case.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> Args = new Dictionary<string, string>();

        // fallback when the arg is missing or blank
        public string Get(string key, string fallback = null)
        {
            string v;
            // A missing dictionary, a missing key and a whitespace-only value all give the
            // fallback. Any other value comes back trimmed.
            if (Args == null || !Args.TryGetValue(key, out v) || string.IsNullOrWhiteSpace(v)) return fallback;
            return v.Trim();
        }

        public bool Has(string key) { return Get(key) != null; }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Float, so '2.5' and '2e3' (2000)
        /// parse, while '2,5' throws with the key named. A missing or blank value returns the
        /// fallback.
        /// </summary>
        public double Num(string key, double fallback)
        {
            string v = Get(key);
            if (v == null) return fallback;
            double d;
            if (!double.TryParse(v, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d))
                throw new ArgumentException("'" + key + "' must be a number (got '" + v + "')");
            return d;
        }

        public double Need(string key)
        {
            // Has runs first, so the 0 passed to Num is never returned. A present but non-numeric
            // value still throws from Num.
            if (!Has(key)) throw new ArgumentException("'" + key + "' is required");
            return Num(key, 0);
        }

        public bool Flag(string key, bool fallback)
        {
            string v = Get(key);
            if (v == null) return fallback;
            // Only 'true' in any case, or '1', counts as true. Any other non-blank value, such as
            // 'yes' or '0', gives false rather than the fallback.
            return v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1";
        }

        public List<string> List(string key)
        {
            var r = new List<string>();
            string v = Get(key);
            if (v == null) return r;
            // Splits on commas, trims each piece and drops empty ones, so 'a, ,b' gives [a, b]. A
            // missing key gives an empty list, never null.
            foreach (string s in v.Split(','))
                if (s.Trim().Length > 0) r.Add(s.Trim());
            return r;
        }
    }

    [DataContract]
    public sealed class PipeResponse
    {
        [DataMember]
        public int Id;

        [DataMember]
        public bool Ok;

        /// <summary>
        /// EmitDefaultValue=false omits null Text, Error and Images from the JSON. Id and Ok are
        /// always written, even when Ok is false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Text;

        [DataMember(EmitDefaultValue = false)]
        public string Error;

        [DataMember(EmitDefaultValue = false)]
        public List<PipeImage> Images;
    }

    [DataContract]
    public sealed class PipeImage
    {
        [DataMember]
        public string Mime;

        [DataMember]
        public string Base64;

        [DataMember(EmitDefaultValue = false)]
        public string SavedAs;
    }

    public static class Wire
    {
        public const string PipePrefix = "QuateRix-";

        /// <summary>
        /// 256 MiB, or 268435456 bytes. Read rejects longer or negative lengths before allocating
        /// the body.
        /// </summary>
        public const int MaxFrame = 256 * 1024 * 1024;

        static DataContractJsonSerializer Serializer<T>()
        {
            // UseSimpleDictionaryFormat writes a Dictionary as a plain JSON object of key-value
            // members instead of a list of Key/Value pairs. A new serializer is built on every
            // call.
            return new DataContractJsonSerializer(typeof(T),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        }

        public static string ToJson<T>(T value)
        {
            using (var ms = new MemoryStream())
            {
                Serializer<T>().WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static T FromJson<T>(string json)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)Serializer<T>().ReadObject(ms);
        }

        public static void Write<T>(Stream s, T value)
        {
            byte[] body = Encoding.UTF8.GetBytes(ToJson(value));
            // The prefix is the body's UTF-8 byte count, not its character count, in
            // BitConverter's machine byte order. Read decodes it with the same BitConverter call.
            byte[] len = BitConverter.GetBytes(body.Length);
            s.Write(len, 0, 4);
            s.Write(body, 0, body.Length);
            s.Flush();
        }

        public static T Read<T>(Stream s)
        {
            byte[] len = ReadExactly(s, 4);
            // If the stream ends before a whole prefix or body arrives, this returns default(T),
            // which is null for these classes, instead of throwing.
            if (len == null) return default(T);
            int n = BitConverter.ToInt32(len, 0);
            if (n < 0 || n > MaxFrame)
                throw new InvalidDataException("bad frame length " + n);
            byte[] body = ReadExactly(s, n);
            if (body == null) return default(T);
            return FromJson<T>(Encoding.UTF8.GetString(body));
        }

        static byte[] ReadExactly(Stream s, int n)
        {
            var buf = new byte[n];
            int at = 0;
            // Stream.Read may return fewer bytes than asked, so the loop repeats until n bytes
            // have arrived. A result of 0 means the stream has ended, and the partial buffer is
            // dropped.
            while (at < n)
            {
                int got = s.Read(buf, at, n - at);
                if (got <= 0) return null;
                at += got;
            }
            return buf;
        }
    }
}
