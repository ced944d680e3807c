/*
 * Turns a clicked straight pipe, duct or cable tray into a support assembly: its solids, rod and
 * post rows, clamp bands, a display name and a key string. BuildRun measures the run;
 * FindSurfaceHeight finds the surface above or below it, from the model first and from point
 * clouds otherwise. BuildSupportAssembly then builds everything in a local frame whose origin is
 * the first run's centre, with all runs placed relative to that one. The key that BuildKey writes
 * can be handed back to DeserializeAssembly, which rebuilds the runs and calls
 * BuildSupportAssembly again. A BuildContext carries the shared state through the build, and its
 * fields must be filled before its Add methods read them.
 */
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using App.Commands;
using DoorGeometry;

namespace WindowGeometry {
  internal static partial class SupportBuilder {
    // How far, in metres, a surface may lie from the run and still be found.
    private const double SurfaceSearchMetres = 20.0;

    /// <summary>
    /// One foot is 304.8 mm, so this is the number of feet in one millimetre.
    /// </summary>
    public const double FeetPerMillimetre = 1.0 / 304.8;

    /// <summary>
    /// Turns a length in millimetres into Revit's internal length, so every size written in mm
    /// below can be added to model geometry.
    /// </summary>
    private static double Mm(double millimetres) { return UnitConversion.ToInternalMillimeters(millimetres); }

    // --- geometry of what is being supported ---------------------------------------------

    public static SizedMepCurve BuildRun(Document document, MEPCurve curve, XYZ pickPoint) {
      // Only a run whose location is a straight Line passes: an element without a LocationCurve,
      // or with a curved one, ends up at the throw.
      Line line = ((curve.Location as LocationCurve)?.Curve as Line)
        ?? throw new UtilityException("Click a straight pipe, duct or cable tray.");

      XYZ direction = line.Direction;
      // Direction is a unit vector, so |Z| > 0.9 means the run rises more than about 64 degrees
      // from level.
      if(Math.Abs(direction.Z) > 0.9)
        throw new UtilityException("This run is vertical: FastSupport places supports on level and sloped runs only.");

      // The run's direction, flattened: the support's vertical is always up.
      XYZ horizontal = new XYZ(direction.X, direction.Y, 0).Normalize();

      // Direction holds the flattened run direction and Across the horizontal across it. Row
      // offsets and keys are measured along Across.
      SizedMepCurve run = new SizedMepCurve {
        Curve = curve,
        Origin = pickPoint == null ? line.Evaluate(0.5, true) : line.Project(pickPoint).XYZPoint,
        Direction = horizontal,
        Across = XYZ.BasisZ.CrossProduct(horizontal).Normalize(),
        IsDuct = curve is Duct,
        IsPipe = curve is Pipe
      };

      // Any other kind of MEPCurve stops here, before its size is read.
      if(curve is not Pipe && curve is not Duct && curve is not CableTray)
        throw new UtilityException("Click a pipe, a duct or a cable tray.");
      // The section shape also picks the clamp profile; a cable tray is never round, so it is
      // always given the Rectangular profile.
      run.IsRound = IsRoundSection(curve);
      run.Profile = run.IsRound ? ClampStyle.Round : ClampStyle.Rectangular;

      // A pipe is held by its outside diameter where its type gives one, else by its diameter.
      if(curve is Pipe)
        run.HalfWidth = run.HalfHeight = (curve.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER)?.AsDouble() ?? curve.Diameter) / 2;
      else if(run.IsRound)
        run.HalfWidth = run.HalfHeight = curve.Diameter / 2;
      else {
        // A rectangular duct or a tray is held by its own width and height, halved so that they
        // measure out from the centre line.
        run.HalfWidth = curve.Width / 2;
        run.HalfHeight = curve.Height / 2;
      }

      // Insulation is not part of the run's size parameters: it adds to the space the
      // support must leave around it.
      if(curve is Pipe || curve is Duct)
        foreach(ElementId insulationId in InsulationLiningBase.GetInsulationIds(document, curve.Id))
          if(document.GetElement(insulationId) is InsulationLiningBase insulation)
            run.InsulationThickness = Math.Max(run.InsulationThickness, insulation.Thickness);
      // Insulation is added after the bare size is set, and the largest thickness is added once to
      // each half. InsulationThickness keeps it so that ChooseStrutSize and the key can recover
      // the bare size.
      run.HalfWidth += run.InsulationThickness;
      run.HalfHeight += run.InsulationThickness;

      return run;
    }

    // Pipes are round; a duct is round when its end connector says so; anything else
    // is a rectangular channel.
    public static bool IsRoundSection(MEPCurve curve) {
      if(curve is Pipe)
        return true;
      if(curve is not Duct)
        return false;
      // Only the first connector of type End is checked; a duct with no connector manager, or with
      // no End connector, is treated as rectangular.
      Connector connector = curve.ConnectorManager?.Connectors.Cast<Connector>()
        .FirstOrDefault(c => c.ConnectorType == ConnectorType.End);
      return connector != null && connector.Shape == ConnectorProfileType.Round;
    }

    // --- where the floor under the run is -----------------------------------------------

    // The model decides where one is found; the point cloud is used only where the model
    // has nothing, and otherwise its difference to the model is reported.
    public static double? FindSurfaceHeight(Document document, View3D view, XYZ point, bool upward, List<PointCloudInstance> clouds, double cloudRange, out string source) {
      // Stays as "nothing found" when both the model and the clouds come up empty and the method
      // returns null.
      source = "nothing found";
      double? modelHeight = null;
      double? cloudHeight = null;
      // Looking up finds what the rod can hang from (floors, roofs, framing); looking down finds
      // what a post can stand on (floors, foundations, ground).
      List<BuiltInCategory> categories = upward
        ? new List<BuiltInCategory> { BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs, BuiltInCategory.OST_StructuralFraming }
        : new List<BuiltInCategory> { BuiltInCategory.OST_Floors, BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Topography };
      // Looked up by name: older Revit versions have no toposolids.
      if(!upward && Enum.TryParse<BuiltInCategory>("OST_Toposolid", out BuiltInCategory toposolid))
        categories.Add(toposolid);
      // A model that cannot be searched must not stop the support: the cloud may still answer.
      try {
        // Faces in linked files count too; the ray starts at the point and runs straight up or
        // straight down, and only the nearest hit is taken.
        ReferenceWithContext hit = new ReferenceIntersector(new ElementMulticategoryFilter(categories), FindReferenceTarget.Face, view) { FindReferencesInRevitLinks = true }.FindNearest(point,
          upward ? XYZ.BasisZ : -XYZ.BasisZ);
        // Proximity is the distance along the ray. With the point at Z = 3.0 ft and a hit 2.5 ft
        // away upward, the surface is at 5.5 ft; downward it would be at 0.5 ft. Hits beyond 20 m
        // are ignored.
        if(hit != null && hit.Proximity <= UnitConversion.ToInternalMeters(SurfaceSearchMetres))
          modelHeight = point.Z + (upward ? hit.Proximity : -hit.Proximity);
      } catch(Exception ex) when(ex is not OutOfMemoryException) {
        Log.Warn("FastSupport: the model was not searched: " + ex.Message);
      }
      // The clouds are read even when the model answered, so that the gap between the two can be
      // reported in source.
      if(clouds != null && clouds.Count > 0)
        cloudHeight = FindCloudSurfaceHeight(clouds, point, upward, cloudRange);
      if(!modelHeight.HasValue && !cloudHeight.HasValue)
        return null;
      // For example, looking up with the model at 10.0 ft and the cloud 30 mm lower, source says
      // the cloud is 30 mm nearer and not used, and 10.0 ft is returned.
      bool fromCloud = !modelHeight.HasValue;
      source = fromCloud
        ? "point cloud (nothing in the model)"
        : "model" + (cloudHeight.HasValue
          ? string.Format(" (the cloud's {0:0} mm {1})",
              UnitConversion.FromInternalMillimeters(Math.Abs(cloudHeight.Value - modelHeight.Value)),
              Math.Abs(cloudHeight.Value - modelHeight.Value) < 1e-06
                ? ""
                : (upward ? cloudHeight.Value < modelHeight.Value : cloudHeight.Value > modelHeight.Value) ? "nearer, not used" : "further")
          : "");
      if(!fromCloud)
        return modelHeight;
      return cloudHeight;
    }

    // The nearest cloud surface straight above or below the point: the lowest cloud point above it
    // or the highest below it, within cloudRange of the vertical and SurfaceSearchMetres of it.
    private static double? FindCloudSurfaceHeight(List<PointCloudInstance> clouds, XYZ point, bool upward, double cloudRange) {
      // The end of the search segment: 20 m straight up or straight down from the point.
      XYZ far = point + (upward ? XYZ.BasisZ : -XYZ.BasisZ) * UnitConversion.ToInternalMeters(SurfaceSearchMetres);
      TormeTia.Revit.Infrastructure.FitSettings settings = TormeTia.Revit.Infrastructure.FitSettings.Load();
      List<double> heights = clouds.SelectMany(cloud => PipeFitPicker.ReadPoints(cloud, point, far, cloudRange, settings)).Select(p => p.Z).ToList();
      if(heights.Count == 0)
        return null;
      // Looking up, the lowest point above is the nearest surface; looking down, the highest point
      // below is.
      return upward ? heights.Min() : heights.Max();
    }

    /// <summary>
    /// Picks a rod size in mm from the run's width. Only a round pipe has its insulation taken off
    /// first: a 114.3 mm pipe with 30 mm insulation has HalfWidth 87.15 mm, the width comes back to
    /// 114.3 mm, and since 60 &lt; 114.3 ≤ 160 the answer is 10. A duct or tray keeps its
    /// insulation: 700 mm plus 2 x 50 mm is 800 mm, which gives 12.
    /// </summary>
    public static double ChooseStrutSize(SizedMepCurve run) {
      bool roundPipe = !run.IsDuct && run.Profile == ClampStyle.Round;
      double width = UnitConversion.FromInternalMillimeters(roundPipe ? run.HalfWidth * 2 - run.InsulationThickness * 2 : run.HalfWidth * 2);
      if(roundPipe)
        return width <= 60 ? 8 : width <= 160 ? 10 : width <= 320 ? 12 : 16;
      return width <= 600 ? 10 : width <= 1200 ? 12 : 16;
    }

    // --- the assembly --------------------------------------------------------------------

    public static SupportAssembly BuildSupportAssembly(HangerType hanger, List<SizedMepCurve> runs, bool withUBolt, bool withPlate, SupportDimensions dimensions) {
      // The first run is the reference: every row, offset and solid below is placed relative to
      // its centre.
      BuildContext context = new BuildContext { Parameters = dimensions, Run = runs[0] };
      context.Parameters = context.Parameters ?? new SupportDimensions();
      bool bundle = runs.Count > 1;
      // The round stand always has a U-bolt; otherwise the switch counts only if the hanger type
      // offers one, or if several runs are bundled.
      bool uBolt = hanger.Key == "round-stand" || (withUBolt && hanger.HasUBolt) || (bundle && withUBolt);
      // One row per run: offset across the first run, height above it, half width and half height,
      // all in internal units; the first row always starts 0, 0.
      List<double[]> rows = runs.Select(context.ToSampleRow).ToList();
      // A positive BaseOffset overrides the rod size; without it a bundle is sized by its total
      // span and a single run by ChooseStrutSize.
      double rodSize = context.Parameters.BaseOffset > 0 ? context.Parameters.BaseOffset : bundle ? ChooseBundleRodSize(rows) : ChooseStrutSize(context.Run);
      // A bundle is named by its run count, its span from the outer edge of the leftmost run to
      // that of the rightmost, and six hex digits of Fingerprint.
      string sizeText = bundle
        ? string.Format("bundle {0} runs {1:0} mm {2:x6}",
            runs.Count, UnitConversion.FromInternalMillimeters(rows.Max(r => r[0] + r[2]) - rows.Min(r => r[0] - r[2])), Fingerprint(rows))
        : context.Run.GetSizeLabel() + " mm";
      string kindText = bundle ? "" : context.Run.IsPipe ? "Pipe " : context.Run.IsDuct ? "Duct " : "Tray ";
      bool hanging = hanger.Style == BundleKind.Hanging;
      // A clevis or ring hanger has no channel, so none shows in the name.
      bool noChannel = hanger.Key == "round-clevis" || hanger.Key == "round-ring";
      // A positive ChannelKind picks the channel kind directly, with its fraction dropped: 2.7
      // gives kind 2. Kinds other than 2 and 3 build and name the plain 41 mm channel.
      int channelKind = context.Parameters.ChannelKind > 0
        ? (int)context.Parameters.ChannelKind
        : (hanger.Key == "rect-trapeze" && context.Run.IsDuct && !bundle ? 2 : 1);
      // The outline fills ProfileHeight and the channel width, which the clamp bands, the posts
      // and InsetRow below read, so this must come before them.
      context.Outline = BuildOutline(channelKind, context.Parameters, out double channelWidth, out context.ProfileHeight);
      string channelText;
      switch(channelKind) {
        case 3: channelText = " " + context.Parameters.FormatCode(); break;
        case 2: channelText = " L" + context.Parameters.ClearHeight.ToString("0"); break;
        default: channelText = " C41x" + context.Parameters.ChannelHeight.ToString("0"); break;
      }
      // For example, a hanging support with rod 10, the plain channel 41 mm high and a plate of 4
      // gives " M10 C41x41 P4". Each switch adds one short code.
      string codes = (hanging ? " M" + rodSize.ToString("0") : "")
        + (noChannel ? "" : channelText)
        + (uBolt ? " U" + context.Parameters.PostWidth.ToString("0") : "")
        + ((hanging && withPlate) ? " P" + context.Parameters.BarLength.ToString("0") : "")
        + ((!hanging && context.Parameters.StrutSpacing > 0) ? " B" + context.Parameters.StrutSpacing.ToString("0") : "");
      string name = "FastSupport - " + kindText + hanger.Name + " " + sizeText
        + (uBolt && hanger.Key != "round-stand" ? " U-bolt" : "")
        + ((withPlate || !hanging) ? "" : " no plate")
        + codes;
      // The name becomes a family file name.
      foreach(char invalid in Path.GetInvalidFileNameChars())
        name = name.Replace(invalid, '-');

      // The key is written from the runs and parameters as given, so rebuilding from it gives the
      // same assembly.
      context.Assembly = new SupportAssembly {
        RodSize = rodSize,
        Description = name,
        HasTopPlate = withPlate,
        Parameters = context.Parameters,
        Key = BuildKey(hanger, runs, withUBolt, withPlate, context.Parameters)
      };
      // Solids is shared with the assembly, so the solids added through the context end up in it.
      // The axes are orthonormal, with AxisX x AxisZ = AxisY, and AxisY runs along the first run.
      context.Solids = context.Assembly.Solids;
      context.AxisX = -XYZ.BasisX;
      context.AxisY = XYZ.BasisY;
      context.AxisZ = XYZ.BasisZ;
      double halfWidth = context.Run.HalfWidth;
      // RodDiameter, PlateThickness, RunBottom and ProfileTop have to be set here before any
      // AddRodLength, AddPostHeight or AddClampBand call reads them.
      context.RodDiameter = Mm(rodSize);
      context.ProfileTop = context.ProfileHeight;
      context.ProfileWidth = channelWidth;
      // The bottom of the lowest run, measured from the first run's centre; rods, posts and clamp
      // bands are placed from this level downward.
      context.RunBottom = rows.Min(r => r[1] - r[3]);
      double halfHeight = context.Run.HalfHeight;
      // The stored outline is shifted down by half its height, so that its middle sits on zero.
      context.Assembly.Outline = context.Outline.Select(context.InsetRow).ToList();
      context.PlateThickness = Mm(context.Parameters.BarLength);
      // The gap left on each side of the outermost runs: 50 mm for a single duct, 60 mm for
      // everything else.
      double clearance = context.Run.IsDuct && !bundle ? Mm(50) : Mm(60);
      double left = rows.Min(r => r[0] - r[2]) - clearance;
      double right = rows.Max(r => r[0] + r[2]) + clearance;
      double middle = (left + right) / 2;
      // A bundle gets one band reaching 40 mm past both gaps, with a rod or post at each end; only
      // round runs that are not ducts get U-bolts, each at its own row.
      if(bundle) {
        context.AddClampBand(middle, right - left + Mm(80));
        if(hanger.Style == BundleKind.Hanging) {
          // The rod length here is the drop from the first run's centre to 20 mm under the top of
          // the channel below the lowest run; it is negative, since that point lies below the
          // centre.
          context.AddRodLength(left, context.RunBottom - context.ProfileTop - Mm(20));
          context.AddRodLength(right, context.RunBottom - context.ProfileTop - Mm(20));
        } else {
          context.AddPostHeight(left, Mm(150));
          context.AddPostHeight(right, Mm(150));
        }
        if(uBolt)
          for(int i = 0; i < runs.Count; i++)
            if(runs[i].IsRound && !runs[i].IsDuct)
              context.AddUBolt(rows[i][0], rows[i][1], rows[i][2]);
        return context.Assembly;
      }
      // Rods and posts of a single run stand this far either side of its centre: half its
      // insulated width plus the gap.
      double reach = halfWidth + clearance;
      switch(hanger.Key) {
        // A clevis is a 5 mm band under the run starting 1 mm off it, so it spans halfWidth + 1 to
        // + 6 mm. Two side plates are centred at halfWidth + 3.5 mm so they line up with the band,
        // rising from the centre to halfWidth + 40 mm. A 12 mm crossbar sits on top of them, and
        // the rod starts from its top face.
        case "round-clevis": {
          double height = halfWidth + Mm(40);
          // With these axes the band runs from angle π to 2π, which is the lower half round the
          // run.
          context.Solids.AddRange(CreateBand(XYZ.Zero, context.AxisX, context.AxisZ, context.AxisY, halfWidth + Mm(1), Mm(5), Mm(30), Math.PI, 2 * Math.PI));
          foreach(int side in new[] { -1, 1 })
            context.Solids.Add(CreateBox(context.ToWorldPoint(side * (halfWidth + Mm(3.5)), height / 2), context.AxisX, context.AxisY, context.AxisZ, Mm(5), Mm(30), height));
          context.Solids.Add(CreateBox(context.ToWorldPoint(0, height + Mm(6)), context.AxisX, context.AxisY, context.AxisZ, 2 * halfWidth + Mm(24), Mm(30), Mm(12)));
          context.AddRodLength(0, height + Mm(12));
          break;
        }
        // A ring is two half bands that together close round the run, 2 mm thick on a duct and 3
        // mm otherwise. A 24 mm block sits 4 mm over its top, and the rod starts from the block's
        // top face.
        case "round-ring": {
          bool duct = context.Run.IsDuct;
          context.Solids.AddRange(CreateBand(XYZ.Zero, context.AxisX, context.AxisZ, context.AxisY, halfWidth + Mm(1), Mm(duct ? 2 : 3), Mm(25), 0, Math.PI));
          context.Solids.AddRange(CreateBand(XYZ.Zero, context.AxisX, context.AxisZ, context.AxisY, halfWidth + Mm(1), Mm(duct ? 2 : 3), Mm(25), Math.PI, 2 * Math.PI));
          double top = halfHeight + Mm(4);
          context.Solids.Add(CreateBox(context.ToWorldPoint(0, top + Mm(12)), context.AxisX, context.AxisY, context.AxisZ, Mm(30), Mm(25), Mm(24)));
          context.AddRodLength(0, top + Mm(24));
          break;
        }
        // A trapeze puts the channel under the run, reaching 40 mm past each rod, and hangs it
        // from two rods at ±reach.
        case "round-trapeze":
        case "rect-trapeze":
          context.AddClampBand(0, 2 * reach + Mm(80));
          context.AddRodLength(-reach, context.RunBottom - context.ProfileTop - Mm(20));
          context.AddRodLength(reach, context.RunBottom - context.ProfileTop - Mm(20));
          break;
        // A stand has a single post under the centre and a band just 40 mm wider than the run on
        // each side; the clearance is not used here.
        case "round-stand":
          context.AddClampBand(0, 2 * halfWidth + Mm(80));
          context.AddPostHeight(0, Mm(200));
          break;
        // Every other hanger key stands on two posts at ±reach, with the channel wide enough to
        // cover both posts.
        default:
          context.AddClampBand(0, 2 * reach + context.ProfileWidth + Mm(80));
          context.AddPostHeight(-reach, Mm(150));
          context.AddPostHeight(reach, Mm(150));
          break;
      }
      // A single run's U-bolt is centred on the run and fits round its insulated half width.
      if(uBolt)
        context.AddUBolt(0, 0, halfWidth);
      return context.Assembly;
    }

    // The key from which the assembly can be built again: version, hanger, switches,
    // the runs relative to the first one, and the parameters.
    private static string BuildKey(HangerType hanger, List<SizedMepCurve> runs, bool withUBolt, bool withPlate, SupportDimensions dimensions) {
      // Offsets are taken across the first run and above it, so they do not change when the whole
      // group is moved along the run or across the model.
      SizedMepCurve reference = runs[0];
      string runText = string.Join("|", runs.Select(r => string.Join(",", new string[] {
        FormatNumber((r.Origin - reference.Origin).DotProduct(reference.Across)),
        FormatNumber(r.Origin.Z - reference.Origin.Z),
        FormatNumber(r.HalfWidth), FormatNumber(r.HalfHeight),
        r.IsRound ? "1" : "0", r.IsDuct ? "1" : "0", r.IsPipe ? "1" : "0",
        FormatNumber(r.InsulationThickness) })));
      // For example "v1;round-trapeze;1;0;0,0,0.25,0.25,1,0,1,0;" followed by the parameters. Runs
      // are split by "|" and fields by ",", and DeserializeAssembly reads the six ";" parts back
      // by their position.
      return "v1;" + hanger.Key + ";" + (withUBolt ? "1" : "0") + ";" + (withPlate ? "1" : "0") + ";"
        + runText + ";" + dimensions?.ToString();
    }

    public static SupportAssembly DeserializeAssembly(string key, SupportDimensions dimensions) {
      // A null key is treated as empty. It fails the version check, so null is returned instead of
      // an exception.
      string[] parts = (key ?? "").Split(';');
      // Only a key with at least six parts, version v1 and a hanger known to the catalog is
      // rebuilt; anything else gives null.
      if(parts.Length < 6 || parts[0] != "v1" || HangerCatalog.FindByKey(parts[1]) == null)
        return null;
      List<SizedMepCurve> runs = new List<SizedMepCurve>();
      // Each part between "|" becomes one run, in the same order that BuildKey wrote them, so the
      // first stays the reference.
      foreach(string runText in parts[4].Split('|')) {
        string[] fields = runText.Split(',');
        bool round = fields[4] == "1";
        // Rebuilt runs lie along Y with Across on X. The stored offset then comes back unchanged
        // through ToSampleRow's dot product. Each run needs all eight fields.
        runs.Add(new SizedMepCurve {
          Origin = new XYZ(ParseNumber(fields[0]), 0, ParseNumber(fields[1])),
          Direction = XYZ.BasisY,
          Across = XYZ.BasisX,
          HalfWidth = ParseNumber(fields[2]),
          HalfHeight = ParseNumber(fields[3]),
          IsRound = round,
          IsDuct = fields[5] == "1",
          IsPipe = fields[6] == "1",
          InsulationThickness = ParseNumber(fields[7]),
          Profile = round ? ClampStyle.Round : ClampStyle.Rectangular
        });
      }
      // The dimensions passed in are used for the rebuild, not the parameter part stored in the
      // key.
      return BuildSupportAssembly(HangerCatalog.FindByKey(parts[1]), runs, parts[2] == "1", parts[3] == "1", dimensions);
    }

    // The parameter part of a key alone.
    public static SupportDimensions ParseParameters(string key) {
      string[] parts = (key ?? "").Split(';');
      // A key with fewer than six parts, null included, gives default dimensions.
      return parts.Length < 6 ? new SupportDimensions() : SupportDimensions.Parse(parts[5]);
    }

    // The channel's cross-section, in feet, with its width and height.
    private static List<double[]> BuildOutline(int kind, SupportDimensions dimensions, out double width, out double height) {
      double half, size, thickness, halfSize;
      List<double[]> outline;
      // Kind 2 is an angle, size by size: its six points trace a leg down the right side and a leg
      // along the top, each thickness thick.
      if(kind == 2) {
        size = Mm(dimensions.ClearHeight);
        thickness = Mm(dimensions.BoltCount());
        halfSize = size / 2;
        width = height = size;
        outline = new List<double[]> {
          new double[] { halfSize - thickness, 0 }, new double[] { halfSize, 0 }, new double[] { halfSize, size },
          new double[] { -halfSize, size }, new double[] { -halfSize, size - thickness }, new double[] { halfSize - thickness, size - thickness }
        };
        return outline;
      }
      // Kind 3 is a lipped channel, flange wide and depth high: its twelve points trace the walls
      // of thickness wall, with lips of length lip at both flanges.
      if(kind == 3) {
        double depth = Mm(dimensions.RunWidth), flange = Mm(dimensions.ChannelWidth()), lip = Mm(dimensions.ChannelDepth()), wall = Mm(dimensions.ChannelThickness());
        double halfFlange = flange / 2;
        width = flange;
        height = depth;
        outline = new List<double[]> {
          new double[] { -halfFlange, 0 }, new double[] { halfFlange, 0 }, new double[] { halfFlange, lip },
          new double[] { halfFlange - wall, lip }, new double[] { halfFlange - wall, wall }, new double[] { -halfFlange + wall, wall },
          new double[] { -halfFlange + wall, depth - wall }, new double[] { halfFlange - wall, depth - wall },
          new double[] { halfFlange - wall, depth - lip }, new double[] { halfFlange, depth - lip }, new double[] { halfFlange, depth },
          new double[] { -halfFlange, depth }
        };
        return outline;
      }
      // Every other kind is a plain 41 mm wide rectangle, ChannelHeight high, with its base at
      // zero.
      width = Mm(41.0);
      height = Mm(dimensions.ChannelHeight);
      half = width / 2;
      outline = new List<double[]> {
        new double[] { -half, 0 }, new double[] { half, 0 }, new double[] { half, height }, new double[] { -half, height }
      };
      return outline;
    }

    /// <summary>
    /// The span of the bundle in mm, from the outer edge of the leftmost run to that of the
    /// rightmost, mapped onto the same steps as a rectangular run.
    /// </summary>
    private static double ChooseBundleRodSize(List<double[]> rows) {
      double width = UnitConversion.FromInternalMillimeters(rows.Max(r => r[0] + r[2]) - rows.Min(r => r[0] - r[2]));
      return width <= 600 ? 10 : width <= 1200 ? 12 : 16;
    }

    // A short fingerprint of the bundle's layout, shown in its name.
    private static int Fingerprint(List<double[]> rows) {
      // Each value is rounded to steps of 5 mm before it is mixed in, so layouts that differ by
      // less than a step usually give the same number.
      int hash = 17;
      foreach(double[] row in rows)
        foreach(double value in row)
          hash = unchecked(hash * 31 + (int)Math.Round(UnitConversion.FromInternalMillimeters(value) / 5.0));
      // Only the low 24 bits are kept, which the "x6" format in the name shows as exactly six hex
      // digits.
      return hash & 0xFFFFFF;
    }

    // --- description, for the dialog and the properties bar ------------------------------

    public static string DescribeComponents(SupportAssembly assembly, List<double> lengths) {
      // A support with no rods is described by its posts; lengths comes from the caller, one value
      // per rod or post, joined with " / ".
      if(assembly.RodLengths.Count <= 0)
        return string.Format("{0} x post 41 x 41, {1} mm high", assembly.PostHeights.Count,
          string.Join(" / ", lengths.Select(l => UnitConversion.FromInternalMillimeters(l).ToString("0"))));
      // For example "2 x rod M10, 850 / 870 mm long, no top plate".
      return string.Format("{0} x rod M{1:0}, {2} mm long{3}", assembly.RodLengths.Count, assembly.RodSize,
        string.Join(" / ", lengths.Select(l => UnitConversion.FromInternalMillimeters(l).ToString("0"))),
        assembly.HasTopPlate ? "" : ", no top plate");
    }

    // --- solids --------------------------------------------------------------------------

    // A round rod from one point to another.
    private static Solid CreateRod(XYZ from, XYZ to, double radius) {
      // The rod's length is the distance between the two points; the axis only gives its
      // direction.
      XYZ axis = (to - from).Normalize();
      // The side vector must not be parallel to the axis: Z is crossed with the axis unless the
      // rod is nearly vertical, and then X is used instead.
      XYZ side = Math.Abs(axis.Z) < 0.9 ? axis.CrossProduct(XYZ.BasisZ).Normalize() : axis.CrossProduct(XYZ.BasisX).Normalize();
      XYZ up = axis.CrossProduct(side);
      CurveLoop loop = new CurveLoop();
      // Two half arcs on the same centre close the circle into one loop, which is then extruded
      // along the axis.
      loop.Append(Arc.Create(from, radius, 0, Math.PI, side, up));
      loop.Append(Arc.Create(from, radius, Math.PI, 2 * Math.PI, side, up));
      return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, axis, from.DistanceTo(to));
    }

    // A box centred on a point, extruded along the last axis.
    private static Solid CreateBox(XYZ centre, XYZ axisA, XYZ axisB, XYZ axisC, double sizeA, double sizeB, double sizeC) {
      // The base rectangle lies half of sizeC below the centre, so the extrusion along axisC
      // leaves the box centred on the point.
      XYZ bottom = centre - axisC * (sizeC / 2);
      XYZ p1 = bottom - axisA * (sizeA / 2) - axisB * (sizeB / 2);
      XYZ p2 = bottom + axisA * (sizeA / 2) - axisB * (sizeB / 2);
      XYZ p3 = bottom + axisA * (sizeA / 2) + axisB * (sizeB / 2);
      XYZ p4 = bottom - axisA * (sizeA / 2) + axisB * (sizeB / 2);
      CurveLoop loop = CurveLoop.Create(new List<Curve> {
        Line.CreateBound(p1, p2), Line.CreateBound(p2, p3), Line.CreateBound(p3, p4), Line.CreateBound(p4, p1) });
      return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, axisC, sizeC);
    }

    // A round bar bent round the frame's origin between two angles.
    private static Solid CreateTorus(XYZ origin, XYZ axisA, XYZ axisB, XYZ axisC, double bendRadius, double barRadius, double startAngle, double endAngle) {
      // The revolve turns about the frame's third axis, axisC, from startAngle to endAngle,
      // measured from axisA toward axisB.
      Frame frame = new Frame(origin, axisA, axisB, axisC);
      XYZ centre = origin + axisA * bendRadius;
      CurveLoop loop = new CurveLoop();
      // The bar's circle lies in the plane of axisA and axisC, bendRadius out along axisA, so the
      // revolve sweeps it round the bend.
      loop.Append(Arc.Create(centre, barRadius, 0, Math.PI, axisA, axisC));
      loop.Append(Arc.Create(centre, barRadius, Math.PI, 2 * Math.PI, axisA, axisC));
      return GeometryCreationUtilities.CreateRevolvedGeometry(frame, new List<CurveLoop> { loop }, startAngle, endAngle);
    }

    // A flat band bent round the frame's origin between two angles.
    private static List<Solid> CreateBand(XYZ origin, XYZ axisA, XYZ axisB, XYZ axisC, double innerRadius, double thickness, double width, double startAngle, double endAngle) {
      Frame frame = new Frame(origin, axisA, axisB, axisC);
      // The section is a rectangle in the axisA and axisC plane: from innerRadius to innerRadius +
      // thickness along axisA, and width along axisC, centred on the origin.
      XYZ p1 = origin + axisA * innerRadius - axisC * (width / 2), p2 = origin + axisA * (innerRadius + thickness) - axisC * (width / 2), p3 = origin + axisA * (innerRadius + thickness) + axisC * (width / 2), p4 = origin + axisA * innerRadius + axisC * (width / 2);
      CurveLoop loop = CurveLoop.Create(new List<Curve> {
        Line.CreateBound(p1, p2), Line.CreateBound(p2, p3), Line.CreateBound(p3, p4), Line.CreateBound(p4, p1) });
      return new List<Solid> { GeometryCreationUtilities.CreateRevolvedGeometry(frame, new List<CurveLoop> { loop }, startAngle, endAngle) };
    }

    /// <summary>
    /// The "R" format and the invariant culture make every number come back exactly and keep the
    /// "," field separator out of decimals in the key.
    /// </summary>
    internal static string FormatNumber(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }
    internal static double ParseNumber(string text) { return double.Parse(text, CultureInfo.InvariantCulture); }

    /// <summary>
    /// The result of a build: its solids, the rows of rods and posts, the clamp bands and the
    /// channel outline, with the name and key that describe it.
    /// </summary>
    internal sealed class SupportAssembly {
      public string Description;
      public double RodSize;
      public SupportDimensions Parameters;
      public string Key;

      public List<string> GetRodLengthLabels() { return BuildLabels(RodLengths, "Rod Length"); }

      public List<string> GetPostHeightLabels() { return BuildLabels(PostHeights, "Post Height"); }

      /// <summary>
      /// One row gets the bare prefix; with several rows, a row at negative x is Left and one at
      /// zero or more is Right.
      /// </summary>
      private static List<string> BuildLabels(List<double[]> rows, string prefix) {
        if(rows.Count != 1)
          return rows.Select(r => prefix + (r[0] < 0 ? " Left" : " Right")).ToList();
        return new List<string> { prefix };
      }

      public List<Solid> Solids = new List<Solid>();
      /// <summary>
      /// Each row holds x, the length given to AddRodLength, the rod radius and the plate
      /// thickness.
      /// </summary>
      public List<double[]> RodLengths = new List<double[]>();
      /// <summary>
      /// Each row holds x, the top of the channel below the runs, the channel width and the post
      /// height.
      /// </summary>
      public List<double[]> PostHeights = new List<double[]>();
      public bool HasTopPlate = true;
      /// <summary>
      /// Each clamp band holds the channel outline placed in the local frame, the direction it is
      /// extruded in (AxisX) and its length.
      /// </summary>
      public List<Tuple<List<XYZ>, XYZ, double>> Clamps = new List<Tuple<List<XYZ>, XYZ, double>>();
      /// <summary>
      /// The channel outline, with each point given as across and up in internal units and centred
      /// on zero height.
      /// </summary>
      public List<double[]> Outline = new List<double[]>();
    }

    /// <summary>
    /// Shared state for one BuildSupportAssembly call. Its Add methods read the axes, sizes and
    /// levels that the caller sets first, and write into Assembly and Solids.
    /// </summary>
    private sealed class BuildContext {
      public SizedMepCurve Run;
      public double ProfileHeight;
      public SupportDimensions Parameters;
      public XYZ AxisX;
      public XYZ AxisZ;
      public SupportAssembly Assembly;
      public double RodDiameter;
      public double PlateThickness;
      public double RunBottom;
      public double ProfileTop;
      public double ProfileWidth;
      public List<double[]> Outline;
      public XYZ AxisY;
      public List<Solid> Solids;

      /// <summary>
      /// Places a run against the reference: a run whose centre is 0.5 ft across and 0.2 ft above
      /// the first one gives [0.5, 0.2, halfWidth, halfHeight].
      /// </summary>
      internal double[] ToSampleRow(SizedMepCurve run) {
        return new double[] { (run.Origin - Run.Origin).DotProduct(Run.Across), run.Origin.Z - Run.Origin.Z, run.HalfWidth, run.HalfHeight };
      }

      internal double[] InsetRow(double[] point) {
        return new double[] { point[0], point[1] - ProfileHeight / 2 };
      }

      /// <summary>
      /// A positive StrutSpacing, in mm, replaces the height asked for; otherwise the height passes
      /// through unchanged.
      /// </summary>
      internal double ApplyBoltAllowance(double height) {
        if(!(Parameters.StrutSpacing > 0))
          return height;
        return Mm(Parameters.StrutSpacing);
      }

      /// <summary>
      /// Local coordinates: x across along AxisX and z up along AxisZ, with the first run's centre
      /// at zero.
      /// </summary>
      internal XYZ ToWorldPoint(double x, double z) {
        return AxisX * x + AxisZ * z;
      }

      internal void AddRodLength(double x, double length) {
        Assembly.RodLengths.Add(new double[] { x, length, RodDiameter / 2, PlateThickness });
      }

      internal void AddPostHeight(double x, double height) {
        Assembly.PostHeights.Add(new double[] { x, RunBottom - ProfileTop, ProfileWidth, ApplyBoltAllowance(height) });
      }

      /// <summary>
      /// The band's outline stands in the plane of AxisY and AxisZ, starting at its left end under
      /// the runs, and is laid along AxisX for its length.
      /// </summary>
      internal void AddClampBand(double centre, double length) {
        XYZ origin = ToWorldPoint(centre - length / 2, RunBottom - ProfileTop);
        Assembly.Clamps.Add(Tuple.Create(Outline.Select(p => origin + AxisY * p[0] + AxisZ * p[1]).ToList(), AxisX, length));
      }

      /// <summary>
      /// The bolt's bar is PostWidth mm thick and clears the run by 1 mm. For a radius of 57.15 mm
      /// and a bar of 10 mm, the bend runs along a radius of 63.15 mm.
      /// </summary>
      internal void AddUBolt(double x, double z, double radius) {
        double diameter = Mm(Parameters.PostWidth);
        XYZ centre = ToWorldPoint(x, z);
        // Angles 0 to π with these axes give the upper half, arching over the run.
        Solids.Add(CreateTorus(centre, AxisX, AxisZ, AxisY, radius + Mm(1) + diameter / 2, diameter / 2, 0, Math.PI));
        // The two straight legs drop from the centre height to 15 mm under the top of the channel
        // below the lowest run.
        foreach(int side in new int[] { -1, 1 })
          Solids.Add(CreateRod(ToWorldPoint(x + side * (radius + Mm(1) + diameter / 2), z),
            ToWorldPoint(x + side * (radius + Mm(1) + diameter / 2), RunBottom - ProfileTop - Mm(15)), diameter / 2));
      }
    }
  }
}
