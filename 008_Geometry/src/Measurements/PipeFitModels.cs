using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Geometry;

namespace Measurements
{
    /// <summary>
    /// Result of a pipe fit as written by the engine (schema version 1).
    /// The status tells an accepted fit from a rejected one; only an
    /// accepted result carries a pipe.
    /// </summary>
    [DataContract]
    public sealed class PipeResult
    {
        /// <summary>
        /// The request's kind field gets this value, and a pipe fit result carries the same kind.
        /// </summary>
        public const string KindPipeFit = "pipeFit";
        public const int SchemaVersionCurrent = 1;

        public const string StatusOk = "ok";
        public const string StatusRejected = "rejected";

        [DataMember(Name = "kind")]
        public string Kind { get; set; }

        [DataMember(Name = "schemaVersion")]
        public int SchemaVersion { get; set; }

        [DataMember(Name = "units")]
        public string Units { get; set; }

        /// <summary>
        /// Termination state: only <c>ok</c> carries <c>pipe</c>.
        /// </summary>
        [DataMember(Name = "status")]
        public string Status { get; set; }

        /// <summary>
        /// Reason codes of a rejection.
        /// </summary>
        [DataMember(Name = "reasons")]
        public List<string> Reasons { get; set; }

        [DataMember(Name = "pipe")]
        public PipeCandidate Pipe { get; set; }

        [DataMember(Name = "diagnostics")]
        public FitDiagnostics Diagnostics { get; set; }

        /// <summary>
        /// This is an ordinal, case-sensitive comparison, so a status of "OK" or null does not
        /// count as accepted.
        /// </summary>
        public bool IsOk => Status == StatusOk;
    }

    /// <summary>
    /// Input file for the engine: the two clicked points, in meters.
    /// </summary>
    [DataContract]
    public sealed class PipeFitFile
    {
        private string m_Kind;
        private int m_SchemaVersion;
        private string m_Units;
        private double[] m_Point1;
        private double[] m_Point2;

        /// <summary>
        /// No conversion happens here: p1 and p2 must already be in meters, because units is always
        /// written as "meters". Each point becomes a new [x, y, z] array.
        /// </summary>
        public PipeFitFile(Vector3D p1, Vector3D p2)
        {
            Kind = PipeResult.KindPipeFit;
            SchemaVersion = PipeResult.SchemaVersionCurrent;
            Units = "meters";
            P1 = new[] { p1.X, p1.Y, p1.Z };
            P2 = new[] { p2.X, p2.Y, p2.Z };
        }

        /// <summary>
        /// Order fixes the member order in the written JSON: kind, schemaVersion, units, p1, p2.
        /// </summary>
        [DataMember(Name = "kind", Order = 0)]
        public string Kind { get { return m_Kind; } set { m_Kind = value; } }

        [DataMember(Name = "schemaVersion", Order = 1)]
        public int SchemaVersion { get { return m_SchemaVersion; } set { m_SchemaVersion = value; } }

        [DataMember(Name = "units", Order = 2)]
        public string Units { get { return m_Units; } set { m_Units = value; } }

        [DataMember(Name = "p1", Order = 3)]
        public double[] P1 { get { return m_Point1; } set { m_Point1 = value; } }

        [DataMember(Name = "p2", Order = 4)]
        public double[] P2 { get { return m_Point2; } set { m_Point2 = value; } }

        public void WriteJson(Stream stream)
        {
            var serializer = new DataContractJsonSerializer(typeof(PipeFitFile));
            serializer.WriteObject(stream, this);
        }

        /// <summary>
        /// File.Create replaces any existing file at the path, and the stream is closed even if
        /// serialization throws.
        /// </summary>
        public void SaveToFile(string path)
        {
            using (var file = File.Create(path))
                WriteJson(file);
        }
    }
}
