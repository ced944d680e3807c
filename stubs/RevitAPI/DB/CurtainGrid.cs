// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>
/// The grid of a curtain wall: its U lines (across, at heights) and V lines (up, along the wall), the
/// mullions on them, and a panel in each cell, remade when a line is added.
/// </summary>
public class CurtainGrid
{
	readonly Wall wall;

	internal CurtainGrid(Wall wall) { this.wall = wall; }

	Document Document => wall.Document;
	Line Base => (Line)((LocationCurve)wall.Location).Curve;
	double Bottom => ((Document.GetElement(wall.LevelId) as Level)?.Elevation ?? 0) + (wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0);
	double Top => Bottom + (wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0);

	internal IEnumerable<CurtainGridLine> Lines(bool u) => Document.AllElements.OfType<CurtainGridLine>().Where(l => l.Host == wall && l.IsUGridLine == u);

	public ICollection<ElementId> GetUGridLineIds() => Lines(true).Select(l => l.Id).ToList();
	public ICollection<ElementId> GetVGridLineIds() => Lines(false).Select(l => l.Id).ToList();
	public ICollection<ElementId> GetMullionIds() => Document.AllElements.OfType<Mullion>().Where(m => m.Host == wall).Select(m => m.Id).ToList();
	public ICollection<ElementId> GetPanelIds() => Document.AllElements.OfType<Panel>().Where(p => p.Host == wall).Select(p => p.Id).ToList();

	/// <summary>A U line across the wall at the point's height, or a V line up the wall at the point's place along it; inside the wall only.</summary>
	public CurtainGridLine AddGridLine(bool isUGridLine, XYZ position, bool oneSegmentOnly)
	{
		XYZ a = Base.GetEndPoint(0), b = Base.GetEndPoint(1), along = (b - a).Normalize();
		double t = (position - a).DotProduct(along);
		if (isUGridLine ? position.Z <= Bottom + 1e-6 || position.Z >= Top - 1e-6 : t <= 1e-6 || t >= a.DistanceTo(b) - 1e-6)
			throw new Autodesk.Revit.Exceptions.ArgumentException("The grid line is not inside the curtain wall.");
		Curve curve = isUGridLine
			? Line.CreateBound(new XYZ(a.X, a.Y, position.Z), new XYZ(b.X, b.Y, position.Z))
			: Line.CreateBound(new XYZ(a.X, a.Y, Bottom) + along * t, new XYZ(a.X, a.Y, Top) + along * t);
		CurtainGridLine line = Document.AddElement(new CurtainGridLine { Host = wall, IsUGridLine = isUGridLine, FullCurve = curve });
		line.Category = Category.GetCategory(Document, BuiltInCategory.OST_CurtainGrids);
		RemakePanels();
		return line;
	}

	/// <summary>Gives the panel (a cell of this grid) the type; the panel comes back.</summary>
	public Element ChangePanelType(Element panel, ElementType newType)
	{
		if (panel is not Panel cell || cell.Host != wall) throw new Autodesk.Revit.Exceptions.ArgumentException("The panel is not a cell of this grid.");
		cell.ChangeTypeId(newType.Id);
		return cell;
	}

	/// <summary>One panel per cell between the lines, of the wall type's panel type.</summary>
	void RemakePanels()
	{
		List<ElementId> old = GetPanelIds().ToList();
		if (old.Count > 0) Document.Delete(old);
		XYZ a = Base.GetEndPoint(0), b = Base.GetEndPoint(1), along = (b - a).Normalize();
		List<double> xs = Lines(false).Select(l => (l.FullCurve.GetEndPoint(0) - a).DotProduct(along)).Append(0).Append(a.DistanceTo(b)).Distinct().OrderBy(x => x).ToList();
		List<double> zs = Lines(true).Select(l => l.FullCurve.GetEndPoint(0).Z).Append(Bottom).Append(Top).Distinct().OrderBy(z => z).ToList();
		ElementId type = wall.WallType?.get_Parameter((BuiltInParameter)(-1007388))?.AsElementId() ?? ElementId.InvalidElementId;
		for (int i = 0; i + 1 < xs.Count; i++)
			for (int j = 0; j + 1 < zs.Count; j++)
			{
				Panel panel = Document.AddElement(new Panel { Host = wall, Low = new XYZ(a.X, a.Y, zs[j]) + along * xs[i], High = new XYZ(a.X, a.Y, zs[j + 1]) + along * xs[i + 1] });
				panel.Location = new LocationPoint((panel.Low + panel.High) / 2);
				panel.Category = Category.GetCategory(Document, BuiltInCategory.OST_CurtainWallPanels);
				panel.ChangeTypeId(type);
			}
	}
}
