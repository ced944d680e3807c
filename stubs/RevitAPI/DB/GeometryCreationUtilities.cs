// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>
/// Solids made from profiles, with flat faces: the profile's curves are taken by their tessellation.
/// Off Revit a profile is its first loop (no holes).
/// </summary>
public static class GeometryCreationUtilities
{
	static List<XYZ> Ring(CurveLoop loop)
	{
		List<XYZ> ring = new();
		foreach (Curve c in loop) { IList<XYZ> points = c.Tessellate(); ring.AddRange(points.Take(points.Count - 1)); }
		return ring;
	}

	static XYZ Normal(IList<XYZ> ring)
	{
		XYZ n = XYZ.Zero;
		for (int i = 0; i < ring.Count; i++) n += ring[i].CrossProduct(ring[(i + 1) % ring.Count]);
		return n;
	}

	/// <summary>The profile swept straight along the direction by the distance.</summary>
	public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
	{
		List<XYZ> ring = Ring(profileLoops[0]);
		XYZ up = extrusionDir.Normalize() * extrusionDist;
		// The ring runs round the direction counter-clockwise, so every face points outward.
		if (Normal(ring).DotProduct(up) < 0) ring.Reverse();
		List<Face> faces = new() { new PlanarFace(Enumerable.Reverse(ring).ToList()), new PlanarFace(ring.Select(p => p + up).ToList()) };
		for (int i = 0; i < ring.Count; i++)
		{
			XYZ a = ring[i], b = ring[(i + 1) % ring.Count];
			faces.Add(new PlanarFace(new[] { a, b, b + up, a + up }));
		}
		return new Solid(faces);
	}

	/// <summary>The profile turned round the frame's Z axis from the start angle to the end angle, in steps of 15 degrees at most.</summary>
	public static Solid CreateRevolvedGeometry(Frame coordinateFrame, IList<CurveLoop> profileLoops, double startAngle, double endAngle)
	{
		List<XYZ> ring = Ring(profileLoops[0]);
		int steps = Math.Max(3, (int)Math.Ceiling(24 * Math.Abs(endAngle - startAngle) / (2 * Math.PI)));
		bool whole = Math.Abs(Math.Abs(endAngle - startAngle) - 2 * Math.PI) < 1e-9;
		XYZ Turn(XYZ p, int step) => Transform.CreateRotationAtPoint(coordinateFrame.BasisZ, startAngle + (endAngle - startAngle) * step / steps, coordinateFrame.Origin).OfPoint(p);
		List<List<XYZ>> polygons = new();
		for (int j = 0; j < steps; j++)
			for (int i = 0; i < ring.Count; i++)
			{
				XYZ a = ring[i], b = ring[(i + 1) % ring.Count];
				List<XYZ> quad = new();
				foreach (XYZ p in new[] { Turn(a, j), Turn(b, j), Turn(b, j + 1), Turn(a, j + 1) })
					if (quad.Count == 0 || !quad[^1].IsAlmostEqualTo(p, 1e-9)) quad.Add(p);
				if (quad.Count > 1 && quad[^1].IsAlmostEqualTo(quad[0], 1e-9)) quad.RemoveAt(quad.Count - 1);
				if (quad.Count >= 3) polygons.Add(quad);
			}
		if (!whole)
		{
			polygons.Add(ring.Select(p => Turn(p, 0)).ToList());
			polygons.Add(ring.Select(p => Turn(p, steps)).Reverse().ToList());
		}
		Solid solid = new Solid(polygons.Select(p => new PlanarFace(p)));
		// Faces point outward when the signed volume is positive; else they all turn round.
		double signed = polygons.Sum(p => Enumerable.Range(1, p.Count - 2).Sum(k => p[0].DotProduct(p[k].CrossProduct(p[k + 1])))) / 6;
		return signed >= 0 ? solid : new Solid(polygons.Select(p => new PlanarFace(Enumerable.Reverse(p).ToList())));
	}

	/// <summary>Closed polygons as a solid, each turned so the solid's faces point outward.</summary>
	static Solid Outward(List<List<XYZ>> polygons)
	{
		double signed = polygons.Sum(p => Enumerable.Range(1, p.Count - 2).Sum(k => p[0].DotProduct(p[k].CrossProduct(p[k + 1])))) / 6;
		return new Solid(polygons.Select(p => new PlanarFace(signed >= 0 ? p : Enumerable.Reverse(p).ToList())));
	}

	/// <summary>
	/// A solid from the first profile to the second: the i-th curves of the two loops are joined,
	/// each pair cut into the same number of pieces. Off Revit the vertex pairs are the loops' order.
	/// </summary>
	public static Solid CreateBlendGeometry(CurveLoop firstLoop, CurveLoop secondLoop, ICollection<VertexPair> vertexPairs)
	{
		List<Curve> a = firstLoop.ToList(), b = secondLoop.ToList();
		if (a.Count != b.Count) throw new Autodesk.Revit.Exceptions.ArgumentException("The two profiles of a blend need the same number of curves.");
		List<XYZ> bottom = new(), top = new();
		for (int i = 0; i < a.Count; i++)
		{
			int n = Math.Max(a[i].Tessellate().Count, b[i].Tessellate().Count) - 1;
			for (int j = 0; j < n; j++) { bottom.Add(a[i].Evaluate((double)j / n, true)); top.Add(b[i].Evaluate((double)j / n, true)); }
		}
		List<List<XYZ>> polygons = new() { Enumerable.Reverse(bottom).ToList(), top };
		for (int i = 0; i < bottom.Count; i++)
		{
			int k = (i + 1) % bottom.Count;
			polygons.Add(new List<XYZ> { bottom[i], bottom[k], top[k], top[i] });
		}
		return Outward(polygons);
	}

	/// <summary>
	/// The profile carried along the path (given where it stands on the path's start), turned with the
	/// path at each of its points, capped at both ends.
	/// </summary>
	public static Solid CreateSweptGeometry(CurveLoop sweepPath, int pathAttachmentCrvIdx, double pathAttachmentParam, IList<CurveLoop> profileLoops)
	{
		List<XYZ> path = new();
		foreach (Curve c in sweepPath) { IList<XYZ> t = c.Tessellate(); path.AddRange(path.Count == 0 ? t : t.Skip(1)); }
		List<XYZ> ring = Ring(profileLoops[0]);
		List<List<XYZ>> rings = new() { ring };
		for (int i = 1; i < path.Count; i++)
		{
			// Each station's direction halves the turn between the pieces before and after it.
			XYZ before = (path[i] - path[i - 1]).Normalize();
			XYZ after = i + 1 < path.Count ? (path[i + 1] - path[i]).Normalize() : before;
			XYZ previous = i == 1 ? before : (path[i - 1] - path[i - 2]).Normalize();
			XYZ dirBefore = (previous + before).Normalize(), dirHere = (before + after).Normalize();
			XYZ axis = dirBefore.CrossProduct(dirHere);
			Transform turn = axis.GetLength() < 1e-12 ? Transform.Identity : Transform.CreateRotation(axis, dirBefore.AngleTo(dirHere));
			XYZ from = path[i - 1];
			rings.Add(rings[^1].Select(p => path[i] + turn.OfVector(p - from)).ToList());
		}
		List<List<XYZ>> polygons = new() { Enumerable.Reverse(rings[0]).ToList(), rings[^1] };
		for (int j = 0; j + 1 < rings.Count; j++)
			for (int i = 0; i < ring.Count; i++)
			{
				int k = (i + 1) % ring.Count;
				polygons.Add(new List<XYZ> { rings[j][i], rings[j][k], rings[j + 1][k], rings[j + 1][i] });
			}
		return Outward(polygons);
	}
}
