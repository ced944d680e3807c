// Stand-in for the Revit API, for building and testing off Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>Curves joined end to start.</summary>
public class CurveLoop : IEnumerable<Curve>
{
	readonly List<Curve> curves = new();

	public CurveLoop() { }

	public static CurveLoop Create(IList<Curve> curves)
	{
		CurveLoop loop = new CurveLoop();
		foreach (Curve c in curves) loop.Append(c);
		return loop;
	}

	public void Append(Curve curve) => curves.Add(curve);
	public int NumberOfCurves() => curves.Count;
	public bool IsOpen() => curves.Count == 0 || !curves[^1].GetEndPoint(1).IsAlmostEqualTo(curves[0].GetEndPoint(0), 1e-6);
	public double GetExactLength() => curves.Sum(c => c.Length);
	public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
