using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;

namespace Bridge;

/// <summary>
/// The shared part of a point cloud section: takes the points of one cloud that lie in a box given in a slice's
/// basis, through a six-plane filter. The filter is tried first in the slice's basis and then in the cloud's own
/// coordinates; the instance's location is applied by hand to whatever comes back.
/// </summary>
internal static partial class PointCloudSlicer
{
    private const int RequestCap = 900000;

    /// <summary>
    /// Takes, from <paramref name="cloud"/>, the points inside the box <paramref name="low"/>-<paramref name="high"/>
    /// in the basis <paramref name="basis"/>, at most <paramref name="capOne"/> per request: world coordinates in
    /// <paramref name="points"/> (three doubles per point), colours in <paramref name="colours"/> (one int per point,
    /// kept as they are when <paramref name="rgbOrder"/> is set, red and blue swapped otherwise). Returns true when the
    /// last request hit its cap.
    /// </summary>
    private static bool CloudPoints(PointCloudInstance cloud, XYZ low, XYZ high, Transform basis, double sparsity, int capOne, List<double> points, List<int> colours, bool rgbOrder)
    {
        bool capped = false;
        Transform location = cloud.GetTransform();
        // Every returned point is tested again in the slice basis, whichever try produced it.
        Transform inverse = basis.Inverse;
        // second try: the box in the cloud's own coordinates
        Transform relative = location.Inverse.Multiply(basis);
        // The second transform is tried only when the first brought no point and the cloud has a
        // non-identity location.
        foreach (Transform build in new[] { basis, relative })
        {
            List<Plane> planes = new List<Plane>();
            foreach (XYZ direction in new[] { XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ })
            {
                // Each axis gets two planes: at the low corner facing +axis and at the high corner
                // facing -axis. Their normals point into the box.
                planes.Add(Plane.CreateByNormalAndOrigin(build.OfVector(direction).Normalize(), build.OfPoint(low)));
                planes.Add(Plane.CreateByNormalAndOrigin(build.OfVector(direction.Negate()).Normalize(), build.OfPoint(high)));
            }
            int before = points.Count;
            int budget = capOne;
            PointCollection cloudPoints = null;
            // A refused request is retried with half the budget, such as 2,000,000 then 1,000,000
            // then 500,000. At 1000 or below the exception is no longer caught and propagates.
            while (cloudPoints == null)
            {
                try
                {
                    cloudPoints = cloud.GetPoints(PointCloudFilterFactory.CreateMultiPlaneFilter(planes), sparsity, budget);
                    // This records the budget that was accepted, so the capped test compares
                    // against the real request size.
                    capOne = budget;
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException err) when (budget > 1000) { Log.Write("point cloud: Revit refused " + budget + " points at once (" + err.Message.Split('\n')[0] + "), asking " + (budget / 2)); }
                budget /= 2;
            }
            using (cloudPoints)
            {
                // Capped is set when the count reaches the accepted budget. Hitting the budget
                // means more points may lie in the box.
                capped = cloudPoints.Count >= capOne;
                foreach (CloudPoint point in cloudPoints)
                {
                    XYZ world = location.OfPoint(new XYZ(point.X, point.Y, point.Z));
                    XYZ wire = inverse.OfPoint(world);
                    // Points outside the exact box are dropped.
                    if (wire.X < low.X || wire.Y < low.Y || wire.Z < low.Z || wire.X > high.X || wire.Y > high.Y || wire.Z > high.Z) continue;
                    points.Add(world.X); points.Add(world.Y); points.Add(world.Z);
                    if (colours != null)
                        colours.Add(rgbOrder
                            ? point.Color & 0xFFFFFF
                            : (point.Color & 0xFF) << 16 | point.Color & 0xFF00 | point.Color >> 16 & 0xFF);
                }
                // Points were found, or the cloud has no offset, so a try in its own coordinates
                // could not differ.
                if (points.Count > before || location.IsIdentity) break;
            }
        }
        return capped;
    }
}
