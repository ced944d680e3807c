using System;
using System.Xml.Serialization;
using System.Windows;

namespace RevitBoard.Model
{
    /// <summary>
    /// A rectangle with position and size.
    /// </summary>
    public abstract class BoxItem : BoardItem
    {
        [XmlAttribute] public double X { get; set; }
        [XmlAttribute] public double Y { get; set; }
        [XmlAttribute] public double W { get; set; }
        [XmlAttribute] public double H { get; set; }

        // Bounds from the stored values; a negative W/H is clamped to 0.
        public override Rect Bounds
        { get { return new Rect(X, Y, Math.Max(W, 0), Math.Max(H, 0)); } }

        public override void Move(double dx, double dy)
        {
            X += dx; Y += dy;
        }

        public override void Scale(Point anchor, double factor)
        {
            // The position is scaled about the anchor, so the anchor stays fixed. For example
            // anchor 10, X 20 and factor 2 give X 30. A negative factor makes W and H negative,
            // and Bounds then clamps them to zero.
            X = anchor.X + (X - anchor.X) * factor;
            Y = anchor.Y + (Y - anchor.Y) * factor;
            W *= factor; H *= factor;
        }

        public override bool HitTest(Point p, double tolerance)
        {
            // widen by the tolerance
            var r = Bounds;
            // A negative tolerance shrinks the rectangle instead, and Rect.Inflate gives
            // Rect.Empty if it shrinks below zero size, so nothing hits.
            r.Inflate(tolerance, tolerance);
            return r.Contains(p);
        }
    }
}
