using System;
using System.Collections.Generic;
using System.Linq;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;
using TormeTia.Revit.Infrastructure;
using WindowGeometry;

namespace DoorGeometry;

public static partial class PipeFitPicker
{
  /// <summary>
  /// Puts a pick on the scan. A pick on the work plane is cast along the view ray: of the cloud
  /// points within 50 mm of the ray, those on the surface nearest the eye (within 50 mm of it)
  /// count, and the one nearest the ray is taken; a pick on the cloud takes the cloud point nearest
  /// to it within 50 mm. Throws when no cloud point is that close.
  /// </summary>
  private static XYZ ResolveCloudPoint(UIDocument uiDocument, List<PointCloudInstance> pointClouds, XYZ rawPoint, bool pickedOnPlane, FitSettings settings, int pickNumber)
  {
    double reach = UnitConversion.ToInternalMillimeters(CloudSearchDistance);
    XYZ direction = pickedOnPlane ? GetViewRayDirection(uiDocument.ActiveView, rawPoint) : null;
    List<XYZ> candidates = new List<XYZ>();
    foreach (PointCloudInstance cloud in pointClouds)
    {
      XYZ from = rawPoint;
      XYZ to = rawPoint;
      if (direction != null)
      {
        // The ray runs both ways from the plane, as far as it stays in the cloud's box.
        double entry = -RayLength;
        double exit = RayLength;
        BoundingBoxXYZ box = cloud.get_BoundingBox(null);
        // Grown by the search distance, so a flat scan seen square on is still crossed.
        if (box != null)
        {
          box = new BoundingBoxXYZ { Transform = box.Transform, Min = box.Min - new XYZ(reach, reach, reach), Max = box.Max + new XYZ(reach, reach, reach) };
        }
        if (box == null || !IntersectRay(box, rawPoint, direction, ref entry, ref exit))
        {
          continue;
        }
        from = rawPoint + direction * entry;
        to = rawPoint + direction * exit;
      }
      candidates.AddRange(ReadPoints(cloud, from, to, reach, settings));
    }
    if (candidates.Count == 0)
    {
      throw NoPointFound(pickNumber, "the scan");
    }
    XYZ best;
    if (direction == null)
    {
      best = candidates.OrderBy(point => point.DistanceTo(rawPoint)).First();
    }
    else
    {
      double front = candidates.Min(point => (point - rawPoint).DotProduct(direction));
      best = candidates.Where(point => (point - rawPoint).DotProduct(direction) <= front + reach)
        .OrderBy(point => (point - rawPoint - direction * (point - rawPoint).DotProduct(direction)).GetLength()).First();
    }
    Log.Info($"Pick {pickNumber}: {FormatMillimeters(rawPoint)} mm → cloud point {FormatMillimeters(best)} mm ({FormatFeet(best)} ft)");
    return best;
  }

  /// <summary>
  /// The cloud's points within <paramref name="radius"/> of the segment from → to, in model
  /// coordinates; the cloud is read through a box filter around the segment.
  /// </summary>
  internal static List<XYZ> ReadPoints(PointCloudInstance cloud, XYZ from, XYZ to, double radius, FitSettings settings)
  {
    Transform toModel = cloud.GetTransform();
    Transform toCloud = toModel.Inverse;
    XYZ pad = new XYZ(radius, radius, radius);
    XYZ min = new XYZ(Math.Min(from.X, to.X), Math.Min(from.Y, to.Y), Math.Min(from.Z, to.Z)) - pad;
    XYZ max = new XYZ(Math.Max(from.X, to.X), Math.Max(from.Y, to.Y), Math.Max(from.Z, to.Z)) + pad;
    List<Plane> planes = new List<Plane>();
    foreach (XYZ axis in new[] { XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ })
    {
      planes.Add(Plane.CreateByNormalAndOrigin(toCloud.OfVector(axis), toCloud.OfPoint(min)));
      planes.Add(Plane.CreateByNormalAndOrigin(toCloud.OfVector(axis.Negate()), toCloud.OfPoint(max)));
    }
    PointCloudFilter filter = PointCloudFilterFactory.CreateMultiPlaneFilter(planes);
    XYZ span = to - from;
    double length2 = span.DotProduct(span);
    List<XYZ> points = new List<XYZ>();
    foreach (CloudPoint cloudPoint in cloud.GetPoints(filter, UnitConversion.ToInternalMillimeters(settings.PointSpacingMm), settings.MaxPoints))
    {
      XYZ point = toModel.OfPoint(new XYZ(cloudPoint.X, cloudPoint.Y, cloudPoint.Z));
      double along = length2 > 0 ? Math.Max(0, Math.Min(1, (point - from).DotProduct(span) / length2)) : 0;
      if (point.DistanceTo(from + span * along) <= radius)
      {
        points.Add(point);
      }
    }
    return points;
  }

  /// <summary>TormeTia.Core's view of the clouds: points in metres near a segment given in metres.</summary>
  internal static PointSampler CreateSampler(List<PointCloudInstance> pointClouds, FitSettings settings)
  {
    return (from, to, radius) => pointClouds
      .SelectMany(cloud => ReadPoints(cloud, ToModel(from), ToModel(to), UnitConversion.ToInternalMeters(radius), settings))
      .Select(ToMetres).ToList();
  }

  internal static Vector3D ToMetres(XYZ point)
  {
    return new Vector3D(UnitConversion.FromInternalMeters(point.X), UnitConversion.FromInternalMeters(point.Y), UnitConversion.FromInternalMeters(point.Z));
  }

  internal static XYZ ToModel(Vector3D point)
  {
    return new XYZ(UnitConversion.ToInternalMeters(point.X), UnitConversion.ToInternalMeters(point.Y), UnitConversion.ToInternalMeters(point.Z));
  }
}
