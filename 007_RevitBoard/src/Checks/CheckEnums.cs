/*
 * Enumerations for the checks: clash kinds, point-cloud colour modes, deviation display modes,
 * finding kinds, byte-sized object kinds and region kinds.
 */
namespace RevitBoard.Checks;

public enum ClashKind
{
    Hard,
    Clearance,
}

public enum CloudColourMode
{
    AsScanned,
    Single,
    Elevation,
    Intensity,
    Normals,
}

public enum DeviationMode
{
    Heat,
    Bands,
    Missing,
}

public enum FindingKind
{
    Gap,
    Overlap,
}

public enum ObjectKind : byte
{
    None,
    Wall,
    Floor,
    Ceiling,
    Column,
    Pipe,
    Duct,
    CableTray,
    Stair,
    Railing,
    Light,
    AirTerminal,
    Sprinkler,
    Detector,
}

public enum RegionKind
{
    Red,
    YellowRed,
    Missing,
}
