// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public class Level : Element
{
	public Level() { }
	public Level(Document document) : base(document) { }

	protected override Type NameScope => typeof(Level);

	/// <summary>Height in feet.</summary>
	public double Elevation { get; set; }
	public double ProjectElevation => Elevation;

	/// <summary>Adds a level at the height, named "Level N" with the first free N.</summary>
	public static Level Create(Document document, double elevation)
	{
		Level level = new Level(document) { Elevation = elevation, Category = Category.GetCategory(document, BuiltInCategory.OST_Levels) };
		int n = 1;
		while (new FilteredElementCollector(document).OfClass(typeof(Level)).Any(l => l.Name == "Level " + n)) n++;
		level.Name = "Level " + n;
		return level;
	}
}
