using System.Collections.Generic;
using System.Xml.Serialization;

namespace RevitBoard.Viewpoints
{
    /// <summary>A point or direction in Revit model space (feet).</summary>
    public sealed class Vec
    {
        [XmlAttribute] public double X { get; set; }
        [XmlAttribute] public double Y { get; set; }
        [XmlAttribute] public double Z { get; set; }

        public Vec() { }
        public Vec(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    /// <summary>
    /// An oriented box: Min and Max are measured along BasisX/Y/Z from Origin. TaperY, when not
    /// zero, is the Y extent at the Min.X end (a wedge narrowing from Max.Y to it).
    /// </summary>
    public sealed class Box
    {
        public Vec Origin { get; set; }
        public Vec BasisX { get; set; }
        public Vec BasisY { get; set; }
        public Vec BasisZ { get; set; }
        public Vec Min { get; set; }
        public Vec Max { get; set; }
        public double TaperY { get; set; }
    }

    /// <summary>What a 3D view shows: the eye, the section box, the crop and the look.</summary>
    public sealed class Camera
    {
        public bool IsPerspective { get; set; }
        public Vec Eye { get; set; }
        public Vec Forward { get; set; }
        public Vec Up { get; set; }
        public bool SectionBoxActive { get; set; }
        public Box SectionBox { get; set; }
        public bool CropActive { get; set; }
        public Box CropBox { get; set; }
        public Vec ZoomMin { get; set; }
        public Vec ZoomMax { get; set; }
        public int DisplayStyle { get; set; }
        public int DetailLevel { get; set; }
        public string SourceViewName { get; set; }
        [XmlArrayItem("Id")] public List<string> Selection { get; set; } = new List<string>();
    }

    public static class ViewpointCapture
    {
        /// <summary>Revit's internal unit is the foot.</summary>
        public const double FeetToMm = 304.8;
    }
}
