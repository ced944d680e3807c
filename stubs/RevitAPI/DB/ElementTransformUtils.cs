// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public static class ElementTransformUtils
{
	public static void MoveElement(Document document, ElementId elementId, XYZ translation) =>
		Apply(document, elementId, Transform.CreateTranslation(translation));

	public static void RotateElement(Document document, ElementId elementId, Line axis, double angle) =>
		Apply(document, elementId, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));

	public static void RotateElements(Document document, ICollection<ElementId> elementIds, Line axis, double angle)
	{
		foreach (ElementId id in elementIds) RotateElement(document, id, axis, angle);
	}

	/// <summary>Copies a run (its class, type, level, category and parameters) moved by the translation.</summary>
	public static ICollection<ElementId> CopyElement(Document document, ElementId elementId, XYZ translation)
	{
		// Unlike Revit, which copies any copyable element, this stub copies only runs placed by a
		// location curve and throws for anything else; the copy gets no extensible storage and no
		// pin state.
		if (document.GetElement(elementId) is not MEPCurve source || source.Location is not LocationCurve lc)
			throw new Autodesk.Revit.Exceptions.ArgumentException("Off Revit only runs can be copied.");
		MEPCurve copy = document.AddElement((MEPCurve)Activator.CreateInstance(source.GetType()));
		copy.ChangeTypeId(source.GetTypeId());
		copy.LevelId = source.LevelId;
		copy.Category = source.Category;
		copy.Location = new LocationCurve(lc.Curve.CreateTransformed(Transform.CreateTranslation(translation)));
		foreach (Parameter p in source.Parameters)
		{
			Parameter q = copy.AddParameter(p.Definition.Name, p.StorageType, p.Definition.GetDataType(), p.BuiltInParameter);
			if (p.StorageType == StorageType.Double) q.Set(p.AsDouble());
			else if (p.StorageType == StorageType.Integer) q.Set(p.AsInteger());
			else if (p.StorageType == StorageType.String && p.AsString() != null) q.Set(p.AsString());
			else if (p.StorageType == StorageType.ElementId) q.Set(p.AsElementId());
			q.IsReadOnly = p.IsReadOnly;
		}
		return new List<ElementId> { copy.Id };
	}

	/// <summary>Moves an element by the transform: an instance's placement, a curve, or a point.</summary>
	static void Apply(Document document, ElementId elementId, Transform t)
	{
		Element e = document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
		switch (e)
		{
			case FamilyInstance fi: fi.SetTransform(t.Multiply(fi.GetTransform())); break;
			case Extrusion x: x.Placement = t.Multiply(x.Placement); break;
			case Element when e.Location is LocationCurve lc: lc.Curve = lc.Curve.CreateTransformed(t); break;
			case Element when e.Location is LocationPoint lp:
				lp.Point = t.OfPoint(lp.Point);
				lp.Rotation += Math.Atan2(t.BasisX.Y, t.BasisX.X);
				break;
			default: throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be moved.");
		}
	}
}
