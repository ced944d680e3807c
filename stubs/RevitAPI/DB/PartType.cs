// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum PartType { Undefined = 0, Elbow = 5, Tee = 6, Cross = 8, Transition = 7, Union = 9, Cap = 13 }
