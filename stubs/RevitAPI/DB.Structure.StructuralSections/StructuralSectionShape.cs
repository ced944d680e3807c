// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Structure.StructuralSections;

public enum StructuralSectionShape { NotDefined = -1, Ell = 1, RoundPipe = 2, RoundWithFlange = 3, Oval = 4, OctagonalPipe = 5, Circular = 6 }
