// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A plan's view range: for each plane a level (or Current, LevelAbove, LevelBelow, Unlimited) and an offset in feet.</summary>
public class PlanViewRange
{
	public static readonly ElementId Current = new ElementId(-2L);
	public static readonly ElementId LevelAbove = new ElementId(-3L);
	public static readonly ElementId LevelBelow = new ElementId(-4L);
	public static readonly ElementId Unlimited = new ElementId(-5L);

	// Revit's defaults: top 2300 mm, cut 1200 mm, bottom and view depth 0, all on the plan's level.
	readonly Dictionary<PlanViewPlane, (ElementId Level, double Offset)> planes = new()
	{
		[PlanViewPlane.TopClipPlane] = (Current, 2300 / 304.8),
		[PlanViewPlane.CutPlane] = (Current, 1200 / 304.8),
		[PlanViewPlane.BottomClipPlane] = (Current, 0),
		[PlanViewPlane.ViewDepthPlane] = (Current, 0)
	};

	internal PlanViewRange Copy()
	{
		PlanViewRange copy = new PlanViewRange();
		foreach (var p in planes) copy.planes[p.Key] = p.Value;
		return copy;
	}

	public ElementId GetLevelId(PlanViewPlane plane) => planes.TryGetValue(plane, out var p) ? p.Level : ElementId.InvalidElementId;
	public double GetOffset(PlanViewPlane plane) => planes.TryGetValue(plane, out var p) ? p.Offset : 0;
	public void SetLevelId(PlanViewPlane plane, ElementId levelId) => planes[plane] = (levelId, GetOffset(plane));
	public void SetOffset(PlanViewPlane plane, double offset) => planes[plane] = (GetLevelId(plane), offset);
}
