/*
 * Pairs a point cloud selection with a time span, and returns each through its own read-only
 * accessor method.
 */
using System;

namespace DoorGeometry;

public sealed class ExpiringEntry
{
  private readonly PointCloudSelection value;
  private readonly TimeSpan duration;

  public PointCloudSelection Value()
  {
    return value;
  }

  public TimeSpan Duration()
  {
    return duration;
  }
}
