/*
 * Holds helper routines for Revit structural framing and MEP sizing. MeasureFaceDistances collects
 * the solid faces of an instance's fine-detail geometry, recursing into nested instances, and
 * projects each point onto every face to keep its nearest distance; Percentile can then summarise
 * those distances. SectionShapeHelpers classifies a framing family as round and/or steel, trying
 * the section shape first, then the structural material, then keywords in the family name, and
 * reads a type's section size in millimetres. SizedMepCurve carries a measured duct or pipe's
 * centre, half sizes and flags, and derives elevations and a size label from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Structure.StructuralSections;
using WindowGeometry;

namespace DoorGeometry
{
    internal static class BeamSectionHelpers
    {
        private const string BeamSectionsLabel = "Beam sections";

        private static readonly Dictionary<string, bool> SymbolKeyCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns one distance per point that projects onto at least one face, so points that
        /// project onto no face are dropped and the result can be shorter than points, with indexes
        /// no longer lining up; geometry with no faces gives an empty list.
        /// </summary>
        public static List<double> MeasureFaceDistances(FamilyInstance instance, List<XYZ> points)
        {
            List<Face> faces = new List<Face>();
            // Only distances are read from the faces, so geometry references are not computed.
            Options options = new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = false
            };

            CollectFaces(instance.get_Geometry(options), faces);

            List<double> distances = new List<double>();
            if (faces.Count == 0)
            {
                return distances;
            }

            foreach (XYZ point in points)
            {
                // The value stays at MaxValue only when no face returned a projection, which the
                // check below uses to skip the point.
                double nearest = double.MaxValue;
                foreach (Face face in faces)
                {
                    IntersectionResult intersectionResult = face.Project(point);
                    if (intersectionResult != null && intersectionResult.Distance < nearest)
                    {
                        nearest = intersectionResult.Distance;
                    }
                }

                if (nearest < double.MaxValue)
                {
                    distances.Add(nearest);
                }
            }

            return distances;
        }


        /// <summary>
        /// Solids with zero volume add no faces; nested GeometryInstance items are expanded through
        /// GetInstanceGeometry, which gives their geometry in placed position so the faces line up
        /// with points in project coordinates.
        /// </summary>
        private static void CollectFaces(GeometryElement geometry, List<Face> faces)
        {
            if (geometry == null)
            {
                return;
            }

            foreach (GeometryObject item in geometry)
            {
                if (item is Solid val && val.Volume > 0.0)
                {
                    foreach (Face face in val.Faces)
                    {
                        faces.Add(face);
                    }
                }
                else if (item is GeometryInstance val2)
                {
                    CollectFaces(val2.GetInstanceGeometry(), faces);
                }
            }
        }

        /// <summary>
        /// Picks a sorted value by rounded rank, index = floor(percent/100 × (n−1) + 0.5), clamped
        /// to the last index; for five values, 90 gives 3.6 + 0.5 = 4.1, so index 4 (the largest),
        /// and 50 gives index 2 (the median). The list must not be empty, since the index then
        /// becomes −1 and the list access throws.
        /// </summary>
        public static double Percentile(List<double> values, double percent)
        {
            List<double> list = values.OrderBy((double t) => t).ToList();
            return list[Math.Min(list.Count - 1, (int)Math.Floor(percent / 100.0 * (double)(list.Count - 1) + 0.5))];
        }

        public static List<FamilySymbol> GetFramingSymbols(Document document)
        {
            // Symbols without a family are skipped, and the result is sorted by family name, then
            // type name.
            return (from FamilySymbol fs in new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_StructuralFraming)
                    where fs.Family != null
                    orderby fs.FamilyName, fs.Name
                    select fs).ToList();
        }

        public static List<FamilySymbol> GetConcreteFramingSymbols(Document document)
        {
            return (from FamilySymbol fs in new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_StructuralFraming)
                    where fs.Family != null && fs.Family.StructuralMaterialType == StructuralMaterialType.Concrete
                    orderby fs.FamilyName, fs.Name
                    select fs).ToList();
        }

        public static Level FindLevelAtElevation(Document document, double elevation)
        {
            // Levels are sorted by elevation so the last one at or below the target is the highest
            // such level.
            List<Level> cache = (from Level l in new FilteredElementCollector(document).OfClass(typeof(Level))
                                 orderby l.ProjectElevation
                                 select l).ToList();
            // With levels at 0, 10 and 20 and an elevation of 15 this returns the level at 10; a
            // point below every level falls back to the lowest level, and null comes back only
            // when the document has no levels.
            return (cache.LastOrDefault((Level l) => l.ProjectElevation <= elevation + 1E-06) ?? cache.FirstOrDefault());
        }

        public static string FormatPointMm(XYZ point)
        {
            // Each coordinate is rounded to whole millimetres.
            return string.Format("({0:0}, {1:0}, {2:0}) mm", UnitConversion.FromInternalMillimeters(point.X), UnitConversion.FromInternalMillimeters(point.Y), UnitConversion.FromInternalMillimeters(point.Z));
        }
    }

    internal static class SectionShapeHelpers
    {
        public static StructuralSectionShape GetSectionShape(Family family)
        {
            try
            {
                // A null family and any exception while reading the shape both give NotDefined.
                return family?.StructuralSectionShape ?? StructuralSectionShape.NotDefined;
            }
            catch (Exception)
            {
                return StructuralSectionShape.NotDefined;
            }
        }

        public static void GetSectionFlags(Family family, out bool isRound, out bool isSteel, out string basis)
        {
            StructuralSectionShape structuralSectionShape = GetSectionShape(family);
            string text = family?.Name ?? "";
            // The unsigned comparison is false only when the shape's numeric value is −1 or 0, so
            // those values and OctagonalPipe fall through to the material and name checks.
            if ((uint)(structuralSectionShape + 1) > 1u && structuralSectionShape != StructuralSectionShape.OctagonalPipe)
            {
                isRound = (structuralSectionShape == StructuralSectionShape.RoundWithFlange ||
                       structuralSectionShape == StructuralSectionShape.RoundPipe ||
                       structuralSectionShape == StructuralSectionShape.Oval ||
                       structuralSectionShape == StructuralSectionShape.Circular);
                // Any shape whose name does not start with "Concrete" counts as steel, except
                // Circular, which counts as round but not steel.
                isSteel = (!structuralSectionShape.ToString().StartsWith("Concrete", StringComparison.Ordinal) &&
                       structuralSectionShape != StructuralSectionShape.Circular);
                basis = "section " + structuralSectionShape;
                return;
            }

            // From here on, roundness comes from name keywords, whichever basis later decides
            // steel.
            isRound = ContainsAny(text, "round", "circ", "tron", "chs", "pipe");
            StructuralMaterialType structuralMaterialType;
            try
            {
                // A null family throws here and is caught, leaving the material Undefined so the
                // name keywords decide.
                structuralMaterialType = family.StructuralMaterialType;
            }
            catch (Exception)
            {
                structuralMaterialType = StructuralMaterialType.Undefined;
            }

            if (structuralMaterialType == StructuralMaterialType.Steel || structuralMaterialType == StructuralMaterialType.Aluminum)
            {
                isSteel = true;
                basis = "material " + structuralMaterialType;
                return;
            }

            switch (structuralMaterialType)
            {
                case StructuralMaterialType.Concrete:
                case StructuralMaterialType.PrecastConcrete:
                case StructuralMaterialType.Wood:
                    isSteel = false;
                    basis = "material " + structuralMaterialType;
                    return;
            }

            // Last resort: steel when the family name contains any of these keywords, with the
            // basis recorded as "name".
            isSteel = ContainsAny(text,
                "UC-", "UB-", "HSS", "CHS", "RHS", "SHS",
                "W-Wide", "W Shapes",
                "IPE", "HEA", "HEB",
                "steel", "thep");
            basis = "name";
        }

        private static bool ContainsAny(string text, params string[] words)
        {
            // Matching is substring and case-insensitive, so a keyword also matches inside longer
            // words.
            return words.Any((string w) => text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Returns the section's boundary size as [U, V] in millimetres, or null when the type has
        /// no section, either size is missing or not above 1e-6, or any call throws; the section
        /// object is disposed after use.
        /// </summary>
        public static double[] GetSectionSize(FamilySymbol symbol)
        {
            try
            {
                using (StructuralSection val = symbol.GetStructuralSection())
                {
                    if (val == null)
                    {
                        return null;
                    }

                    UV boundarySize = val.GetBoundarySize();
                    if (boundarySize == null || boundarySize.U <= 1E-06 || boundarySize.V <= 1E-06)
                    {
                        return null;
                    }

                    return new double[2]
                    {
                                UnitConversion.FromInternalMillimeters(boundarySize.U),
                                UnitConversion.FromInternalMillimeters(boundarySize.V)
                    };
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Origin is the curve's centre, and HalfWidth and HalfHeight are half extents in internal
    /// units measured from it.
    /// </summary>
    internal sealed class SizedMepCurve
    {
        public MEPCurve Curve;

        public ClampStyle Profile;

        public XYZ Origin;

        public XYZ Direction;

        public XYZ Across;

        public double HalfWidth;

        public double HalfHeight;

        public bool IsRound;

        public bool IsDuct;

        public bool IsPipe;

        public double InsulationThickness;

        /// <summary>
        /// Bottom and top are the centre Z minus or plus the half height; InsulationThickness is
        /// not added.
        /// </summary>
        public double GetBottomElevation()
        {
            return Origin.Z - HalfHeight;
        }

        public double GetTopElevation()
        {
            return Origin.Z + HalfHeight;
        }

        /// <summary>
        /// Rectangular sizes print as full width x height, so half sizes worth 100 and 50 mm give
        /// "200x100"; round ones use the width alone, giving "D200".
        /// </summary>
        public string GetSizeLabel()
        {
            if (!IsRound)
            {
                return UnitConversion.FromInternalMillimeters(HalfWidth * 2.0).ToString("0") + "x" + UnitConversion.FromInternalMillimeters(HalfHeight * 2.0).ToString("0");
            }
            return "D" + UnitConversion.FromInternalMillimeters(HalfWidth * 2.0).ToString("0");
        }
    }
}
