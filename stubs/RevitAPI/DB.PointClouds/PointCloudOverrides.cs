// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.PointClouds;

/// <summary>A view's colouring of its point clouds, by cloud; changed only inside a transaction.</summary>
public class PointCloudOverrides
{
	readonly View view;
	readonly Dictionary<ElementId, PointCloudOverrideSettings> settings = new();

	internal PointCloudOverrides(View view) { this.view = view; }

	public PointCloudOverrideSettings GetPointCloudScanOverrideSettings(ElementId elementId) =>
		settings.TryGetValue(elementId, out var s) ? s : new PointCloudOverrideSettings();

	public void SetPointCloudScanOverrideSettings(ElementId elementId, PointCloudOverrideSettings overrideSettings)
	{
		if (view.Document != null && !view.Document.IsModifiable)
			throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("The view can be changed only inside a transaction.");
		settings[elementId] = overrideSettings;
	}
}
