// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Mechanical;

public class DuctInsulation : InsulationLiningBase
{
	public DuctInsulation() { }

	public static DuctInsulation Create(Document document, ElementId ductOrContentElementId, ElementId ductInsulationTypeId, double thickness)
	{
		// Revit requires a duct or duct content as host; this stub accepts any element.
		if (document.GetElement(ductOrContentElementId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The host is not in the document.");
		if (document.GetElement(ductInsulationTypeId) is not DuctInsulationType) throw new Autodesk.Revit.Exceptions.ArgumentException("ductInsulationTypeId is not a duct insulation type.");
		DuctInsulation insulation = document.AddElement(new DuctInsulation { HostElementId = ductOrContentElementId, Thickness = thickness });
		insulation.Category = Category.GetCategory(document, BuiltInCategory.OST_DuctInsulations);
		insulation.ChangeTypeId(ductInsulationTypeId);
		Report(document.GetElement(ductOrContentElementId), thickness);
		return insulation;
	}
}
