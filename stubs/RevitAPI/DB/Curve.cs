// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public abstract class Curve
{
	public abstract XYZ GetEndPoint(int index);
	public abstract double Length { get; }
	public bool IsBound { get; protected set; } = true;
	/// <summary>Whether the curve repeats (a full circle or ellipse); then Period is its parameter's span.</summary>
	public virtual bool IsCyclic => false;
	public virtual double Period => IsCyclic ? 2 * Math.PI : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is not cyclic.");
	/// <summary>The curve of a curve element refers to that element (set when the element is made).</summary>
	public Reference Reference { get; internal set; }

	/// <summary>The point at a parameter: normalized 0..1 from start to end, or a raw length along the curve.</summary>
	public abstract XYZ Evaluate(double parameter, bool normalized);
	public abstract Curve CreateTransformed(Transform transform);
	public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
	public Curve Clone() => CreateTransformed(Transform.Identity);

	/// <summary>Off Revit every curve made is bound already, and none can be bound again.</summary>
	public virtual void MakeBound(double startParameter, double endParameter) =>
		throw new Autodesk.Revit.Exceptions.InvalidOperationException("Off Revit only bound curves are made.");
}
