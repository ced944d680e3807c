// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class ViewPlan : View
{
	public ViewPlan() { ViewType = ViewType.FloorPlan; }

	PlanViewRange viewRange = new PlanViewRange();
	public PlanViewRange GetViewRange() => viewRange.Copy();
	public void SetViewRange(PlanViewRange newViewRange) => viewRange = newViewRange.Copy();

	/// <summary>A plan of the level, of the view family type, named after the level (or with a number when that is taken).</summary>
	public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
	{
		if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType type) throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a view family type.");
		Level level = document.GetElement(levelId) as Level ?? throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
		ViewPlan plan = document.AddElement(new ViewPlan { LevelId = levelId });
		plan.ViewType = type.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : ViewType.FloorPlan;
		plan.ChangeTypeId(viewFamilyTypeId);
		string name = level.Name;
		for (int n = 1; document.AllElements.Any(e => e is View && e != plan && e.Name == name); n++) name = level.Name + " (" + n + ")";
		plan.Name = name;
		return plan;
	}
}
