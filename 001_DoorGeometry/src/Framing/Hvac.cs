/*
 * Helpers for placing Revit structural framing and for unit-dependent rounding and measuring.
 * CreateBeam places a beam on a bound line, centres it, clears its offsets, sets its bend angle
 * and can block joins at both ends; it opens no transaction, so the caller must have one running.
 * CreateBeamType checks the type name first, then duplicates a template type in its own
 * transaction and writes four section sizes by parameter name, rolling everything back if depth or
 * width cannot be set. BoxRoundFormatting reads a round step from FitSettings in millimetres or
 * inches according to a shared static flag. Its private geometry routines tessellate solid edges,
 * recursing into instances, and project the points onto a direction to measure an extent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using TormeTia.Revit.Infrastructure;
using WindowGeometry;

namespace Framing
{
    /// <summary>
    /// Creates framing elements in Revit.
    /// </summary>
    internal static class FramingHelpers
    {
        private const double PositionTolerance = 0.005;

        private const int LargeDistanceLimit = 400000;

        private const int SmallDistanceLimit = 400;

        /// <summary>
        /// Crée une poutre structurelle entre le point de début et de fin appliquée sur le type et le niveau souhaité.
        /// </summary>
        /// <returns>La poutre qui a été placée dans le document.</returns>
        internal static FamilyInstance CreateBeam(Document document, FamilySymbol symbol, Level level, XYZ start, XYZ end, double rotation, bool disallowJoins)
        {
            if (!symbol.IsActive)
            {
                symbol.Activate();
            }

            FamilyInstance beam = document.Create.NewFamilyInstance(Autodesk.Revit.DB.Line.CreateBound(start, end), symbol, level, StructuralType.Beam);


            // Value 1 (Center) is written as the justification so the beam's section is centred on
            // the start-end line rather than offset to one side (2 is Origin: a family's top).
            beam.get_Parameter(BuiltInParameter.Y_JUSTIFICATION)?.Set(1);


            beam.get_Parameter(BuiltInParameter.Z_JUSTIFICATION)?.Set(1);


            // Both offsets are zeroed so the beam lies on the start-end line; a missing or
            // read-only offset is skipped rather than failing.
            BuiltInParameter[] offsetParameters = [
                            BuiltInParameter.Y_OFFSET_VALUE,
                            BuiltInParameter.Z_OFFSET_VALUE,
            ];


            foreach (BuiltInParameter offsetParameter in offsetParameters)
            {
                Autodesk.Revit.DB.Parameter offset = beam.get_Parameter(offsetParameter);
                if (offset != null && !offset.IsReadOnly)
                {
                    offset.Set(0.0);
                }
            }

            // The rotation is written unchanged, so it must already be in Revit's internal angle
            // unit, radians.
            Autodesk.Revit.DB.Parameter rotationParameter = beam.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE);
            if (rotationParameter != null && !rotationParameter.IsReadOnly)
            {
                rotationParameter.Set(rotation);
            }

            // Ends 0 and 1 are the start and end; blocking both stops Revit from joining the beam
            // to other framing at either end.
            if (disallowJoins)
            {
                StructuralFramingUtils.DisallowJoinAtEnd(beam, 0);
                StructuralFramingUtils.DisallowJoinAtEnd(beam, 1);
            }

            return beam;
        }

        /// <summary>
        /// A new type of the template's family with the section sizes given (internal units) under the name;
        /// null with the reason when the family cannot take them (the name taken, no depth or width parameter
        /// that can be set). The message names the sizes the family has no parameter for.
        /// </summary>
        internal static FamilySymbol CreateBeamType(Document document, FamilySymbol template, string[] parameterNames, string name, double depth, double width, double web, double flange, out string message)
        {
            // The name is checked before any transaction is opened, so an existing type name
            // returns null with nothing changed in the document.
            if (template.Family.GetFamilySymbolIds().Select(document.GetElement).Any(type => type.Name == name))
            {
                message = "'" + template.FamilyName + "' already has a type named '" + name + "': give the new size another name.";
                return null;
            }
            // sizes, roles and parameterNames are parallel by index (0 depth, 1 width, 2 web, 3
            // flange), so parameterNames needs at least four entries; a null entry means the
            // family has no parameter for that size.
            double[] sizes = { depth, width, web, flange };
            string[] roles = { "depth", "width", "web", "flange" };
            List<string> skipped = new List<string>();
            using (Transaction transaction = new Transaction(document, "TormeTia: Fast Beam type"))
            {
                transaction.Start();
                FamilySymbol type = (FamilySymbol)template.Duplicate(name);
                for (int i = 0; i < 4; i++)
                {
                    Autodesk.Revit.DB.Parameter parameter = parameterNames[i] == null ? null : type.LookupParameter(parameterNames[i]);
                    // Set returning false counts as a failure, the same as a missing or read-only
                    // parameter.
                    if (parameter != null && !parameter.IsReadOnly && parameter.Set(sizes[i]))
                    {
                        continue;
                    }
                    // Depth and width make the size: without them the type is not made.
                    if (i < 2)
                    {
                        // The rollback also undoes the Duplicate, so no half-sized type is left in
                        // the family.
                        transaction.RollBack();
                        message = "The type '" + template.Name + "' has no " + roles[i] + " parameter that can be set: no type was made.";
                        return null;
                    }
                    skipped.Add(roles[i]);
                }
                transaction.Commit();
                // For example, with the web name null and the flange set successfully, the message
                // names only "web"; when all four sizes are set, the message is null.
                message = skipped.Count == 0 ? null : "'" + template.FamilyName + "' has no " + string.Join(" or ", skipped) + " parameter: the new type keeps those of '" + template.Name + "'.";
                return type;
            }
        }

        public static string FormatMillimeters(double value)
        {
            // The value is scaled by 1000 and rounded to a whole number with invariant formatting,
            // e.g. 0.2034 gives "203".
            return (value * 1000d).ToString("0", CultureInfo.InvariantCulture);
        }
    }
    /// <summary>
    /// Pairs the source category entry with a family name, type name and display name; all four are
    /// fixed at construction.
    /// </summary>
    public sealed class SelectionItem
    {
        public SelectionItem(CategoryDescriptor source, string familyName, string symbolName, string displayName)
        {
            this.source = source;
            this.familyName = familyName;
            this.symbolName = symbolName;
            this.displayName = displayName;
        }

        public CategoryDescriptor GetSource()
        {
            return source;
        }

        public string GetFamilyName()
        {
            return familyName;
        }

        public string GetSymbolName()
        {
            return symbolName;
        }

        public string GetDisplayName()
        {
            return displayName;
        }

        private readonly CategoryDescriptor source;

        private readonly string familyName;

        private readonly string symbolName;

        private readonly string displayName;
    }

    public static class BoxRoundFormatting
    {
        private const double DefaultStepMm = 5d;

        private const double MinimumStepMm = 0.1;

        /// <summary>
        /// Process-wide flag read by both GetRoundStep and FormatRoundStep, so changing it affects
        /// every caller.
        /// </summary>
        public static bool UseImperial;

        /// <summary>
        /// 根据当前设置的单位计算放置步长。
        /// </summary>
        public static double GetRoundStep(FitSettings settings)
        {
            // Negative settings are clamped to zero before both values and the flag are passed to
            // UnitConversion.ToInternalLength, e.g. BoxRoundStepMm = -5 becomes 0.
            return UnitConversion.ToInternalLength(UseImperial, Math.Max(0.0, settings.BoxRoundStepMm), Math.Max(0.0, settings.BoxRoundStepInches));
        }

        public static string FormatRoundStep(FitSettings settings)
        {
            // Unlike GetRoundStep, nothing is clamped here: 12.5 gives "12.5 mm", and 0.25 inches
            // gives "0.25 in".
            if (!UseImperial)
            {
                return settings.BoxRoundStepMm.ToString("0.#", CultureInfo.InvariantCulture) + " mm";
            }

            return settings.BoxRoundStepInches.ToString("0.###", CultureInfo.InvariantCulture) + " in";
        }

        private static void EnsureLengthParameter(Autodesk.Revit.DB.Parameter parameter, string familyName)
        {
            // A null parameter passes silently; only a parameter that exists but is not a length
            // throws.
            if (parameter != null && parameter.Definition.GetDataType() != SpecTypeId.Length)
            {
                throw new UtilityException("The parameter '" + parameter.Definition.Name + "' of the family '" + familyName + "' is not a length. Nothing was created.");
            }
        }

        private static IEnumerable<string> GetNewKeys(Dictionary<string, double> source, Dictionary<string, double> existing)
        {
            // Yields the keys of source that are missing from existing, in source's order,
            // ignoring values; the query runs only when enumerated, so it sees the dictionaries as
            // they are at that time.
            foreach (string newKey in from key in source.Keys
                                  where !existing.ContainsKey(key)
                                  select key)
            {
                yield return newKey;
            }

            yield break;
        }

        private static string FormatDistance(double value)
        {
            double millimeters = UnitConversion.FromInternalMillimeters(value);
            // This branch follows LengthUnits.IsImperial, not the UseImperial flag; the metric
            // text rounds to whole millimetres using the current culture.
            if (!LengthUnits.IsImperial(null))
            {
                return millimeters.ToString("0");
            }

            return LengthUnits.FormatLength(Math.Round(millimeters, 1));
        }

        private static double GetExtent(List<XYZ> points, XYZ direction)
        {
            double minimum;
            double maximum;
            // Projects from the zero origin, so the result is the spread of the points along the
            // direction, e.g. (0,0,0), (2,0,0) and (1,3,0) along X give 2; with no points it is
            // negative infinity.
            ProjectRange(points, XYZ.Zero, direction, out minimum, out maximum);
            return maximum - minimum;
        }

        /// <summary>
        /// Projects the vertices onto a direction; the vertices must be expressed in that same frame (<paramref name="points"/>).
        /// </summary>
        private static void ProjectRange(List<XYZ> points, XYZ origin, XYZ direction, out double minimum, out double maximum)
        {
            // The extreme seeds let the first point set both bounds; an empty list leaves them
            // unchanged.
            minimum = double.MaxValue;
            maximum = double.MinValue;
            foreach (XYZ point in points)
            {
                double projection = (point - origin).DotProduct(direction);
                minimum = Math.Min(minimum, projection);
                maximum = Math.Max(maximum, projection);
            }
        }

        private static List<XYZ> CollectEdgePoints(Element element)
        {
            List<XYZ> points = new List<XYZ>();
            CollectEdgePoints(element.get_Geometry(new Options
            {
                DetailLevel = ViewDetailLevel.Fine
            }), points);
            return points;
        }

        private static void CollectEdgePoints(GeometryElement geometry, List<XYZ> points)
        {
            if (geometry == null)
            {
                return;
            }

            foreach (GeometryObject geometryObject in geometry)
            {
                // Solids with no edges add nothing, and curves, meshes and other objects are
                // ignored; points shared by several edges are added more than once, which does not
                // change a min/max range.
                Solid solid = geometryObject as Solid;
                if (solid != null && solid.Edges.Size > 0)
                {
                    foreach (Edge edge in solid.Edges)
                    {
                        points.AddRange(edge.Tessellate());
                    }
                }
                else
                {
                    GeometryInstance instance = geometryObject as GeometryInstance;
                    if (instance != null)
                    {
                        // GetInstanceGeometry returns the nested geometry already placed by the
                        // instance's transform, so all points end up in one frame.
                        CollectEdgePoints(instance.GetInstanceGeometry(), points);
                    }
                }
            }
        }
    }
}
