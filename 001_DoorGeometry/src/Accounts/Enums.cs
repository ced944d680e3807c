/*
 * Two command enumerations with implicit values counted from zero; each starts with None, so an
 * unset value reads as None.
 */
namespace Accounts;

public enum BeamPanelCommand
{
    None,
    Place,
    Pick,
    Move,
    Rotate,
    Flip,
    Align,
    Undo,
    Close,
    Preview,
    Publish,
    Apply
}

public enum DoorAction
{
    None,
    Open,
    Close,
    Flip,
    Mirror,
    Rotate,
    Move,
    Delete,
    Pick,
    Apply,
    Load,
    Finish,
    FlipFacing,
    FlipHand
}
