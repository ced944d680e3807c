namespace WindowGeometry;

public enum BundleKind
{
    Single,
    Grouped
}

/// <summary>
/// Values are implicit, so inserting a format shifts every later value.
/// </summary>
internal enum ExportFormat
{
    Las,
    Laz,
    E57,
    Pts,
    Ptx,
    Xyz,
    Csv,
    Txt,
    Ply,
    Obj,
    Stl,
    Fbx,
    Dxf,
    Dwg,
    Ifc,
    Nwc,
    Rcp,
    Rcs,
    Json,
    Xml,
    Kml,
    Kmz,
    Gltf,
    Glb,
    Shp,
    GeoJson,
    Pcd,
    Asc,
    Pod
}

internal enum EndConnection
{
    None,
    Flanged,
    Threaded,
    Welded,
    Socket
}

internal enum Axis
{
    X,
    Y,
    Z,
    Normal
}

public enum ClampStyle
{
    Single,
    Double
}

internal enum LabelStyle
{
    Short,
    Long
}

internal enum OperatorType
{
    None,
    Lever,
    Gear,
    Electric,
    Pneumatic
}

internal enum ShapeKind
{
    Round,
    Square,
    Rectangle,
    Oval,
    Angle,
    Channel,
    Beam,
    Tee
}
