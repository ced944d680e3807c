using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;

namespace Bridge;

/// <summary>
/// The rest of the slicer: the public ways in. Revit gives its cloud points in blue-green-red order,
/// turned to red-green-blue here; a box that could ask more than <see cref="RequestCap"/> points is
/// taken in slabs along its longest side, so no one request grows past it.
/// </summary>
internal static partial class PointCloudSlicer
{
    /// <summary>The points of <paramref name="cloud"/> in the box, colours as RGB. True when the request hit its cap.</summary>
    internal static bool CloudPoints(PointCloudInstance cloud, XYZ low, XYZ high, Transform basis, double sparsity, int capOne, List<double> points, List<int> colours)
        => CloudPoints(cloud, low, high, basis, sparsity, capOne, points, colours, false);

    /// <summary>
    /// Up to <paramref name="maxPoints"/> points of the cloud inside the box low-high (in <paramref name="basis"/>),
    /// <paramref name="step"/> apart: a big budget is shared out over slabs of the box. True when any slab hit its cap.
    /// </summary>
    internal static bool Collect(PointCloudInstance cloud, XYZ low, XYZ high, Transform basis, double step, int maxPoints, List<double> points, List<int> colours)
    {
        int slabs = Math.Max(1, (maxPoints + RequestCap - 1) / RequestCap);
        XYZ size = high - low;
        // The slabs cut the longest side of the box.
        XYZ cut = size.X >= size.Y && size.X >= size.Z ? XYZ.BasisX : size.Y >= size.Z ? XYZ.BasisY : XYZ.BasisZ;
        double length = size.DotProduct(cut) / slabs;
        bool capped = false;
        for (int i = 0; i < slabs; i++)
        {
            XYZ from = low + cut * (length * i);
            XYZ to = i == slabs - 1 ? high : high - cut * (size.DotProduct(cut) - length * (i + 1));
            capped |= CloudPoints(cloud, from, to, basis, step, Math.Max(1, maxPoints / slabs), points, colours);
        }
        return capped;
    }
}
