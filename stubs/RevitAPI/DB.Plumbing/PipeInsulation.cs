// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Plumbing;

public class PipeInsulation : InsulationLiningBase
{
	public PipeInsulation() { }

	public static PipeInsulation Create(Document document, ElementId pipeOrContentElementId, ElementId pipeInsulationTypeId, double thickness)
	{
		// Revit requires a pipe or pipe content as host; this stub accepts any element.
		if (document.GetElement(pipeOrContentElementId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The host is not in the document.");
		if (document.GetElement(pipeInsulationTypeId) is not PipeInsulationType) throw new Autodesk.Revit.Exceptions.ArgumentException("pipeInsulationTypeId is not a pipe insulation type.");
		PipeInsulation insulation = document.AddElement(new PipeInsulation { HostElementId = pipeOrContentElementId, Thickness = thickness });
		insulation.Category = Category.GetCategory(document, BuiltInCategory.OST_PipeInsulations);
		insulation.ChangeTypeId(pipeInsulationTypeId);
		Report(document.GetElement(pipeOrContentElementId), thickness);
		return insulation;
	}
}
