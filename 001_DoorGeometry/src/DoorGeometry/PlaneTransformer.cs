/*
 * Maps geometry from a local frame into model coordinates. CreatePlane turns a normal and an
 * origin given in local coordinates into a model plane, and normalizes the normal because the
 * transform may scale it. TransformMatrix copies a Transform's three basis vectors and its origin
 * into plain doubles, so a point is mapped with arithmetic alone: origin + x·BasisX + y·BasisY +
 * z·BasisZ.
 */
using System;
using Autodesk.Revit.DB;

namespace DoorGeometry;

public static class PlaneTransformer
{
  private const int SampleCount = 50;

  private static Plane CreatePlane(Transform transform, XYZ localNormal, XYZ localOrigin)
  {
    XYZ normal = transform.OfVector(localNormal).Normalize();
    XYZ origin = transform.OfPoint(localOrigin);
    return Plane.CreateByNormalAndOrigin(normal, origin);
  }

  private struct TransformMatrix
  {
    private readonly double xAxisX;

    private readonly double xAxisY;

    private readonly double xAxisZ;

    private readonly double yAxisX;

    private readonly double yAxisY;

    private readonly double yAxisZ;

    private readonly double zAxisX;

    private readonly double zAxisY;

    private readonly double zAxisZ;

    private readonly double originX;

    private readonly double originY;

    private readonly double originZ;

    public TransformMatrix(Transform transform)
    {
      XYZ basisX = transform.BasisX;
      XYZ basisY = transform.BasisY;
      XYZ basisZ = transform.BasisZ;
      XYZ origin = transform.Origin;
      xAxisX = basisX.X;
      xAxisY = basisX.Y;
      xAxisZ = basisX.Z;
      yAxisX = basisY.X;
      yAxisY = basisY.Y;
      yAxisZ = basisY.Z;
      zAxisX = basisZ.X;
      zAxisY = basisZ.Y;
      zAxisZ = basisZ.Z;
      originX = origin.X;
      originY = origin.Y;
      originZ = origin.Z;
    }

    /// <summary>
    /// Example: BasisX (0,1,0), BasisY (-1,0,0), BasisZ (0,0,1) and origin (10,0,0) map local
    /// (1,0,0) to (10,1,0).
    /// </summary>
    public void TransformPoint(double x, double y, double z, out double resultX, out double resultY, out double resultZ)
    {
      resultX = originX + xAxisX * x + yAxisX * y + zAxisX * z;
      resultY = originY + xAxisY * x + yAxisY * y + zAxisY * z;
      resultZ = originZ + xAxisZ * x + yAxisZ * y + zAxisZ * z;
    }
  }
}
