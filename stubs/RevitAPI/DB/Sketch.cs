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

	public CurveArrArray Profile { get; } = new CurveArrArray();
	public override bool DependsOn(ElementId id) => base.DependsOn(id) || owner == id;
}
