/*
 * Holds a run's label, timeout and enabled flag as plain settable properties with no defaults or
 * checks.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using TormeTia.Core.Fitting;

namespace DoorGeometry;

public sealed class RunSettings
{
	public string Label { get; set; }

	public TimeSpan Timeout { get; set; }

	public bool Enabled { get; set; }
}
