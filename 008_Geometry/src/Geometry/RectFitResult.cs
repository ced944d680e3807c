/*
 * Data-contract types for a rectangle-fit report. The top level carries kind, schema version,
 * units, a status string, rejection reasons and two nested objects. One holds the fitted profile
 * geometry, the other per-stage counts and measures. Members serialize under the camelCase names
 * in their DataMember attributes, and IsOk reduces Status to a boolean. Nothing here fills in the
 * values: every member stays null or zero until a caller sets it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
namespace Geometry {
    /// <summary>
    /// DataContract is opt-in, so only DataMember-marked members are serialized. IsOk and the
    /// constants are left out.
    /// </summary>
    [DataContract]
    public sealed class RectFitResult {
        /// <summary>
        /// These constants are not assigned to any property here. Kind, SchemaVersion and Status
        /// stay null or 0 until a caller sets them.
        /// </summary>
        public const string KindValue = "rectFit";
        public const int CurrentSchemaVersion = 1;
        public const string StatusOk = "ok";
        public const string StatusRejected = "rejected";
        /// <summary>
        /// The attribute sits on the property, so the serializer reads and writes through the
        /// accessor into the private field.
        /// </summary>
        [DataMember(Name = "kind")] public string Kind { get { return kind; } set { kind = value; } }
        string kind;
        [DataMember(Name = "schemaVersion")] public int SchemaVersion { get { return schemaVersion; } set { schemaVersion = value; } }
        int schemaVersion;
        [DataMember(Name = "units")] public string Units { get { return units; } set { units = value; } }
        string units;
        /// <summary>
        /// A free-form string. Only the exact, case-sensitive value of StatusOk counts as success.
        /// </summary>
        [DataMember(Name = "status")] public string Status {
            get { return status; }
            set { status = value; }
        }
        string status;
        /// <summary>
        /// Null until assigned, including after deserialization of input that has no "reasons"
        /// member.
        /// </summary>
        [DataMember(Name = "reasons")] public List<string> Reasons { get { return reasons; } set { reasons = value; } }
        List<string> reasons;
        [DataMember(Name = "profile")] public RectProfile Profile { get { return profile; } set { profile = value; } }
        RectProfile profile;
        [DataMember(Name = "diagnostics")] public RectDiagnostics Diagnostics { get { return diagnostics; } set { diagnostics = value; } }
        RectDiagnostics diagnostics;
        /// <summary>
        /// Uses ordinal string equality, so a null Status or any other spelling yields false.
        /// </summary>
        public bool IsOk { get { return this.Status == StatusOk; } }
    }
    [DataContract]
    public sealed class RectProfile {
        [DataMember(Name = "category")] public string Category { get { return category; } set { category = value; } }
        string category;
        /// <summary>
        /// Start and End are plain arrays with no enforced length. Whatever length is set is
        /// serialized as given.
        /// </summary>
        [DataMember(Name = "start")] public double[] Start { get { return start; } set { start = value; } }
        double[] start;
        [DataMember(Name = "end")] public double[] End { get { return end; } set { end = value; } }
        double[] end;
        [DataMember(Name = "width")] public double Width { get { return width; } set { width = value; } }
        double width;
        [DataMember(Name = "height")] public double Height { get { return height; } set { height = value; } }
        double height;
        /// <summary>
        /// Not normalized or checked here. The values are stored as set.
        /// </summary>
        [DataMember(Name = "widthDirection")] public double[] WidthDirection { get { return widthDirection; } set { widthDirection = value; } }
        double[] widthDirection;
        [DataMember(Name = "heightDirection")] public double[] HeightDirection { get { return heightDirection; } set { heightDirection = value; } }
        double[] heightDirection;
        [DataMember(Name = "rollDeg")] public double RollDeg { get { return rollDeg; } set { rollDeg = value; } }
        double rollDeg;
        [DataMember(Name = "confidence")] public double Confidence { get { return confidence; } set { confidence = value; } }
        double confidence;
    }
    [DataContract]
    public sealed class RectDiagnostics {
        /// <summary>
        /// Nullable so a stage that was not reached stays null rather than reading as 0.
        /// </summary>
        [DataMember(Name = "inputPoints")] public int? InputPoints { get { return inputPoints; } set { inputPoints = value; } }
        int? inputPoints;
        [DataMember(Name = "corridorPoints")] public int? CorridorPoints { get { return corridorPoints; } set { corridorPoints = value; } }
        int? corridorPoints;
        [DataMember(Name = "afterVoxel")] public int? AfterVoxel { get { return afterVoxel; } set { afterVoxel = value; } }
        int? afterVoxel;
        [DataMember(Name = "afterOutlier")] public int? AfterOutlier { get { return afterOutlier; } set { afterOutlier = value; } }
        int? afterOutlier;
        [DataMember(Name = "focusPoints")] public int? FocusPoints { get { return focusPoints; } set { focusPoints = value; } }
        int? focusPoints;
        /// <summary>
        /// Free-form text, not an enum. Any value set is passed through.
        /// </summary>
        [DataMember(Name = "axisSource")] public string AxisSource { get { return axisSource; } set { axisSource = value; } }
        string axisSource;
        [DataMember(Name = "fittedAxis")] public double[] FittedAxis { get { return fittedAxis; } set { fittedAxis = value; } }
        double[] fittedAxis;
        [DataMember(Name = "axisAngleDeg")] public double? AxisAngleDeg { get { return axisAngleDeg; } set { axisAngleDeg = value; } }
        double? axisAngleDeg;
        [DataMember(Name = "rollDeg")] public double? RollDeg { get { return rollDeg; } set { rollDeg = value; } }
        double? rollDeg;
        /// <summary>
        /// Nullable as well, so "not evaluated" stays distinct from false.
        /// </summary>
        [DataMember(Name = "levelSnapped")] public bool? LevelSnapped { get { return levelSnapped; } set { levelSnapped = value; } }
        bool? levelSnapped;
        [DataMember(Name = "sideFaces")] public int? SideFaces { get { return sideFaces; } set { sideFaces = value; } }
        int? sideFaces;
        [DataMember(Name = "levelFaces")] public int? LevelFaces { get { return levelFaces; } set { levelFaces = value; } }
        int? levelFaces;
        /// <summary>
        /// A single string rather than a structured list. Its format is fixed by whoever sets it.
        /// </summary>
        [DataMember(Name = "edges")] public string Edges { get { return edges; } set { edges = value; } }
        string edges;
        [DataMember(Name = "faceFraction")] public double? FaceFraction { get { return faceFraction; } set { faceFraction = value; } }
        double? faceFraction;
        [DataMember(Name = "faceSpread")] public double? FaceSpread { get { return faceSpread; } set { faceSpread = value; } }
        double? faceSpread;
        [DataMember(Name = "candidatePoints")] public int? CandidatePoints { get { return candidatePoints; } set { candidatePoints = value; } }
        int? candidatePoints;
        [DataMember(Name = "inliers")] public int? Inliers { get { return inliers; } set { inliers = value; } }
        int? inliers;
        [DataMember(Name = "inlierRatio")] public double? InlierRatio { get { return inlierRatio; } set { inlierRatio = value; } }
        double? inlierRatio;
        [DataMember(Name = "rms")] public double? Rms { get { return rms; } set { rms = value; } }
        double? rms;
        [DataMember(Name = "width")] public double? Width { get { return width; } set { width = value; } }
        double? width;
        [DataMember(Name = "height")] public double? Height { get { return height; } set { height = value; } }
        double? height;
        [DataMember(Name = "length")] public double? Length { get { return length; } set { length = value; } }
        double? length;
        [DataMember(Name = "confidence")] public double? Confidence { get { return confidence; } set { confidence = value; } }
        double? confidence;
        /// <summary>
        /// Null until assigned. Unlike Reasons, it sits inside Diagnostics.
        /// </summary>
        [DataMember(Name = "notes")] public List<string> Notes { get { return notes; } set { notes = value; } }
        List<string> notes;
    }
}
