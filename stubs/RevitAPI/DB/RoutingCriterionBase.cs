// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A condition on when a routing preference rule applies.</summary>
public abstract class RoutingCriterionBase
{
}
