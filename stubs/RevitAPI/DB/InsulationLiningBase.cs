// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Insulation or lining on a host element; it goes when its host goes.</summary>
public abstract class InsulationLiningBase : Element
{
	public ElementId HostElementId { get; set; } = ElementId.InvalidElementId;
	public double Thickness { get; set; }

	public override bool DependsOn(ElementId id) => base.DependsOn(id) || HostElementId == id;

	public static IList<ElementId> GetInsulationIds(Document document, ElementId hostId) =>
		document.AllElements.OfType<InsulationLiningBase>().Where(i => i.HostElementId == hostId && i.Category?.BuiltInCategory is BuiltInCategory.OST_PipeInsulations or BuiltInCategory.OST_DuctInsulations).Select(i => i.Id).ToList();
}
