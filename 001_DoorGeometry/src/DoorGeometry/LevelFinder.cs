/*
 * Finds the highest level whose elevation is at or below a given elevation, allowing 0.3 mm of
 * tolerance; when every level is higher, the lowest level is returned.
 */
using Autodesk.Revit.DB;

namespace DoorGeometry;

public static class LevelFinder
{
	public static readonly double ElevationTolerance = global::App.Commands.UnitConversion.ToInternalMillimeters(0.3);

	public static Level FindLevelByElevation(Document doc, double elevation)
	{
		List<Level> levels = (from level in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
			orderby level.ProjectElevation
			select level).ToList();
		if (levels.Count == 0)
		{
			throw new global::App.Commands.UtilityException("The project has no Level.");
		}
		// For example, with levels at 0 and 3000 mm, a request for 2999.8 mm returns the 3000 mm
		// level.
		return levels.LastOrDefault((Level level) => level.ProjectElevation <= elevation + LevelFinder.ElevationTolerance) ?? levels[0];
	}
}
