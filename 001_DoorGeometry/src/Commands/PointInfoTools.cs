/*
 * Logs where each clicked point lies in several coordinate frames, which level it is on and the
 * nearest scanned point, then shows those values in a window. ExecuteCore needs an active 3D view
 * that shows at least one point cloud, and runs one pick session that loops until Esc. Each click
 * goes to DescribePoint, which fills a PointRecord: project-location and base-point coordinates,
 * the level below, and the nearest scanned point from TryFindNearestCloudPoint. For the cloud that
 * point came from (or the first cloud), LogCloudFileCoordinates adds coordinates in the scan
 * file's own frame, and DescribeReCapProject reads the ReCap project through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using Framing;
using WindowGeometry;

namespace Commands;

/// <summary>
/// "Point Info": logs where a picked point lies in the project, survey, and scan-file frames,
/// which level it is on, and the nearest scanned point.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class PointInfoTools : RevitCommandBase
{
    const string CommandName = "Point Info";

    /// <summary>How far around the picked point scanned points are searched.</summary>
    const double SearchRadiusMillimetres = 30;

    /// <summary>Each click on the point cloud opens the point's values; Esc stops.</summary>
    protected override Autodesk.Revit.UI.Result ExecuteCore(Autodesk.Revit.UI.UIApplication app)
    {
        var uidoc = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
        if (uidoc.ActiveView is not View3D view)
            throw new UtilityException("Open a 3D view that shows the point cloud, then run Point Info.");
        // Only the clouds shown in this view are searched, here and in every later DescribePoint
        // call.
        var clouds = DoorGeometry.PipeFitPicker.GetPointCloudInstances(uidoc.Document, view);
        if (clouds.Count == 0)
            throw new UtilityException("The current view shows no point cloud.");
        var settings = TormeTia.Revit.Infrastructure.FitSettings.Load();
        int number = 0;
        // The session is disposed when the loop ends, including when Esc throws out of it.
        using (var session = DoorGeometry.PipeFitPicker.StartPickSession(uidoc, clouds, settings))
        {
            try
            {
                // The loop has no exit condition: only an exception from PickFitPoint ends it.
                while (true)
                {
                    XYZ point = DoorGeometry.PipeFitPicker.PickFitPoint(uidoc, clouds, settings, CommandName + "  ·  Click a point on the point cloud (Esc to stop)", number + 1, session);
                    // The count rises only after a pick succeeds, so a cancelled pick does not
                    // count as a point.
                    number++;
                    PointInfoWindow.Show(app.MainWindowHandle, uidoc.Document, DescribePoint(uidoc.Document, clouds, point, number), settings);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Esc ends the tool.
            }
        }
        // Succeeded only when at least one point was described; Esc before any click gives
        // Cancelled.
        return number > 0 ? Autodesk.Revit.UI.Result.Succeeded : Autodesk.Revit.UI.Result.Cancelled;
    }

    internal static PointRecord DescribePoint(Document document, List<PointCloudInstance> clouds, XYZ point, int pointNumber)
    {
        var record = new PointRecord { PointNumber = pointNumber, InternalOrigin = point };
        // The active project location's total transform maps shared (survey) coordinates to
        // internal ones, so its inverse gives the survey coordinates of the internal point.
        record.SurveyCoordinates = document.ActiveProjectLocation.GetTotalTransform().Inverse.OfPoint(point);
        var projectBasePoint = BasePoint.GetProjectBasePoint(document);
        // Without a project base point, the internal coordinates are reused as the base-point
        // coordinates.
        record.ProjectBasePoint = projectBasePoint != null ? point - projectBasePoint.Position : point;

        var levels = new FilteredElementCollector(document)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(level => level.ProjectElevation)
            .ToList();
        // A 1 mm tolerance lets a point just under a level count as on it. With levels at 0 and
        // 3000 mm and the point at 2999.5 mm, the 3000 level is chosen with a height of -0.5 mm.
        // Below every level, the lowest level is used instead.
        var levelBelow = levels.LastOrDefault(level => level.ProjectElevation <= point.Z + UnitConversion.ToInternalMillimeters(1))
            ?? levels.FirstOrDefault();
        if (levelBelow != null)
        {
            record.LevelBelow = levelBelow.Name;
            record.HeightAboveLevel = point.Z - levelBelow.ProjectElevation;
            // True only for the fallback case: with the lowest level at 0 and the point at -500
            // mm, this is true and the height is -500 mm.
            record.IsUnderLowestLevel = levelBelow.ProjectElevation > point.Z + UnitConversion.ToInternalMillimeters(1);
        }

        // cloud can be set even when this returns false: a nearest point was found, but it lies
        // beyond the accepted distance.
        if (TryFindNearestCloudPoint(clouds, point, out var cloud, out var cloudPoint, out var distance))
        {
            record.NearestDistance = distance;
            record.ColorRgb = cloudPoint.Color;
        }
        // With no scanned point found, the first cloud still supplies the name and the file
        // coordinates.
        if (cloud == null && clouds.Count > 0)
            cloud = clouds[0];
        if (cloud != null)
        {
            record.CloudName = cloud.Name;
            LogCloudFileCoordinates(document, cloud, point, record);
        }

        // distance is formatted only when NearestDistance was set. The colour's lowest byte is
        // printed first, then the second and third bytes.
        Log.Info(string.Format(
            "{0}: point {1} real {2}, survey {3}, project base point {4}, internal {5}; {6}; cloud '{7}', nearest scanned point {8}",
            CommandName,
            pointNumber,
            record.RealCoordinates != null ? FormatPoint(record.RealCoordinates) : "-",
            FormatPoint(record.SurveyCoordinates),
            FormatPoint(record.ProjectBasePoint),
            FormatPoint(point),
            levelBelow != null
                ? string.Format("level '{0}' {1:+0.0;-0.0} mm", levelBelow.Name, UnitConversion.FromInternalMillimeters(record.HeightAboveLevel!.Value))
                : "no level",
            record.CloudName,
            record.NearestDistance.HasValue
                ? string.Format(
                    "{0:0.0} mm away, RGB {1}, {2}, {3}",
                    UnitConversion.FromInternalMillimeters(distance),
                    record.ColorRgb & 255,
                    record.ColorRgb >> 8 & 255,
                    record.ColorRgb >> 16 & 255)
                : "none within " + SearchRadiusMillimetres + " mm"));
        return record;
    }

    /// <summary>Computes the point in the scan file's own coordinates and logs the cloud's placement.</summary>
    static void LogCloudFileCoordinates(Document document, PointCloudInstance cloud, XYZ point, PointRecord record)
    {
        try
        {
            var transform = cloud.GetTransform();
            var cloudType = document.GetElement(cloud.GetTypeId()) as PointCloudType;
            var offset = cloudType?.Offset ?? XYZ.Zero;
            // The placement transform's inverse gives cloud-local coordinates, which are then
            // scaled by the type's scale and shifted by its offset. With scale 1 and a zero
            // offset, the local coordinates pass through unchanged.
            record.RealCoordinates = transform.Inverse.OfPoint(point) * (cloudType?.Scale ?? 1) + offset;
            // A failing GetPath is ignored, so the coordinates and placement are still logged,
            // with the cloud name standing in for the path.
            try
            {
                var path = cloudType?.GetPath();
                record.FilePath = path;
            }
            catch (Exception)
            {
            }
            record.CoordinateSystem = DescribeReCapProject(cloudType, record.PointNumber);

            Log.Info(string.Format(
                "{0}: point {1} cloud file '{2}', scale {3}, offset ({4:0.0}, {5:0.0}, {6:0.0}) mm, placement origin ({7:0.0}, {8:0.0}, {9:0.0}) mm, X axis ({10:0.0000}, {11:0.0000}, {12:0.0000})",
                CommandName,
                record.PointNumber,
                record.FilePath ?? cloud.Name,
                cloudType?.Scale,
                UnitConversion.FromInternalMillimeters(offset.X),
                UnitConversion.FromInternalMillimeters(offset.Y),
                UnitConversion.FromInternalMillimeters(offset.Z),
                UnitConversion.FromInternalMillimeters(transform.Origin.X),
                UnitConversion.FromInternalMillimeters(transform.Origin.Y),
                UnitConversion.FromInternalMillimeters(transform.Origin.Z),
                transform.BasisX.X,
                transform.BasisX.Y,
                transform.BasisX.Z));
        }
        catch (Exception exception)
        {
            // Any failure here leaves the record's earlier fields as they were and is only logged.
            Log.LogError(exception, "Point Info cloud file coordinates");
        }
    }

    /// <summary>
    /// Logs the members of the cloud's ReCap project and the values of those that look like
    /// coordinate data; returns the coordinate system value when one was found.
    /// </summary>
    static string? DescribeReCapProject(PointCloudType? cloudType, int pointNumber)
    {
        if (cloudType == null)
            return null;

        try
        {
            // The method is looked up by reflection; the log tells apart a missing method and a
            // null result.
            var getProject = typeof(PointCloudType).GetMethod("GetReCapProject");
            var project = getProject?.Invoke(cloudType, null);
            if (project == null)
            {
                Log.Info("Point Info: ReCap project: none (" + (getProject == null ? "no GetReCapProject" : "null") + ")");
                return null;
            }

            var projectType = project.GetType();
            var members = new List<string>();
            var values = new List<string>();
            string? coordinateSystem = null;
            // Every public instance method except those declared on object is listed with its
            // parameter types. Only parameterless, non-void methods whose names contain one of the
            // keywords are invoked.
            foreach (var method in projectType.GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (method.DeclaringType == typeof(object))
                    continue;

                members.Add(method.Name + "(" + string.Join(", ", method.GetParameters().Select(parameter => parameter.ParameterType.Name)) + ")");
                var lowerName = method.Name.ToLowerInvariant();
                if (method.GetParameters().Length != 0 || method.ReturnType == typeof(void))
                    continue;
                if (!(lowerName.Contains("coord") || lowerName.Contains("offset") || lowerName.Contains("unit")
                      || lowerName.Contains("origin") || lowerName.Contains("geo") || lowerName.Contains("transform")
                      || lowerName.Contains("translation") || lowerName.Contains("rotation")))
                    continue;

                string value;
                try
                {
                    value = DescribeValue(method.Invoke(project, null));
                }
                catch (Exception exception)
                {
                    // Reflection wraps an exception thrown by the invoked method in another
                    // exception, so the inner message is preferred.
                    value = "error " + (exception.InnerException ?? exception).Message;
                }
                values.Add(method.Name + " = " + value);
                // The first successful value from a method whose name contains "coordinatesystem"
                // becomes the result; "GetCoordinateSystem()" matches both "coord" here and this
                // test.
                if (coordinateSystem == null && lowerName.Contains("coordinatesystem")
                    && !string.IsNullOrWhiteSpace(value) && !value.StartsWith("error"))
                    coordinateSystem = value;
            }

            Log.Info(string.Format(
                "{0}: point {1} ReCap project {2}: members {3}\n  values: {4}",
                CommandName,
                pointNumber,
                projectType.FullName,
                string.Join(", ", members.Distinct()),
                values.Count == 0 ? "none" : string.Join("; ", values)));
            return coordinateSystem;
        }
        catch (Exception exception)
        {
            Log.Info("Point Info: ReCap project not read: " + (exception.InnerException ?? exception).Message);
            return null;
        }
    }

    /// <summary>A readable form of a value: plain values as they are, objects with their properties.</summary>
    static string DescribeValue(object? value)
    {
        if (value == null)
            return "null";
        // Strings, primitives and enums are returned as their own text.
        if (value is string || value.GetType().IsPrimitive || value is Enum)
            return value.ToString()!;

        var properties = new List<string>();
        foreach (var property in value.GetType().GetProperties())
        {
            // Indexers are skipped because reading them would need index arguments.
            if (property.GetIndexParameters().Length != 0)
                continue;
            try
            {
                // A property whose getter throws is left out, and the rest are still listed.
                properties.Add(property.Name + " " + property.GetValue(value)?.ToString());
            }
            catch (Exception)
            {
            }
        }
        // With no readable properties, the value's own text follows the type name.
        return value.GetType().Name + (properties.Count > 0 ? " {" + string.Join(", ", properties) + "}" : " " + value);
    }

    /// <summary>
    /// Searches the clouds for the scanned point nearest to the point, in a box of the search radius
    /// around it (tried in model and in cloud coordinates).
    /// </summary>
    static bool TryFindNearestCloudPoint(
        List<PointCloudInstance> clouds,
        XYZ point,
        out PointCloudInstance? nearestCloud,
        out CloudPoint nearestPoint,
        out double nearestDistance)
    {
        nearestCloud = null;
        nearestPoint = default;
        nearestDistance = double.MaxValue;
        // The six planes below bound a cube around the centre, with this value as its half-size.
        var searchRadius = UnitConversion.ToInternalMillimeters(SearchRadiusMillimetres);
        foreach (var cloud in clouds)
        {
            try
            {
                var transform = cloud.GetTransform();
                // The model point is tried first and the cloud-local point second, and the loop
                // stops after the first centre that yields any points.
                foreach (var center in new[] { point, transform.Inverse.OfPoint(point) })
                {
                    var planes = new List<Plane>();
                    foreach (var axis in new[] { XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ })
                    {
                        // Each axis adds two planes facing inward, one at -radius and one at
                        // +radius from the centre.
                        planes.Add(Plane.CreateByNormalAndOrigin(axis, center - axis * searchRadius));
                        planes.Add(Plane.CreateByNormalAndOrigin(axis.Negate(), center + axis * searchRadius));
                    }

                    var pointCount = 0;
                    using (var cloudPoints = cloud.GetPoints(
                               PointCloudFilterFactory.CreateMultiPlaneFilter(planes),
                               UnitConversion.ToInternalMillimeters(1),
                               20000))
                    {
                        foreach (CloudPoint cloudPoint in cloudPoints)
                        {
                            pointCount++;
                            // Cloud points are mapped through the placement transform back to the
                            // model, so distances from either centre are compared in the same
                            // frame.
                            var distance = transform.OfPoint(new XYZ(cloudPoint.X, cloudPoint.Y, cloudPoint.Z)).DistanceTo(point);
                            if (distance < nearestDistance)
                            {
                                nearestDistance = distance;
                                nearestCloud = cloud;
                                nearestPoint = cloudPoint;
                            }
                        }
                    }
                    // With an identity transform the second centre equals the first, so it is
                    // skipped.
                    if (pointCount > 0 || transform.IsIdentity)
                        break;
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException exception)
            {
                Log.Warn("Point Info: could not read '" + cloud.Name + "': " + exception.Message);
            }
        }
        // A point at a corner of the cube is up to radius × √3 away (30 mm gives about 52 mm), so
        // this threshold accepts anything inside the searched box.
        return nearestCloud != null && nearestDistance <= searchRadius * Math.Sqrt(3);
    }

    static string FormatPoint(XYZ point) =>
        string.Format(
            "({0:0.0}, {1:0.0}, {2:0.0}) mm",
            UnitConversion.FromInternalMillimeters(point.X),
            UnitConversion.FromInternalMillimeters(point.Y),
            UnitConversion.FromInternalMillimeters(point.Z));
}
