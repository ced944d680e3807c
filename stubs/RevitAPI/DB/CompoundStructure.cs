// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>The layers of a type; its width is their sum. GetLayers gives copies: changes go through SetLayerWidth.</summary>
public class CompoundStructure : IDisposable
{
	readonly List<CompoundStructureLayer> layers;

	CompoundStructure(IEnumerable<CompoundStructureLayer> layers) { this.layers = layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList(); }

	public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) => new CompoundStructure(layers);

	public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId)
		=> new CompoundStructure(new[] { new CompoundStructureLayer(width, layerFunction, materialId) });

	public int LayerCount => layers.Count;
	public IList<CompoundStructureLayer> GetLayers() => new CompoundStructure(layers).layers;
	public double GetLayerWidth(int layerIdx) => layers[layerIdx].Width;
	public void SetLayerWidth(int layerIdx, double width) => layers[layerIdx].Width = width;
	public double GetWidth() => layers.Sum(l => l.Width);
	internal CompoundStructure Copy() => new CompoundStructure(layers);
	public void Dispose() { }
}
