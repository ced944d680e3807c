/*
 * Shared helpers for MEP creation: readable kind labels, duct size lists from the project's duct
 * size settings, size parameter writes that are checked first and logging of the chosen size, and
 * geometry measurement from an element's fine-detail solid edges projected onto a direction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using TormeTia.Core.Fitting;

namespace DoorGeometry;

public static partial class MepHelpers
{
	private const double Tolerance = 10d;

	private const double HalfRatio = 0.5;

	public static string GetMepKindLabel(MepKind kind)
	{
		// Any kind not listed, including Pipe, is labelled "Pipe".
		return kind switch
		{
			MepKind.RoundDuct => "Round Duct", 
			MepKind.RectangularDuct => "Rectangular Duct", 
			MepKind.Conduit => "Conduit", 
			MepKind.CableTray => "Cable Tray", 
			_ => "Pipe", 
		};
	}

	internal static List<double> GetDuctNominalDiameters(Document doc, DuctShape shape)
	{
		List<double> diameters = new List<double>();
		foreach (MEPSize size in DuctSizeSettings.GetDuctSizeSettings(doc)[shape])
		{
			diameters.Add(size.NominalDiameter);
		}
		return diameters;
	}

	private static void SetSizeParameter(Element element, BuiltInParameter parameterId, double value)
	{
		Parameter parameter = element.get_Parameter(parameterId);
		// Throws before writing, so a missing or read-only parameter leaves the value unchanged.
		if ((object)parameter == null || parameter.IsReadOnly)
		{
			throw new global::App.Commands.UtilityException(string.Format("Cannot set the size of the created element ({0}). Nothing was created.", parameterId));
		}
		parameter.Set(value);
	}

	private static void LogSizeChoice(string label, global::Accounts.FormatSlots slots)
	{
		string format = "{0}: {1} {2:0} mm for a measured {3:0.0} mm";
		// Sizes are stored in internal units and converted to millimetres only for the message.
		global::WindowGeometry.Log.Info(string.Format(format, label, slots.UsesProjectSize ? "project size" : "rounded to", global::App.Commands.UnitConversion.FromInternalMillimeters(slots.Size), global::App.Commands.UnitConversion.FromInternalMillimeters(slots.Measured)));
	}

	private static double GetExtentAlong(List<XYZ> points, XYZ direction)
	{
		double min = double.MaxValue;
		double max = double.MinValue;
		foreach (XYZ point in points)
		{
			double projection = point.DotProduct(direction);
			min = Math.Min(min, projection);
			max = Math.Max(max, projection);
		}
		// Without this check an empty list would return double.MinValue minus double.MaxValue; for
		// example, projections 2, 5 and 3 give 5 − 2 = 3.
		if (points.Count <= 0)
		{
			return 0d;
		}
		return max - min;
	}

	internal static void GetProjectedRange(List<XYZ> points, XYZ origin, XYZ direction, out double min, out double max)
	{
		// With no points, min stays double.MaxValue and max stays double.MinValue, so callers see
		// min greater than max.
		min = double.MaxValue;
		max = double.MinValue;
		foreach (XYZ point in points)
		{
			double projection = (point - origin).DotProduct(direction);
			min = Math.Min(min, projection);
			max = Math.Max(max, projection);
		}
	}

	internal static List<XYZ> GetElementVertices(Element element)
	{
		List<XYZ> vertices = new List<XYZ>();
		CollectVertices(element.get_Geometry(new Options
		{
			DetailLevel = ViewDetailLevel.Fine
		}), vertices);
		return vertices;
	}

	private static void CollectVertices(GeometryElement geometry, List<XYZ> vertices)
	{
		if ((object)geometry == null)
		{
			return;
		}
		foreach (GeometryObject geometryObject in geometry)
		{
			Solid solid = geometryObject as Solid;
			// Only solids with edges contribute, and each edge adds its tessellated points, so
			// shared corners appear more than once; the extent and range calculations are
			// unaffected by this.
			if ((object)solid != null && solid.Edges.Size > 0)
			{
				foreach (Edge edge in solid.Edges)
				{
					vertices.AddRange(edge.Tessellate());
				}
				continue;
			}
			GeometryInstance instance = geometryObject as GeometryInstance;
			if ((object)instance != null)
			{
				// Nested instances are walked through their instance geometry, which is already
				// transformed by the instance's placement.
				CollectVertices(instance.GetInstanceGeometry(), vertices);
			}
		}
	}
}
