using Autodesk.Revit.DB;
using QuateRix.Protocol;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Bridge
{
    /// <summary>
    /// Pictures of the model itself (pointcloud or not), for the chat: "model_view"
    /// cuts a section box around a point in a 3D view (a temporary one, deleted after
    /// the export), hides the scan or the model as asked, and exports one picture of it.
    /// </summary>
    internal static class ModelViewPicture
    {
        public static PipeResponse RenderModelView(Document doc, PipeRequest req)
        {
            Stopwatch watch = Stopwatch.StartNew();
            XYZ center = Units.ToPoint(req.Need("x"), req.Need("y"), req.Need("z"));
            // Size is clamped to 500..100000 mm and used whole as the box edge, unlike the scan
            // tools, which halve theirs.
            double size = Units.ToFeet(Math.Max(500, Math.Min(100000, req.Num("size", 6000))));
            double azimuth = req.Num("azimuth", 225) * Math.PI / 180;
            // Elevation stops short of ±90 degrees so the eye never lines up with the vertical,
            // which would leave no up direction.
            double elevation = Math.Max(-89, Math.Min(89, req.Num("elevation", 30))) * Math.PI / 180;
            bool scanOn = req.Flag("scan", true), modelOn = req.Flag("model", true);
            string style = (req.Get("style") ?? "shaded").ToLowerInvariant();
            int pixels = ToolDispatcher.PixelWidth(req);
            ViewFamilyType viewType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional)
                ?? throw new InvalidOperationException("The model has no 3D view type.");
            string folder = Path.Combine(Path.GetTempPath(), "QuateRix", "export");
            Directory.CreateDirectory(folder);
            // The export folder is emptied first, because the exported file is then found by name
            // pattern. Files that cannot be deleted are skipped.
            foreach (string p in Directory.GetFiles(folder)) try { File.Delete(p); } catch { }
            // A time-of-day name keeps this picture's files and view name apart from earlier ones.
            string name = DateTime.Now.ToString("HHmmssfff");
            byte[] image;
            string how;

            // Everything in a group that is rolled back after the export.
            using (TransactionGroup group = new TransactionGroup(doc, "QuateRix picture"))
            {
                group.Start();
                ElementId viewId;
                using (Transaction t1 = new Transaction(doc, "QuateRix picture view"))
                {
                    t1.Start();
                    View3D view = View3D.CreateIsometric(doc, viewType.Id);
                    // Naming can fail, for example on a duplicate, and the view works without a
                    // name.
                    try { view.Name = "QuateRix picture " + name; } catch { }
                    prepareView(doc, view, center, size, azimuth, elevation, scanOn, modelOn, style, req.Has("top") ? Units.ToFeet(req.Need("top")) : (double?)null);
                    t1.Commit();
                    // The id is kept because the view object is not used again after the
                    // transaction. The export and the later delete go by id.
                    viewId = view.Id;
                }
                try
                {
                    image = exportView(doc, viewId, folder, name, pixels);
                    how = "exported inside a rolled-back transaction group";
                    // Rolling back the group removes the temporary view, so the picture leaves no
                    // Undo entry.
                    group.RollBack();
                }
                catch (Exception e) when (!(e is FileNotFoundException))
                {
                    // Revit refusing the export inside the group: keep the view for the export,
                    // then delete it (2 Undo entries).
                    Log.Write("model_view: export inside the group refused (" + e.Message + "), keeping the view for the export");
                    group.Assimilate();
                    // The view is deleted in its own transaction after the export (whether it
                    // worked or not), because assimilating the group already kept it in the model.
                    try { image = exportView(doc, viewId, folder, name, pixels); }
                    finally { using (Transaction t2 = new Transaction(doc, "QuateRix picture view removed")) { t2.Start(); doc.Delete(viewId); t2.Commit(); } }
                    how = "view made, exported, deleted (2 Undo entries)";
                }
            }

            // This is the same eye direction as in prepareView, recomputed only to report it.
            XYZ eye = new XYZ(Math.Cos(elevation) * Math.Cos(azimuth), Math.Cos(elevation) * Math.Sin(azimuth), Math.Sin(elevation));
            JsonWriter picNote = new JsonWriter();
            picNote.BeginObject(null);
            picNote.WritePoint("centre", center);
            picNote.WriteNumber("size", size);
            picNote.WriteValue("azimuth", req.Num("azimuth", 225));
            picNote.WriteValue("elevation", req.Num("elevation", 30));
            picNote.WriteValue("eyeDirection", new[] { Math.Round(eye.X, 3), Math.Round(eye.Y, 3), Math.Round(eye.Z, 3) });
            picNote.WriteValue("scan", scanOn);
            picNote.WriteValue("model", modelOn);
            picNote.WriteValue("style", style);
            picNote.WriteValue("how", how);
            picNote.WriteValue("ms", watch.ElapsedMilliseconds);
            picNote.EndObject();
            return new PipeResponse { Ok = true, Text = picNote.ToString(), Images = new List<PipeImage> { ToolDispatcher.SaveImage(image, "image/png", "model_view") } };
        }

        /// <summary>Orients the view at the centre, fits a square section box and applies scan/model display.</summary>
        static void prepareView(Document doc, View3D view, XYZ center, double size, double azimuth, double elevation, bool scanOn, bool modelOn, string style, double? sectionTopOverride = default)
        {
            XYZ eye = new XYZ(Math.Cos(elevation) * Math.Cos(azimuth), Math.Cos(elevation) * Math.Sin(azimuth), Math.Sin(elevation));
            XYZ forward = eye.Negate();
            // Vertical is projected off the view direction to give an up vector square to it. With
            // elevation clamped short of ±90 degrees, the Y fallback covers only a near-zero
            // length.
            XYZ up = XYZ.BasisZ - forward.Multiply(forward.DotProduct(XYZ.BasisZ));
            up = up.GetLength() < 1e-6 ? XYZ.BasisY : up.Normalize();
            // The eye is put twice the box size out along the eye direction, outside the section
            // box.
            view.SetOrientation(new ViewOrientation3D(center + eye.Multiply(size * 2), up, forward));
            XYZ cropHalf = new XYZ(size / 2, size / 2, size / 2);
            XYZ cropMax = center + cropHalf;
            // A given top lowers the lid of the section box, but only when it lies inside the box
            // and more than 100 millimetres above its bottom.
            if (sectionTopOverride.HasValue && sectionTopOverride.Value > center.Z - cropHalf.Z + Units.ToFeet(100) && sectionTopOverride.Value < cropMax.Z)
                cropMax = new XYZ(cropMax.X, cropMax.Y, sectionTopOverride.Value);
            view.SetSectionBox(new BoundingBoxXYZ { Min = center - cropHalf, Max = cropMax });
            view.DetailLevel = ViewDetailLevel.Fine;
            view.DisplayStyle = style == "hidden" ? DisplayStyle.HLR
                : style == "wireframe" ? DisplayStyle.Wireframe
                : style == "realistic" ? DisplayStyle.Realistic
                : DisplayStyle.ShadingWithEdges;
            // The point cloud category follows the scan switch, every other model category the model switch.
            foreach (Category c in doc.Settings.Categories)
                if (c.CategoryType == CategoryType.Model)
                {
                    bool pointCloudCat = Units.CategoryOf(c) == BuiltInCategory.OST_PointClouds;
                    bool off = pointCloudCat ? !scanOn : !modelOn;
                    try { if (off && view.CanCategoryBeHidden(c.Id)) view.SetCategoryHidden(c.Id, true); } catch { }
                }
            // The document is regenerated so the crop box reflects the new orientation before it
            // is read.
            doc.Regenerate();
            // The square box in view coordinates.
            BoundingBoxXYZ box = view.CropBox;
            Transform inverse = box.Transform.Inverse;
            double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
            for (int a = -1; a <= 1; a += 2)
                for (int b = -1; b <= 1; b += 2)
                    for (int c = -1; c <= 1; c += 2)
                    {
                        // All eight corners of the cube are projected into view coordinates. Their
                        // 2D extent is the smallest crop that shows the whole box from this angle.
                        XYZ p = inverse.OfPoint(center + new XYZ(a * size / 2, b * size / 2, c * size / 2));
                        minU = Math.Min(minU, p.X); minV = Math.Min(minV, p.Y);
                        maxU = Math.Max(maxU, p.X); maxV = Math.Max(maxV, p.Y);
                    }
            double margin = size * 0.03; // a small margin, so nothing sits on the picture's edge
            // Only the crop box's width and height are changed; its depth is kept.
            box.Min = new XYZ(minU - margin, minV - margin, box.Min.Z);
            box.Max = new XYZ(maxU + margin, maxV + margin, box.Max.Z);
            view.CropBox = box;
            view.CropBoxActive = true;
            view.CropBoxVisible = false;
        }

        /// <summary>Exports the view as a .png in its own folder; the exporter picks its own file name, so here the newest matching png there is (the folder was emptied before).</summary>
        static byte[] exportView(Document doc, ElementId viewId, string folder, string name, int pixels)
        {
            ImageExportOptions options = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews, FilePath = Path.Combine(folder, "quaterix-" + name),
                ZoomType = ZoomFitType.FitToPage, PixelSize = pixels, FitDirection = FitDirectionType.Horizontal,
                ImageResolution = ImageResolution.DPI_150,
                HLRandWFViewsFileType = ImageFileType.PNG, ShadowViewsFileType = ImageFileType.PNG
            };
            options.SetViewsAndSheets(new List<ElementId> { viewId });
            // The export writes into the folder itself. Only the file path stem is set here, and
            // the exporter may add a suffix, hence the wildcard search.
            doc.ExportImage(options);
            // A missing file raises FileNotFoundException. The caller lets that through instead of
            // falling back to keeping the view.
            string file = Directory.GetFiles(folder, "quaterix-" + name + "*.png").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                ?? throw new FileNotFoundException("Revit exported no picture (" + folder + ").");
            return File.ReadAllBytes(file);
        }
    }
}
