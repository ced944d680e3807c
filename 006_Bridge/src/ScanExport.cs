/*
 * Two model tools for scan data. MakeMesh reads an OBJ file into named face groups and turns each
 * group into a DirectShape inside one transaction. For each group it reports whether Revit built a
 * solid, a shell or a mesh, and how many open edges the input faces have. ExportPoints collects
 * points inside an axis-aligned box through SectionScanner and writes them as raw float32 triples
 * in millimetres. ReadObj, OpenEdges, Coordinate and OutputPath are the helpers these two rely on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using QuateRix.Protocol;

namespace Bridge;

/// <summary>Exports the model's points inside a box and turns OBJ meshes of the scan into
/// model objects that Revit keeps (name + comment)
/// </summary>
static class ScanExport
{
   /// <summary>
   /// One 'o' or 'g' group of the OBJ file: its name and its faces, each face a list of model
   /// points.
   /// </summary>
   private sealed class ObjMesh { public string Name; public List<IList<XYZ>> Faces = []; }

   /// <summary>
   /// Request keys are file (required), category (default Generic Models) and comment. Every group
   /// is built in one transaction, so a refused commit keeps none of them.
   /// </summary>
   public static PipeResponse MakeMesh(Document doc, PipeRequest x)
   {
      var sw = Stopwatch.StartNew();
      string path = x.Get("file") ?? throw new ArgumentException("'file' (an .obj path) is required");
      if (!File.Exists(path)) throw new ArgumentException("no file " + path);
      var meshes = ReadObj(path);
      // ReadObj has already dropped empty groups, so a zero count means the file has no faces at
      // all.
      if (meshes.Count == 0) throw new ArgumentException(path + " has no triangles");
      var category = new ElementId(CategoryIds.A(x.Get("category") ?? "Generic Models"));
      string comment = x.Get("comment");
      var made = new JsonWriter().BeginObject(null).BeginArray("made");
      using var t = new Transaction(doc, "QuateRix make mesh");
      t.Start();
      foreach (var m in meshes)
      {
         // Revit is asked for a solid first and falls back to a mesh, so triangle sets that don't
         // close still give geometry.
         var tsb = new TessellatedShapeBuilder { Target = TessellatedShapeBuilderTarget.Solid, Fallback = TessellatedShapeBuilderFallback.Mesh };
         // All faces of the group go into one face set; true marks that set as meant to be a
         // solid.
         tsb.OpenConnectedFaceSet(true);
         foreach (var tri in m.Faces) tsb.AddFace(new TessellatedFace(tri, ElementId.InvalidElementId));
         tsb.CloseConnectedFaceSet();
         tsb.Build();
         var built = tsb.GetBuildResult();
         var objects = built.GetGeometricalObjects();
         // A group Revit can't build is listed with a null id and skipped, and the remaining
         // groups are still built.
         if (built.Outcome == TessellatedShapeBuilderOutcome.Nothing || objects.Count == 0)
         {
            made.BeginObject(null).WriteValue("name", m.Name).WriteValue("id", null).WriteValue("note", "Revit made nothing from these triangles").EndObject();
            continue;
         }
         var ds = DirectShape.CreateElement(doc, category);
         // The group name is stored as the shape's application data id and also as its element
         // name.
         ds.ApplicationId = "QuateRix"; ds.ApplicationDataId = m.Name;
         ds.SetShape(objects);
         ds.SetName(m.Name);
         var remark = ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
         // The comment is written only where the parameter exists and is writable; with no comment
         // in the request, a default text is used.
         if (remark != null && !remark.IsReadOnly)
            remark.Set(string.IsNullOrWhiteSpace(comment) ? "QuateRix mesh from the scan" : comment);
         // TessellatedSolid is reported as solid, Closed as shell (open), and every other outcome
         // as mesh.
         string kind = built.Outcome == TessellatedShapeBuilderOutcome.TessellatedSolid ? "solid"
            : built.Outcome == TessellatedShapeBuilderOutcome.Closed ? "shell (open)" : "mesh";
         // Open edges are counted on the input faces, not on the geometry Revit built.
         int open = OpenEdges(m.Faces);
         made.BeginObject(null).WriteValue("name", m.Name).WriteValue("id", Units.ElementIdValue(ds.Id))
            .WriteValue("triangles", m.Faces.Count).WriteValue("kind", kind).WriteValue("openEdges", open).WriteValue("closed", open == 0);
         if (open > 0) made.WriteValue("note", open + " open edges: the surface has holes. Close it (cap the unseen faces flat at their measured planes, mark them est), delete this one and make it again: no object may be left with holes.");
         made.EndObject();
         Log.Write($"make_mesh: {m.Name} id {Units.ElementIdValue(ds.Id)}, {m.Faces.Count} triangles, {built.Outcome}, {open} open edges");
      }
      // The commit status is checked after the loop; a refused commit throws, and no JSON is
      // returned.
      if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit refused the meshes.");
      made.EndArray().WriteValue("ms", sw.ElapsedMilliseconds);
      return ToolDispatcher.TextResponse(made.EndObject().ToString());
   }

   /// <summary>Undirected edges used by one triangle only: zero means no holes</summary>
   private static int OpenEdges(List<IList<XYZ>> tris)
   {
      // Each key holds an edge's two quantized end points, lower point first, so edges A-B and B-A
      // share one entry.
      var edges = new Dictionary<(long, long, long, long, long, long), int>();
      // Points are quantized to 0.01 mm: 1000.004 mm and 1000.0049 mm both round to 100000, so
      // nearly equal vertices of neighbouring faces still match.
      static (long, long, long) q(XYZ p) => ((long)Math.Round(Units.ToMillimetres(p.X) * 100), (long)Math.Round(Units.ToMillimetres(p.Y) * 100), (long)Math.Round(Units.ToMillimetres(p.Z) * 100));
      foreach (var tri in tris)
         for (int i = 0; i < tri.Count; i++)
         {
            // The modulo closes the polygon: a triangle gives the edges 0-1, 1-2 and 2-0.
            var a = q(tri[i]); var b = q(tri[(i + 1) % tri.Count]);
            var key = a.CompareTo(b) <= 0 ? (a.Item1, a.Item2, a.Item3, b.Item1, b.Item2, b.Item3) : (b.Item1, b.Item2, b.Item3, a.Item1, a.Item2, a.Item3);
            edges[key] = edges.TryGetValue(key, out int n) ? n + 1 : 1;
         }
      // An edge used by exactly one face borders a hole; edges shared by two or more faces are not
      // counted.
      return edges.Values.Count(n => n == 1);
   }

   /// <summary>
   /// Only v, o, g and f records are read, and other records are passed over. The vertex list is
   /// shared by all groups because OBJ indices count across the whole file.
   /// </summary>
   private static List<ObjMesh> ReadObj(string path)
   {
      var verts = new List<XYZ>();
      var meshes = new List<ObjMesh>();
      ObjMesh cur = null;
      int line = 0;
      foreach (string raw in File.ReadLines(path))
      {
         line++;
         string s = raw.Trim();
         // Blank lines, one-character lines and comment lines are skipped, so the split below
         // always has at least one field.
         if (s.Length < 2 || s[0] == '#') continue;
         var f = s.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
         // Vertex coordinates go through Units.ToPoint, the same conversion the other tools use
         // for typed coordinates.
         if (f[0] == "v" && f.Length >= 4) verts.Add(Units.ToPoint(Coordinate(f[1], line), Coordinate(f[2], line), Coordinate(f[3], line)));
         else if (f[0] == "o" || f[0] == "g") meshes.Add(cur = new ObjMesh { Name = s[1..].Trim() });
         else if (f[0] == "f" && f.Length >= 4)
         {
            // Faces that come before any o or g line go into a group named after the file.
            if (cur == null) meshes.Add(cur = new ObjMesh { Name = Path.GetFileNameWithoutExtension(path) });
            var tri = new List<XYZ>();
            for (int i = 1; i < f.Length; i++)
            {
               // Only the vertex index is used; texture and normal indices after '/' are ignored.
               int v = int.Parse(f[i].Split('/')[0], CultureInfo.InvariantCulture);
               // For example, with 10 vertices read so far, -1 gives index 9 (the last vertex) and
               // 1 gives index 0.
               v = v < 0 ? verts.Count + v : v - 1; // OBJ counts from 1; negative counts from the end
               if (v < 0 || v >= verts.Count) throw new ArgumentException($"line {line}: vertex {f[i]} does not exist");
               tri.Add(verts[v]);
            }
            // Faces with more than three vertices are kept as one polygon and are not split into
            // triangles.
            cur.Faces.Add(tri);
         }
      }
      // Groups with no faces, such as an o line followed only by vertices, are dropped.
      meshes.RemoveAll(m => m.Faces.Count == 0);
      foreach (var m in meshes) if (string.IsNullOrWhiteSpace(m.Name)) m.Name = "QuateRix mesh";
      return meshes;
   }

   /// <summary>
   /// Request keys are file and minX through maxZ, with spacing clamped to 1..100 mm (default 8)
   /// and maxPoints clamped to 1,000..4,000,000 (default 2,000,000).
   /// </summary>
   public static PipeResponse ExportPoints(Document doc, PipeRequest x)
   {
      var sw = Stopwatch.StartNew();
      string path = OutputPath(x.Get("file"), ".f32");
      var min = Units.ToPoint(x.Need("minX"), x.Need("minY"), x.Need("minZ"));
      var max = Units.ToPoint(x.Need("maxX"), x.Need("maxY"), x.Need("maxZ"));
      if (max.X <= min.X || max.Y <= min.Y || max.Z <= min.Z)
         throw new ArgumentException("the box max must be above its min");
      // For example, a spacing of 0.5 becomes 1 and a spacing of 250 becomes 100.
      double s = Math.Max(1, Math.Min(100, x.Num("spacing", 8)));
      int cap = (int)Math.Max(1000, Math.Min(4_000_000, x.Num("maxPoints", 2_000_000)));
      var points = SectionScanner.CollectPoints(doc, min, max, s, cap);
      // BinaryWriter writes little-endian floats, 12 bytes per point with no header, so the point
      // count appears only in the response.
      using (var writer = new BinaryWriter(File.Create(path)))
      {
         foreach (var p in points)
         {
            writer.Write((float)Units.ToMillimetres(p.X));
            writer.Write((float)Units.ToMillimetres(p.Y));
            writer.Write((float)Units.ToMillimetres(p.Z));
         }
      }
      Log.Write($"export_points: {points.Count} points, spacing {s} mm -> {path}, {sw.ElapsedMilliseconds} ms");
      // capped becomes true once the count reaches 98% of the cap, for example 1,960,000 points
      // with the default cap.
      return ToolDispatcher.TextResponse(new JsonWriter().BeginObject(null).WriteValue("file", path).WriteValue("points", points.Count)
         .WriteValue("format", "float32 x y z (mm, model frame), little endian").WriteValue("capped", points.Count >= cap * 0.98).WriteValue("ms", sw.ElapsedMilliseconds).EndObject().ToString());
   }

   private static double Coordinate(string text, int line)
   {
      // NumberStyles.Float accepts exponent forms such as 1.5e3, and the invariant culture fixes
      // '.' as the decimal point.
      if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
         throw new ArgumentException($"line {line}: '{text}' is not a number");
      return value;
   }

   /// <summary>
   /// With no file given, the name is built from the local time to the second in a folder under the
   /// temp path; otherwise the given path is resolved to a full one.
   /// </summary>
   private static string OutputPath(string file, string extension)
   {
      if (string.IsNullOrWhiteSpace(file))
      {
         string dir = Path.Combine(Path.GetTempPath(), "TormeTia", "AI");
         Directory.CreateDirectory(dir);
         return Path.Combine(dir, "points-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + extension);
      }
      string full = Path.GetFullPath(file);
      // Missing folders are created so that File.Create can open the file.
      Directory.CreateDirectory(Path.GetDirectoryName(full));
      return full;
   }
}
