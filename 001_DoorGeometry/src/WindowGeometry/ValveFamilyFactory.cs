/*
 * Builds a Revit pipe-accessory family for one valve combination and loads it into the host
 * document. The combination is kind, sizing, end connection and operator, and the family gets one
 * type for each size that ValveLibrary reports as available. GetOrCreateFamily reuses a family of
 * the same display name only when its marker text ends with the current sentinel; otherwise it
 * calls Build. Build fills a Generic Model template in a single transaction: parameters, two
 * linked end connectors, and per-size extrusions shown or hidden by formulas on DN and Flip Flow.
 * It then writes each type's values, saves to a temporary folder, loads the family, closes the
 * family document and deletes the folder. Failures that do not stop the build are collected as
 * short texts and logged.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace WindowGeometry;

internal static class ValveFamilyFactory {
	/// <summary>
	/// Integer type parameter holding the size number; the visibility formulas compare against it,
	/// and FindFamilySymbol matches on it first.
	/// </summary>
	public const string DiameterParamName = "DN";
	public const string NominalDiameterName = "Nominal Diameter";
	private const string ValveLengthParameter = "Valve Length";
	private const string HalfLengthParameter = "Half Length";
	/// <summary>
	/// Also the name of the text parameter that carries the marker string, and the prefix of every
	/// display name.
	/// </summary>
	public const string ValveMarkerName = "TormeTia Valve";
	public const string FlipFlowName = "Flip Flow";
	/// <summary>
	/// Written last in the marker string; a family whose marker does not end with "; " plus this
	/// value is rebuilt, so changing it forces every valve family to be made again.
	/// </summary>
	private const string FamilyVersionSentinel = "6";
	private const string DimensionsSource = "Dimensions Source";
	private const string KFactorParameter = "K Factor";
	private const string KvParameter = "Kv";
	private const string CvParameter = "Cv";
	private const string CoefficientSource = "Flow Coefficient Source";

	/// <summary>
	/// For a type named "Ball Valve" the name begins "TormeTia Valve - Ball - ", then the end
	/// connection, the operator unless it is NoOperator, and the sizing. The same text is the
	/// lookup key in GetOrCreateFamily and the saved file name.
	/// </summary>
	public static string BuildDisplayName(ExportRequest type, LabelStyle sizing, EndConnection dn, OperatorType dimensions) => ValveMarkerName + " - " + type.Name.Replace(" Valve", "") + " - " + dn.ToString() + (dimensions is OperatorType.NoOperator ? "" : " - " + dimensions.ToString()) + " - " + sizing.ToString();

	/// <summary>
	/// Converts millimetres to Revit internal length; frame values, lengths, sizes and extrusion
	/// depths pass through here, so callers give them in millimetres.
	/// </summary>
	private static double Ft(double millimetres) => App.Commands.UnitConversion.ToInternalMillimeters(millimetres);

	/// <summary>
	/// made is set to true only when Build runs.
	/// </summary>
	public static Family GetOrCreateFamily(Document doc, ExportRequest type, LabelStyle sizing, EndConnection dn, OperatorType dimensions, out bool made) {
		made = false;
		string name = BuildDisplayName(type, sizing, dn, dimensions);
		Family family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f_ => f_.Name == name);
		if (family is not null) {
			// The marker is read from the first type that has one; if none has it the empty
			// fallback fails the suffix test, so the family is rebuilt.
			string sentinel = family.GetFamilySymbolIds().Select(id_ => doc.GetElement(id_)?.LookupParameter(ValveMarkerName)?.AsString()).FirstOrDefault(mark_ => mark_ is not null) ?? "";
			if (sentinel.EndsWith("; " + FamilyVersionSentinel)) {
				return family;
			}
			Log.Info("Fast Valve: family '" + name + "' is of an older build ('" + sentinel + "'): made again");
		}
		made = true;
		return Build(doc, type, sizing, dn, dimensions, name);
	}

	/// <summary>
	/// Looks up a type first by its DN integer and then by its formatted name; if neither matches,
	/// it throws.
	/// </summary>
	public static FamilySymbol FindFamilySymbol(Document doc, Family family, LabelFormatter type, LabelStyle sizing) {
		List<FamilySymbol> symbols = family.GetFamilySymbolIds().Select(id_ => (FamilySymbol)doc.GetElement(id_)).ToList();
		// A type without a DN parameter yields null here, which never equals the number.
		return symbols.FirstOrDefault(symbol_ => symbol_.LookupParameter(DiameterParamName)?.AsInteger() == type.Number)
			?? symbols.FirstOrDefault(symbol_ => symbol_.Name == type.Format(sizing))
			?? throw new App.Commands.UtilityException("The family '" + family.Name + "' has no type for " + type.Format(sizing) + ": it was changed after TormeTia made it. Rename or delete it, then place the valve again (it is made anew).");
	}

	private static Family Build(Document doc, ExportRequest type, LabelStyle sizing, EndConnection dn, OperatorType dimensions, string name) {
		Autodesk.Revit.ApplicationServices.Application uiapp = doc.Application;
		// The template is located before any document is opened, so a missing template leaves
		// nothing behind.
		string template = DoorGeometry.TransferHelpers.FindGenericModelTemplate(uiapp) ?? throw new App.Commands.UtilityException("No Generic Model family template was found (Revit's family templates are not installed). Nothing was created.");
		// Only available sizes become types; the first one is the family's initial type and
		// supplies the defaults set below.
		LabelFormatter[] types = ValveLibrary.Sizes.Where(type_ => ValveLibrary.IsAvailable(type, sizing, dn, type_)).ToArray();
		Document family_doc = uiapp.NewFamilyDocument(template);
		// A unique folder per build (eight hex digits of a GUID) is used so concurrent builds
		// don't collide; the finally block removes it.
		string work = Path.Combine(Path.GetTempPath(), "TormeTia", "valve-" + Guid.NewGuid().ToString("N").Substring(0, 8));
		DateTime begins = DateTime.Now;
		try {
			List<string> gaps = new List<string>();
			int solids = 0;
			using (Transaction tx = new Transaction(family_doc, "Fast Valve family")) {
				tx.Start();
				Family fam = family_doc.OwnerFamily;
				fam.FamilyCategory = Category.GetCategory(family_doc, BuiltInCategory.OST_PipeAccessory);
				// Gap returns null on success, so only real problems show up in the final log
				// line.
				gaps.Add(Gap(fam.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE), 20, "Part Type"));
				gaps.Add(Gap(fam.get_Parameter(BuiltInParameter.FAMILY_ALWAYS_VERTICAL), 0, "Always Vertical"));
				FamilyManager fm = family_doc.FamilyManager;
				// The template may open with or without a current type; either way it ends up
				// named after the first size, so the first pass of the type loop below reuses it.
				if (fm.CurrentType is null) {
					fm.NewType(types[0].Format(sizing));
				} else if (fm.CurrentType.Name != types[0].Format(sizing)) {
					fm.RenameCurrentType(types[0].Format(sizing));
				}
				FamilyParameter line = fm.AddParameter(DiameterParamName, GroupTypeId.Data, SpecTypeId.Int.Integer, false);
				FamilyParameter mark = fm.AddParameter(ValveMarkerName, GroupTypeId.Data, SpecTypeId.String.Text, false);
				FamilyParameter footprint = fm.AddParameter("Valve Length", GroupTypeId.Geometry, SpecTypeId.Length, false);
				FamilyParameter half = fm.AddParameter("Half Length", GroupTypeId.Geometry, SpecTypeId.Length, false);
				// Instance length parameter bound to both connector diameters in FrontEnd.
				FamilyParameter nominal = fm.AddParameter("Nominal Diameter", GroupTypeId.Geometry, SpecTypeId.Length, isInstance: true);
				FamilyParameter dimensionsSource = fm.AddParameter(DimensionsSource, GroupTypeId.Data, SpecTypeId.String.Text, false);
				FamilyParameter flow = fm.AddParameter(FlipFlowName, GroupTypeId.Constraints, SpecTypeId.Boolean.YesNo, isInstance: true);
				// Flip Flow starts as No, so the unflipped shapes are shown by default.
				fm.Set(flow, 0);
				// The sentinel is placed last so the suffix check in GetOrCreateFamily can find
				// it.
				string marked = string.Format("{0}; {1}; {2}; {3}; {4}", type.Name, sizing, dn, dimensions, FamilyVersionSentinel);
				fm.Set(line, types[0].Number);
				fm.Set(footprint, Ft(ValveLibrary.GetLength(type, sizing, dn, types[0])));
				fm.Set(nominal, Ft(types[0].Number));
				// The formula names the parameter added as "Valve Length", so the two must stay in
				// step. Half Length drives each connector core's end, e.g. a 200 mm valve puts the
				// connectors 100 mm either side of the origin.
				fm.SetFormula(half, "Valve Length / 2");
				fm.Set(mark, marked);
				FamilyParameter kFactor = fm.AddParameter(KFactorParameter, GroupTypeId.Mechanical, SpecTypeId.Number, false);
				FamilyParameter kv = fm.AddParameter(KvParameter, GroupTypeId.Mechanical, SpecTypeId.Number, false);
				FamilyParameter cv = fm.AddParameter(CvParameter, GroupTypeId.Mechanical, SpecTypeId.Number, false);
				FamilyParameter coefficientSource = fm.AddParameter(CoefficientSource, GroupTypeId.Mechanical, SpecTypeId.String.Text, false);
				FamilyParameter ifcName = fm.AddParameter("IfcExportAs", GroupTypeId.Ifc, SpecTypeId.String.Text, false);
				FamilyParameter ifcType = fm.AddParameter("IfcExportType", GroupTypeId.Ifc, SpecTypeId.String.Text, false);
				(string ifcMember, string ifcKind) = ValveLibrary.IfcClass(type.Mode);
				// The outlet-labelled connector faces +X and the inlet-labelled one faces -X.
				ConnectorElement end = FrontEnd(family_doc, fm, half, nominal, XYZ.BasisX, gaps);
				ConnectorElement back = FrontEnd(family_doc, fm, half, nominal, -XYZ.BasisX, gaps);
				// Flow directions are set only for enabled types; other valves keep the connector
				// defaults.
				if (type.IsEnabled) {
					gaps.Add(Gap(back.get_Parameter(BuiltInParameter.RBS_PIPE_FLOW_DIRECTION_PARAM), 1, "inlet flow direction"));
					gaps.Add(Gap(end.get_Parameter(BuiltInParameter.RBS_PIPE_FLOW_DIRECTION_PARAM), 2, "outlet flow direction"));
				}
				// Linking is done in both directions; a refusal is only recorded, and the family
				// is still built.
				try {
					end.SetLinkedConnectorElement(back);
					back.SetLinkedConnectorElement(end);
				} catch (System.Exception ex) when (ex is not OutOfMemoryException) {
					gaps.Add("connectors not linked (" + ex.Message.Split('\n')[0] + ")");
				}
				// Each size gets its own set of visibility parameters, e.g. DN 50 yields "Shape
				// 50" and, if needed, "Shape 50 Flow" and "Shape 50 Flipped".
				foreach (LabelFormatter size in types) {
					List<Orientation> shapes = ValveLibrary.BuildShapes(type, sizing, dn, dimensions, size, false);
					string frameName = "Shape " + size.Number.ToString();
					FamilyParameter shapeCondition = Visibility(fm, frameName, "DN = " + size.Number.ToString());
					FamilyParameter oneSidedCondition = null;
					FamilyParameter flippedCondition = null;
					// Direction-dependent shapes are placed twice: as built (shown when not
					// flipped) and rotated (shown when flipped). Aligned shapes need only the DN
					// condition.
					if (shapes.Any(shape_ => !shape_.IsAligned)) {
						oneSidedCondition = Visibility(fm, "Shape " + size.Number.ToString() + " Flow", "and(DN = " + size.Number.ToString() + ", not(" + FlipFlowName + "))");
						flippedCondition = Visibility(fm, "Shape " + size.Number.ToString() + " Flipped", "and(DN = " + size.Number.ToString() + ", " + FlipFlowName + ")");
					}
					foreach (Orientation shape in shapes) {
						if (shape.IsAligned) {
							solids += Add(family_doc, fm, shape, shapeCondition, size, gaps);
						} else {
							solids += Add(family_doc, fm, shape, oneSidedCondition, size, gaps);
							solids += Add(family_doc, fm, shape.Rotated(), flippedCondition, size, gaps);
						}
					}
				}
				// Later Set calls apply to the current type, and NewType makes the new type
				// current. The first size skips NewType and writes into the type prepared above.
				foreach (LabelFormatter size in types) {
					if (size != types[0]) {
						fm.NewType(size.Format(sizing));
					}
					fm.Set(line, size.Number);
					fm.Set(footprint, Ft(ValveLibrary.GetLength(type, sizing, dn, size)));
					fm.Set(mark, marked);
					fm.Set(dimensionsSource, ValveLibrary.GetDimensions(type, sizing, dn, size).Label);
					// The value from FlowCoefficient is stored as Kv, and Cv is Kv times 1.156
					// rounded to one decimal, e.g. Kv 10 gives Cv 11.6.
					double loss = ValveLibrary.FlowCoefficient(type.Mode, size);
					fm.Set(kFactor, ValveLibrary.LossCoefficient(type.Mode));
					fm.Set(kv, loss);
					fm.Set(cv, System.Math.Round(loss * 1.156, 1));
					fm.Set(coefficientSource, "typical fully open K (estimated); Kv m3/h = 0.04 DN^2 / sqrt(K); Cv US gpm = 1.156 Kv");
					fm.Set(ifcName, ifcMember);
					fm.Set(ifcType, ifcKind);
				}
				// The transaction is committed before the document is saved.
				tx.Commit();
			}
			Directory.CreateDirectory(work);
			// The file is named after the display name so that the loaded family carries that
			// name, which GetOrCreateFamily searches for.
			family_doc.SaveAs(Path.Combine(work, name + ".rfa"), new SaveAsOptions { OverwriteExistingFile = true });
			Family result = family_doc.LoadFamily(doc, new DoorGeometry.TransferHelpers.FamilyLoadOptions());
			Log.Info(string.Format("Fast Valve: family '{0}' built and loaded in {1:0.0} s: {2} types ({3}), {4} solids{5}", name, (DateTime.Now - begins).TotalSeconds, types.Length, sizing, solids, gaps.Any(value_ => value_ is not null) ? "; " + string.Join("; ", gaps.Where(value_ => value_ is not null)) : ""));
			return result;
		} finally {
			family_doc.Close(false);
			try {
				Directory.Delete(work, true);
			} catch (System.Exception) {
			}
		}
	}

	/// <summary>
	/// Adds a Yes/No instance parameter in the Visibility group whose formula refers to other
	/// parameters by name.
	/// </summary>
	private static FamilyParameter Visibility(FamilyManager fm, string label, string formula) {
		FamilyParameter result = fm.AddParameter(label, GroupTypeId.Visibility, SpecTypeId.Boolean.YesNo, isInstance: true);
		fm.SetFormula(result, formula);
		return result;
	}

	/// <summary>
	/// Returns 1 for a placed solid and 0 for a refused one, so the caller can count solids. A
	/// refused shape only adds a note naming its DN, direction, kind and the first line of the
	/// error.
	/// </summary>
	private static int Add(Document family_doc, FamilyManager fm, Orientation frame, FamilyParameter condition, LabelFormatter size, List<string> gaps) {
		Element element;
		try {
			element = Build(family_doc, frame);
		} catch (System.Exception ex) when (ex is not OutOfMemoryException) {
			gaps.Add(string.Format("DN{0} {1} {2} refused ({3})", size.Number, frame.Direction, frame.Kind, ex.Message.Split('\n')[0]));
			return 0;
		}
		fm.AssociateElementParameterToFamilyParameter(element.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM), condition);
		return 1;
	}

	/// <summary>
	/// Returns null when the value was set; otherwise it returns a reason naming the parameter.
	/// </summary>
	private static string Gap(Parameter parameter, int value, string what) {
		if (parameter is null) {
			return what + " parameter missing";
		}
		if (parameter.IsReadOnly) {
			return what + " read-only";
		}
		try {
			parameter.Set(value);
			return null;
		} catch (System.Exception ex) when (ex is not OutOfMemoryException) {
			return what + " not set (" + ex.Message.Split('\n')[0] + ")";
		}
	}

	/// <summary>
	/// Makes a 2 mm-radius core from the origin along outward, then binds its end to Half Length.
	/// It regenerates so the geometry follows that length, then puts a pipe connector on the core's
	/// outer face.
	/// </summary>
	private static ConnectorElement FrontEnd(Document family_doc, FamilyManager fm, FamilyParameter cc, FamilyParameter nominal, XYZ outward, List<string> gaps) {
		SketchPlane plane = SketchPlane.Create(family_doc, Plane.CreateByNormalAndOrigin(outward, XYZ.Zero));
		Extrusion core = family_doc.FamilyCreate.NewExtrusion(true, Ring(XYZ.Zero, outward, Ft(2)), plane, Ft(50));
		fm.AssociateElementParameterToFamilyParameter(core.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM), cc);
		family_doc.Regenerate();
		PlanarFace end = null;
		Options options = new Options { ComputeReferences = true };
		foreach (GeometryObject piece in core.get_Geometry(options)) {
			if (piece is Solid solid_) {
				foreach (object f in solid_.Faces) {
					// A dot product above 0.99 accepts faces within about 8 degrees of outward; of
					// these, the one farthest along outward wins.
					if (f is PlanarFace face && face.FaceNormal.DotProduct(outward) > 0.99 && (ReferenceEquals(end, null) || face.Origin.DotProduct(outward) > end.Origin.DotProduct(outward))) {
						end = face;
					}
				}
			}
		}
		// Without a face reference no connector can be created; the exception leaves the
		// transaction and the finally block closes the document.
		if (end?.Reference is null) {
			throw new InvalidOperationException("the valve core has no end face for its connector");
		}
		ConnectorElement result = ConnectorElement.CreatePipeConnector(family_doc, PipeSystemType.Global, end.Reference);
		Parameter diameter = result.get_Parameter(BuiltInParameter.CONNECTOR_DIAMETER);
		if (diameter is null || diameter.IsReadOnly) {
			gaps.Add("connector diameter not bound");
		} else {
			fm.AssociateElementParameterToFamilyParameter(diameter, nominal);
		}
		return result;
	}

	/// <summary>
	/// Each kind reads the frame fields differently; all of them are millimetres except the
	/// Fiducial angle, which is in degrees.
	/// </summary>
	private static Extrusion Build(Document family_doc, Orientation frame) {
		switch (frame.Kind) {
		case ShapeKind.Resistor:
			// Disk of radius Length in the plane x = X, extruded Y along +X.
			return Prism(family_doc, Ring(new XYZ(Ft(frame.X), 0, 0), XYZ.BasisX, Ft(frame.Length)), XYZ.BasisX, new XYZ(Ft(frame.X), 0, 0), frame.Y);
		case ShapeKind.Diode: {
			XYZ vertex = new XYZ(Ft(frame.X), 0, 0);
			// Hexagon in a plane normal to X with circumradius Length, vertices every 60 degrees.
			List<XYZ> vertices = Enumerable.Range(0, 6).Select(i_ => vertex + new XYZ(0, System.Math.Cos(i_ * System.Math.PI / 3), System.Math.Sin(i_ * System.Math.PI / 3)) * Ft(frame.Length)).ToList();
			return Prism(family_doc, Loop(vertices), XYZ.BasisX, vertex, frame.Y);
		}
		case ShapeKind.Hole: {
			// Vertical cylinder at x = Angle from height X up to Y; e.g. X 10 and Y 60 give a 50
			// mm post starting at z = 10.
			XYZ foot = new XYZ(Ft(frame.Angle), 0, Ft(frame.X));
			return Prism(family_doc, Ring(foot, XYZ.BasisZ, Ft(frame.Length)), XYZ.BasisZ, foot, frame.Y - frame.X);
		}
		case ShapeKind.Solder: {
			double indent = Ft(frame.Depth);
			// Rectangle at height Depth spanning x from X to Y and y from Angle to Length,
			// extruded up to Elevation.
			List<XYZ> vertices = new List<XYZ> {
				new XYZ(Ft(frame.X), Ft(frame.Length), indent),
				new XYZ(Ft(frame.Y), Ft(frame.Length), indent),
				new XYZ(Ft(frame.Y), Ft(frame.Angle), indent),
				new XYZ(Ft(frame.X), Ft(frame.Angle), indent)
			};
			return Prism(family_doc, Loop(vertices), XYZ.BasisZ, new XYZ(0, 0, indent), frame.Elevation - frame.Depth);
		}
		case ShapeKind.ResistorCap: {
			XYZ centre = new XYZ(Ft(frame.X), 0, Ft(frame.Y));
			CurveArrArray loops = Ring(centre, XYZ.BasisZ, Ft(frame.Length));
			// A positive Angle adds an inner circle, making a ring with a hole instead of a disk.
			if (frame.Angle > 0) {
				loops.Append(Ring(centre, XYZ.BasisZ, Ft(frame.Angle))[0]);
			}
			return Prism(family_doc, loops, XYZ.BasisZ, centre, frame.Depth);
		}
		case ShapeKind.Via: {
			XYZ centre = new XYZ(Ft(frame.X), Ft(frame.Depth), Ft(frame.Y));
			CurveArrArray loops = Ring(centre, XYZ.BasisY, Ft(frame.Length));
			if (frame.Angle > 0) {
				loops.Append(Ring(centre, XYZ.BasisY, Ft(frame.Angle))[0]);
			}
			return Prism(family_doc, loops, XYZ.BasisY, centre, frame.Elevation);
		}
		case ShapeKind.Fiducial: {
			double angle = frame.Angle * System.Math.PI / 180;
			// The axis turns from +X down towards -Z by Angle, so 90 degrees points straight down;
			// the cylinder starts Y along it and ends at Length.
			XYZ axis = new XYZ(System.Math.Cos(angle), 0, -System.Math.Sin(angle));
			XYZ throat = axis * Ft(frame.Y);
			return Prism(family_doc, Ring(throat, axis, Ft(frame.X)), axis, throat, frame.Length - frame.Y);
		}
		default: {
			// Arrow outline in the plane y = offset: a shaft with a half-width of 0.35 times half,
			// then a head to the tip. Taper is 40% of the span, capped at 2.5 times half; e.g. 0
			// to 100 with Depth 20 gives taper 25, so the head spans 75 to 100. The outline is
			// extruded 3 mm along Y.
			double start = Ft(frame.X), tip = Ft(frame.Y), height = Ft(frame.Length), offset = Ft(frame.Angle), half = Ft(frame.Depth) / 2, taper = System.Math.Sign(tip - start) * System.Math.Min(System.Math.Abs(tip - start) * 0.4, half * 2.5);
			List<XYZ> vertices = new List<XYZ> {
				new XYZ(start, offset, height - half * 0.35), new XYZ(tip - taper, offset, height - half * 0.35), new XYZ(tip - taper, offset, height - half),
				new XYZ(tip, offset, height), new XYZ(tip - taper, offset, height + half), new XYZ(tip - taper, offset, height + half * 0.35),
				new XYZ(start, offset, height + half * 0.35)
			};
			return Prism(family_doc, Loop(vertices), XYZ.BasisY, new XYZ(0, offset, 0), 3);
		}
		}
	}

	private static Extrusion Prism(Document family_doc, CurveArrArray loops, XYZ normal, XYZ origin, double depth) {
		SketchPlane plane = SketchPlane.Create(family_doc, Plane.CreateByNormalAndOrigin(normal, origin));
		// depth is converted here, so Build passes millimetres.
		return family_doc.FamilyCreate.NewExtrusion(true, loops, plane, Ft(depth));
	}

	private static CurveArrArray Loop(List<XYZ> vertices) {
		CurveArray carve = new CurveArray();
		for (int index = 0; index < vertices.Count; index++) {
			// The modulo closes the loop from the last vertex back to the first.
			carve.Append(Line.CreateBound(vertices[index], vertices[(index + 1) % vertices.Count]));
		}
		CurveArrArray loop = new CurveArrArray();
		loop.Append(carve);
		return loop;
	}

	private static CurveArrArray Ring(XYZ centre, XYZ normal, double radius) {
		normal = normal.Normalize();
		// Picks an in-plane direction perpendicular to normal, e.g. a normal along X gives
		// in_plane Y and across Z.
		XYZ in_plane = System.Math.Abs(normal.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(normal).Normalize();
		XYZ across = normal.CrossProduct(in_plane).Normalize();
		CurveArray carve = new CurveArray();
		// The circle is drawn as two half arcs that meet at angles 0 and pi.
		carve.Append(Arc.Create(centre, radius, 0, System.Math.PI, in_plane, across));
		carve.Append(Arc.Create(centre, radius, System.Math.PI, 2 * System.Math.PI, in_plane, across));
		CurveArrArray loop = new CurveArrArray();
		loop.Append(carve);
		return loop;
	}
}
