// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Events;

/// <summary>Raised once Revit has finished starting up.</summary>
public class ApplicationInitializedEventArgs : EventArgs
{
}
