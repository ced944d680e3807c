/*
 * Turns Revit model geometry and point clouds into files. ElementMeshBuilder triangulates each
 * element's geometry into shared vertex, colour and index buffers, in metres relative to an
 * origin, and records each element's slice of those buffers; ExportMesh writes the buffers and
 * clears them for the next batch. PanoFrameFactory lists the point-cloud placements and the
 * internal origin as frames. PanoramaRenderer reads cloud points in three nested boxes around a
 * station and splats them into one depth buffer and one colour buffer shared across the boxes. It
 * then fills small holes and saves the buffers as an equirectangular JPEG.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using RevitBoard.Checks;
using RevitBoard.Ui;
using RevitBoard.Workspace;

namespace Cancellation
{
  /// <summary>Collects the triangulated geometry of the model elements, in metres around an
  /// origin, and writes it as a mesh file.</summary>
  internal sealed class ElementMeshBuilder
  {
    /// <summary>
    /// Revit stores lengths in feet, and multiplying by this gives metres: 1 ft = 0.3048 m.
    /// </summary>
    private const double FT = 0.3048;
    /// <summary>
    /// AddElement does not stop at this count; it only sets Full, which callers can check.
    /// </summary>
    private const int MaxVertices = 300000;

    private readonly Document doc;
    private readonly XYZ origin;
    private readonly Options opts;
    /// <summary>
    /// Cache of packed 0xRRGGBB colour and transparency per material id, filled by Material,
    /// including fallback results.
    /// </summary>
    private readonly Dictionary<ElementId, (int color, int transparency)> materials = new Dictionary<ElementId, (int, int)>();
    /// <summary>
    /// Flat x,y,z floats in metres, three per vertex; colors holds one entry per vertex and indices
    /// three absolute vertex numbers per triangle.
    /// </summary>
    private readonly List<float> verts = new List<float>();
    private readonly List<int> colors = new List<int>();
    private readonly List<int> indices = new List<int>();
    /// <summary>
    /// Each entry records an element's vertex and index slices (V0/VN, I0/IN) in the shared
    /// buffers.
    /// </summary>
    private readonly List<WsElement> elements = new List<WsElement>();

    public ElementMeshBuilder(Document doc, XYZ origin)
    {
      this.doc = doc;
      this.origin = origin;
      opts = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false, IncludeNonVisibleObjects = false };
    }

    public int Vertices { get { return verts.Count / 3; } }
    public bool Full { get { return Vertices >= MaxVertices; } }
    public bool Empty { get { return elements.Count == 0; } }

    /// <summary>The model centre used as origin: the median of the element centres, so far
    /// outliers do not pull it away.</summary>
    public static XYZ ComputeCentroid(Document doc)
    {
      // Each axis takes its own median, so the result need not be the centre of any single
      // element.
      List<double> xs = new List<double>(), ys = new List<double>(), zs = new List<double>();
      foreach (Element el in GetModelElements(doc))
      {
        BoundingBoxXYZ b = el.get_BoundingBox(null);
        if (b != null) { xs.Add((b.Min.X + b.Max.X) / 2); ys.Add((b.Min.Y + b.Max.Y) / 2); zs.Add((b.Min.Z + b.Max.Z) / 2); }
      }
      // With no bounding boxes at all the origin falls back to zero.
      if (xs.Count == 0) return XYZ.Zero;
      return new XYZ(Median(xs), Median(ys), Median(zs));
    }

    /// <summary>Model elements (links, imports, point clouds excluded).</summary>
    public static IEnumerable<Element> GetModelElements(Document doc)
    {
      return new FilteredElementCollector(doc).WhereElementIsNotElementType().WhereElementIsViewIndependent()
        .Where(delegate(Element e) { return IsGeometryCandidate(e); });
    }

    public static bool IsGeometryCandidate(Element el)
    {
      Category cat = el != null ? el.Category : null;
      if (cat == null || cat.CategoryType != CategoryType.Model) return false;
      if (el is PointCloudInstance || el is RevitLinkInstance || el is ImportInstance) return false;
      long bic = cat.Id.ToLong();
      // A few further model categories are excluded by their built-in id.
      return bic != -2000500 && bic != -2010001 && bic != -2000051
        && bic != -2001352 && bic != -2000301;
    }

    public void AddElement(Element el)
    {
      GeometryElement geo;
      try { geo = el.get_Geometry(opts); } catch { return; }
      if (geo == null) return;
      // The counts are taken before emitting so that the element's slice can be recorded
      // afterwards.
      int v0 = Vertices, i0 = indices.Count;
      var fallback = Colour(el);
      // An exception part-way through is swallowed, and whatever was emitted before it stays in
      // the buffers and in the slice.
      try { Emit(geo, Transform.Identity, fallback); } catch { }
      int nv = Vertices - v0;
      // An element that produced no vertices is not listed.
      if (nv == 0) return;
      elements.Add(new WsElement
      {
        Id = el.Id.ToLong(), Category = el.Category?.Name,
        Color = fallback.color, Transparency = fallback.transparancy,
        V0 = v0, VN = nv, I0 = i0, IN = indices.Count - i0
      });
    }

    private void Emit(GeometryElement geo, Transform t, (int color, int transparancy) fallback)
    {
      foreach (GeometryObject go in geo)
      {
        Solid solid = go as Solid;
        // Each face is triangulated on its own, so vertices along shared edges are repeated once
        // per face.
        if (solid != null && solid.Faces.Size > 0)
        {
          // Faces tell us their materials; triangulate per face.
          foreach (Face f in solid.Faces)
          {
            Mesh m;
            try { m = f.Triangulate(); } catch { continue; }
            if (m != null) AddMesh(m, t, Material(f.MaterialElementId, fallback).color);
          }
          continue;
        }
        Mesh mesh = go as Mesh;
        if (mesh != null) { AddMesh(mesh, t, Material(mesh.MaterialElementId, fallback).color); continue; }
        // Families etc.: nested geometry, nested transform.
        GeometryInstance inst = go as GeometryInstance;
        if (inst != null)
        {
          GeometryElement sym;
          try { sym = inst.GetSymbolGeometry(); } catch { continue; }
          // The instance transform is applied first and the outer one second, and the recursion
          // does the same for nested families.
          if (sym != null) Emit(sym, t.Multiply(inst.Transform), fallback);
        }
      }
    }

    private void AddMesh(Mesh m, Transform t, int color)
    {
      // Mesh-local triangle indices are shifted by this value; e.g. with 100 vertices already
      // stored, local index 2 becomes 102.
      int baseVertex = Vertices;
      foreach (XYZ p in m.Vertices)
      {
        // The origin is subtracted in feet before scaling, so the float coordinates stay small
        // near the origin.
        XYZ q = t.OfPoint(p) - origin;
        verts.Add((float)(q.X * FT)); verts.Add((float)(q.Y * FT)); verts.Add((float)(q.Z * FT));
        colors.Add(color);
      }
      for (int i = 0; i < m.NumTriangles; i++)
      {
        MeshTriangle tri = m.get_Triangle(i);
        indices.Add(baseVertex + (int)tri.get_Index(0));
        indices.Add(baseVertex + (int)tri.get_Index(1));
        indices.Add(baseVertex + (int)tri.get_Index(2));
      }
    }

    /// <summary>Element colour: its category's material, else its category colour, else a neutral grey.</summary>
    private (int color, int transparancy) Colour(Element el)
    {
      Material m = el.Category?.Material;
      // The category material is resolved with grey as the fallback if it has no valid colour.
      if (m != null) return Material(m.Id, (0xB4B4B4, 0));
      Color cc = el.Category?.LineColor;
      // Near-black line colours (channel sum 60 or less) fall through to grey; e.g. (255,128,0)
      // packs to 0xFF8000.
      if (cc != null && cc.IsValid && cc.Red + cc.Green + cc.Blue > 60) return (cc.Red << 16 | cc.Green << 8 | cc.Blue, 0);
      return (0xB4B4B4, 0); // grey
    }

    private (int color, int transparancy) Material(ElementId id, (int color, int transparancy) fallback)
    {
      // Invalid ids return the fallback and are not cached.
      if (id == null || id == ElementId.InvalidElementId) return fallback;
      // The cache is keyed by id alone, so a stored fallback is returned later even when a
      // different fallback is passed.
      if (materials.TryGetValue(id, out var cached)) return cached;
      var result = fallback;
      Material mat = doc.GetElement(id) as Material;
      if (mat != null && mat.Color != null && mat.Color.IsValid)
        result = (mat.Color.Red << 16 | mat.Color.Green << 8 | mat.Color.Blue, mat.Transparency);
      materials[id] = result;
      return result;
    }

    /// <summary>Writes the mesh file, returns its message and starts over.</summary>
    public WsMessage ExportMesh(string file)
    {
      // Because the buffers are cleared after writing, the next export starts its vertex and index
      // offsets again at zero.
      WsFiles.WriteMesh(file, verts, colors, indices);
      var msg = new WsMessage { Type = "mesh", File = file, VertexCount = Vertices, IndexCount = indices.Count, Elements = elements.ToList() };
      verts.Clear(); colors.Clear(); indices.Clear(); elements.Clear();
      return msg;
    }

    internal static double Median(List<double> v)
    {
      // This sorts the caller's list in place and takes the upper middle; e.g. {3,1,4,2} becomes
      // {1,2,3,4} and gives 3. An empty list would throw, which ComputeCentroid avoids by checking
      // the count.
      v.Sort(); return v[v.Count / 2];
    }
  }

  internal static class ElementIdExtensions
  {
    public static long ToLong(this ElementId id) { return id.IntegerValue; }
    /// <summary>
    /// The value is cast to int before the id is built.
    /// </summary>
    public static ElementId ToElementId(this long v) { return new ElementId((int)v); }
  }

  /// <summary>Lists the frames a 360° picture can be placed in: the placement of each point
  /// cloud and the model's internal origin.</summary>
  internal static class PanoFrameFactory
  {
    internal static List<PanoFrame> CollectPanoFrames(Document doc)
    {
      var list = new List<PanoFrame>();
      // A null document gives an empty list, without even the internal-origin frame.
      if (doc == null) return list;
      foreach (PointCloudInstance pc in new FilteredElementCollector(doc).OfClass(typeof(PointCloudInstance)).Cast<PointCloudInstance>())
      {
        if (CloudChecks.IsDeviationMap(doc, pc)) continue;
        Transform t = pc.GetTransform();
        list.Add(CreateFrame(pc.Id.ToString(), "As the point cloud \"" + pc.Name + "\"", t.BasisX, t.BasisY, t.BasisZ, t.Origin));
      }
      // The internal-origin frame is always appended last and carries no placement values.
      list.Add(new PanoFrame { Id = "internal", Name = "The model's internal origin" });
      return list;
    }

    internal static PanoFrame CreateFrame(string id, string name, XYZ bx, XYZ by, XYZ bz, XYZ p)
    {
      double scale = 0;
      PanoFrame f = PanoFrame.FromPlacement(id, name,
        new double[] { bx.X, bx.Y, bx.Z }, new double[] { by.X, by.Y, by.Z }, new double[] { bz.X, bz.Y, bz.Z },
        p.X, p.Y, p.Z, out scale);
      // The scale comes out of FromPlacement and is only logged when it differs from 1 by more
      // than 1e-6.
      if (Math.Abs(scale - 1) > 1e-6) Log.Write(string.Format("360 view: {0} placement scaled {1:0.#####} (taken out)", name, scale));
      return f;
    }
  }

  /// <summary>Renders the 360° picture of a station: the point clouds seen in every direction
  /// from the station, as a spherical (equirectangular) JPEG in the station's axes (longitude 0
  /// on its X axis, as the Workspace wraps a station's picture). Points are rasterised with a
  /// depth test (the near one wins), each spread by its angular size at its distance;
  /// anything no point reaches is "no data".</summary>
  internal static class PanoramaRenderer
  {
    /// <summary>
    /// The 2:1 size covers 360° by 180°, about 0.088° per pixel.
    /// </summary>
    private const int W = 4096, H = 2048;
    private const double FT = 0.3048;

    public static string RenderPanorama(Document doc, XYZ station, XYZ xAxis, XYZ zAxis, string file, out string stats)
    {
      stats = null;
      var sw = Stopwatch.StartNew();
      // all point clouds of the project except deviation maps
      var clouds = new FilteredElementCollector(doc).OfClass(typeof(PointCloudInstance)).Cast<PointCloudInstance>()
        .Where(delegate(PointCloudInstance p) { return !CloudChecks.IsDeviationMap(doc, p); }).ToList();
      if (clouds.Count == 0) return "The model has no point cloud to draw the 360 picture from.";

      // three ranges around the station, each with its own point spacing and point budget
      (double metres, double sin, int cap)[] ranges = { (2.5, 0.004, 2500000), (8d, 0.012, 2500000), (25d, 0.04, 2000000) };
      // float.MaxValue marks a pixel with no data, and both buffers persist across the three
      // ranges.
      var distance = new float[W * H];
      for (int i = 0; i < distance.Length; i++) distance[i] = float.MaxValue;
      var colour = new int[W * H];
      int points = 0;
      foreach (var range in ranges)
      {
        // The half-width is converted to feet; e.g. 2.5 m is about 8.2 ft.
        var half = new XYZ(range.metres, range.metres, range.metres) / FT;
        var v = new List<double>(); var c = new List<int>();
        // The cap is split evenly over the clouds with a floor of 100000; e.g. 2500000 over 4
        // clouds gives 625000 each, while over 40 clouds the 62500 is raised to 100000.
        int budget = Math.Max(100000, range.cap / clouds.Count);
        foreach (PointCloudInstance pc in clouds)
        {
          BoundingBoxXYZ b = pc.get_BoundingBox(null);
          if (b == null) continue;
          var a = new XYZ(Math.Max(b.Min.X, station.X - half.X), Math.Max(b.Min.Y, station.Y - half.Y), Math.Max(b.Min.Z, station.Z - half.Z));
          var bb = new XYZ(Math.Min(b.Max.X, station.X + half.X), Math.Min(b.Max.Y, station.Y + half.Y), Math.Min(b.Max.Z, station.Z + half.Z));
          // The cloud's box is clipped to the station box, and a cloud with an empty intersection
          // is skipped.
          if (a.X >= bb.X || a.Y >= bb.Y || a.Z >= bb.Z) continue;
          CloudChecks.ReadPointsInSlices(pc, a, bb, null, range.sin / FT, budget, v, c);
        }
        points += c.Count;
        Rasterise(station, xAxis, zAxis, v, c, range.sin, distance, colour);
      }
      int hot = Fill(distance, colour);
      if (points == 0) return "No point of the point cloud near this station (is the right point cloud loaded in Revit?).";

      Directory.CreateDirectory(Path.GetDirectoryName(file));
      // Bgr32 uses 4 bytes per pixel, so the stride is W*4; a little-endian 0xRRGGBB int lays out
      // as B, G, R, unused.
      var bmp = BitmapSource.Create(W, H, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, colour, W * 4);
      var enc = new JpegBitmapEncoder { QualityLevel = 88 };
      enc.Frames.Add(BitmapFrame.Create(bmp));
      // write to a temporary file and swap it in only when done
      string tmp = file + ".tmp";
      using (var stream = File.Create(tmp)) enc.Save(stream);
      // The old file is deleted first because File.Move throws if the target exists.
      if (File.Exists(file)) File.Delete(file);
      File.Move(tmp, file);
      stats = string.Format("{0} points, {1:0.#} % of the picture without points, {2:0.0} s", points, 100.0 * hot / (W * H), sw.ElapsedMilliseconds / 1000.0);
      return null;
    }

    /// <summary>Splats the points to the picture by angle and keeps, per picture pixel, the nearest one.</summary>
    private static void Rasterise(XYZ station, XYZ xAxis, XYZ zAxis, List<double> v, List<int> c, double sin, float[] distance, int[] colour)
    {
      const double PixelsPerRadian = W / (2 * Math.PI);
      // With orthonormal x and z axes, z × x gives the y axis of a right-handed frame.
      XYZ yAxis = zAxis.CrossProduct(xAxis);
      for (int i = 0, n = c.Count; i < n; i++)
      {
        XYZ offset = (new XYZ(v[3 * i], v[3 * i + 1], v[3 * i + 2]) - station) * FT;
        double sx = offset.DotProduct(xAxis), sy = offset.DotProduct(yAxis), sz = offset.DotProduct(zAxis);
        double d = Math.Sqrt(sx * sx + sy * sy + sz * sz);
        // Points within 0.25 m of the station are dropped.
        if (d < 0.25) continue;
        double az = Math.Atan2(sy, sx), el = Math.Asin(Math.Max(-1, Math.Min(1, sz / d)));
        // Longitude 0 (the X axis) lands in the middle column and +Y turns left; e.g. az = π/2
        // gives column 1024.
        int px = (int)((0.5 - az / (2 * Math.PI)) * W);
        // Elevation 0 lands on row 1024, and straight up is row 0.
        int py = (int)((0.5 - el / Math.PI) * H);
        // The angular size of the spacing is converted to pixels; e.g. spacing 0.004 at 1 m gives
        // 1.3·0.004·651.9 ≈ 3.4 px, so ry = 1.
        double size = 1.3 * sin / d * PixelsPerRadian;
        int ry = Math.Max(0, Math.Min(6, (int)(size / 2)));
        // Columns get narrower in angle toward the poles, so the horizontal radius is divided by
        // cos(el), with cos clamped at 0.05 and the radius capped at 24.
        int rx = Math.Max(0, Math.Min(24, (int)(size / 2 / Math.Max(0.05, Math.Cos(el)))));
        float dist = (float)d;
        int col = c[i];
        for (int y = py - ry; y <= py + ry; y++)
        {
          if (y < 0 || y >= H) continue;
          int row = y * W;
          for (int x = px - rx; x <= px + rx; x++)
          {
            // The column wraps across the seam; e.g. x = -2 becomes 4094.
            int xx = (x % W + W) % W;
            int k = row + xx;
            // Only a strictly nearer point replaces a pixel, so on a tie the first point drawn
            // stays.
            if (dist < distance[k]) { distance[k] = dist; colour[k] = col; }
          }
        }
      }
    }

    /// <summary>Fills the picture's holes, in up to four passes, with the average colour of
    /// at least three known neighbours. Returns the number of pixels left without data.</summary>
    private static int Fill(float[] distance, int[] colour)
    {
      for (int pass = 0; pass < 4; pass++)
      {
        // Fills are collected and applied only after the scan, so each pass sees just the pixels
        // known at its start.
        var filled = new List<(int i, int argb)>();
        for (int y = 0; y < H; y++)
          for (int x = 0; x < W; x++)
          {
            int i = y * W + x;
            if (distance[i] != float.MaxValue) continue;
            int sr = 0, sg = 0, sb = 0, n = 0;
            for (int dy = -1; dy <= 1; dy++)
            {
              int yy = y + dy;
              if (yy < 0 || yy >= H) continue;
              for (int dx = -1; dx <= 1; dx++)
              {
                // Columns wrap around the seam but rows stop at the top and bottom edges.
                int j = yy * W + (x + dx + W) % W;
                if (distance[j] == float.MaxValue) continue;
                int argb = colour[j];
                sr += (argb >> 16) & 255; sg += (argb >> 8) & 255; sb += argb & 255; n++;
              }
            }
            // Each channel is averaged with integer division.
            if (n >= 3) filled.Add((i, (sr / n) << 16 | (sg / n) << 8 | (sb / n)));
          }
        if (filled.Count == 0) break;
        // 1e9 is not MaxValue, so filled pixels count as data in later passes and the holes shrink
        // by about one ring per pass.
        foreach (var f in filled) { distance[f.i] = 1e9f; colour[f.i] = f.argb; }
      }
      int hot = 0;
      for (int i = 0; i < distance.Length; i++)
        if (distance[i] == float.MaxValue) { colour[i] = 0x404040; hot++; } // no data: dark grey
      return hot;
    }
  }
}
