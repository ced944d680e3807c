// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.PointClouds;

public class PointCloudOverrideSettings
{
	readonly Dictionary<PointCloudColorMode, PointCloudColorSettings> modes = new();

	public PointCloudColorMode ColorMode { get; set; } = PointCloudColorMode.NoOverride;
	public bool Visible { get; set; } = true;

	public PointCloudColorSettings GetModeOverride(PointCloudColorMode mode) => modes.TryGetValue(mode, out var s) ? s : new PointCloudColorSettings();
	public void SetModeOverride(PointCloudColorMode mode, PointCloudColorSettings settings) => modes[mode] = settings;
}
