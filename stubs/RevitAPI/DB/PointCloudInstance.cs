// Stand-in for the Revit API, for building and testing off Revit.
using Autodesk.Revit.DB.PointClouds;

namespace Autodesk.Revit.DB;

/// <summary>
/// A point cloud placed in the model. Off Revit its points are the ones a test gives it, in the
/// cloud's own coordinates; the transform places them in the model.
/// </summary>
public class PointCloudInstance : Element
{
	/// <summary>Revit refuses to hand out more points than this in one request.</summary>
	public const int MaxPointsPerRequest = 1000000;

	readonly List<CloudPoint> points = new();
	Transform transform = Transform.Identity;

	public PointCloudInstance(Document document) : base(document)
	{
		Category = Category.GetCategory(document, BuiltInCategory.OST_PointClouds);
	}

	/// <summary>Off Revit: the cloud's points (own coordinates, feet) and where it sits in the model.</summary>
	public static PointCloudInstance Create(Document document, string name, IEnumerable<CloudPoint> points, Transform transform = null)
	{
		PointCloudInstance cloud = new PointCloudInstance(document) { Name = name };
		cloud.points.AddRange(points);
		if (transform != null) cloud.transform = transform;
		return cloud;
	}

	/// <summary>A cloud of a point cloud type (its engine serves the points), placed by the transform.</summary>
	public static PointCloudInstance Create(Document document, ElementId typeId, Transform transform)
	{
		if (document.GetElement(typeId) is not PointCloudType) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a point cloud type.");
		PointCloudInstance cloud = new PointCloudInstance(document) { transform = transform ?? Transform.Identity };
		cloud.ChangeTypeId(typeId);
		cloud.Name = document.GetElement(typeId).Name;
		return cloud;
	}

	/// <summary>The points of the cloud: the engine's through the filter for a cloud of a type, else the ones given.</summary>
	List<CloudPoint> All(PointCloudFilter filter) => Document?.GetElement(GetTypeId()) is PointCloudType type ? type.Read(filter) : points;

	public bool SupportsOverrides => true;
	/// <summary>The cloud's selection filter and what it does (Revit keeps it with the cloud, in every view).</summary>
	PointCloudFilter selectionFilter;
	public PointCloudFilter GetSelectionFilter() => selectionFilter;
	public void SetSelectionFilter(PointCloudFilter filter) => selectionFilter = filter;
	public Autodesk.Revit.DB.PointClouds.SelectionFilterAction FilterAction { get; set; } = Autodesk.Revit.DB.PointClouds.SelectionFilterAction.Ignore;
	public override bool DependsOn(ElementId id) => base.DependsOn(id) || GetTypeId() == id;

	public Transform GetTransform() => new Transform(transform);
	public void SetTransform(Transform t) => transform = t;

	/// <summary>
	/// The points that pass the filter, thinned so no two are closer than about the average distance
	/// asked for (one per cell of that size), at most numPoints of them.
	/// </summary>
	public PointCollection GetPoints(PointCloudFilter filter, double averageDistance, int numPoints)
	{
		if (numPoints > MaxPointsPerRequest || numPoints <= 0)
			throw new Autodesk.Revit.Exceptions.ArgumentException("numPoints must be between 1 and " + MaxPointsPerRequest + ".\nParameter name: numPoints");
		List<CloudPoint> kept = new();
		HashSet<(long, long, long)> cells = new();
		foreach (CloudPoint p in All(filter))
		{
			if (kept.Count >= numPoints) break;
			if (filter != null && !filter.TestPoint(p)) continue;
			if (averageDistance > 0 && !cells.Add(((long)Math.Floor(p.X / averageDistance), (long)Math.Floor(p.Y / averageDistance), (long)Math.Floor(p.Z / averageDistance)))) continue;
			kept.Add(p);
		}
		return new PointCollection(kept);
	}

	public override BoundingBoxXYZ get_BoundingBox(View view)
	{
		List<CloudPoint> points = All(null);
		if (points.Count == 0) return null;
		List<XYZ> corners = new();
		float[] lo = { points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z) };
		float[] hi = { points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z) };
		foreach (float x in new[] { lo[0], hi[0] })
			foreach (float y in new[] { lo[1], hi[1] })
				foreach (float z in new[] { lo[2], hi[2] })
					corners.Add(transform.OfPoint(new XYZ(x, y, z)));
		return new BoundingBoxXYZ
		{
			Min = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
			Max = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z))
		};
	}
}
