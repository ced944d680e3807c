// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.DirectContext3D;

public class IndexTriangle
{
	public IndexTriangle(int index0, int index1, int index2) { Index0 = index0; Index1 = index1; Index2 = index2; }

	public int Index0 { get; }
	public int Index1 { get; }
	public int Index2 { get; }
	public static int GetSizeInShortInts() => 3;
}
