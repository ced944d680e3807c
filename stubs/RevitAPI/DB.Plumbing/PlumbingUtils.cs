// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Plumbing;

public static class PlumbingUtils
{
	/// <summary>
	/// Breaks the pipe at the point: the pipe keeps the part from its start to the point, a new pipe
	/// of the same type, size and level takes the rest (and the far end's connection).
	/// </summary>
	public static ElementId BreakCurve(Document document, ElementId pipeId, XYZ ptBreak)
	{
		Pipe pipe = document.GetElement(pipeId) as Pipe ?? throw new Autodesk.Revit.Exceptions.ArgumentException("pipeId is not a pipe.");
		Curve curve = ((LocationCurve)pipe.Location).Curve;
		XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1);
		double t = (ptBreak - a).DotProduct(b - a) / (b - a).DotProduct(b - a);
		if (t <= 0 || t >= 1) throw new Autodesk.Revit.Exceptions.ArgumentException("The point is not on the pipe.");
		XYZ at = a + (b - a) * t;
		Connector far = pipe.ConnectorManager.Lookup(1);
		List<Connector> farRefs = far.AllRefs.ToList();
		foreach (Connector c in farRefs) far.DisconnectFrom(c);
		Pipe rest = document.AddElement(new Pipe { Diameter = pipe.Diameter, Width = pipe.Width, Height = pipe.Height, LevelId = pipe.LevelId, Location = new LocationCurve(Line.CreateBound(at, b)) });
		rest.Category = pipe.Category;
		rest.ChangeTypeId(pipe.GetTypeId());
		foreach (Parameter p in pipe.Parameters)
		{
			Parameter q = rest.AddParameter(p.Definition.Name, p.StorageType, p.Definition.GetDataType(), p.BuiltInParameter, false);
			if (p.StorageType == StorageType.Double) q.Set(p.AsDouble());
			else if (p.StorageType == StorageType.Integer) q.Set(p.AsInteger());
			else if (p.StorageType == StorageType.String && p.AsString() != null) q.Set(p.AsString());
			else if (p.StorageType == StorageType.ElementId) q.Set(p.AsElementId());
			q.IsReadOnly = p.IsReadOnly;
		}
		((LocationCurve)pipe.Location).Curve = Line.CreateBound(a, at);
		foreach (Connector c in farRefs) rest.ConnectorManager.Lookup(1).ConnectTo(c);
		return rest.Id;
	}
}
