// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>How a view draws a category or a filter's elements: colours, weights, patterns, transparency, halftone.</summary>
public class OverrideGraphicSettings
{
	public OverrideGraphicSettings() { }

	public OverrideGraphicSettings(OverrideGraphicSettings other) { other.CopyTo(this); }

	public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
	public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
	public int ProjectionLineWeight { get; private set; } = -1;
	public int CutLineWeight { get; private set; } = -1;
	public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
	public ElementId SurfaceBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
	public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
	public ElementId CutBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
	public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
	public Color SurfaceBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
	public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
	public Color CutBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
	public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
	public bool IsSurfaceBackgroundPatternVisible { get; private set; } = true;
	public bool IsCutForegroundPatternVisible { get; private set; } = true;
	public bool IsCutBackgroundPatternVisible { get; private set; } = true;
	public int Transparency { get; private set; }
	public bool Halftone { get; private set; }

	public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
	public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
	/// <summary>
	/// This stub stores any weight, unlike Revit, which throws for a line weight outside 1 to 16
	/// other than the invalid pen number; SetCutLineWeight below does the same.
	/// </summary>
	public OverrideGraphicSettings SetProjectionLineWeight(int weight) { ProjectionLineWeight = weight; return this; }
	public OverrideGraphicSettings SetCutLineWeight(int weight) { CutLineWeight = weight; return this; }
	public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
	public OverrideGraphicSettings SetSurfaceBackgroundPatternId(ElementId id) { SurfaceBackgroundPatternId = id; return this; }
	public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
	public OverrideGraphicSettings SetCutBackgroundPatternId(ElementId id) { CutBackgroundPatternId = id; return this; }
	public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
	public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color color) { SurfaceBackgroundPatternColor = color; return this; }
	public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
	public OverrideGraphicSettings SetCutBackgroundPatternColor(Color color) { CutBackgroundPatternColor = color; return this; }
	public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { IsSurfaceForegroundPatternVisible = visible; return this; }
	public OverrideGraphicSettings SetSurfaceBackgroundPatternVisible(bool visible) { IsSurfaceBackgroundPatternVisible = visible; return this; }
	public OverrideGraphicSettings SetCutForegroundPatternVisible(bool visible) { IsCutForegroundPatternVisible = visible; return this; }
	public OverrideGraphicSettings SetCutBackgroundPatternVisible(bool visible) { IsCutBackgroundPatternVisible = visible; return this; }
	public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
	{
		if (transparency < 0 || transparency > 100) throw new Autodesk.Revit.Exceptions.ArgumentException("The transparency must be 0 to 100.");
		Transparency = transparency;
		return this;
	}
	public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }

	void CopyTo(OverrideGraphicSettings other) => other.GetType().GetProperties().Where(p => p.CanWrite).ToList().ForEach(p => p.SetValue(other, p.GetValue(this)));
}
