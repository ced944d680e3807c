/*
 * Finds the pipe segment that a pipe type's routing preferences use for a given size.
 * FindRoutingSegment walks the Segments rules in index order and returns the first whose part is a
 * PipeSegment and whose size criteria admit the size, or null when none does.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace DoorGeometry;

public static class RoutingSegmentLocator
{
  public static PipeSegment FindRoutingSegment(Document document, PipeType pipeType, double size)
  {
    RoutingPreferenceManager routingPreferenceManager = pipeType.RoutingPreferenceManager;
    int numberOfRules = routingPreferenceManager.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments);
    for (int i = 0; i < numberOfRules; i++)
    {
      RoutingPreferenceRule rule = routingPreferenceManager.GetRule(RoutingPreferenceRuleGroupType.Segments, i);
      if (document.GetElement(rule.MEPPartId) is PipeSegment pipeSegment && MatchesSize(rule, size))
      {
        return pipeSegment;
      }
    }
    return null;
  }

  /// <summary>
  /// A rule with no primary size criterion matches any size. Bounds are widened by 1e-9 so that a
  /// size on a limit matches despite rounding; for example, a range of 0.5 to 2 accepts
  /// 2.0000000005 but rejects 2.001.
  /// </summary>
  private static bool MatchesSize(RoutingPreferenceRule rule, double size)
  {
    for (int i = 0; i < rule.NumberOfCriteria; i++)
    {
      if (rule.GetCriterion(i) is PrimarySizeCriterion primarySizeCriterion && (size < primarySizeCriterion.MinimumSize - 1E-09 || size > primarySizeCriterion.MaximumSize + 1E-09))
      {
        return false;
      }
    }
    return true;
  }
}
