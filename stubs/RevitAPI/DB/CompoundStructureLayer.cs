// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>One layer of a wall, floor or roof type: its width (feet), function and material.</summary>
public class CompoundStructureLayer
{
	public CompoundStructureLayer() { }
	public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId) { Width = width; Function = function; MaterialId = materialId; }

	public double Width { get; set; }
	public MaterialFunctionAssignment Function { get; set; }
	public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
}
