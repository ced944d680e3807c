/*
 * Builds a scan section picture: it reads a plan or elevation slice from the request, turns it
 * into a box in a slice basis, draws each point cloud's points from that box onto a SlicePicture,
 * and then optionally adds model outlines through SliceBuilder. The basis, the box corners sLow
 * and sHigh, and the picture are shared by the point pass and the model pass, so both draw in the
 * same u, v frame. The result is JSON text with the image's world corners, view direction, counts
 * and the ids of the elements that were drawn, plus the PNG.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using QuateRix.Core;
using QuateRix.Protocol;

namespace Bridge;

/// <summary>
/// <c>scan_section</c>: a picture of the point clouds cut by a horizontal (plan) or vertical (elevation) slice of the
/// given thickness, with the model's outlines drawn over it. No view is created: the result goes back as pipe text and
/// a PNG image.
/// </summary>
internal static class SectionExporter
{
    private const int PointBudget = 2000000;

    public static PipeResponse BuildSectionResponse(Document doc, PipeRequest request)
    {
        Stopwatch watch = Stopwatch.StartNew();
        // A missing mode means plan; any value other than plan or elevation after lower-casing is
        // refused below.
        string mode = (request.Get("mode") ?? "plan").ToLowerInvariant();
        // The thickness is clamped to 5–2000 mm (default 100) before it is turned into feet, so
        // the box is never empty or unbounded across the slice.
        double thickness = Units.ToFeet(Math.Max(5, Math.Min(2000, request.Num("thickness", 100))));
        int width = ToolDispatcher.PixelWidth(request);

        XYZ centre, axisU, axisV, axisN;
        double uMin, uMax, vMin, vMax;
        SlicePicture picture = new SlicePicture { Width = width, Labels = request.Flag("labels", true) };
        if (mode == "plan")
        {
            // The square is clamped to 500–60000 mm (default 6000) and centred on the given point,
            // so u and v each run from -size/2 to +size/2.
            double size = Units.ToFeet(Math.Max(500, Math.Min(60000, request.Num("size", 6000))));
            centre = Units.ToPoint(request.Need("x"), request.Need("y"), request.Need("z"));
            axisU = XYZ.BasisX; axisV = XYZ.BasisY; axisN = XYZ.BasisZ;
            uMin = -size / 2; uMax = size / 2; vMin = -size / 2; vMax = size / 2;
            double cx = Units.ToMillimetres(centre.X), cy = Units.ToMillimetres(centre.Y);
            picture.ULabel = "X"; picture.VLabel = "Y"; picture.UValue = u => cx + u; picture.VValue = v => cy + v;
            picture.Title = "Plan slice at Z " + Units.ToMillimetres(centre.Z).ToString("0") + " mm (thickness "
                + Units.ToMillimetres(thickness).ToString("0") + "), centre X " + cx.ToString("0") + " Y " + cy.ToString("0");
        }
        else if (mode == "elevation")
        {
            // Both ends are taken at height 0; the vertical range comes only from zMin and zMax.
            XYZ p1 = Units.ToPoint(request.Need("x1"), request.Need("y1"), 0);
            XYZ p2 = Units.ToPoint(request.Need("x2"), request.Need("y2"), 0);
            double along = p1.DistanceTo(p2);
            if (along < Units.ToFeet(100))
                throw new ArgumentException("The line must be at least 100 mm long.");
            double zMin = Units.ToFeet(request.Need("zMin")), zMax = Units.ToFeet(request.Need("zMax"));
            if (zMax - zMin < Units.ToFeet(100))
                throw new ArgumentException("zMax must be at least 100 mm above zMin.");
            centre = p1;
            axisU = (p2 - p1).Normalize();
            axisV = XYZ.BasisZ;
            // Z × U is horizontal and lies to the left of the line (for U = +X it is +Y), so the
            // slice looks towards that side, as the title says.
            axisN = XYZ.BasisZ.CrossProduct(axisU);
            uMin = 0; uMax = along; vMin = zMin; vMax = zMax;
            picture.ULabel = "along"; picture.VLabel = "Z";
            picture.Title = "Elevation slice along (" + request.Get("x1") + ", " + request.Get("y1") + ") -> ("
                + request.Get("x2") + ", " + request.Get("y2") + "), looking left of the line (thickness "
                + Units.ToMillimetres(thickness).ToString("0") + ")";
        }
        else throw new ArgumentException("mode must be plan or elevation");
        // The picture's ranges are in millimetres, while uMin…vMax stay in feet for the Revit box.
        picture.UMin = Units.ToMillimetres(uMin); picture.UMax = Units.ToMillimetres(uMax);
        picture.VMin = Units.ToMillimetres(vMin); picture.VMax = Units.ToMillimetres(vMax);
        // Height is checked only after the ranges are set, because the ranges are what give the
        // picture its height.
        if (picture.Height > 2400)
            throw new ArgumentException("The picture would be " + width + " x " + picture.Height
                + " px: make the area less tall or use fewer pixels.");

        Transform basis = Transform.Identity;
        basis.Origin = centre; basis.BasisX = axisU; basis.BasisY = axisV; basis.BasisZ = axisN;
        XYZ sLow = new XYZ(uMin, vMin, -thickness / 2), sHigh = new XYZ(uMax, vMax, thickness / 2);
        // Feet per pixel along u. For example, 6000 mm over 1000 px is 6 mm a pixel, so the point
        // spacing becomes max(2 mm, 4.2 mm) = 4.2 mm.
        double depth = (uMax - uMin) / width;
        double occlusion = Math.Max(Units.ToFeet(2), depth * 0.7);
        bool byDepth = (request.Get("color") ?? "scan") == "depth";
        // The viewer looks down in plan and along +N in elevation, so in both modes the nearer
        // side of the slab is the low-N side in elevation and the top in plan.
        XYZ viewDirection = (mode == "plan" ? axisN.Negate() : axisN);

        int clouds = 0, points = 0;
        bool capped = false;
        foreach (PointCloudInstance cloud in new FilteredElementCollector(doc).OfClass(typeof(PointCloudInstance)).Cast<PointCloudInstance>())
        {
            clouds++;
            List<double> part = new List<double>();
            List<int> colours = new List<int>();
            // Each cloud's share of the budget shrinks as clouds are counted: 2,000,000 for the
            // first, 1,000,000 for the second, 666,666 for the third.
            capped |= PointCloudSlicer.CloudPoints(cloud, sLow, sHigh, basis, occlusion, PointBudget / Math.Max(1, clouds), part, colours);
            for (int i = 0; i < colours.Count; i++)
            {
                // Maps the world point back into slice coordinates: X and Y are the picture's u
                // and v, and Z is the depth across the thickness.
                XYZ wire = basis.Inverse.OfPoint(new XYZ(part[3 * i], part[3 * i + 1], part[3 * i + 2]));
                // The fraction runs from 0 on the far face to 1 on the face nearest the viewer; in
                // a 100 mm plan slice, a point 25 mm above the bottom gets 0.25.
                int color = byDepth
                    ? SlicePicture.DepthColor(mode == "plan" ? (wire.Z - sLow.Z) / (sHigh.Z - sLow.Z) : (sHigh.Z - wire.Z) / (sHigh.Z - sLow.Z))
                    : colours[i];
                picture.AddPoint(Units.ToMillimetres(wire.X), Units.ToMillimetres(wire.Y), color);
            }
            points += colours.Count;
        }

        // Both maps are keyed by element id and filled by SliceBuilder; inside stays empty when
        // the inside flag is off.
        Dictionary<long, string> cut = new Dictionary<long, string>();
        Dictionary<long, string> inside = new Dictionary<long, string>();
        if (request.Flag("model", true) && request.Flag("inside", true))
            picture.Title += "  |  model: thick = cut at the middle, thin = inside the thickness";
        if (request.Flag("model", true))
            SliceBuilder.BuildSlice(doc, basis, sLow, sHigh, picture, cut, request.Flag("inside", true) ? inside : null);

        byte[] png = picture.RenderPng();
        // The three corners lie on the slice's middle plane (slice Z 0), so a caller can place the
        // image in the model without a fourth corner.
        JsonWriter result = new JsonWriter().BeginObject(null)
            .WriteValue("mode", mode).WriteValue("points", points).WriteValue("pointClouds", clouds).WriteValue("pointsCapped", capped)
            .WriteValue("pixels", new[] { picture.Width, picture.Height })
            .WriteValue("mmPerPixel", Math.Round(1 / picture.PxPerMm, 3))
            .WritePoint("imageTopLeft", basis.OfPoint(new XYZ(uMin, vMax, 0)))
            .WritePoint("imageTopRight", basis.OfPoint(new XYZ(uMax, vMax, 0)))
            .WritePoint("imageBottomLeft", basis.OfPoint(new XYZ(uMin, vMin, 0)))
            .WriteValue("viewDirection", new[] { Math.Round(viewDirection.X, 4), Math.Round(viewDirection.Y, 4), Math.Round(viewDirection.Z, 4) })
            .WriteNumber("thickness", thickness).WriteNumber("pointSpacing", occlusion);
        result.BeginArray("elementsCut");
        // Each list is cut to its first 150 entries, so large slices do not flood the reply.
        foreach (KeyValuePair<long, string> item in cut.Take(150))
            result.BeginObject(null).WriteValue("id", item.Key).WriteValue("what", item.Value).EndObject();
        result.EndArray().BeginArray("elementsInsideNotCut");
        // An element that is both cut and inside is reported only as cut.
        foreach (KeyValuePair<long, string> item in inside.Where(p => !cut.ContainsKey(p.Key)).Take(150))
            result.BeginObject(null).WriteValue("id", item.Key).WriteValue("what", item.Value).EndObject();
        result.EndArray()
            .WriteValue("drawing", "strong lines: the model cut by the slice's middle plane (with id labels); faint lines: model outlines inside the slice's thickness seen along the view direction, and where the model crosses the slice's top and bottom faces (no labels: their ids are in elementsInsideNotCut)")
            .WriteValue("ms", watch.ElapsedMilliseconds);
        // With no clouds the picture still carries the model lines; the second note covers clouds
        // whose extents miss the slice.
        if (clouds == 0) result.WriteValue("note", "The model has no point cloud: only the model is drawn.");
        else if (points == 0) result.WriteValue("note", "No scan point in this slice: check the place (coordinates in mm, internal frame) or the point clouds' extents (list_point_clouds).");

        return new PipeResponse
        {
            Ok = true,
            Text = result.EndObject().ToString(),
            Images = new List<PipeImage> { ToolDispatcher.SaveImage(png, "image/png", "scan_section") }
        };
    }
}
