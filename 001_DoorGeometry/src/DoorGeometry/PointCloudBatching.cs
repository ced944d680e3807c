/*
 * Traces existing runs in the active view's point clouds without creating anything. The kind text
 * is mapped and the saved fit settings are loaded. One sampler is built over all visible clouds
 * and reused for every seed, and each seed yields one result in seed order.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuateRix.Revit;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Infrastructure;

namespace DoorGeometry
{
  /// <summary>
  /// Point-cloud batching for the supported services; reads the service kind
  /// a request names.
  /// </summary>
  internal static class PointCloudBatching
  {
    /// <summary>
    /// QuateRix trace_run: follows one run per seed as the Fast tools do (one result per seed, in
    /// order) and tells what each found; nothing is created.
    /// </summary>
    public static IList<TraceResult> TraceRuns(UIDocument uidoc, string kind, List<XYZ> seeds)
    {
      MepKind mepKind = Kind(kind);
      FitSettings settings = FitSettings.Load();
      List<PointCloudInstance> clouds = PipeFitPicker.GetPointCloudInstances(uidoc.Document, uidoc.ActiveView);
      // With no visible cloud, the whole call throws before any seed is traced.
      if (clouds.Count == 0)
        throw new global::App.Commands.UtilityException("the active view shows no point cloud");
      PointSampler sampler = PipeFitPicker.CreateSampler(clouds, settings);
      List<TraceResult> results = new List<TraceResult>();
      foreach (XYZ seed in seeds)
      {
        TraceResult result = new TraceResult();
        try
        {
          MepHelpers.MeasuredRun run = MepHelpers.TraceRun(sampler, mepKind, seed, settings);
          result.Ok = true;
          result.Start = run.Start;
          result.End = run.End;
          result.Diameter = run.Diameter;
          result.Width = run.Width;
          result.Height = run.Height;
          result.WidthDir = run.WidthDirection;
          result.HeightDir = run.HeightDirection;
          result.HeightAssumed = run.HeightAssumed;
          result.StartStop = run.StartStop;
          result.EndStop = run.EndStop;
        }
        catch (global::App.Commands.UtilityException ex)
        {
          // Only UtilityException becomes a per-seed problem, which leaves Ok unset; any other
          // exception ends the whole batch.
          result.Problem = ex.Message;
        }
        results.Add(result);
      }
      return results;
    }

    /// <summary>
    /// Like the duct-side mapping, but "pipe" is also accepted; other text throws with the accepted
    /// names.
    /// </summary>
    private static MepKind Kind(string name)
    {
      switch ((name ?? "").Trim().ToLowerInvariant())
      {
        case "pipe":
          return MepKind.Pipe;
        case "rect duct":
        case "duct":
        case "rectangular duct":
          return MepKind.RectDuct;
        case "round duct":
          return MepKind.RoundDuct;
        case "tray":
        case "cable tray":
          return MepKind.CableTray;
        case "conduit":
          return MepKind.Conduit;
        default:
          throw new global::App.Commands.UtilityException(
            "kind: 'pipe', 'rect duct', 'round duct', 'cable tray' or 'conduit'");
      }
    }
  }
}
