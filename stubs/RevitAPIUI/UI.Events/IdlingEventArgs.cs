// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI.Events;

public class IdlingEventArgs : EventArgs
{
	/// <summary>Whether a handler asked for the next idle call at once.</summary>
	public bool RaiseWithoutDelay { get; private set; }
	public void SetRaiseWithoutDelay() => RaiseWithoutDelay = true;
}
