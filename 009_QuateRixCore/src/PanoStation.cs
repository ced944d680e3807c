using System;
using System.Xml.Serialization;
using RevitBoard.Checks;

namespace QuateRix.Core
{
    /// <summary>A 360 photo station: where the photo was taken, in the model's
    /// internal frame (feet), how the photo is turned, and its picture.</summary>
    public sealed class PanoStation
    {
        [XmlAttribute] public string Id = Guid.NewGuid().ToString("N").Substring(0, 12);
        public string Name;
        /// <summary>The file the station was imported from.</summary>
        public string Source;
        /// <summary>The picture's file name in its store's folder.</summary>
        public string Image;
        public double X, Y, Z;
        /// <summary>Row-major rotation from the photo's axes to the model's.</summary>
        public double[] Rotation = Rot.Identity;
        public bool Placed;
        public string Author;
        public DateTime AddedUtc = DateTime.UtcNow;
        /// <summary>The store it was read from, and its picture's full path.</summary>
        [XmlIgnore] public string Store;
        [XmlIgnore] public string ImagePath;
    }
}
