/*
 * Wraps single Revit API calls so callers have one place to read element id values, add a slab
 * shape point, build an equals filter rule and read a category's built-in value.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace App.Commands
{
    /// <summary>Small wrappers over Revit API calls.</summary>
    internal static class RevitHelpers
    {
        public static long GetIdValue(ElementId id)
        {
            return id.Value;
        }

        public static long GetIdValue(Category category)
        {
            return category.Id.Value;
        }

        public static ElementId ToElementId(long value)
        {
            return new ElementId(value);
        }

        public static SlabShapeVertex AddPoint(SlabShapeEditor editor, XYZ point)
        {
            // Adds a single point and returns its vertex, or null when the editor returns none.
            IList<SlabShapeVertex> vertices = editor.AddPoints(new List<XYZ> { point });
            if (vertices == null || vertices.Count <= 0)
            {
                return null;
            }
            return vertices[0];
        }

        public static FilterRule CreateEqualsRule(ElementId parameterId, string value)
        {
            return ParameterFilterRuleFactory.CreateEqualsRule(parameterId, value);
        }

        public static BuiltInCategory GetBuiltInCategory(Category category)
        {
            return category.BuiltInCategory;
        }
    }
}
