// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.DirectContext3D;

/// <summary>
/// What a server draws into while Revit renders a view. Off Revit nothing is rendered: the pass is
/// the opaque one unless set, and each flush is counted so a caller can see what was drawn.
/// </summary>
public static class DrawContext
{
	/// <summary>Off Revit: which pass is being rendered.</summary>
	public static bool TransparentPass { get; set; }

	/// <summary>Off Revit: how many primitives were flushed since the count was last reset.</summary>
	public static int FlushedPrimitives { get; set; }

	/// <summary>Off Revit: the vertices flushed since the list was last cleared.</summary>
	public static List<VertexPositionColored> FlushedVertices { get; } = new();

	public static bool IsTransparentPass() => TransparentPass;

	public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount, VertexFormat vertexFormat, EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount)
	{
		if (!vertexBuffer.IsValid() || !indexBuffer.IsValid() || !vertexFormat.IsValid() || !effectInstance.IsValid())
			throw new Autodesk.Revit.Exceptions.ArgumentException("A buffer is not valid.");
		FlushedPrimitives += primitiveCount;
		FlushedVertices.AddRange(vertexBuffer.Vertices.Take(vertexCount));
	}
}
