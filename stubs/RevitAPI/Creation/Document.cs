// Stand-in for the Revit API, for building and testing off Revit.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation;

/// <summary>The document's factory: each New method adds the element to the document.</summary>
public class Document
{
	readonly Autodesk.Revit.DB.Document document;

	internal Document(Autodesk.Revit.DB.Document document) { this.document = document; }

	public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane) =>
		document.AddElement(new ModelCurve { GeometryCurve = geometryCurve, SketchPlane = sketchPlane });

	public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
		NewFamilyInstance(location, symbol, (Level)null, structuralType);

	/// <summary>An elbow where the two runs' lines meet: both ends are moved there and connected to it.</summary>
	public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2)
	{
		XYZ corner = Meeting(connector1, connector2) ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The elbow could not be made: the runs are parallel.");
		Routed(connector1, RoutingPreferenceRuleGroupType.Elbows, "elbow");
		return NewFitting(PartType.Elbow, corner, connector1, connector2);
	}

	/// <summary>A tee where the two parts of a main meet, the branch's end brought onto it.</summary>
	public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3)
	{
		if (connector1.Origin.DistanceTo(connector2.Origin) > 1e-6) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The tee could not be made: the main's ends do not meet.");
		if (Meeting(connector1, connector3) == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The tee could not be made: the branch is parallel to the main.");
		Routed(connector1, RoutingPreferenceRuleGroupType.Junctions, "tee");
		return NewFitting(PartType.Tee, connector1.Origin, connector1, connector2, connector3);
	}

	/// <summary>A transition between two ends on one line that face each other (of other sizes); the runs stay where they are.</summary>
	public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2)
	{
		XYZ gap = connector2.Origin - connector1.Origin;
		XYZ out1 = connector1.CoordinateSystem.BasisZ, out2 = connector2.CoordinateSystem.BasisZ;
		bool inLine = out1.DotProduct(out2) < -0.9999 && (gap.GetLength() < 1e-9 || (gap.Normalize().DotProduct(out1) > 0.9999));
		if (!inLine) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transition could not be made: the ends are not in line, facing each other.");
		if (connector1.Owner is not MEPCurve || connector2.Owner is not MEPCurve || connector1.IsConnected || connector2.IsConnected)
			throw new Autodesk.Revit.Exceptions.ArgumentException("A connector is not a free end of a run.");
		FamilyInstance fitting = Fitting(connector1, (connector1.Origin + connector2.Origin) / 2);
		List<Connector> own = new[] { connector1, connector2 }.Select((end, i) =>
		{
			XYZ at = end.Origin, toward = end.CoordinateSystem.BasisZ.Negate();
			return new Connector(fitting, () => at, () => toward, end.Domain, end.Shape, end.Radius) { Id = i + 1 };
		}).ToList();
		fitting.SetMEPModel(new MechanicalFitting(new ConnectorManager(fitting, own), PartType.Transition));
		connector1.ConnectTo(own[0]);
		connector2.ConnectTo(own[1]);
		return fitting;
	}

	/// <summary>Refuses as Revit does when the run's type has rules in the group but none names a fitting (a rule of no part is Revit's "None"); a group with no rules is one the stand-in was not given, and any fitting is made.</summary>
	void Routed(Connector end, RoutingPreferenceRuleGroupType group, string what)
	{
		RoutingPreferenceManager rules = (document.GetElement(end.Owner.GetTypeId()) as MEPCurveType)?.RoutingPreferenceManager;
		int count = rules?.GetNumberOfRules(group) ?? 0;
		if (count > 0 && Enumerable.Range(0, count).All(i => document.GetElement(rules.GetRule(group, i).MEPPartId) is not FamilySymbol))
			throw new Autodesk.Revit.Exceptions.InvalidOperationException($"failed to insert {what}: the routing preferences give none.");
	}

	/// <summary>Where the two runs' lines come nearest (the middle of the shortest segment between them), or null when they are parallel.</summary>
	static XYZ Meeting(Connector a, Connector b)
	{
		Curve ca = ((LocationCurve)a.Owner.Location).Curve, cb = ((LocationCurve)b.Owner.Location).Curve;
		XYZ p = ca.GetEndPoint(0), u = ca.GetEndPoint(1) - p, q = cb.GetEndPoint(0), v = cb.GetEndPoint(1) - q, w = p - q;
		double uu = u.DotProduct(u), uv = u.DotProduct(v), vv = v.DotProduct(v), d = uu * vv - uv * uv;
		if (d < 1e-9 * uu * vv) return null;
		double s = (uv * v.DotProduct(w) - vv * u.DotProduct(w)) / d, t = (uu * v.DotProduct(w) - uv * u.DotProduct(w)) / d;
		return ((p + u * s) + (q + v * t)) / 2;
	}

	FamilyInstance NewFitting(PartType part, XYZ at, params Connector[] ends)
	{
		foreach (Connector end in ends)
		{
			if (end.Owner is not MEPCurve || end.IsConnected) throw new Autodesk.Revit.Exceptions.ArgumentException("A connector is not a free end of a run.");
			LocationCurve location = (LocationCurve)end.Owner.Location;
			location.Curve = end.Id == 0 ? Line.CreateBound(at, location.Curve.GetEndPoint(1)) : Line.CreateBound(location.Curve.GetEndPoint(0), at);
		}
		FamilyInstance fitting = Fitting(ends[0], at);
		int n = 0;
		List<Connector> own = ends.Select(end =>
		{
			Curve c = ((LocationCurve)end.Owner.Location).Curve;
			XYZ toward = c.GetEndPoint(1 - end.Id) - at;
			return new Connector(fitting, () => at, () => toward, end.Domain, end.Shape, end.Radius) { Id = ++n };
		}).ToList();
		fitting.SetMEPModel(new MechanicalFitting(new ConnectorManager(fitting, own), part));
		for (int i = 0; i < ends.Length; i++) ends[i].ConnectTo(own[i]);
		return fitting;
	}

	/// <summary>A fitting instance at the point, of the fitting category that goes with the run's.</summary>
	FamilyInstance Fitting(Connector end, XYZ at)
	{
		BuiltInCategory category = end.Owner.Category?.BuiltInCategory switch
		{
			BuiltInCategory.OST_PipeCurves => BuiltInCategory.OST_PipeFitting,
			BuiltInCategory.OST_DuctCurves => BuiltInCategory.OST_DuctFitting,
			BuiltInCategory.OST_Conduit => BuiltInCategory.OST_ConduitFitting,
			_ => BuiltInCategory.OST_CableTrayFitting,
		};
		FamilyInstance fitting = document.AddElement(new FamilyInstance { LevelId = end.Owner.LevelId });
		fitting.Category = Category.GetCategory(document, category);
		fitting.SetTransform(Transform.CreateTranslation(at));
		fitting.AddParameter("Comments", StorageType.String, null, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
		fitting.AddParameter("Mark", StorageType.String, null, BuiltInParameter.ALL_MODEL_MARK);
		return fitting;
	}

	/// <summary>A hosted instance (a door, a window) of the type at the point in the host, on the level, facing the host's side.</summary>
	public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
	{
		FamilyInstance instance = NewFamilyInstance(location, symbol, level, structuralType);
		instance.Host = host;
		if (host?.Location is LocationCurve { Curve: Line line })
		{
			Transform placement = Transform.CreateTranslation(location);
			placement.BasisX = line.Direction;
			placement.BasisY = XYZ.BasisZ.CrossProduct(line.Direction);
			placement.BasisZ = XYZ.BasisZ;
			instance.SetTransform(placement);
		}
		return instance;
	}

	/// <summary>A footprint roof on the closed curves, on the level, of the type; each curve becomes a model curve of its profile.</summary>
	public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping) =>
		FootPrintRoof.Create(document, footPrint, level, roofType, out footPrintToModelCurvesMapping);

	/// <summary>A curve-based instance (a beam, a brace) of the type along the curve, on the level.</summary>
	public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
	{
		if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
		FamilyInstance instance = document.AddElement(new FamilyInstance { StructuralType = structuralType, LevelId = level?.Id ?? ElementId.InvalidElementId });
		instance.Symbol = symbol;
		XYZ start = curve.GetEndPoint(0), along = (curve.GetEndPoint(1) - start).Normalize();
		XYZ across = XYZ.BasisZ.CrossProduct(along);
		Transform placement = Transform.CreateTranslation(start);
		if (across.GetLength() > 1e-9)
		{
			placement.BasisX = along;
			placement.BasisY = across.Normalize();
			placement.BasisZ = along.CrossProduct(placement.BasisY);
		}
		instance.SetTransform(placement);
		instance.Location = new LocationCurve(curve);
		// A beam's justifications as Revit numbers them (0 Left / Top, 1 Center, 2 Origin, 3 Right / Bottom); a new one is Center, Top.
		if (structuralType == StructuralType.Beam)
		{
			instance.AddParameter("y Justification", StorageType.Integer, null, BuiltInParameter.Y_JUSTIFICATION).Set(1);
			instance.AddParameter("z Justification", StorageType.Integer, null, BuiltInParameter.Z_JUSTIFICATION).Set(0);
		}
		instance.AddParameter("Comments", StorageType.String, null, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
		instance.AddParameter("Mark", StorageType.String, null, BuiltInParameter.ALL_MODEL_MARK);
		return instance;
	}

	/// <summary>An instance of the type at the point, on the level (when given), with the type's connectors.</summary>
	public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
	{
		if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
		FamilyInstance instance = document.AddElement(new FamilyInstance { StructuralType = structuralType, LevelId = level?.Id ?? ElementId.InvalidElementId });
		instance.Symbol = symbol;
		instance.SetTransform(Transform.CreateTranslation(location));
		instance.AddParameter("Comments", StorageType.String, null, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
		instance.AddParameter("Mark", StorageType.String, null, BuiltInParameter.ALL_MODEL_MARK);
		if (level != null) instance.AddParameter("Elevation from Level", StorageType.Double, SpecTypeId.Length, BuiltInParameter.INSTANCE_ELEVATION_PARAM).Set(location.Z - level.Elevation);
		return instance;
	}
}
