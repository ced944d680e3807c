/*
 * Lists the five tools the board can switch between.
 */
namespace RevitBoard.Board;

public enum BoardTool
{
    Select,
    Pen,
    Highlighter,
    Eraser,
    Note,
}
