using System.Xml.Serialization;

namespace RevitBoard.Model
{
    /// <summary>
    /// A sticky note: text on a coloured card. A null FontFamily means the default face.
    /// </summary>
    public sealed class NoteItem : BoxItem
    {
        public string Text { get; set; } = "";
        [XmlAttribute] public double FontSize { get; set; } = 16;
        [XmlAttribute] public bool Bold { get; set; }
        [XmlAttribute] public string FontFamily { get; set; }
        [XmlAttribute] public string Color { get; set; }
        [XmlAttribute] public string TextColor { get; set; }

        public override BoardItem CloneItem()
        {
            var c = (NoteItem)MemberwiseClone();
            c.Id = NewId();
            return c;
        }
    }
}
