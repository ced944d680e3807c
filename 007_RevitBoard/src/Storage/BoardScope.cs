/*
 * Names the three scopes a board can have.
 */
namespace RevitBoard.Storage;

public enum BoardScope
{
    Personal,
    Model,
    Other,
}
