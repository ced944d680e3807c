// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }
