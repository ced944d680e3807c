using System;
using System.Collections.Generic;
using System.Linq;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using TormeTia.Revit.Services;
using WindowGeometry;

namespace DoorGeometry;

/// <summary>
/// Filter Point. The rectangle the user dragged in a 3D view becomes a set of planes. A perspective
/// view gives four faces through the eye and a cap facing forward, an orthographic view four faces
/// along the view direction. The cloud is either filtered to that region or, to hide the region,
/// split into pieces that are applied to the original cloud and to copies of it.
/// </summary>
public sealed class PointFilter
{
    public const string FilterCopyMarker = "TormeTia Filter Point copy";
    private const double BoundsMarginMeters = 1;
    private readonly List<Plane> planes;
    private string status;

    /// <summary>
    /// Corners are model points picked in this view. Each throw below fires before any plane is
    /// added, so a failed selection leaves no planes behind.
    /// </summary>
    public PointFilter(View3D view, Autodesk.Revit.DB.XYZ firstCorner, Autodesk.Revit.DB.XYZ secondCorner)
    {
        var orientation = view.GetOrientation();
        Autodesk.Revit.DB.XYZ eye = orientation.EyePosition;
        Autodesk.Revit.DB.XYZ forward = orientation.ForwardDirection.Normalize();
        Autodesk.Revit.DB.XYZ up = orientation.UpDirection.Normalize();

        // Right of the view is the cross of the view direction with the up.
        Autodesk.Revit.DB.XYZ right = forward.CrossProduct(up).Normalize();
        planes = [];
        if (view.IsPerspective)
        {
            // The picked points are projected onto the screen plane by dividing by their depth.
            double[] screenX = new double[2];
            double[] screenY = new double[2];
            var corners = new[] { firstCorner, secondCorner };
            for (int index = 0; index < 2; index++)
            {
                Autodesk.Revit.DB.XYZ offset = corners[index] - eye;
                double depth = offset.DotProduct(forward);
                // A corner at or behind the eye has no screen position. Dividing by a depth near
                // zero would blow up the screen coordinates.
                if (depth <= 1e-9)
                {
                    throw new UtilityException(
                        "The selection lies behind the viewer. Drag the rectangle on what the view shows.");
                }

                // Screen coordinates are tangents of the angle from the view direction. A point 2
                // right and 10 deep gives x 0.2, the same as one 4 right and 20 deep, so one
                // rectangle covers a pyramid.
                screenX[index] = offset.DotProduct(right) / depth;
                screenY[index] = offset.DotProduct(up) / depth;
            }

            double minX = Math.Min(screenX[0], screenX[1]);
            double maxX = Math.Max(screenX[0], screenX[1]);
            double minY = Math.Min(screenY[0], screenY[1]);
            double maxY = Math.Max(screenY[0], screenY[1]);
            // A zero width or height would leave two opposite faces on the same plane and keep
            // nothing.
            if (maxX - minX < 1e-9 || maxY - minY < 1e-9)
            {
                throw new UtilityException("The selected rectangle is empty. Drag a rectangle from one corner to the opposite one.");
            }

            // Four faces through the eye and a cap in front of it.
            AddPlane(planes, right - forward * minX, eye);
            AddPlane(planes, forward * maxX - right, eye);
            AddPlane(planes, up - forward * minY, eye);
            AddPlane(planes, forward * maxY - up, eye);
            // The cap passes through the eye facing forward, so it only drops what lies behind the
            // viewer.
            AddPlane(planes, forward, eye);
            SetStatus(string.Format("perspective, screen window x {0:0.000}..{1:0.000}, y {2:0.000}..{3:0.000}", minX, maxX, minY, maxY));
            return;
        }

        // In an orthographic view every point on a line along the view direction shares its right
        // and up coordinates. Four planes are therefore enough and there is no cap.
        double firstRight = firstCorner.DotProduct(right);
        double secondRight = secondCorner.DotProduct(right);
        double firstUp = firstCorner.DotProduct(up);
        double secondUp = secondCorner.DotProduct(up);
        double minRight = Math.Min(firstRight, secondRight);
        double maxRight = Math.Max(firstRight, secondRight);
        double minUp = Math.Min(firstUp, secondUp);
        double maxUp = Math.Max(firstUp, secondUp);
        if (maxRight - minRight < 1e-9 || maxUp - minUp < 1e-9)
        {
            throw new UtilityException("The selected rectangle is empty. Drag a rectangle from one corner to the opposite one.");
        }

        // Origins are taken along the axis itself, so each plane lies at the given distance from
        // the model origin, which matches the dot products above.
        AddPlane(planes, right, right * minRight);
        AddPlane(planes, right.Negate(), right * maxRight);
        AddPlane(planes, up, up * minUp);
        AddPlane(planes, up.Negate(), up * maxUp);
        SetStatus(string.Format("orthographic, window {0:0} x {1:0} mm", UnitConversion.FromInternalMillimeters(maxRight - minRight), UnitConversion.FromInternalMillimeters(maxUp - minUp)));
    }

    public string GetStatus() => status;

    private void SetStatus(string value)
    {
        status = value;
    }

    public static bool IsFilterCopy(PointCloudInstance cloud)
    {
        Parameter comments = cloud.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        // A copy counts when it is either in the registry for this file or carries the marker
        // comment. Either one on its own still finds it.
        return FilterCopyRegistry.ContainsCopy(cloud.Document, cloud.UniqueId)
            || (comments != null && comments.AsString() == FilterCopyMarker);
    }

    /// <summary>
    /// Pieces that together cover everything outside the region: each piece keeps the outer side of
    /// one face and the inner side of the faces before it, bounded by the extent of the cloud.
    /// </summary>
    private List<List<Plane>> BuildPieces(PointCloudInstance cloud)
    {
        List<Plane> bounds = BoundingPlanes(cloud);
        var pieces = new List<List<Plane>>();
        for (int index = 0; index < planes.Count; index++)
        {
            // Piece i keeps points outside face i and inside faces 0..i-1. No point falls into two
            // pieces, so none is shown twice when the pieces are spread over the original and its
            // copies. With five faces this gives five pieces.
            var piece = new List<Plane>
            {
                Plane.CreateByNormalAndOrigin(planes[index].Normal.Negate(), planes[index].Origin)
            };
            piece.AddRange(planes.Take(index));
            // Each piece gets the widened box planes as well, because a single flipped face would
            // otherwise be an unbounded half space.
            piece.AddRange(bounds);
            pieces.Add(piece);
        }
        return pieces;
    }

    private static List<Plane> BoundingPlanes(PointCloudInstance cloud)
    {
        // The box may carry its own transform, so its corners are mapped first. The axis-aligned
        // extent is then taken over all eight of them.
        BoundingBoxXYZ box = cloud.get_BoundingBox((View)null);
        if (box == null)
        {
            throw new UtilityException("The point cloud has no extent.");
        }

        // The eight corners of the box in model coordinates give an axis aligned extent, widened
        // by a margin on every side.
        double margin = UnitConversion.ToInternalMeters(BoundsMarginMeters);
        double[] minimum = [double.MaxValue, double.MaxValue, double.MaxValue];
        double[] maximum = [double.MinValue, double.MinValue, double.MinValue];
        foreach (double x in new[] { box.Min.X, box.Max.X })
        {
            foreach (double y in new[] { box.Min.Y, box.Max.Y })
            {
                foreach (double z in new[] { box.Min.Z, box.Max.Z })
                {
                    Autodesk.Revit.DB.XYZ corner = box.Transform.OfPoint(new Autodesk.Revit.DB.XYZ(x, y, z));
                    minimum[0] = Math.Min(minimum[0], corner.X);
                    minimum[1] = Math.Min(minimum[1], corner.Y);
                    minimum[2] = Math.Min(minimum[2], corner.Z);
                    maximum[0] = Math.Max(maximum[0], corner.X);
                    maximum[1] = Math.Max(maximum[1], corner.Y);
                    maximum[2] = Math.Max(maximum[2], corner.Z);
                }
            }
        }

        var axes = new[] { Autodesk.Revit.DB.XYZ.BasisX, Autodesk.Revit.DB.XYZ.BasisY, Autodesk.Revit.DB.XYZ.BasisZ };
        var result = new List<Plane>();
        for (int axis = 0; axis < 3; axis++)
        {
            result.Add(Plane.CreateByNormalAndOrigin(axes[axis], axes[axis] * (minimum[axis] - margin)));
            result.Add(Plane.CreateByNormalAndOrigin(axes[axis].Negate(), axes[axis] * (maximum[axis] + margin)));
        }
        return result;
    }

    public int ApplyFilter(Document document, PointCloudInstance cloud, PointFilterMode mode, double copyOffset = 0)
    {
        // Highlight and Isolate both use a single filter on the
        // region itself. Only Hide hides the region by splitting the rest into pieces.
        if (mode != PointFilterMode.Hide)
        {
            PointCloudFilter filter = CreateFilter(cloud, planes);
            if (filter == null)
            {
                return -1;
            }
            cloud.SetSelectionFilter(filter);
            cloud.FilterAction = (mode == PointFilterMode.Highlight) ? SelectionFilterAction.Highlight : SelectionFilterAction.Isolate;
            Log.Info($"Filter Point: cloud {RevitHelpers.GetIdValue(cloud.Id)} set to {cloud.FilterAction} ({mode}), {GetStatus()}");
            return CountPoints(cloud, filter);
        }

        // This only checks that the region holds points. If the region is empty, nothing is split
        // or copied.
        if (CreateFilter(cloud, planes) == null)
        {
            return -1;
        }
        var filters = new List<PointCloudFilter>();
        foreach (List<Plane> piece in BuildPieces(cloud))
        {
            PointCloudFilter pieceFilter = CreateFilter(cloud, piece);
            // Pieces that hold no points are skipped, so the number of copies can be fewer than
            // the number of faces minus one.
            if (pieceFilter != null)
            {
                filters.Add(pieceFilter);
            }
        }
        if (filters.Count == 0)
        {
            return -1;
        }

        // The first piece goes on the original cloud, every further piece on a copy of it that is
        // registered and marked so it can be found and deleted later.
        int total = 0;
        for (int index = 0; index < filters.Count; index++)
        {
            PointCloudInstance target = cloud;
            if (index > 0)
            {
                try
                {
                    Transform transform = cloud.GetTransform();
                    // Each copy is raised by copyOffset times its index. With an offset of 0 every
                    // copy sits exactly on the original.
                    transform.Origin = transform.Origin + new Autodesk.Revit.DB.XYZ(0, 0, copyOffset * index);
                    target = PointCloudInstance.Create(document, cloud.GetTypeId(), transform);
                }
                catch (Exception exception)
                {
                    Log.LogError(exception, "Filter Point: copy of the point cloud");
                    throw new UtilityException("Revit could not make a copy of the point cloud (" + exception.Message + "). Nothing was changed.");
                }

                // The copy is registered before its filter is set, so it can still be found for
                // deletion if a later step throws.
                FilterCopyRegistry.AddCopy(document, target.UniqueId);
                Parameter parameter = target.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (parameter != null && !parameter.IsReadOnly)
                {
                    parameter.Set(FilterCopyMarker);
                }
            }

            target.SetSelectionFilter(filters[index]);
            target.FilterAction = SelectionFilterAction.Isolate;
            total += CountPoints(target, filters[index]);
        }
        Log.Info($"Filter Point: cloud {RevitHelpers.GetIdValue(cloud.Id)} hides the region: {filters.Count} piece(s), the original and {filters.Count - 1} copy(ies), {GetStatus()}");
        return total;
    }

    /// <summary>
    /// Builds the filter from the planes in the model frame and, for a transformed cloud, also in the
    /// cloud's own frame, and keeps the one that finds more points.
    /// </summary>
    private static PointCloudFilter CreateFilter(PointCloudInstance cloud, List<Plane> filterPlanes)
    {
        PointCloudFilter modelFilter = PointCloudFilterFactory.CreateMultiPlaneFilter(filterPlanes);
        // This is a sampled count, capped at 5000 points. A value of 0 means the sample found
        // nothing, not that the cloud is proven empty.
        int modelCount = CountPoints(cloud, modelFilter);
        Transform transform = cloud.GetTransform();
        if (transform.IsIdentity)
        {
            if (modelCount <= 0)
            {
                return null;
            }
            return modelFilter;
        }

        // The filter planes are in model coordinates. They are mapped into the cloud's frame here
        // in case the filter is applied in that frame.
        Transform inverse = transform.Inverse;
        PointCloudFilter cloudFilter = PointCloudFilterFactory.CreateMultiPlaneFilter(
            filterPlanes.Select(plane => Plane.CreateByNormalAndOrigin(inverse.OfVector(plane.Normal).Normalize(), inverse.OfPoint(plane.Origin))).ToList());
        int cloudCount = CountPoints(cloud, cloudFilter);
        Log.Info($"Filter Point: the model frame keeps {modelCount} points, the cloud frame {cloudCount}");
        if (Math.Max(modelCount, cloudCount) == 0)
        {
            return null;
        }
        // When the counts tie, the model frame filter wins.
        if (cloudCount <= modelCount)
        {
            return modelFilter;
        }
        return cloudFilter;
    }

    private static int CountPoints(PointCloudInstance cloud, PointCloudFilter filter)
    {
        // The sample uses a 10 mm spacing and a limit of 5000 points. The result is used to
        // compare filters against zero and against each other.
        return cloud.GetPoints(filter, UnitConversion.ToInternalMillimeters(10), 5000).Count;
    }

    private static void AddPlane(List<Plane> target, Autodesk.Revit.DB.XYZ normal, Autodesk.Revit.DB.XYZ origin)
    {
        target.Add(Plane.CreateByNormalAndOrigin(normal.Normalize(), origin));
    }

    public static void SaveCopyIds(Document document, IEnumerable<string> uniqueIds)
    {
        FilterCopyRegistry.SaveCopies(document, uniqueIds);
    }

    /// <summary>
    /// Deletes every filter copy in the document and switches the filter off on the remaining clouds.
    /// Returns the number of clouds changed or deleted.
    /// </summary>
    public static int DeleteFilterCopies(Document document, out List<string> deletedIds)
    {
        deletedIds = new List<string>();
        int changed = 0;
        List<PointCloudInstance> clouds = new FilteredElementCollector(document)
            .OfClass(typeof(PointCloudInstance))
            .Cast<PointCloudInstance>()
            .ToList();
        // A copy found both by its marker and in the registry is added to the list only once.
        List<ElementId> copies = clouds.Where(IsFilterCopy).Select(copy => copy.Id).ToList();
        foreach (string uniqueId in FilterCopyRegistry.LoadCopies(document))
        {
            Element element = document.GetElement(uniqueId);
            if (element != null && !copies.Contains(element.Id))
            {
                copies.Add(element.Id);
            }
        }
        foreach (ElementId copyId in copies)
        {
            // Unique ids are recorded before Delete, because deleted elements can no longer be
            // read. The caller can pass this list to SaveCopyIds to drop the ids from the
            // registry.
            deletedIds.Add(document.GetElement(copyId).UniqueId);
        }
        foreach (PointCloudInstance cloud in clouds)
        {
            // Copies are skipped here since they are deleted below, so no cloud is counted twice.
            if (cloud.FilterAction != SelectionFilterAction.Ignore && !copies.Contains(cloud.Id))
            {
                cloud.FilterAction = SelectionFilterAction.Ignore;
                changed++;
            }
        }
        if (copies.Count > 0)
        {
            document.Delete(copies);
            changed += copies.Count;
        }
        return changed;
    }
}
