// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Mechanical;

public enum DuctShape { Rectangular = 0, Round = 1, Oval = 2 }
