/*
 * Manages panoramic photo stations kept in two folders derived from where the model lives: one
 * that imports here write to, and one read from beside the boards of the central or local model.
 * LoadStations merges the placed stations of both stores and feeds both listing and viewing.
 * ImportPhotoStations writes only into the own store, placing stations through the transform of a
 * point cloud in the model. ShowStationView picks a station and loads its panorama into a static
 * one-entry cache kept between calls. It then renders an annotated JPEG looking at the target
 * point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuateRix.Core;
using RevitBoard.Checks;
using QuateRix.Protocol;
using N = System.String;
using V = System.InvalidOperationException;
using Z = System.Environment;

namespace Bridge;

/// <summary>
/// The panoramic photo stations of the site, imported, listed and shown.
/// Stations are read from two stores: our own and LorreNia's.
/// </summary>
internal static class StationCommands
{
    /// <summary>
    /// This one-entry cache is shared by all calls. The panorama stays loaded while consecutive
    /// views use the same image path and is replaced when the path changes.
    /// </summary>
    private static N cachedImagePath;
    private static QuateRix.Core.Panorama cachedPanorama;

    /// <summary>A path beside the model file, or under the local application
    /// data when the model is not saved.</summary>
    private static string ModelPath(Document document, string suffix)
    {
        // Used only when the model is saved and its file is still on disk; for example,
        // D:\Jobs\Hall.rvt with suffix ".boards" gives D:\Jobs\Hall.boards.
        if (!string.IsNullOrEmpty(document.PathName) && File.Exists(document.PathName))
        {
            return Path.Combine(Path.GetDirectoryName(document.PathName),
                Path.GetFileNameWithoutExtension(document.PathName) + suffix);
        }

        // Unsaved models fall back to the local application data folder, keyed by document title,
        // so two unsaved models with the same title share a folder.
        return Path.Combine(Z.GetFolderPath(Z.SpecialFolder.LocalApplicationData),
            "TormeTia", "AI", "models", document.Title + suffix);
    }

    /// <summary>
    /// Own stations sit in a "stations" folder under the model's .quaterix folder, and this is the
    /// only store imports write to.
    /// </summary>
    private static QuateRix.Core.StationStore OwnStore(Document document) =>
        new(Path.Combine(ModelPath(document, ".quaterix"), "stations"), "QuateRix");

    /// <summary>LorreNia's stations lie with its boards: beside the central model when the model is work-shared.</summary>
    private static QuateRix.Core.StationStore LorreNiaStore(Document document)
    {
        // A central path is taken only for a work-shared model; otherwise it stays null.
        string central = document.IsWorkshared && document.GetWorksharingCentralModelPath() is { } path ? ModelPathUtils.ConvertModelPathToUserVisiblePath(path) : null;
        // A central path that is not rooted falls back to the local model's own .boards folder, as
        // does a model that is not work-shared.
        string boards = !string.IsNullOrEmpty(central) && Path.IsPathRooted(central)
            ? Path.Combine(Path.GetDirectoryName(central), Path.GetFileNameWithoutExtension(central) + ".boards") : ModelPath(document, ".boards");
        // Stations are expected in a Pano360 folder inside the boards folder.
        return new(Path.Combine(boards, "Pano360"), "LorreNia");
    }

    /// <summary>Every placed station the two stores hold.</summary>
    public static List<PanoStation> LoadStations(Document document, out N note)
    {
        List<PanoStation> stations = new();
        List<N> notes = new();
        QuateRix.Core.StationStore[] stores =
        {
            OwnStore(document),
            LorreNiaStore(document)
        };
        // The own store is read first, so its stations come before LorreNia's in the list.
        foreach (QuateRix.Core.StationStore stationStore in stores)
        {
            try
            {
                // Stations without a placement are filtered out here, so every list, lookup and
                // view downstream sees only placed ones.
                List<PanoStation> placed = stationStore.Load()
                    .Where(p => p.Placed).ToList();
                stations.AddRange(placed);
                if (placed.Count > 0)
                    notes.Add($"{placed.Count} from {stationStore.Name} ({stationStore.Folder})");
            }
            catch (System.Exception value)
            {
                // A store that fails to load is reported in the note and skipped, and the other
                // store is still read.
                notes.Add(N.Concat(stationStore.Name, " stations not read: ") + value.Message);
            }
        }

        // The default message appears only when no store added a note, meaning both read without
        // error and held no placed station; any read error replaces it.
        note = !notes.Any() ? "No 360 station yet: import_photo_stations reads a .lgsx or .e57." : N.Join("; ", notes);
        return stations;
    }

    public static PipeResponse ListStations(Document document)
    {
        N note;
        List<PanoStation> stations = LoadStations(document, out note);
        // Each station is written with its position, source and store, and the note explains the
        // counts or the read errors.
        JsonWriter json = new JsonWriter().BeginObject((string)null).WriteValue("note", (object)note).BeginArray("stations");
        foreach (PanoStation panoStation in stations)
        {
            json.BeginObject((string)null).WriteValue("id", (object)panoStation.Id).WriteValue("name", (object)panoStation.Name)
                .WritePoint("position", new XYZ(panoStation.X, panoStation.Y, panoStation.Z))
                .WriteValue("source", (object)panoStation.Source).WriteValue("store", (object)panoStation.Store)
                .EndObject();
        }
        return ToolDispatcher.TextResponse(json.EndArray().EndObject().ToString());
    }

    /// <summary>Bring a .lgsx or an .e57 in as 360 photograph STATIONS, where
    /// they were taken, beside the point cloud they came from.</summary>
    public static PipeResponse ImportPhotoStations(UIApplication uiApp, Document document, PipeRequest request)
    {
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        N path = request.Get("path") ?? throw new System.ArgumentException("'path' is required");
        if (!File.Exists(path))
            throw new System.ArgumentException("File not found (as Revit sees the disk): " + path);
        // Accepts .lgsx, .lgs and .e57, compared case-insensitively, so SITE.E57 passes.
        if (!path.EndsWith(".lgsx", StringComparison.OrdinalIgnoreCase) &&
            !path.EndsWith(".lgs", StringComparison.OrdinalIgnoreCase) &&
            !path.EndsWith(".e57", StringComparison.OrdinalIgnoreCase))
            throw new System.ArgumentException("Give a Leica .lgsx or an .e57 file.");

        // All point cloud instances are collected so that an optional cloud argument can pick one.
        List<PointCloudInstance> clouds = new FilteredElementCollector(document).OfClass(typeof(PointCloudInstance))
            .Cast<PointCloudInstance>().ToList();
        N cloud = request.Get("cloud");
        // The cloud argument matches an element id exactly or any part of a name, ignoring case;
        // the first match wins and no match is an error. Without the argument, the first cloud
        // found is used, or none when the model has no cloud.
        PointCloudInstance? pointCloudInstance = cloud != null
            ? (clouds.FirstOrDefault(p => Units.ElementIdValue(p.Id).ToString() == cloud ||
                p.Name.IndexOf(cloud, StringComparison.OrdinalIgnoreCase) >= 0) ??
                throw new System.ArgumentException("No point cloud named " + cloud))
            : (clouds.FirstOrDefault());
        PanoFrame frame;
        N text;
        if (pointCloudInstance != null)
        {
            Transform transform;
            transform = pointCloudInstance.GetTransform();
            // The cloud's basis vectors and origin become the frame stations are placed in.
            // FromPlacement reports the scale it removed, which goes into the answer text.
            frame = PanoFrame.FromPlacement(Units.ElementIdValue(pointCloudInstance.Id).ToString(), pointCloudInstance.Name,
                XyzToDoubles(transform.BasisX), XyzToDoubles(transform.BasisY), XyzToDoubles(transform.BasisZ),
                transform.Origin.X, transform.Origin.Y, transform.Origin.Z, out var scale);
            text = $"by point cloud '{pointCloudInstance.Name}' (scale {scale:0.####} taken out)";
        }
        else
        {
            // Without a cloud, stations are placed relative to the internal origin.
            frame = new PanoFrame { Id = "origin", Name = "Internal origin" };
            text = "at the internal origin (the model has no point cloud)";
        }

        N reader;
        int skipped;
        // Imports into the own store only, recording the Revit user name. Reader messages go to
        // the log through the delegate, and the reader description and skipped count come back as
        // out parameters.
        List<PanoStation> imported = OwnStore(document).Import(path, frame, uiApp.Application.Username, delegate(N p)
        {
            Log.Write("import_photo_stations: " + p);
        }, out reader, out skipped);
        Log.Write($"import_photo_stations: {imported.Count} station(s) from {path} {text}; {reader}; skipped {skipped}");
        JsonWriter json = new JsonWriter().BeginObject((string)null).WriteValue("imported", (object)imported.Count).WriteValue("skipped", (object)skipped).WriteValue("placed", (object)text).WriteValue("reader", (object)reader).WriteValue("ms", (object)stopwatch.ElapsedMilliseconds).BeginArray("stations");
        foreach (PanoStation panoStation in imported)
        {
            json.BeginObject((string)null).WriteValue("id", (object)panoStation.Id).WriteValue("name", (object)panoStation.Name).
            WritePoint("position", new XYZ(panoStation.X, panoStation.Y, panoStation.Z)).EndObject();
        }
        return ToolDispatcher.TextResponse(json.EndArray().EndObject().ToString());
    }

    /// <summary>Show what the photo of a station sees of a point: the station
    /// asked for, or else the nearest one. The image goes with the answer,
    /// the text carries the numbers and the other stations nearby.</summary>
    public static PipeResponse ShowStationView(Document document, PipeRequest request)
    {
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // The target point is required as x, y and z. Distances below are measured in internal
        // units and converted to millimetres for output.
        XYZ at = Units.ToPoint(request.Need("x"), request.Need("y"), request.Need("z"));
        N note;
        List<PanoStation> stations = LoadStations(document, out note);
        // With no stations, the load note becomes the error, so it tells whether the stores were
        // empty or unreadable.
        if (stations.Count == 0)
            throw new V(note);

        N stationKey = request.Get("station");
        PanoStation near;
        if (stationKey != null)
        {
            // An explicit station is looked up by exact id, then by exact name ignoring case, then
            // by a name containing the key. For example, the key "north" finds "North 2" only when
            // no id or full name matched.
            near = stations.FirstOrDefault(p => p.Id == stationKey) ??
                   stations.FirstOrDefault(p => string.Equals(p.Name, stationKey, StringComparison.OrdinalIgnoreCase)) ??
                   stations.FirstOrDefault(p => p.Name != null && p.Name.IndexOf(stationKey, StringComparison.OrdinalIgnoreCase) >= 0) ??
                   throw new ArgumentException("No station " + stationKey + " (list_photo_stations).");
        }
        else
        {
            // Without a key, the station closest to the target is chosen. Ties keep store order
            // because OrderBy is stable.
            near = stations.OrderBy(p => new XYZ(p.X, p.Y, p.Z).DistanceTo(at)).First();
        }

        if (near.ImagePath == null || !File.Exists(near.ImagePath))
            throw new V("The photo of station " + near.Name + " is missing: " + near.ImagePath);
        // The image is reloaded only when the chosen station's path differs from the cached one.
        // Clearing first drops the reference to the old panorama before the new one is loaded.
        if (cachedImagePath != near.ImagePath)
        {
            cachedPanorama = null;
            cachedPanorama = QuateRix.Core.Panorama.Load(near.ImagePath);
            cachedImagePath = near.ImagePath;
        }

        int width = ToolDispatcher.PixelWidth(request);
        // Field of view is clamped to 10–120 with 60 as the default, so 150 becomes 120.
        double fov = Math.Max(10.0, Math.Min(120.0, request.Num("fov", 60.0)));
        int height;
        // PhotoLook renders at the requested width and returns through height the height it
        // produced, which the annotation and the pixel size in the answer both use.
        int[] pixels = PhotoLook.At(cachedPanorama, near, at.X, at.Y, at.Z, fov, width, out height);
        double distance = Units.ToMillimetres(new XYZ(near.X, near.Y, near.Z).DistanceTo(at));
        // The caption echoes the x, y and z strings exactly as sent, not the converted point.
        byte[] image = QuateRix.Core.PhotoPicture.Annotate(pixels, width, height,
            $"{near.Name}: looking at ({request.Get("x")}, {request.Get("y")}, {request.Get("z")}) " +
            $"from {distance:0} mm, fov {fov:0}");
        JsonWriter json = new JsonWriter().BeginObject((string)null)
            .WriteValue("station", (object)near.Name).WriteValue("stationId", (object)near.Id)
            .WritePoint("stationPosition", new XYZ(near.X, near.Y, near.Z))
            .WriteValue("distance", (object)Math.Round(distance))
            .WriteValue("fov", (object)fov).WriteValue("pixels", (object)new[] { width, height })
            .WriteValue("ms", (object)stopwatch.ElapsedMilliseconds)
            .BeginArray("otherStationsNearby");
        // Lists up to four other stations nearest the target, excluding the chosen one by
        // reference.
        foreach (PanoStation panoStation in stations.Where(p => (object)p != near)
            .OrderBy(p => new XYZ(p.X, p.Y, p.Z).DistanceTo(at)).Take(4))
        {
            json.BeginObject((string)null).WriteValue("name", (object)panoStation.Name).WriteValue("id", (object)panoStation.Id)
                .WriteValue("distance", (object)Math.Round(Units.ToMillimetres(new XYZ(panoStation.X, panoStation.Y, panoStation.Z).DistanceTo(at))))
                .EndObject();
        }
        json.EndArray()
            .WriteValue("note", (object)"The red cross is the target. A photo only shows what the station could see; something in front may hide the target.");
        // The JSON text and the saved JPEG travel together in one response.
        return new PipeResponse
        {
            Ok = true,
            Text = json.EndObject().ToString(),
            Images = new List<PipeImage>
            {
                ToolDispatcher.SaveImage(image, "image/jpeg", "photo_view")
            }
        };
    }

    /// <summary>
    /// Passes a transform's basis vectors to PanoFrame.FromPlacement as plain arrays of three.
    /// </summary>
    internal static double[] XyzToDoubles(XYZ xyz)
    {
        return new double[3] { xyz.X, xyz.Y, xyz.Z };
    }
}
