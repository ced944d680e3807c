/*
 * Holds one set of Direct Context 3D buffers for a preview. DrawLines or DrawTriangles rebuilds
 * the buffers, releasing the previous ones first. IsReady reports whether the buffers are still
 * valid, and Draw flushes them. With no primitives, Draw does nothing and IsReady reports true.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;

namespace Accounts;

// Draws a surface preview through Direct Context 3D, either as a triangle mesh
// (primitiveType = TriangleList) or as the surface's edges (primitiveType = LineList).
internal sealed class PrimitiveDrawer : IDisposable
{
    private VertexBuffer? vertexBuffer;
    private IndexBuffer? indexBuffer;
    private VertexFormat? vertexFormat;
    private EffectInstance? effectInstance;
    private int vertexCount;
    private int indexCount;
    /// <summary>
    /// Zero means nothing to draw; Dispose and an empty build both leave it at zero with every
    /// buffer null.
    /// </summary>
    private int primitiveCount;
    private PrimitiveType primitiveType;

    // points: the surface's vertices. indices: index pairs, one per edge.
    // colors: one color per vertex.
    public void DrawLines(List<XYZ> points, int[] indices, List<ColorWithTransparency> colors)
    {
        Build(points, indices, colors, PrimitiveType.LineList, 2);
    }

    // points: the surface's vertices. indices: index triples, one per triangle.
    // colors: one color per vertex.
    public void DrawTriangles(List<XYZ> points, int[] indices, List<ColorWithTransparency> colors)
    {
        Build(points, indices, colors, PrimitiveType.TriangleList, 3);
    }

    public bool IsReady()
    {
        if (primitiveCount == 0) return true;
        // Build sets all four objects together, so the vertexBuffer null check covers the others.
        return vertexBuffer != null && vertexBuffer.IsValid() && indexBuffer!.IsValid() && vertexFormat!.IsValid() && effectInstance!.IsValid();
    }

    public void Draw()
    {
        if (primitiveCount == 0) return;
        // Draws from primitive 0 through all primitiveCount primitives built by the last Build.
        DrawContext.FlushBuffer(vertexBuffer!, vertexCount, indexBuffer!, indexCount, vertexFormat!, effectInstance!, primitiveType, 0, primitiveCount);
    }

    private void Build(List<XYZ> points, int[] indices, List<ColorWithTransparency> colors, PrimitiveType type, int indicesPerPrimitive)
    {
        // Old buffers are freed first, so an empty input leaves the drawer empty rather than
        // showing the previous shape.
        Dispose();
        // Integer division drops a partial primitive: 7 indices in a LineList give 3 lines, and
        // the seventh index is ignored.
        int count = indices.Length / indicesPerPrimitive;
        if (count == 0 || points.Count == 0) return;
        // Sized in floats for all points. colors must have at least as many entries as points,
        // since the loop indexes both.
        int vertexSize = VertexPositionColored.GetSizeInFloats() * points.Count;
        VertexBuffer vertices = new VertexBuffer(vertexSize);
        // Vertices are written between Map and Unmap.
        vertices.Map(vertexSize);
        VertexStreamPositionColored vertexStream = vertices.GetVertexStreamPositionColored();
        for (int i = 0; i < points.Count; i++)
        {
            vertexStream.AddVertex(new VertexPositionColored(points[i], colors[i]));
        }
        vertices.Unmap();
        int indexSize;
        IndexBuffer indexData;
        if (type == PrimitiveType.LineList)
        {
            // Each IndexLine takes a fixed number of short ints, so the buffer holds exactly count
            // lines.
            indexSize = IndexLine.GetSizeInShortInts() * count;
            indexData = new IndexBuffer(indexSize);
            indexData.Map(indexSize);
            IndexStreamLine lineStream = indexData.GetIndexStreamLine();
            for (int i = 0; i < count; i++) lineStream.AddLine(new IndexLine(indices[2 * i], indices[2 * i + 1]));
            indexData.Unmap();
        }
        else
        {
            indexSize = IndexTriangle.GetSizeInShortInts() * count;
            indexData = new IndexBuffer(indexSize);
            indexData.Map(indexSize);
            IndexStreamTriangle triangleStream = indexData.GetIndexStreamTriangle();
            for (int i = 0; i < count; i++) triangleStream.AddTriangle(new IndexTriangle(indices[3 * i], indices[3 * i + 1], indices[3 * i + 2]));
            indexData.Unmap();
        }
        vertexBuffer = vertices;
        indexBuffer = indexData;
        vertexFormat = new VertexFormat(VertexFormatBits.PositionColored);
        effectInstance = new EffectInstance(VertexFormatBits.PositionColored);
        vertexCount = points.Count;
        // indexCount holds the buffer size in short ints, the value later passed to FlushBuffer.
        indexCount = indexSize;
        primitiveCount = count;
        primitiveType = type;
    }

    public void Dispose()
    {
        effectInstance?.Dispose();
        vertexFormat?.Dispose();
        indexBuffer?.Dispose();
        vertexBuffer?.Dispose();
        // Nulling and zeroing make a repeated Dispose harmless and make Draw a no-op.
        effectInstance = null; vertexFormat = null; indexBuffer = null; vertexBuffer = null;
        vertexCount = indexCount = primitiveCount = 0;
    }
}
