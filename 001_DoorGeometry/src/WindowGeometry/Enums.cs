/*
 * Option enumerations: BundleKind and ClampStyle are public, the other five internal to the
 * assembly. None sets explicit values, so each member's number is its position from zero and
 * inserting one shifts every later number, which matters wherever the numbers are stored or cast.
 * In ExportFormat, Pod is 28 and the members from GateValve (29) onward are valve, strainer and
 * fitting kinds. EndConnection and OperatorType start with None, so an unset value reads as None.
 */
namespace WindowGeometry;

public enum BundleKind
{
    Single,
    Grouped,
    Hanging,
    Standing
}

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
    Pod,
    GateValve,
    BallValve,
    ButterflyValve,
    SwingCheckValve,
    GlobeValve,
    YStrainer,
    GateValveNrs,
    PlugValve,
    DualPlateCheckValve,
    LiftCheckValve,
    BalancingValve,
    PressureReducingValve,
    MotorizedControlValve,
    BasketStrainer,
    KnifeGateValve,
    BackflowPreventer,
    TripleDutyValve,
    SolenoidValve,
    DuplexStrainer,
    FlexibleConnector,
    WaterMeter,
    Picv,
    SilentCheckValve,
    DiaphragmValve,
    NeedleValve,
    MotorizedValve,
    PneumaticControlValve,
    AlarmValve,
    DelugeValve
}

internal enum EndConnection
{
    None,
    Flanged,
    Threaded,
    Welded,
    Socket,
    Wafer,
    Lug
}

internal enum Axis
{
    X,
    Y,
    Z,
    Normal,
    Hid,
    Copper,
    Component,
    Silkscreen
}

public enum ClampStyle
{
    Single,
    Double,
    Round,
    Rectangular
}

internal enum LabelStyle
{
    Short,
    Long,
    Metric,
    Imperial
}

internal enum OperatorType
{
    None,
    Lever,
    Gear,
    Electric,
    Pneumatic,
    Handwheel,
    NoOperator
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
    Tee,
    Resistor,
    Diode,
    Hole,
    Solder,
    ResistorCap,
    Via,
    Fiducial,
    Arrow
}
