using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;

namespace Accounts
{
    /// <summary>
    /// The 3-D preview of the fitting tools, like DimPointServer and MoveArrowServer: draws the scan
    /// points a fit reads (small crosses) and the fitted line into the 3-D views of its document
    /// through DirectContext3D, until it is closed.
    /// </summary>
    internal sealed partial class SurfacePreview : IDirectContext3DServer
    {
        private static readonly Guid ServerId = new Guid("B3A1F0C4-6E2D-4C8B-9F17-2D5E8A4C7B31");
        private static readonly ColorWithTransparency PointColor = new ColorWithTransparency(0, 150, 230, 0);
        private static readonly ColorWithTransparency LineColor = new ColorWithTransparency(230, 90, 0, 0);

        private readonly Document document;
        private readonly object syncRoot = new object();
        private readonly PrimitiveDrawer drawer = new PrimitiveDrawer();
        private List<(XYZ Point, ColorWithTransparency Color)> points = new List<(XYZ Point, ColorWithTransparency Color)>();
        private List<XYZ> line = new List<XYZ>();
        /// <summary>Set by every change, so the next redraw rebuilds the buffers.</summary>
        private bool changed;

        private SurfacePreview(Document document)
        {
            this.document = document;
        }

        /// <summary>Registers and activates the preview for the document; throws when Revit has no DirectContext3D service.</summary>
        public static SurfacePreview Open(Document document)
        {
            MultiServerService service = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService) as MultiServerService
                ?? throw new InvalidOperationException("Revit's DirectContext3D service is not available.");
            SurfacePreview preview = new SurfacePreview(document);
            service.AddServer(preview);
            // The active list is read, extended and written back, so the servers already active stay active.
            IList<Guid> active = service.GetActiveServerIds();
            active.Add(ServerId);
            service.SetActiveServers(active);
            return preview;
        }

        public void Close()
        {
            (ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService) as MultiServerService)?.RemoveServer(ServerId);
            lock (syncRoot)
                drawer.Dispose();
        }

        /// <summary>The preview draws only when the view is redrawn.</summary>
        public static void Refresh(UIDocument uidoc)
        {
            uidoc.RefreshActiveView();
        }

        /// <summary>The scan points shown, the line through the fitted points (none when null), and points drawn in their own colours (none when null).</summary>
        public void SetPoints(List<XYZ> scanPoints, List<XYZ> linePoints, IEnumerable<(XYZ, ColorWithTransparency)> colouredPoints = null)
        {
            lock (syncRoot)
            {
                points = (scanPoints ?? new List<XYZ>()).Select(point => (point, PointColor)).Concat(colouredPoints ?? []).ToList();
                line = linePoints ?? new List<XYZ>();
                changed = true;
            }
        }

        public Guid GetServerId() { return ServerId; }
        public ExternalServiceId GetServiceId() { return ExternalServices.BuiltInExternalServices.DirectContext3DService; }
        public string GetName() { return "TormeTia: fit preview"; }
        public string GetDescription() { return "Shows the scan points a fit reads and the fitted line."; }
        public string GetVendorId() { return "TORMETIA"; }
        public string GetApplicationId() { return ""; }
        public string GetSourceId() { return ""; }
        public bool UsesHandles() { return false; }
        public bool UseInTransparentPass(View view) { return false; }

        public bool CanExecute(View view)
        {
            lock (syncRoot)
                return view is View3D && view.Document == document && (points.Count > 0 || line.Count > 1);
        }

        public Outline GetBoundingBox(View view)
        {
            lock (syncRoot)
            {
                List<XYZ> all = points.Select(point => point.Point).Concat(line).ToList();
                if (all.Count == 0)
                    return null;
                return new Outline(new XYZ(all.Min(p => p.X), all.Min(p => p.Y), all.Min(p => p.Z)), new XYZ(all.Max(p => p.X), all.Max(p => p.Y), all.Max(p => p.Z)));
            }
        }

        public void RenderScene(View view, DisplayStyle displayStyle)
        {
            lock (syncRoot)
            {
                if (changed || !drawer.IsReady())
                {
                    // Each scan point is a cross of three 10 mm strokes; the line joins its points in order.
                    double arm = 5 / 304.8;
                    List<XYZ> vertices = new List<XYZ>();
                    List<ColorWithTransparency> colors = new List<ColorWithTransparency>();
                    List<int> indices = new List<int>();
                    foreach ((XYZ point, ColorWithTransparency color) in points)
                        foreach (XYZ axis in new[] { XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ })
                        {
                            indices.Add(vertices.Count);
                            indices.Add(vertices.Count + 1);
                            vertices.Add(point - axis * arm);
                            vertices.Add(point + axis * arm);
                            colors.Add(color);
                            colors.Add(color);
                        }
                    for (int i = 0; i + 1 < line.Count; i++)
                    {
                        indices.Add(vertices.Count);
                        indices.Add(vertices.Count + 1);
                        vertices.Add(line[i]);
                        vertices.Add(line[i + 1]);
                        colors.Add(LineColor);
                        colors.Add(LineColor);
                    }
                    drawer.DrawLines(vertices, indices.ToArray(), colors);
                    changed = false;
                }
                drawer.Draw();
            }
        }
    }
}
