using Autodesk.Revit.DB;
using TormeTia.Core.Fitting;

namespace DoorGeometry
{
  /// <summary>
  /// Point-cloud batching for the supported services; reads the service kind
  /// a request names.
  /// </summary>
  internal static class PointCloudBatching
  {
    /// <summary>
    /// Unlike the duct reader, this one also accepts "pipe". Input is trimmed and lower-cased
    /// before matching, and null is read as empty and rejected.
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
