// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.Structure;

public enum StructuralMaterialType { Undefined = 0, Steel = 1, Concrete = 2, PrecastConcrete = 3, Wood = 4, Other = 5, Aluminum = 6 }
