/*
 * Finds the wall an opening stands in, reads a window type's sizes into a WindowSizes, writes
 * edited sizes back as a new or reused type, and sets facing and hand. ReadWindowSizes prefers the
 * WindowSizes text in the type's FastWindow_Data parameter and otherwise rebuilds sizes from the
 * Width, Height and rough-size parameters. ApplyWindowSizes writes both the parameters and that
 * text. Lengths are millimetres in WindowSizes and are converted to Revit internal units at each
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Commands;
using Autodesk.Revit.DB;
using TormeTia.Revit.Services;

namespace WindowGeometry
{
	internal static class WindowHelpers
	{
		/// <summary>
		/// The straight basic wall an opening at the point is in: the nearest whose line passes within its half
		/// thickness and 100 mm of the point in plan. An opening in no wall is refused.
		/// </summary>
		public static Wall FindHostWall(Document document, XYZ point)
		{
			// The margin is converted to internal units because FindWallAt adds it to Wall.Width,
			// which is in those units.
			return FindWallAt(document, point, UnitConversion.ToInternalMillimeters(100d))
				?? throw new UtilityException("The opening is not in a wall of the model: draw the wall first, then load the opening.");
		}

		/// <summary>The nearest straight basic wall whose line passes within its half thickness and the margin of the point in plan; null when none does.</summary>
		public static Wall FindWallAt(Document document, XYZ point, double margin)
		{
			// The point is moved to the height of the wall line's start before projecting, so only
			// the plan distance counts. A point past a line's end measures to that end. For a 300
			// mm wall with a 100 mm margin, the limit is 250 mm and the nearest qualifying wall
			// wins; a null projection scores double.MaxValue and drops out.
			return new FilteredElementCollector(document).OfClass(typeof(Wall)).Cast<Wall>()
				.Where(wall => wall.WallType?.Kind == WallKind.Basic && (wall.Location as LocationCurve)?.Curve is Line)
				.Select(wall => new { Wall = wall, Distance = ((Line)((LocationCurve)wall.Location).Curve).Project(new XYZ(point.X, point.Y, ((LocationCurve)wall.Location).Curve.GetEndPoint(0).Z))?.Distance ?? double.MaxValue })
				.Where(candidate => candidate.Distance <= candidate.Wall.Width / 2 + margin)
				.OrderBy(candidate => candidate.Distance).Select(candidate => candidate.Wall).FirstOrDefault();
		}

		private static double? FindBottomHeight(FamilyInstance window)
		{
			double minHeight = double.MaxValue;
			Action<GeometryElement> visitGeometry = null;
			// The walk recurses into nested instances and takes the lowest Z among solids with
			// volume. It skips solids styled "Sill and Hood" or "Sill/Head", giving the underside
			// of the window body in internal units, or null when no solid counts.
			visitGeometry = delegate(GeometryElement geometry)
			{
				foreach (GeometryObject geometryObject in geometry)
				{
					GeometryInstance geometryInstance = geometryObject as GeometryInstance;
					if (geometryInstance != null)
					{
						visitGeometry(geometryInstance.GetInstanceGeometry());
					}
					else
					{
						Solid solid = geometryObject as Solid;
						if (solid != null && solid.Volume > 1E-09)
						{
							GraphicsStyle graphicsStyle = window.Document.GetElement(solid.GraphicsStyleId) as GraphicsStyle;
							string text = ((graphicsStyle != null) ? graphicsStyle.GraphicsStyleCategory : null)?.Name;
							if (!(text == "Sill and Hood") && !(text == "Sill/Head"))
							{
								BoundingBoxXYZ boundingBox = solid.GetBoundingBox();
								foreach (XYZ xyz in new XYZ[] { boundingBox.Min, boundingBox.Max })
								{
									minHeight = global::System.Math.Min(minHeight, boundingBox.Transform.OfPoint(xyz).Z);
								}
							}
						}
					}
				}
			};
			GeometryElement geometryElement = window.get_Geometry(new Options
			{
				DetailLevel = ViewDetailLevel.Fine
			});
			if (geometryElement != null)
			{
				visitGeometry(geometryElement);
			}
			if (minHeight == double.MaxValue)
			{
				return default(double?);
			}
			return new double?(minHeight);
		}

		private static string DescribeWallOffset(FamilyInstance window, Autodesk.Revit.DB.Wall wall)
		{
			string description;
			try
			{
				Line line = (Line)((LocationCurve)wall.Location).Curve;
				XYZ orientation = wall.Orientation;
				double halfWidth = wall.Width / 2.0;
				// This is the signed plan distance from the wall location line along
				// wall.Orientation: a point 50 mm to the normal's side gives 50, and one 50 mm to
				// the other side gives -50.
				Func<XYZ, double> acrossWall = delegate(XYZ point)
				{
					XYZ flat = new XYZ(point.X, point.Y, 0.0);
					XYZ onLine = new XYZ(line.Project(new XYZ(point.X, point.Y, line.GetEndPoint(0).Z)).XYZPoint.X, line.Project(new XYZ(point.X, point.Y, line.GetEndPoint(0).Z)).XYZPoint.Y, 0.0);
					return (flat - onLine).DotProduct(orientation);
				};
				Transform transform = window.GetTransform();
				BoundingBoxXYZ boundingBoxXYZ = window.get_BoundingBox(null);
				List<double> cornerOffsets = new List<double>();
				// The four plan corners of the window's model box give its extent across the wall;
				// with no box, the extent prints as "-".
				if (boundingBoxXYZ != null)
				{
					foreach (double x in new double[] { boundingBoxXYZ.Min.X, boundingBoxXYZ.Max.X })
					{
						foreach (double y in new double[] { boundingBoxXYZ.Min.Y, boundingBoxXYZ.Max.Y })
						{
							cornerOffsets.Add(acrossWall(new XYZ(x, y, 0.0)));
						}
					}
				}
				Parameter parameter = wall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
				Func<double, string> toMillimetres = (double value) => UnitConversion.FromInternalMillimeters(value).ToString("0", CultureInfo.InvariantCulture);
				// The last figure is about 1.00 when the window faces along the wall normal and
				// -1.00 when it faces away.
				description = string.Format("across the wall from its location line (normal out): origin {0} mm, model box {1} .. {2} mm, wall half {3} mm, location line {4}, facing . normal {5:0.00}", new object[]
				{
					toMillimetres(acrossWall(transform.Origin)),
					(cornerOffsets.Count > 0) ? toMillimetres(Enumerable.Min<double>(cornerOffsets)) : "-",
					(cornerOffsets.Count > 0) ? toMillimetres(Enumerable.Max<double>(cornerOffsets)) : "-",
					toMillimetres(halfWidth),
					parameter?.AsValueString() ?? "?",
					window.FacingOrientation.DotProduct(orientation)
				});
			}
			catch (global::System.Exception ex) when (!(ex is global::System.OutOfMemoryException))
			{
				description = "across the wall: " + ex.Message;
			}
			return description;
		}

		public static void ApplyFacing(FamilyInstance window, WindowSizes sizes, XYZ facing)
		{
			// This needs an open transaction. Facing flips only when the current facing and the
			// target are more than 90 degrees apart, and a null facing leaves facing alone.
			if (facing != null && window.CanFlipFacing)
			{
				XYZ target = (sizes.FlipFacing ? facing.Negate() : facing);
				if (window.FacingOrientation.DotProduct(target) < 0.0)
				{
					window.flipFacing();
				}
			}
			// Hand flips only while it differs from FlipHand, so a repeat call changes nothing.
			if (window.CanFlipHand && window.HandFlipped != sizes.FlipHand)
			{
				window.flipHand();
			}
		}

		public static void FlipWindow(Document document, FamilyInstance window, WindowSizes sizes, XYZ facing)
		{
			// If ApplyFacing throws, the transaction is disposed uncommitted and the change is
			// rolled back.
			using (Transaction transaction = new Transaction(document, "TormeTia: Fast Window flip"))
			{
				transaction.Start();
				WindowHelpers.ApplyFacing(window, sizes, facing);
				transaction.Commit();
			}
		}

		public static WindowSizes ReadWindowSizes(FamilyInstance window, out bool hasData)
		{
			FamilySymbol familySymbol = window.Symbol;
			// The named parameter is tried first, then the built-in one; a missing or non-double
			// parameter reads as 0 mm.
			Func<string, BuiltInParameter, double> readLength = delegate(string name, BuiltInParameter builtInParameter)
			{
				Parameter parameter = familySymbol.LookupParameter(name) ?? ((builtInParameter != BuiltInParameter.INVALID) ? familySymbol.get_Parameter(builtInParameter) : null);
				if (parameter == null || parameter.StorageType != StorageType.Double)
				{
					return 0.0;
				}
				return UnitConversion.FromInternalMillimeters(parameter.AsDouble());
			};
			string data = familySymbol.LookupParameter("FastWindow_Data")?.AsString();
			hasData = !string.IsNullOrEmpty(data);
			WindowSizes windowSizes = ((!hasData) ? new WindowSizes
			{
				Name = familySymbol.Name
			} : WindowSizes.FromData(data));
			if (!hasData)
			{
				windowSizes.Width = readLength("Width", BuiltInParameter.FAMILY_WIDTH_PARAM);
				windowSizes.Height = readLength("Height", BuiltInParameter.FAMILY_HEIGHT_PARAM);
				// Taking the larger value makes Width 900 with Rough_Width 1000 give 50 mm frames
				// below.
				windowSizes.RoughWidth = global::System.Math.Max(windowSizes.Width, readLength("Rough_Width", BuiltInParameter.INVALID));
				windowSizes.RoughHeight = global::System.Math.Max(windowSizes.Height, readLength("Rough_Height", BuiltInParameter.INVALID));
				// The panel gives back the width as the rough width less the frames, so the frames are what lies
				// between the rough and the nominal sizes (none without rough ones), not the Fast Window defaults.
				windowSizes.FrameLeft = windowSizes.FrameRight = (windowSizes.RoughWidth - windowSizes.Width) / 2.0;
				windowSizes.FrameTop = windowSizes.FrameBottom = (windowSizes.RoughHeight - windowSizes.Height) / 2.0;
			}
			// Sill comes from the instance, overriding any Sill in the stored text.
			Parameter sillParameter = window.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
			if (sillParameter != null)
			{
				windowSizes.Sill = UnitConversion.FromInternalMillimeters(sillParameter.AsDouble());
			}
			windowSizes.FlipFacing = false;
			// The instance's current hand is copied, so a later ApplyFacing leaves hand alone
			// unless FlipHand is changed.
			windowSizes.FlipHand = window.HandFlipped;
			return windowSizes;
		}

		public static FamilySymbol ApplyWindowSizes(Document document, FamilyInstance window, WindowSizes sizes)
		{
			FamilySymbol familySymbol = window.Symbol;
			// Name is trimmed before matching; a blank name uses WindowFamilies.FormatSize.
			string name = (string.IsNullOrWhiteSpace(sizes.Name) ? WindowFamilies.FormatSize(sizes) : sizes.Name.Trim());
			FamilySymbol result;
			using (Transaction transaction = new Transaction(document, "TormeTia: Edit Window"))
			{
				transaction.Start();
				// A same-named type of this family is reused, otherwise the current type is
				// duplicated under the name. Editing a reused type changes every instance of it.
				FamilySymbol targetType = Enumerable.FirstOrDefault<FamilySymbol>(Enumerable.ToList<FamilySymbol>(familySymbol.Family.GetFamilySymbolIds().Select(new Func<ElementId, Element>(document.GetElement)).OfType<FamilySymbol>()), (FamilySymbol symbol) => symbol.Name == name) ?? ((FamilySymbol)familySymbol.Duplicate(name));
				Dictionary<string, double> measures = new Dictionary<string, double>
				{
					{ "Width", sizes.Width },
					{ "Height", sizes.Height },
					{ "Rough_Width", sizes.RoughWidth },
					{ "Rough_Height", sizes.RoughHeight }
				};
				foreach (KeyValuePair<string, double> keyValuePair in measures)
				{
					Parameter parameter = targetType.LookupParameter(keyValuePair.Key) ?? (keyValuePair.Key switch
					{
						"Width" => targetType.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM), 
						"Height" => targetType.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM), 
						_ => null
					});
					// Only writable double parameters with positive values are set, so a zero size
					// keeps the type's value. Built-in fallbacks exist only for Width and Height.
					if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.Double && keyValuePair.Value > 0.0)
					{
						parameter.Set(UnitConversion.ToInternalMillimeters(keyValuePair.Value));
					}
				}
				// A Fast Window type's stored data follows, since ReadWindowSizes reads the sizes from it.
				targetType.LookupParameter("FastWindow_Data")?.Set(sizes.ToData());
				// The type switch shares the transaction with the type edits, so an exception
				// before Commit rolls back both.
				if (window.Symbol.Id != targetType.Id)
				{
					window.ChangeTypeId(targetType.Id);
				}
				Parameter sillParameter = window.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
				if (sillParameter != null)
				{
					sillParameter.Set(UnitConversion.ToInternalMillimeters(sizes.Sill));
				}
				transaction.Commit();
				Log.Info(string.Format("Fast Window: Edit Window on '{0}': type '{1}' {2}", familySymbol.FamilyName, targetType.Name, sizes));
				result = targetType;
			}
			return result;
		}
	}
}
