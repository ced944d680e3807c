using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using RevitBoard.Ui;

namespace RevitBoard.Viewpoints.Sync
{
    /// <summary>
    /// Maps a <see cref="Viewpoint"/> onto a plain string-to-string row and back. Every property
    /// becomes a cell under its own name, so a column added to <see cref="Viewpoint"/> syncs with
    /// no change here.
    ///
    /// A row is enumerated properties, not declared columns. Encoding one cell per property
    /// means the set written can never differ from the set read.
    ///
    /// A value is one cell written with the key named after the property.
    /// Scalars are their text. A date is UTC round-trip. A structured value (list / nested
    /// class) is XML in its cell.
    /// </summary>
    public static class RowCodec
    {
        // Readable, writable, non-indexed properties, except Id.
        private static readonly PropertyInfo[] Properties = typeof(Viewpoint)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(b => b.CanRead && b.CanWrite && b.Name != "Id" && b.GetIndexParameters().Length == 0)
            .ToArray();

        // One serializer per type, per process (XmlSerializer generates an assembly per type).
        private static readonly ConcurrentDictionary<Type, XmlSerializer> Serializers = new ConcurrentDictionary<Type, XmlSerializer>();

        /// <summary>Root the serializer under the type's own name.</summary>
        private static XmlSerializer Serializer(PropertyInfo p)
        {
            // The root name comes from the property's type, and the cache is keyed by that type,
            // so two properties of the same type share one serializer and one root element.
            return Serializers.GetOrAdd(p.PropertyType, t => new XmlSerializer(t, new XmlRootAttribute(p.PropertyType.Name)));
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static System.Collections.Generic.Dictionary<string, string> Encode(Viewpoint v)
        {
            var cols = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var p in Properties)
            {
                var value = p.GetValue(v);
                if (value == null)
                {
                    continue;
                }

                // A nullable property is encoded as its underlying type; a null value was already
                // skipped, so the cell is absent rather than empty.
                var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                string text;
                if (type == typeof(string))
                {
                    text = (string)value;
                }
                else if (type == typeof(int))
                {
                    text = ((int)value).ToString(Inv);
                }
                else if (type == typeof(bool))
                {
                    // Written lowercase to match Decode, which reads only the exact text "true" as
                    // true.
                    text = (bool)value ? "true" : "false";
                }
                else if (type == typeof(DateTime))
                {
                    var d = (DateTime)value;
                    // Converted to UTC before formatting, so the same instant gives the same text
                    // on every machine and Changed does not report a cell just because the local
                    // time zone differs.
                    text = d.ToUniversalTime().ToString("o", Inv);
                }
                else
                {
                    // Counted before serializing: an empty collection stays off the row entirely.
                    if (value is System.Collections.ICollection items && items.Count == 0)
                    {
                        // Because no cell is written, Changed sees an emptied list as a vanished
                        // key and sends null for it.
                        continue;
                    }

                    var sb = new StringBuilder();
                    // With no declaration the cell text depends only on the value, so an unchanged
                    // object gives identical text and no spurious change.
                    using (var writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
                    {
                        Serializer(p).Serialize(writer, value);
                    }

                    text = sb.ToString();
                }

                cols[p.Name] = text;
            }

            return cols;
        }

        public static Viewpoint Decode(System.Collections.Generic.IDictionary<string, string> fields)
        {
            var v = new Viewpoint();
            foreach (var p in Properties)
            {
                // A missing key, a null cell or a null map all leave the constructor default in
                // place; a null map yields a default Viewpoint.
                if (fields == null || !fields.TryGetValue(p.Name, out var text) || text == null)
                {
                    continue;
                }

                var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                try
                {
                    if (type == typeof(string))
                    {
                        p.SetValue(v, text);
                    }
                    else if (type == typeof(int))
                    {
                        p.SetValue(v, int.Parse(text, Inv));
                    }
                    else if (type == typeof(bool))
                    {
                        // Any text other than exactly "true", including "True" or "1", reads as
                        // false and raises no error.
                        p.SetValue(v, text == "true");
                    }
                    else if (type == typeof(DateTime))
                    {
                        // RoundtripKind keeps the Z suffix that Encode writes, so the value comes
                        // back with Kind Utc rather than shifted to local time.
                        p.SetValue(v, DateTime.Parse(text, Inv, DateTimeStyles.RoundtripKind));
                    }
                    else
                    {
                        using (var reader = new StringReader(text))
                        {
                            p.SetValue(v, Serializer(p).Deserialize(reader));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // One malformed cell must not cost the rest of the row. The default from
                    // the constructor stands.
                    Log.Write("sync: field " + p.Name + " not read: " + ex.Message);
                }
            }

            return v;
        }

        /// <summary>
        /// The cells a write should put back on the row: the fields whose text differs from what
        /// was read, plus any field that has since disappeared, as null. String comparison over the
        /// encoded text rather than over the object, because it is the cell that gets written.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> Changed(
            System.Collections.Generic.Dictionary<string, string> before,
            System.Collections.Generic.Dictionary<string, string> after) {
            var cols = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var pair in after) {
                // Compared with ordinal string equality, so a change in case or whitespace alone
                // counts as a change.
                if (!before.TryGetValue(pair.Key, out var old) || old != pair.Value) {
                    cols[pair.Key] = pair.Value;
                }
            }

            foreach (var name in before.Keys) {
                if (!after.ContainsKey(name)) {
                    // A null value marks a cell to clear; before and after must both be non-null
                    // maps or this throws.
                    cols[name] = null;
                }
            }

            return cols;
        }
    }
}
