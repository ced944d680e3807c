/*
 * Carries the outcome of one box scan as plain mutable fields: a validity flag, a placement given
 * by origin and rotation, sizes, 2D sections, a count and message lines. Complete starts true, and
 * the label and status start empty.
 */
namespace BoxFitting
{
    using System.Collections.Generic;
    using Geometry;

    public sealed class ScanReport
    {
        public bool IsValid;
        public string Label = "";
        public ProfileMode Spec;
        public Vector3D Origin;
        public double Rotation;
        public double Width;
        public double Depth;
        public double Top;
        public double Bottom;
        public double Height;

        /// <summary>
        /// Computed on each read from the current Height and Bottom, so it is never stored.
        /// </summary>
        public double Span => Height - Bottom;

        public bool Complete = true;
        public string Status = "";
        public List<Vector2D> Sections = new List<Vector2D>();
        public int Count;
        public List<string> Messages = new List<string>();
    }
}
