// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.PointClouds;

/// <summary>What a cloud's selection filter does: nothing, highlight the points inside it, or show only them.</summary>
public enum SelectionFilterAction
{
	Ignore = 0,
	Highlight = 1,
	Isolate = 2
}
