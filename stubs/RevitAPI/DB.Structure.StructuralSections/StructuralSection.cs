// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Structure.StructuralSections;

/// <summary>A type's structural section: its shape and the size of its outline (U across, V up, feet).</summary>
public class StructuralSection : IDisposable
{
	public StructuralSection(StructuralSectionShape shape, double width, double height) { StructuralSectionShape = shape; Width = width; Height = height; }

	public StructuralSectionShape StructuralSectionShape { get; }
	public double Width { get; }
	public double Height { get; }
	public UV GetBoundarySize() => new UV(Width, Height);
	public void Dispose() { }
}
