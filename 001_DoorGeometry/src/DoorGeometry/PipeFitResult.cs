/*
 * Immutable result of a two-point fit: the point clouds used and the resolved start and end
 * points. The constructor stores the list reference as given.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DoorGeometry;

public sealed class PipeFitResult
{
  private readonly IReadOnlyList<PointCloudInstance> pointClouds;

  private readonly XYZ startPoint;

  private readonly XYZ endPoint;

  public PipeFitResult(IReadOnlyList<PointCloudInstance> pointClouds, XYZ startPoint, XYZ endPoint)
  {
    this.pointClouds = pointClouds;
    this.startPoint = startPoint;
    this.endPoint = endPoint;
  }

  public IReadOnlyList<PointCloudInstance> PointClouds()
  {
    return pointClouds;
  }

  public XYZ StartPoint()
  {
    return startPoint;
  }

  public XYZ EndPoint()
  {
    return endPoint;
  }
}
