using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace App.Commands
{
    /// <summary>
    /// one element with its title, label, level and elevation, and the
    /// parameters that move it along z. ducts and pipes keep their level as
    /// the curve's reference level, everything else in a level parameter.
    /// </summary>
    public sealed class ElementLevelAccessor
    {
        private static readonly BuiltInCategory[] categories = { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Stairs, BuiltInCategory.OST_StairsRailing };
        private readonly Document doc;
        private Parameter levelParameter;
        private readonly Element element;
        private string title;
        private Level level;
        private double? elevation;
        private string label;
        private readonly List<BuiltInParameter> offsetParameters = [];

        private ElementLevelAccessor(Document doc, Element element)
        {
            this.doc = doc;
            this.element = element;
        }

        /// <summary>
        /// reads the element's level and elevation parameters; the label says why it cannot
        /// change level here, null when it can.
        /// </summary>
        public static ElementLevelAccessor Create(Document doc, Element element)
        {
            ElementLevelAccessor accessor = new ElementLevelAccessor(doc, element) { Title = $"{element.Category?.Name} '{element.Name}'" };
            if (element is MEPCurve curve)
            {
                accessor.Level = curve.ReferenceLevel;
                accessor.AcceptElevation(BuiltInParameter.RBS_OFFSET_PARAM);
            }
            else
            {
                accessor.levelParameter = IdParameter(element, BuiltInParameter.FAMILY_LEVEL_PARAM) ?? IdParameter(element, BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM)
                    ?? IdParameter(element, BuiltInParameter.LEVEL_PARAM) ?? IdParameter(element, BuiltInParameter.SCHEDULE_LEVEL_PARAM);
                accessor.Level = doc.GetElement(accessor.levelParameter?.AsElementId() ?? ElementId.InvalidElementId) as Level;
                accessor.AcceptElevation(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM, BuiltInParameter.INSTANCE_ELEVATION_PARAM, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
            }
            accessor.Elevation = accessor.ReadFirstValue();
            if (element.Category != null && categories.Contains(element.Category.BuiltInCategory))
                return accessor.Labelled("walls, columns, stairs and railings: change them in Revit");
            if (element is FamilyInstance instance && instance.Host != null)
                return accessor.Labelled("hosted: it follows its host");
            if (accessor.levelParameter == null && element is not MEPCurve)
                return accessor.Labelled("no level that can be changed");
            return accessor;
        }

        /// <summary>the element itself.</summary>
        public Element Element => element;

        /// <summary>the element's title.</summary>
        public string Title
        {
            get => title;
            private set => title = value;
        }

        /// <summary>the element's level.</summary>
        public Level Level
        {
            get => level;
            private set => level = value;
        }

        /// <summary>the element's elevation above its level, in revit units.</summary>
        public double? Elevation
        {
            get => elevation;
            private set => elevation = value;
        }

        /// <summary>the element's label.</summary>
        public string Label
        {
            get => label;
            private set => label = value;
        }

        /// <summary>human readable: the element id followed by the title.</summary>
        public string Describe() => RevitHelpers.GetIdValue(Element.Id).ToString() + " " + Title;

        /// <summary>elevation relative to a level - the elevation plus the element's level, in revit units.</summary>
        public double? ElevationRelativeTo(Level reference)
        {
            // Null when the element has no elevation or no level. The reference level must not be
            // null. Example: elevation 3.0 on a level at 10.0, measured against a level at 12.0,
            // gives 1.0.
            if (elevation == null || Level == null) return null;
            return elevation.Value + Level.Elevation - reference.Elevation;
        }

        /// <summary>the value of the first elevation parameter the element has that holds a value.</summary>
        public double? ReadFirstValue()
        {
            // Parameters are tried in the order AcceptElevation added them. Ones that are missing
            // or hold no value are skipped, and null comes back when none has a value.
            return offsetParameters.Select(Double).FirstOrDefault(p => p != null && p.HasValue)?.AsDouble();
        }

        /// <summary>the id of the level the element reads from - the reference level for a curve, else the level parameter. can be null.</summary>
        public ElementId GetLevelId()
        {
            // A duct or pipe reports its reference level and ignores the level parameter. When the
            // curve has no reference level, the result is null.
            if (element is MEPCurve curve) return curve.ReferenceLevel?.Id;
            return element.get_Parameter(LevelParameter())?.AsElementId();
        }

        /// <summary>move the element onto a level - its reference level when it is a duct or pipe.</summary>
        public void SetLevel(Level level)
        {
            if (element is MEPCurve curve)
            {
                // A duct or pipe is moved through its reference level, and its level parameter is
                // never touched.
                curve.ReferenceLevel = level;

                return;
            }

            // Other elements need levelParameter set beforehand. A refused write throws, so the
            // caller's transaction does not go on with the old level.
            if (!levelParameter.Set(level.Id)) throw new InvalidOperationException("the level parameter was not set");
        }

        /// <summary>move every writable elevation parameter the element has along z, in revit units.</summary>
        public bool OffsetParameters(double delta)
        {
            bool moved = false;
            foreach (BuiltInParameter id in offsetParameters)
            {
                Parameter p = element.get_Parameter(id);
                // Missing, empty, read-only and non-double parameters are skipped. The rest all
                // get the same delta, so the element moves as one.
                if (p == null || !p.HasValue || p.IsReadOnly || p.StorageType != StorageType.Double) continue;
                moved |= p.Set(p.AsDouble() + delta);
            }

            // False when no parameter took the change, including when there are none, so the
            // caller can tell nothing moved.
            return moved;
        }

        // the built in id of the level parameter, invalid when there is none.
        private BuiltInParameter LevelParameter() =>
            ((levelParameter?.Definition as InternalDefinition)?.BuiltInParameter) ?? BuiltInParameter.INVALID;

        // the given elevation parameters the element has, in order. a family
        // instance keeps only the first of them unless the host offset is among them.
        private void AcceptElevation(params BuiltInParameter[] ids)
        {
            foreach (BuiltInParameter id in ids)
            {
                // Parameters the element lacks, and ids already accepted, are skipped. This keeps
                // the list free of duplicates across several calls.
                if (element.get_Parameter(id) == null || offsetParameters.Contains(id)) continue;

                offsetParameters.Add(id);
            }

            // A family instance without the host offset keeps only its first elevation parameter,
            // so one move is never applied through two parameters. Example: accepted ids A, B, C
            // become just A.
            if (element is FamilyInstance && offsetParameters.Count > 1 && !offsetParameters.Contains(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM))
                offsetParameters.RemoveRange(1, offsetParameters.Count - 1);
        }

        private ElementLevelAccessor Labelled(string label)
        {
            Label = label;

            return this;
        }

        // a parameter on an element, but only if it is there, writable and holds an element id.
        private static Parameter IdParameter(Element element, BuiltInParameter id)
        {
            Parameter p = element.get_Parameter(id);

            // Null unless the parameter exists, is writable and stores an element id, so callers
            // can set a level id on it without further checks.
            return p == null || p.IsReadOnly || p.StorageType != StorageType.ElementId ? null : p;
        }

        private Parameter Double(BuiltInParameter id)
        {
            return element.get_Parameter(id);
        }
    }
}
