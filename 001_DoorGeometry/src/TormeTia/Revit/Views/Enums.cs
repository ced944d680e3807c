/*
 * Enumerations of view adjustments, dialog choices and toolbar actions. Each dialog-choice enum
 * starts with Cancel, so an unset value reads as Cancel, while an unset PickToolbarAction reads as
 * Pick, not None.
 */
namespace TormeTia.Revit.Views;

public enum AdjustDirection
{
    Up,
    Down,
    Left,
    Right,
    Forward,
    Backward,
    Clockwise,
    CounterClockwise
}

public enum BoxDialogChoice
{
    Cancel,
    Apply,
    Reset
}

public enum ConvertGroup
{
    Floors,
    Roofs,
    Toposolids,
    Round,
    Rectangular,
    Surface
}

public enum CustomPipeChoice
{
    Cancel,
    Pipe,
    Duct,
    Conduit
}

public enum PickToolbarAction
{
    Pick,
    Undo,
    Redo,
    Finish,
    Cancel,
    Settings,
    None,
    ToggleMode,
    RemoveArea
}

public enum SurfaceDialogChoice
{
    Cancel,
    Create,
    Convert,
    Edit,
    PickMore,
    RemoveLast
}
