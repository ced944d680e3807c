using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace RevitBoard.Viewpoints.Sync
{
    /// <summary>
    /// The wire format between this plugin and the sync server.
    ///
    /// A row travels as a plain string-to-string map. Every <see cref="Viewpoint"/> property is
    /// one cell under its own name, so a column added to the model syncs with no change here.
    /// </summary>
    [DataContract]
    public sealed class Msg
    {
        [DataMember(Name = "t", EmitDefaultValue = false)] public string T;
        [DataMember(Name = "req", EmitDefaultValue = false)] public string Req;
        [DataMember(Name = "id", EmitDefaultValue = false)] public string Id;
        [DataMember(Name = "row", EmitDefaultValue = false)] public string Row;
        [DataMember(Name = "body", EmitDefaultValue = false)] public string Body;
        /// <summary>
        /// With EmitDefaultValue false, a zero here is never sent, so a receiver cannot tell zero
        /// from absent.
        /// </summary>
        [DataMember(Name = "since", EmitDefaultValue = false)] public long Since;
        [DataMember(Name = "seq", EmitDefaultValue = false)] public long Seq;
        [DataMember(Name = "user", EmitDefaultValue = false)] public string User;
        [DataMember(Name = "name", EmitDefaultValue = false)] public string Name;
        [DataMember(Name = "by", EmitDefaultValue = false)] public string By;
        /// <summary>
        /// The reason a request failed, on the reply. Named <c>msg</c> on the wire.
        /// </summary>
        [DataMember(Name = "msg", EmitDefaultValue = false)] public string Error;
        /// <summary>
        /// False flags are left off the JSON entirely; a reader must treat a missing key as false.
        /// </summary>
        [DataMember(Name = "deleted", EmitDefaultValue = false)] public bool Deleted;
        [DataMember(Name = "create", EmitDefaultValue = false)] public bool Create;
        [DataMember(Name = "last", EmitDefaultValue = false)] public bool Last;
        [DataMember(Name = "etag", EmitDefaultValue = false)] public string Etag;
        [DataMember(Name = "editing", EmitDefaultValue = false)] public bool Editing;

        /// <summary>
        /// The files of a change, one <see cref="Msg"/> per file.
        /// </summary>
        [DataMember(Name = "files", EmitDefaultValue = false)] public List<Msg> Files;

        /// <summary>
        /// A null value in this map is still written, which is how a cleared cell from
        /// RowCodec.Changed reaches the server.
        /// </summary>
        [DataMember(Name = "fields", EmitDefaultValue = false)]
        public Dictionary<string, string> Fields;
        [DataMember(Name = "rows", EmitDefaultValue = false)]
        public List<Msg> Rows;
        /// <summary>
        /// Table rows: one <see cref="Msg"/> per row, its cells carried the same way a
        /// viewpoint row's are.
        /// </summary>
        [DataMember(Name = "tables", EmitDefaultValue = false)] public List<Msg> Tables;
        /// <summary>
        /// Comment rows: one <see cref="Msg"/> per row, its cells carried the same way a
        /// viewpoint row's are.
        /// </summary>
        [DataMember(Name = "comments", EmitDefaultValue = false)] public List<Msg> Comments;

        /// <summary>
        /// UseSimpleDictionaryFormat writes Fields as a plain JSON object keyed by cell name rather
        /// than a list of key/value pairs.
        /// </summary>
        private static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(Msg),
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

        public string ToJson()
        {
            using (var ms = new MemoryStream())
            {
                Serializer.WriteObject(ms, this);
                // The serializer writes UTF-8, so the bytes are decoded the same way; Parse
                // encodes back with UTF-8 to match.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static Msg Parse(string json)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                // Null input throws from GetBytes; malformed JSON throws from ReadObject and is
                // not caught here.
                return (Msg)Serializer.ReadObject(ms);
            }
        }
    }
}
