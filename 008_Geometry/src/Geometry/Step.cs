/*
 * Holds two end points and a flag for one segment.
 */
namespace Geometry
{
  public sealed class Step
  {
    public Vector3D Start;

    public Vector3D End;

    public bool Flagged;
  }
}
