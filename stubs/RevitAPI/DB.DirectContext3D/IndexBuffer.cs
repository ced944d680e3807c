// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.DirectContext3D;

/// <summary>Indices into a vertex buffer; off Revit kept in a list while mapped.</summary>
public class IndexBuffer : IDisposable
{
	readonly int sizeInShortInts;
	internal readonly List<int> Indices = new();
	bool mapped, disposed;

	public IndexBuffer(int sizeInShortInts) { this.sizeInShortInts = sizeInShortInts; }

	public bool IsValid() => !disposed && sizeInShortInts > 0;
	public void Map(int sizeInShortInts) { Indices.Clear(); mapped = true; }
	public void Unmap() => mapped = false;
	public IndexStreamLine GetIndexStreamLine() => mapped ? new IndexStreamLine(this, sizeInShortInts) : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");
	public IndexStreamTriangle GetIndexStreamTriangle() => mapped ? new IndexStreamTriangle(this, sizeInShortInts) : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");

	internal void Add(int capacity, params int[] indices)
	{
		if (Indices.Count + indices.Length > capacity) throw new Autodesk.Revit.Exceptions.ArgumentException("The index buffer is full.");
		Indices.AddRange(indices);
	}

	public void Dispose() => disposed = true;
}
