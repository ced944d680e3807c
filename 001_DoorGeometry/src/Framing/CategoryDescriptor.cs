/*
 * Holds one category entry: a display label, a default name fixed at construction, and a current
 * name, optional BuiltInCategory, filter and suffix. Instances are changed through WithOverrides,
 * which returns a modified copy, or through SetSuffix; the other setters are private.
 */
using System;
using Autodesk.Revit.DB;

namespace Framing
{
    public sealed class CategoryDescriptor
    {
        public CategoryDescriptor(string name, string label)
        {
            this.SetName(name);
            defaultName = name;
            this.label = label;
        }

        public string GetName()
        {
            return name;
        }

        private void SetName(string value)
        {
            name = value;
        }

        public string GetDefaultName()
        {
            return defaultName;
        }

        public string GetLabel()
        {
            return label;
        }

        public System.Nullable<BuiltInCategory> GetCategory()
        {
            return category;
        }

        private void SetCategory(System.Nullable<BuiltInCategory> value)
        {
            category = value;
        }

        public string GetFilter()
        {
            return filter;
        }

        private void SetFilter(string value)
        {
            filter = value;
        }

        public string GetSuffix()
        {
            return suffix;
        }

        public void SetSuffix(string value)
        {
            suffix = value;
        }

        /// <summary>
        /// True only when no category is set and the name still equals the construction name;
        /// filter and suffix are ignored, so a copy with a filter but no category can still count
        /// as default.
        /// </summary>
        public bool IsDefault()
        {
            return !this.GetCategory().HasValue && this.GetName() == this.GetDefaultName();
        }

        /// <summary>
        /// The copy is built from this instance's default name and label, so it keeps the original
        /// default name, then takes the new name, category and filter; its suffix starts unset and
        /// this instance is left unchanged.
        /// </summary>
        public CategoryDescriptor WithOverrides(string newName, BuiltInCategory? newCategory, string newFilter)
        {
            CategoryDescriptor copy = new CategoryDescriptor(this.GetDefaultName(), this.GetLabel());
            copy.SetName(newName);
            copy.SetCategory(newCategory);
            copy.SetFilter(newFilter);
            return copy;
        }

        /// <summary>
        /// Returns the default name, not the current name, so an overridden entry still shows under
        /// its original name.
        /// </summary>
        public override string ToString()
        {
            return GetDefaultName();
        }

        private string name;

        private readonly string defaultName;

        private readonly string label;

        private System.Nullable<BuiltInCategory> category;

        private string filter;

        private string suffix;
    }
}
