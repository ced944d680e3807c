using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;
using TormeTia.Core.Fitting;

namespace Program.Tests.TormeTia.Mep;

/// <summary>A stand-in project with the MEP types and sizes, a 3-D view and a scan sampled from one run's surface.</summary>
internal static class MepModel
{
	public const double Ft = 0.3048;

	public static XYZ M(double x, double y, double z) => new XYZ(x / Ft, y / Ft, z / Ft);

	public static UIDocument Create(IEnumerable<XYZ> scan)
	{
		Document doc = new Document();
		doc.ActiveView = new View3D(doc);
		Level.Create(doc, 0);
		PipeSegment segment = PipeSegment.Create(doc, ElementId.InvalidElementId, ElementId.InvalidElementId,
			[Size(50, 60.3), Size(80, 88.9), Size(100, 114.3)]);
		PipeType pipeType = doc.AddElement(new PipeType { Name = "Steel" });
		pipeType.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Segments, new RoutingPreferenceRule(segment.Id, ""));
		doc.AddElement(new PipingSystemType { Name = "Cold water", SystemClassification = MEPSystemClassification.DomesticColdWater });
		doc.AddElement(new DuctType { Name = "Round", Shape = ConnectorProfileType.Round });
		doc.AddElement(new DuctType { Name = "Rect", Shape = ConnectorProfileType.Rectangular });
		doc.AddElement(new MechanicalSystemType { Name = "Supply" });
		doc.AddElement(new ConduitType { Name = "EMT" });
		doc.AddElement(new CableTrayType { Name = "Channel" });
		foreach (double mm in new[] { 100, 200, 250, 300, 400, 500 })
		{
			DuctSizeSettings.GetDuctSizeSettings(doc).AddSize(DuctShape.Round, Size(mm, mm));
			DuctSizeSettings.GetDuctSizeSettings(doc).AddSize(DuctShape.Rectangular, Size(mm, mm));
			CableTraySizes.GetCableTraySizes(doc).AddSize(Size(mm, mm));
		}
		foreach ((double trade, double outside) in new[] { (20.0, 23.4), (25.0, 29.5), (32.0, 38.4) })
			ConduitSizeSettings.GetConduitSizeSettings(doc).AddSize("EMT", new ConduitSize(trade / 304.8, outside / 304.8 - 0.003, outside / 304.8, 0.5, true, true));
		PointCloudInstance.Create(doc, "scan", scan.Select(p => new CloudPoint((float)p.X, (float)p.Y, (float)p.Z, 0)));
		return new UIDocument(doc);
	}

	static MEPSize Size(double nominalMm, double outsideMm) => new MEPSize(nominalMm / 304.8, nominalMm / 304.8, outsideMm / 304.8, true, true);

	/// <summary>The surface of a run along X from x0 to x1 at height z (metres, 8 mm apart): a tube of the diameter, a box of width × height, or a tray (bottom and rails) when open.</summary>
	public static List<XYZ> Run(double x0, double x1, double z, double diameter, double width = 0, double height = 0, bool open = false)
	{
		List<XYZ> points = new();
		const double step = 0.008;
		int ring = 0;
		for (double x = x0; x <= x1; x += step)
		{
			if (diameter > 0)
			{
				// Each ring is turned on by the golden angle, so the points do not line up as no scan does.
				int n = Math.Max(32, (int)(Math.PI * diameter / step));
				ring++;
				for (int i = 0; i < n; i++)
				{
					double a = 2 * Math.PI * i / n + ring * 2.39996;
					points.Add(M(x, diameter / 2 * Math.Cos(a), z + diameter / 2 * Math.Sin(a)));
				}
				continue;
			}
			for (double y = -width / 2; y <= width / 2; y += step)
			{
				points.Add(M(x, y, z - height / 2));
				if (!open) points.Add(M(x, y, z + height / 2));
			}
			for (double h = -height / 2; h <= height / 2; h += step)
			{
				points.Add(M(x, -width / 2, z + h));
				points.Add(M(x, width / 2, z + h));
			}
		}
		return points;
	}

	/// <summary>A click on the scan (a pick on the cloud as an element) at a point in metres.</summary>
	public static void Click(UIDocument uidoc, double x, double y, double z)
	{
		Element cloud = new FilteredElementCollector(uidoc.Document).OfClass(typeof(PointCloudInstance)).First();
		uidoc.Selection.Picks.Enqueue(new Reference(cloud) { GlobalPoint = M(x, y, z) });
	}

	public static List<T> All<T>(Document doc) where T : Element => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();

	public static double Mm(double feet) => Math.Round(feet * 304.8, 1);
}
