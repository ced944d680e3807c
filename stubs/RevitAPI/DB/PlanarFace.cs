// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A flat face: a polygon (its corners in order round its outward normal), held as a fan of triangles.</summary>
public class PlanarFace : Face
{
	readonly List<XYZ> corners;

	public PlanarFace(IList<XYZ> corners) : base(Fan(corners))
	{
		this.corners = corners.ToList();
		XYZ n = XYZ.Zero;
		for (int i = 0; i < corners.Count; i++) n += corners[i].CrossProduct(corners[(i + 1) % corners.Count]);
		FaceNormal = n.Normalize();
	}

	static Mesh Fan(IList<XYZ> corners) => new Mesh(corners, Enumerable.Range(1, Math.Max(0, corners.Count - 2)).Select(i => new[] { 0, i, i + 1 }));

	internal IList<XYZ> Corners => corners;
	public XYZ FaceNormal { get; }
	public XYZ Origin => corners[0];
	public XYZ XVector => (corners[1] - corners[0]).Normalize();
	public XYZ YVector => FaceNormal.CrossProduct(XVector);

	/// <summary>The edges, one loop of lines round the polygon.</summary>
	public IList<CurveLoop> GetEdgesAsCurveLoops()
	{
		CurveLoop loop = new CurveLoop();
		for (int i = 0; i < corners.Count; i++) loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % corners.Count]));
		return new List<CurveLoop> { loop };
	}
}
