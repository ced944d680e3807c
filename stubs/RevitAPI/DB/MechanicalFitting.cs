// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>The MEP side of a fitting (elbow, tee) made between runs.</summary>
public class MechanicalFitting : MEPModel
{
	internal MechanicalFitting(ConnectorManager manager, PartType partType) : base(manager) { PartType = partType; }

	public PartType PartType { get; }
}
