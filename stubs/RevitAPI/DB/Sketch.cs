// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>The boundary loops an element was sketched with; it goes when its element goes.</summary>
public class Sketch : Element
{
	readonly ElementId owner;

	internal Sketch(IEnumerable<CurveLoop> loops, ElementId owner)
	{
		this.owner = owner;
		foreach (CurveLoop loop in loops)
		{
			CurveArray curves = new CurveArray();
			foreach (Curve c in loop) curves.Append(c);
			Profile.Append(curves);
		}
	}

	public CurveArrArray Profile { get; private set; } = new CurveArrArray();

	/// <summary>The horizontal plane of the sketch, at the height of its first curve.</summary>
	public SketchPlane SketchPlane => plane ??= SketchPlane.Create(Document, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, Profile.SelectMany(c => c).Select(c => c.GetEndPoint(0)).FirstOrDefault() ?? XYZ.Zero));
	SketchPlane plane;

	/// <summary>The model curves of the sketch (there are some only while a SketchEditScope edits it).</summary>
	public IList<ElementId> GetAllElements() => Document.AllElements.OfType<ModelCurve>().Where(c => c.SketchPlane == plane && plane != null).Select(c => c.Id).ToList();

	/// <summary>Off Revit: the sketch's curves as model curves, for a SketchEditScope to edit.</summary>
	internal void BeginEdit()
	{
		foreach (Curve curve in Profile.SelectMany(c => c)) Document.AddElement(new ModelCurve { GeometryCurve = curve, SketchPlane = SketchPlane });
	}

	/// <summary>Off Revit: kept, the loops become the model curves joined end to end and its element's boundary follows the first loop.</summary>
	internal void EndEdit(bool keep)
	{
		List<ModelCurve> curves = Document.AllElements.OfType<ModelCurve>().Where(c => c.SketchPlane == plane).OrderBy(c => c.Id.Value).ToList();
		CurveArrArray edited = new CurveArrArray();
		CurveArray loop = null;
		foreach (ModelCurve curve in curves)
		{
			Document.Remove(curve);
			if (!keep) continue;
			if (loop == null || loop.get_Item(loop.Size - 1).GetEndPoint(1).DistanceTo(curve.GeometryCurve.GetEndPoint(0)) > 1e-9) edited.Append(loop = new CurveArray());
			loop.Append(curve.GeometryCurve);
		}
		if (keep) Profile = edited;
		if (keep && Document.GetElement(owner) is HostObject host && Profile.Size > 0) host.SetBoundary(Profile[0].Select(c => c.GetEndPoint(0)).ToList());
	}
	public override bool DependsOn(ElementId id) => base.DependsOn(id) || owner == id;
}
