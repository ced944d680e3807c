// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum DetachFromCentralOption
{
	DoNotDetach = 0,
	DetachAndPreserveWorksets = 1,
	DetachAndDiscardWorksets = 2,
	ClearTransmittedSaveAsNewCentral = 3
}
