namespace Accounts;

/// <summary>
/// Values follow declaration order from zero, so reordering changes any stored or compared
/// integers.
/// </summary>
public enum BeamPanelCommand
{
    Place,
    Pick,
    Move,
    Rotate,
    Flip,
    Align,
    Undo,
    Close
}

public enum DoorAction
{
    Open,
    Close,
    Flip,
    Mirror,
    Rotate,
    Move,
    Delete
}
