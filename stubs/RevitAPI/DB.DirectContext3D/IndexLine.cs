// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.DirectContext3D;

public class IndexLine
{
	public IndexLine(int index0, int index1) { Index0 = index0; Index1 = index1; }

	public int Index0 { get; }
	public int Index1 { get; }
	public static int GetSizeInShortInts() => 2;
}
