using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace DoorGeometry;

public static partial class PipeTypeCatalog
{
  /// <summary>
  /// The name of the pipe segment the type's routing preferences use first; empty when it has none.
  /// </summary>
  private static string GetPipeTypeInfo(Document document, PipeType pipeType)
  {
    RoutingPreferenceManager routing = pipeType.RoutingPreferenceManager;
    if (routing == null || routing.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments) == 0)
    {
      return "";
    }
    return document.GetElement(routing.GetRule(RoutingPreferenceRuleGroupType.Segments, 0).MEPPartId)?.Name ?? "";
  }
}
