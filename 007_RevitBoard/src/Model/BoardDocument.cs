using System.Collections.Generic;
using System.Xml.Serialization;

namespace RevitBoard.Model
{
    /// <summary>
    /// The board model saved as board.xml: its items, back to front, and the view it was left at.
    /// </summary>
    [XmlRoot("Board")]
    public sealed class BoardDocument
    {
        [XmlAttribute] public double ViewX { get; set; }
        [XmlAttribute] public double ViewY { get; set; }
        [XmlAttribute] public double Zoom { get; set; }
        [XmlArrayItem(typeof(NoteItem)), XmlArrayItem(typeof(StrokeItem)), XmlArrayItem(typeof(ImageItem))]
        public List<BoardItem> Items { get; set; } = new List<BoardItem>();
    }
}
