// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

public enum ElementTypeGroup { WallType, FloorType, RoofType, CeilingType, ViewTypeThreeDimensional, ViewTypeFloorPlan, TextNoteType, DimensionType, LevelType, GridType, PipeType, DuctType, ConduitType, CableTrayType }
