// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Electrical;

public enum CableTrayShape { Rectangular, Round, Oval }
