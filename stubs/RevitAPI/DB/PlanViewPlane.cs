// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum PlanViewPlane { TopClipPlane = 0, CutPlane = 1, BottomClipPlane = 2, ViewDepthPlane = 3, UnderlayBottom = 4 }
