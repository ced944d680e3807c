/*
 * Maps an MEP kind to its configured fit search radius and converts it from the millimetres held
 * in the settings to metres. Cable tray and any kind not listed share the cable tray radius.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Infrastructure;

namespace DoorGeometry;

public static class FitSearch
{
	public const string HeightAssumedNote = " · height ASSUMED (rails not scanned; Settings > Cable Tray)";

	internal static double GetSearchRadiusMeters(MepKind kind, FitSettings settings)
	{
		double radiusMm;
		switch (kind)
		{
		case MepKind.RoundDuct:
			radiusMm = settings.RoundDuctSearchRadiusMm;
			break;
		case MepKind.RectangularDuct:
			radiusMm = settings.RectDuctSearchRadiusMm;
			break;
		case MepKind.Conduit:
			radiusMm = settings.ConduitSearchRadiusMm;
			break;
		default:
			radiusMm = settings.CableTraySearchRadiusMm;
			break;
		}
		// Zero, negative and NaN radii all fail this test and return 0; for example, 250 mm
		// returns 0.25.
		if (!(radiusMm > 0.0))
		{
			return 0.0;
		}
		return radiusMm / 1000.0;
	}
}
