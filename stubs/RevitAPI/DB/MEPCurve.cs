// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A pipe, duct, tray or conduit along a line: a connector at each end.</summary>
public class MEPCurve : Element
{
	ConnectorManager connectors;

	public MEPCurve() { }

	/// <summary>The system the run belongs to; off Revit, the one it was given (none by default).</summary>
	public MEPSystem MEPSystem { get; set; }

	protected virtual Domain ConnectorDomain => Domain.DomainPiping;
	protected virtual ConnectorProfileType ConnectorShape => Diameter > 0 ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular;

	public double Diameter { get => Sized(field, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM); set => field = Resize(value, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM); }
	public double Width { get => Sized(field, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM); set => field = Resize(value, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM); }
	public double Height { get => Sized(field, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM); set => field = Resize(value, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM); }

	/// <summary>Where the element has a size parameter (the Create methods give one), it holds the size.</summary>
	double Sized(double own, params BuiltInParameter[] sizes) => sizes.Select(get_Parameter).FirstOrDefault(p => p != null)?.AsDouble() ?? own;

	double Resize(double value, params BuiltInParameter[] sizes)
	{
		sizes.Select(get_Parameter).FirstOrDefault(p => p != null)?.Set(value);
		return value;
	}

	/// <summary>Off Revit: what a Create method does: the type, level, line, Comments, Mark and the size parameters (each at the size given).</summary>
	protected T Made<T>(Document document, ElementId typeId, ElementId levelId, XYZ start, XYZ end, BuiltInCategory category, double size, params BuiltInParameter[] sizes) where T : MEPCurve
	{
		if (document.GetElement(typeId) is not ElementType) throw new Autodesk.Revit.Exceptions.ArgumentException("The type id is not valid.");
		if (document.GetElement(levelId) is not Level) throw new Autodesk.Revit.Exceptions.ArgumentException("The level id is not valid.");
		document.AddElement(this);
		ChangeTypeId(typeId);
		LevelId = levelId;
		Location = new LocationCurve(Line.CreateBound(start, end));
		Category = Category.GetCategory(document, category);
		AddParameter("Comments", StorageType.String, null, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
		AddParameter("Mark", StorageType.String, null, BuiltInParameter.ALL_MODEL_MARK);
		foreach (BuiltInParameter p in sizes)
			AddParameter(p.ToString(), StorageType.Double, SpecTypeId.Length, p).Set(size);
		return (T)this;
	}

	/// <summary>Off Revit: the run's system type, with its classification and a system name (no system elements here: the type's name) as read-only text.</summary>
	protected void AddSystem(ElementId systemTypeId, BuiltInParameter typeParameter)
	{
		AddParameter("System Type", StorageType.ElementId, null, typeParameter).Set(systemTypeId);
		MEPSystemType type = (MEPSystemType)Document.GetElement(systemTypeId);
		AddParameter("System Classification", StorageType.String, null, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM).Set(type.SystemClassification.ToString());
		AddParameter("System Name", StorageType.String, null, BuiltInParameter.RBS_SYSTEM_NAME_PARAM).Set(type.Name);
		get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM).IsReadOnly = get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM).IsReadOnly = true;
	}

	public Level ReferenceLevel
	{
		get => Document?.GetElement(LevelId) as Level;
		set => LevelId = value?.Id ?? ElementId.InvalidElementId;
	}

	Curve Curve => (Location as LocationCurve)?.Curve;

	public ConnectorManager ConnectorManager => connectors ??= new ConnectorManager(this, new List<Connector>
	{
		new Connector(this, () => Curve.GetEndPoint(0), () => Curve.GetEndPoint(0) - Curve.GetEndPoint(1), ConnectorDomain, ConnectorShape, Diameter / 2) { Id = 0 },
		new Connector(this, () => Curve.GetEndPoint(1), () => Curve.GetEndPoint(1) - Curve.GetEndPoint(0), ConnectorDomain, ConnectorShape, Diameter / 2) { Id = 1 }
	});

	/// <summary>The line's box grown by the section's half size.</summary>
	public override BoundingBoxXYZ get_BoundingBox(View view)
	{
		if (Curve == null) return null;
		XYZ a = Curve.GetEndPoint(0), b = Curve.GetEndPoint(1);
		double r = Math.Max(Diameter, Math.Max(Width, Height)) / 2;
		return new BoundingBoxXYZ
		{
			Min = new XYZ(Math.Min(a.X, b.X) - r, Math.Min(a.Y, b.Y) - r, Math.Min(a.Z, b.Z) - r),
			Max = new XYZ(Math.Max(a.X, b.X) + r, Math.Max(a.Y, b.Y) + r, Math.Max(a.Z, b.Z) + r)
		};
	}

	/// <summary>
	/// Off Revit: the body along its line: round ones a cylinder of their outside diameter (a pipe's
	/// outer diameter where it has one), the others a box of their width (level across) and height.
	/// </summary>
	public override GeometryElement get_Geometry(Options options) => Body(0);

	/// <summary>Off Revit: the body grown by the thickness on every side (its insulation's outside).</summary>
	internal GeometryElement Body(double grow)
	{
		if (Curve is not Line line) return null;
		XYZ start = line.GetEndPoint(0), along = line.GetEndPoint(1) - start, across = XYZ.BasisZ.CrossProduct(along);
		across = across.GetLength() < 1e-9 ? XYZ.BasisX : across.Normalize();
		XYZ up = along.CrossProduct(across).Normalize();
		double diameter = get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER)?.AsDouble() ?? Diameter;
		List<Curve> section;
		if (diameter > 0)
			section = new List<Curve> { Arc.Create(start, diameter / 2 + grow, 0, Math.PI, across, up), Arc.Create(start, diameter / 2 + grow, Math.PI, 2 * Math.PI, across, up) };
		else if (Width > 0 && Height > 0)
		{
			XYZ w = across * (Width / 2 + grow), h = up * (Height / 2 + grow);
			XYZ[] c = { start - w - h, start + w - h, start + w + h, start - w + h };
			section = Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(c[i], c[(i + 1) % 4])).ToList();
		}
		else return null;
		return new GeometryElement(new GeometryObject[] { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { CurveLoop.Create(section) }, along, along.GetLength()) });
	}
}
