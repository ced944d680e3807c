using System.Xml.Serialization;
using System.Windows;

namespace RevitBoard.Model
{
    /// <summary>
    /// A picture on the board. Holds only a key: the bitmap itself lives in
    /// ImageStore, which deduplicates identical bytes and caches decoded
    /// bitmaps.
    /// </summary>
    public sealed class ImageItem : BoxItem
    {
        /// <summary>Content id of the picture.</summary>
        [XmlAttribute] public string ImageId { get; set; }

        public override BoardItem CloneItem()
        {
            // the bitmap is shared between duplicates (it is not edited
            // in place); only the item gets its own id
            var c = (ImageItem)MemberwiseClone();
            c.Id = NewId();
            return c;
        }
    }
}
