// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Passes the elements that reference the level.</summary>
public class ElementLevelFilter : ElementFilter
{
	readonly ElementId levelId;
	public ElementLevelFilter(ElementId levelId) { this.levelId = levelId; }
	public ElementLevelFilter(ElementId levelId, bool inverted) : this(levelId) { Inverted = inverted; }
	protected override bool Passes(Element element) => element.LevelId == levelId;
}
