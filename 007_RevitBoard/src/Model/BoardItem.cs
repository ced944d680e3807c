/*
 * Abstract base for board items: each gets a fresh id on creation, and subclasses supply bounds,
 * moving, scaling, hit testing and cloning. XmlInclude lets XML serialization handle the three
 * listed subclasses through this type.
 */
using System;
using System.Xml.Serialization;
using System.Windows;

namespace RevitBoard.Model
{
    [XmlInclude(typeof(NoteItem))]
    [XmlInclude(typeof(StrokeItem))]
    [XmlInclude(typeof(ImageItem))]
    public abstract class BoardItem
    {
        [XmlAttribute] public string Id { get; set; } = NewId();

        public static string NewId()
        {
            // The "N" format gives 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }

        [XmlIgnore] public abstract Rect Bounds    { get; }

        public abstract void       Move (double dx, double dy);
        public abstract void       Scale(Point anchor, double factor);

        /// <summary> True when the point is on the item. </summary>
        public abstract bool       HitTest(Point p, double tolerance);
        public abstract BoardItem  CloneItem();
    }
}
