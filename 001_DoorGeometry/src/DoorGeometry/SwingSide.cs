/*
 * Three swing sides with implicit values, so an unset value reads as Left.
 */
namespace DoorGeometry;

public enum SwingSide
{
    Left,
    Right,
    Both
}
