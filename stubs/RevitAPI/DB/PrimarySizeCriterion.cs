// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>The rule applies to sizes from MinimumSize to MaximumSize.</summary>
public class PrimarySizeCriterion : RoutingCriterionBase
{
	public PrimarySizeCriterion(double minimumSize, double maximumSize) { MinimumSize = minimumSize; MaximumSize = maximumSize; }

	public double MinimumSize { get; set; }
	public double MaximumSize { get; set; }
}
