// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Whether a wall may join at its ends (0 start, 1 end); walls join by default.</summary>
public static class WallUtils
{
	static readonly HashSet<(long, int)> disallowed = new();

	public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => !disallowed.Contains((wall.Id.Value, end));
	public static void AllowWallJoinAtEnd(Wall wall, int end) => disallowed.Remove((wall.Id.Value, end));
	public static void DisallowWallJoinAtEnd(Wall wall, int end) => disallowed.Add((wall.Id.Value, end));
}
