// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Insulation or lining on a host element; it goes when its host goes.</summary>
public abstract class InsulationLiningBase : Element
{
	public ElementId HostElementId { get; set; } = ElementId.InvalidElementId;
	public double Thickness { get; set; }

	public override bool DependsOn(ElementId id) => base.DependsOn(id) || HostElementId == id;

	/// <summary>Off Revit: on a run (pipe, duct...), the run's body grown by the thickness, and its box; null on other hosts.</summary>
	public override GeometryElement get_Geometry(Options options) => (Document?.GetElement(HostElementId) as MEPCurve)?.Body(Thickness);

	public override BoundingBoxXYZ get_BoundingBox(View view) => (Document?.GetElement(HostElementId) as MEPCurve)?.get_BoundingBox(view) is BoundingBoxXYZ b
		? new BoundingBoxXYZ { Min = b.Min - new XYZ(Thickness, Thickness, Thickness), Max = b.Max + new XYZ(Thickness, Thickness, Thickness) } : null;

	/// <summary>Off Revit: what Create does: the host reports the thickness in its read-only Insulation Thickness.</summary>
	protected static void Report(Element host, double thickness)
	{
		Parameter reported = host.get_Parameter(BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS) ?? host.AddParameter("Insulation Thickness", StorageType.Double, SpecTypeId.Length, BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS);
		reported.IsReadOnly = false;
		reported.Set(thickness);
		reported.IsReadOnly = true;
	}

	public static IList<ElementId> GetInsulationIds(Document document, ElementId hostId) =>
		document.AllElements.OfType<InsulationLiningBase>().Where(i => i.HostElementId == hostId && i.Category?.BuiltInCategory is BuiltInCategory.OST_PipeInsulations or BuiltInCategory.OST_DuctInsulations).Select(i => i.Id).ToList();
}
