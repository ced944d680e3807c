/*
 * A drawn line kept as board points with a colour, thickness and opacity. Its box, hit test, move
 * and scale all work on the point list, and scaling also scales the thickness. A clone gets a new
 * id and a point list of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Windows;

namespace RevitBoard.Model
{
    /// <summary>
    /// A pen or highlighter line through its points, in board coordinates.
    /// </summary>
    public sealed class StrokeItem : BoardItem
    {
        [XmlAttribute] public string Color { get; set; }
        [XmlAttribute] public double Thickness { get; set; } = 3;
        [XmlAttribute] public double Opacity { get; set; } = 1;
        /// <summary>
        /// Point is a value type, so Move and Scale replace each element rather than change it in
        /// place.
        /// </summary>
        [XmlArrayItem("P")] public List<Point> Points { get; set; } = new List<Point>();

        // The points' box, widened by half the line so the whole stroke lies inside.
        public override Rect Bounds
        {
            get
            {
                // A stroke with no points has no box, so it adds nothing to a union of boxes.
                if (Points.Count == 0) return Rect.Empty;
                var r = new Rect(Points[0], Points[0]);
                foreach (var p in Points) r.Union(p);
                // Example: points (0,0) and (10,4) with thickness 3 give the box (-1.5,-1.5) to
                // (11.5,5.5).
                r.Inflate(Thickness / 2, Thickness / 2);
                return r;
            }
        }

        public override void Move(double dx, double dy)
        {
            for (int i = 0; i < Points.Count; i++) Points[i] = new Point(Points[i].X + dx, Points[i].Y + dy);
        }

        public override void Scale(Point anchor, double factor)
        {
            for (int i = 0; i < Points.Count; i++)
                Points[i] = new Point(anchor.X + (Points[i].X - anchor.X) * factor, anchor.Y + (Points[i].Y - anchor.Y) * factor);
            // Example: anchor (0,0) and factor 2 move (3,4) to (6,8) and turn thickness 3 into 6.
            Thickness *= factor;
        }

        // On the line when within half its thickness plus the tolerance of a segment.
        public override bool HitTest(Point p, double tolerance)
        {
            double reach = Thickness / 2 + tolerance;
            // A single point is a dot; with no points the loop below never runs and the result is
            // false.
            if (Points.Count == 1) return (p - Points[0]).Length <= reach;
            for (int i = 1; i < Points.Count; i++)
            {
                Vector ab = Points[i] - Points[i - 1], ap = p - Points[i - 1];
                // t is where p projects onto the segment, clamped to its ends; a zero-length
                // segment uses its start. Example: segment (0,0)-(10,0), p (4,3): t 0.4, distance
                // 3, a hit when reach is at least 3.
                double t = ab.LengthSquared > 0 ? Math.Max(0, Math.Min(1, (ap * ab) / ab.LengthSquared)) : 0;
                if ((ap - ab * t).Length <= reach) return true;
            }
            return false;
        }

        public override BoardItem CloneItem()
        {
            var c = (StrokeItem)MemberwiseClone();
            c.Id = NewId();
            // MemberwiseClone shares the list, so the clone gets a copy; otherwise moving it would
            // move the original too.
            c.Points = Points.ToList();
            return c;
        }
    }
}
