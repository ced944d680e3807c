/*
 * Helpers for reading a family element's size. They pick a length parameter by a user-given name,
 * a list of aliases or a keyword, and measure the box around the element's 3D geometry from its
 * tessellated solid edges. A length is formatted for display as whole millimetres or in the
 * imperial form. The alias lists hold the names searched for diameter, radius and height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Commands;
using WindowGeometry;
namespace Framing
{
    public static class FamilyGeometryHelper
    {
        private const double SizeTolerance = 5d;

        // The parameter named by the user, else the first alias found, else the first name holding the keyword.
        private static string FindParameterName(string searchName, List<string> candidates, string[] aliases, string keyword)
        {
            // A user-given name wins outright: when it matches no candidate the result is null,
            // and the aliases and keyword are not tried.
            if (!string.IsNullOrWhiteSpace(searchName))
            {
                return candidates.FirstOrDefault(name => string.Equals(name, searchName.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            // Aliases are tried in their own order, not the candidates' order, so an earlier alias
            // wins; e.g. with candidates "Height" and "H" and HeightNames, "H" is returned. The
            // keyword fallback is a case-insensitive substring match.
            return aliases
                .Select(alias => candidates.FirstOrDefault(name => string.Equals(name, alias, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(name => name != null)
                ?? candidates.FirstOrDefault(name => name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // The names of the element's writable, user-defined length parameters.
        private static IEnumerable<string> GetLengthParameterNames(Element element)
        {
            foreach (Parameter parameter in element.Parameters)
            {
                if (parameter.StorageType != StorageType.Double || parameter.IsReadOnly || parameter.Definition == null)
                {
                    continue;
                }

                bool isLength;
                try
                {
                    // A throw from GetDataType is treated as not a length, so that parameter is
                    // skipped rather than stopping the scan.
                    isLength = parameter.Definition.GetDataType() == SpecTypeId.Length;
                }
                catch (Exception)
                {
                    isLength = false;
                }

                if (!isLength)
                {
                    continue;
                }

                InternalDefinition internalDefinition = parameter.Definition as InternalDefinition;
                // Parameters tied to a built-in parameter are skipped; only those whose
                // BuiltInParameter is INVALID, or whose definition is not internal, are yielded.
                if (internalDefinition != null && internalDefinition.BuiltInParameter != BuiltInParameter.INVALID)
                {
                    continue;
                }

                yield return parameter.Definition.Name;
            }
        }

        // The corners of the box around the element's 3D geometry.
        private static void GetBounds(Element element, out XYZ min, out XYZ max)
        {
            List<XYZ> points = new List<XYZ>();
            CollectPoints(element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), points);
            // No collected points means no solid with edges was found, so the caller stops with
            // this message before anything is placed.
            if (points.Count == 0)
            {
                throw new UtilityException("The family has no 3D model to place. Nothing was created.");
            }

            min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
            max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
        }

        private static void CollectPoints(GeometryElement geometry, List<XYZ> points)
        {
            if (geometry == null)
            {
                return;
            }

            foreach (GeometryObject geometryObject in geometry)
            {
                Solid solid = geometryObject as Solid;
                // Only tessellated edge points are gathered, so the box is built from edge
                // vertices and curve samples; solids with no edges add nothing.
                if (solid != null && solid.Edges.Size > 0)
                {
                    foreach (Edge edge in solid.Edges)
                    {
                        points.AddRange(edge.Tessellate());
                    }
                    continue;
                }

                GeometryInstance instance = geometryObject as GeometryInstance;
                if (instance != null)
                {
                    // Nested instances are walked recursively so their points join the same list
                    // as top-level solids.
                    CollectPoints(instance.GetInstanceGeometry(), points);
                }
            }
        }

        private static string FormatSize(double length)
        {
            // Metric gives whole millimetres, e.g. 912.6 becomes "913"; imperial rounds the
            // millimetre value to one decimal before LengthUnits formats it.
            if (!LengthUnits.IsImperial(null))
            {
                return UnitConversion.FromInternalMillimeters(length).ToString("0");
            }

            return LengthUnits.FormatLength(Math.Round(UnitConversion.FromInternalMillimeters(length), 1));
        }

        private static readonly string[] DiameterNames = new string[] { "D", "Diameter", "Dia", "Ø", "Duong kinh", "Đường kính", "DK" };
        private static readonly string[] RadiusNames = new string[] { "R", "Radius", "Ban kinh", "Bán kính" };
        private static readonly string[] HeightNames = new string[] { "H", "Height", "Chieu cao", "Chiều cao", "Depth", "L", "Length" };
    }
}
