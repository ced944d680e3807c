using System.Collections.Generic;
using RevitBoard.Checks;

namespace RevitBoard.Viewpoints;

/// <summary>
/// Bridge between the board window and whatever can talk to Revit.
/// Results are returned through callbacks.
/// </summary>
public interface IViewpointHost
{
    /// <summary>Captures the current Revit view as a viewpoint.</summary>
    void Capture(Action<CaptureResult> done);

    /// <summary>Restores a stored viewpoint.</summary>
    void Restore(Viewpoint viewpoint, Action<string> done);

    /// <summary>Returns Revit to the view it was showing before the last restore.</summary>
    void Back(Action<string> done);

    /// <summary>
    /// Reports whether Back has a view to return to.
    /// </summary>
    bool CanGoBack { get; }

    /// <summary>Reads the current element selection from the host.</summary>
    void ReadSelection(Action<SelectionInfo> done);

    /// <summary>Selects elements by unique id.</summary>
    void SelectElements(IList<string> uniqueIds, Action<string> done);

    /// <summary>Runs the gap check in the open project.</summary>
    void RunGapCheck(GapCheckOptions options, Action<GapCheckResult> done);

    /// <summary>Shows a box or sphere marker.</summary>
    void ShowMarker(Box marker, Action done, bool sphere = false);

    void ListClashCategories(Action<List<ClashCategory>> done);

    /// <summary>
    /// maxResults limits how many clash results are returned for the test.
    /// </summary>
    void RunClashTest(ClashTest test, int maxResults, Action<ClashCellResult> done);

    void ListPointClouds(Action<List<CloudInfo>> done);

    void SetCloudColour(CloudColourRequest request, Action<string> done);

    void MakeDeviationMap(DeviationRequest request, Action<DeviationResult> done);

    /// <summary>
    /// Recolours an existing map from a new request instead of building a new one.
    /// </summary>
    void RecolourDeviationMap(DeviationRequest request, DeviationResult map, Action<DeviationResult> done);

    void MakeFilteredCloud(FilterRequest request, Action<FilterResult> done);

    void RemoveLorreNiaClouds(IList<string> typeIds, Action<string> done);
}
