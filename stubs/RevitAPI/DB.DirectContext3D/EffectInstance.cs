// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.DirectContext3D;

public class EffectInstance : IDisposable
{
	bool disposed;

	public EffectInstance(VertexFormatBits vertexFormatBits) { Bits = vertexFormatBits; }

	public VertexFormatBits Bits { get; }
	public bool IsValid() => !disposed;
	public void Dispose() => disposed = true;
}
