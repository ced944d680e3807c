/*
 * Viewpoint records and the values that feed them. Viewpoint, CustomValue, ElementInfo and Comment
 * carry XmlSerializer attributes that shape their XML form. SelectionInfo and CaptureResult use
 * plain public fields to hold the output of a capture. ViewpointEntry pairs a loaded Viewpoint
 * with its folder and builds that folder's shot and markup file paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace RevitBoard.Viewpoints {

    /// <summary>
    /// Serializes as a Viewpoint element with an Id attribute and one child element per other
    /// property.
    /// </summary>
    [XmlRoot("Viewpoint")]
    public sealed class Viewpoint
    {
        [XmlAttribute]
        public string Id { get; set; }
        public string Name { get; set; }
        public string Note { get; set; }
        public string Author { get; set; }
        public string AuthorId { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime ModifiedUtc { get; set; }
        public string ModifiedBy { get; set; }
        public string ModelName { get; set; }
        public Camera Camera { get; set; }
        public Box Marker { get; set; }
        public string TableId { get; set; }
        public int Number { get; set; }
        public string Content { get; set; }
        public string Status { get; set; }
        public string Priority { get; set; }
        public string Discipline { get; set; }
        public string AssignedTo { get; set; }
        public DateTime? DueDate { get; set; }
        public string Level { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// Each list starts empty, so a new viewpoint can take items without a null check.
        /// </summary>
        [XmlArrayItem("Element")] public List<ElementInfo> Elements { get; set; } = new List<ElementInfo>();
        [XmlArrayItem("Image")] public List<string> Images { get; set; } = new List<string>();
        [XmlArrayItem("Field")] public List<CustomValue> Custom { get; set; } = new List<CustomValue>(); // user-defined fields

        /// <summary>
        /// Returns the value of the first field whose key equals the given key by case-sensitive
        /// ordinal comparison, or null when there is none.
        /// </summary>
        public string GetCustom(string key)
        {
            var field = Custom.Find((CustomValue f) => f.Key == key);
            return field == null ? null : field.Value;
        }

        /// <summary>
        /// A null or empty value deletes the field; otherwise the first match is updated or a new
        /// field is appended. For example, ("Zone", "B") adds Zone and a later ("Zone", "") removes
        /// it.
        /// </summary>
        public void SetCustom(string key, string value)
        {
            var field = Custom.Find((CustomValue f) => f.Key == key);
            if (string.IsNullOrEmpty(value)) { if (field != null) Custom.Remove(field); }
            else if (field == null) Custom.Add(new CustomValue { Key = key, Value = value });
            else field.Value = value;
        }
    }

    // A user-defined field plus the value one viewpoint gives it: <Field Key="...">value</Field>.
    public sealed class CustomValue
    {
        [XmlAttribute] public string Key { get; set; }
        [XmlText] public string Value { get; set; }
    }

    public sealed class ElementInfo
    {
        [XmlAttribute] public string Id { get; set; }
        [XmlAttribute] public string UniqueId { get; set; }
        [XmlAttribute] public string Category { get; set; }
        [XmlAttribute] public string Family { get; set; }
        [XmlAttribute] public string Type { get; set; }
        [XmlAttribute] public string Level { get; set; }
        /// <summary>
        /// Derived and kept out of XML. Id "42" with Category "Walls" gives "42  Walls"; with no
        /// category it gives just "42".
        /// </summary>
        [XmlIgnore] public string Label {
            get { return string.IsNullOrEmpty(Category) ? Id : Id + "  " + Category; }
        }
        [XmlIgnore] public string Tip
        {
            get
            {
                // Empty parts are dropped, so Category "Doors", Family null and Type "Single" give
                // "Doors / Single".
                string kind = string.Join(" / ", new[] { Category, Family, Type }.Where(d => !string.IsNullOrEmpty(d)));
                string lvl = string.IsNullOrEmpty(Level) ? "" : "  ·  " + Level;
                return kind + lvl + "\nClick: select it in Revit";
            }
        }
    }

    public sealed class SelectionInfo
    {
        public string Level;
        public string Location;
        public List<ElementInfo> Elements = new List<ElementInfo>();
        public string Error;
    }

    [XmlRoot("Comment")]
    public sealed class Comment
    {
        [XmlAttribute] public string Id { get; set; }
        public string Author { get; set; }
        public string AuthorId { get; set; }
        public DateTime TimeUtc { get; set; }
        public string Text { get; set; }
    }

    public sealed class CaptureResult
    {
        public Camera Camera;
        public byte[] Shot;
        public string ModelName;
        public SelectionInfo Selection;
        public bool NotA3DView;
        public string Error;
    }

    public sealed class ViewpointEntry
    {
        public Viewpoint Data;
        public string Folder;
        public string Id
        {
            // Reads through Data, so it throws while Data is null.
            get { return Data.Id; }
        }
        public string ShotPath
        {
            // Both files sit directly in the entry's folder under fixed names.
            get { return Path.Combine(Folder, "shot.png"); }
        }
        public string MarkupPath
        {
            get { return Path.Combine(Folder, "markup.isf"); }
        }
        public List<Comment> Comments = new List<Comment>();
        /// <summary>
        /// These start as DateTime.MinValue and an empty string, so any real stamp or signature
        /// differs from the initial one.
        /// </summary>
        internal DateTime Stamp = DateTime.MinValue;
        internal string CommentSig = "";
    }
}
