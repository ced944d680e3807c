// Stand-in for the Revit API, for building and testing off Revit.
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB;

/// <summary>Cuts of a host by the voids of a family instance (off Revit the cut is recorded, the geometry stays).</summary>
public static class InstanceVoidCutUtils
{
	static readonly ConditionalWeakTable<Element, List<ElementId>> cuts = new();

	/// <summary>Walls, floors, roofs and ceilings take instance cuts.</summary>
	public static bool CanBeCutWithVoid(Element element) => element is Wall or Floor or Ceiling || element?.Category?.BuiltInCategory == BuiltInCategory.OST_Roofs;

	public static bool InstanceVoidCutExists(Element element, Element cuttingInstance) =>
		cuts.TryGetValue(element, out List<ElementId> ids) && ids.Contains(cuttingInstance.Id);

	public static void AddInstanceVoidCut(Document document, Element element, Element cuttingInstance)
	{
		if (!CanBeCutWithVoid(element)) throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be cut with a void.");
		if (cuttingInstance is not FamilyInstance) throw new Autodesk.Revit.Exceptions.ArgumentException("Only a family instance cuts with its voids.");
		List<ElementId> ids = cuts.GetOrCreateValue(element);
		if (!ids.Contains(cuttingInstance.Id)) ids.Add(cuttingInstance.Id);
	}
}
