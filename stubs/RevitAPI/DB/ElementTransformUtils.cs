// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public static class ElementTransformUtils
{
	public static void MoveElement(Document document, ElementId elementId, XYZ translation) =>
		Apply(document, elementId, Transform.CreateTranslation(translation));

	public static void RotateElement(Document document, ElementId elementId, Line axis, double angle) =>
		Apply(document, elementId, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));

	/// <summary>Moves an element by the transform: an instance's placement, a curve, or a point.</summary>
	static void Apply(Document document, ElementId elementId, Transform t)
	{
		Element e = document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
		switch (e)
		{
			case FamilyInstance fi: fi.SetTransform(t.Multiply(fi.GetTransform())); break;
			case Element when e.Location is LocationCurve lc: lc.Curve = lc.Curve.CreateTransformed(t); break;
			case Element when e.Location is LocationPoint lp:
				lp.Point = t.OfPoint(lp.Point);
				lp.Rotation += Math.Atan2(t.BasisX.Y, t.BasisX.X);
				break;
			default: throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be moved.");
		}
	}
}
