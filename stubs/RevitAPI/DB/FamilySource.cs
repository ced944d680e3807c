// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum FamilySource { Family = 0, Project = 1 }
