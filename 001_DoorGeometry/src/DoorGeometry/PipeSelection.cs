/*
 * Chooses the pipe type and piping system that a new run starts with. CreateDefault works in
 * layers: first the document's default pipe type, or else the first by name; then the system of
 * the pipe with the largest id, or else the first system by name; finally the type and system
 * recorded in the current run, when present, override both. Returns null when the document has no
 * pipe types or no piping system types.
 */
using System.Collections.Generic;
using System.Linq;
using Accounts;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace DoorGeometry;

public sealed class PipeSelection
{
  private readonly PipeTypeEntry pipeType;

  private readonly NamedTypeId pipingSystem;

  public PipeTypeEntry PipeType()
  {
    return pipeType;
  }

  public NamedTypeId PipingSystem()
  {
    return pipingSystem;
  }

  private PipeSelection(PipeTypeEntry pipeType, NamedTypeId pipingSystem)
  {
    this.pipeType = pipeType;
    this.pipingSystem = pipingSystem;
  }

  public static PipeSelection CreateDefault(Document document)
  {
    IList<PipeTypeEntry> pipeTypes = PipeTypeCatalog.GetPipeTypes(document);
    IList<NamedTypeId> systemTypes = PipeTypeCatalog.GetPipingSystemTypes(document);
    if (pipeTypes.Count == 0 || systemTypes.Count == 0)
    {
      return null;
    }
    ElementId defaultElementTypeId = document.GetDefaultElementTypeId(ElementTypeGroup.PipeType);
    PipeTypeEntry selectedType = pipeTypes.FirstOrDefault((PipeTypeEntry entry) => entry.Id() == defaultElementTypeId) ?? pipeTypes[0];
    NamedTypeId selectedSystem = null;
    // If that pipe has no system parameter, or its system type is not in the list, selectedSystem
    // stays null and the first system is used.
    Pipe pipe = new FilteredElementCollector(document).OfClass(typeof(Pipe)).Cast<Pipe>().OrderByDescending((Pipe candidate) => RevitHelpers.GetIdValue(candidate.Id))
      .FirstOrDefault<Pipe>();
    if (pipe != null)
    {
      ElementId systemTypeId = pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;
      selectedSystem = systemTypes.FirstOrDefault((NamedTypeId entry) => entry.TypeId == systemTypeId);
    }
    selectedSystem = selectedSystem ?? systemTypes[0];
    PipeEndMove lastRun = RunPanelState.GetCurrentRun;
    if (lastRun != null)
    {
      // The run's Start type id picks the pipe type and its Finish type id picks the system; an
      // entry that is absent or does not match keeps the earlier choice.
      selectedType = pipeTypes.FirstOrDefault((PipeTypeEntry entry) => lastRun.Start != null && entry.Id() == lastRun.Start.TypeId) ?? selectedType;
      selectedSystem = systemTypes.FirstOrDefault((NamedTypeId entry) => lastRun.Finish != null && entry.TypeId == lastRun.Finish.TypeId) ?? selectedSystem;
    }
    return new PipeSelection(selectedType, selectedSystem);
  }
}
