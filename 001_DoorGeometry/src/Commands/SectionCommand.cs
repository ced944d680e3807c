using System;
using System.Linq;
using Accounts;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Framing;
using TormeTia.Revit.Infrastructure;
using WindowGeometry;

namespace Commands;

/// <summary>
/// Section 3D: cuts the current 3D view through a clicked element. The long section is the
/// vertical plane through the element's axis, the cross section is square to it at the click (a
/// riser gets a level cut), the level cut is horizontal; Apply sets the view's section box to a
/// slice around the plane and turns the view to look at it.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class SectionCommand : RevitCommandBase
{
    private const string CommandName = "Section 3D";

    protected override Result ExecuteCore(UIApplication app)
    {
        UIDocument ui = app.ActiveUIDocument ?? throw new UtilityException("Open a project first.");
        if (ui.ActiveView is not View3D view || view.IsTemplate)
            throw new UtilityException("Open a 3D view, then run Section 3D.");
        Reference picked = ui.Selection.PickObject(ObjectType.Element, CommandName + "  ·  Click the element to cut through (Esc to stop)");
        Element element = ui.Document.GetElement(picked) ?? throw new UtilityException("Click an element of the model.");
        FitSettings fit = FitSettings.Load();
        SectionSettings settings = new()
        {
            PlaneIndex = Math.Max(0, Math.Min(2, fit.Section3DPlane)),
            SliceThickness = fit.Section3DHalfDepthMm,
            AlignViewToCut = fit.Section3DTurnView,
            PlaneNames = new[] { "Long section (along the element)", "Cross section (where you clicked)", "Level cut" }
        };
        XYZ click = picked.GlobalPoint ?? Centre(element);
        SurfacePreview? preview = null;
        try
        {
            preview = SurfacePreview.Open(ui.Document);
        }
        catch (Exception openFailure)
        {
            Log.Warn(CommandName + " preview not available: " + openFailure.Message);
        }
        SectionCutDialog? dialog;
        try
        {
            PreviewCut(preview, ui, element, click, fit.Section3DMarginMm, settings);
            dialog = SectionCutDialog.Show(app.MainWindowHandle, settings, changed => PreviewCut(preview, ui, element, click, fit.Section3DMarginMm, changed));
        }
        finally
        {
            if (preview != null)
            {
                preview.Close();
                SurfacePreview.RestoreView(ui);
            }
        }
        if (dialog == null)
            return Result.Cancelled;
        settings = dialog.Settings;
        XYZ normal = CutNormal(ElementAxis(element), settings.PlaneIndex);
        // "Place with the mouse": the plane goes through the point clicked next.
        if (dialog.Accepted)
            settings.Position = UnitConversion.FromInternalMillimeters((ui.Selection.PickPoint(CommandName + "  ·  Click where the cut goes") - click).DotProduct(normal));
        BoundingBoxXYZ box = BuildSectionBox(element, click, normal, settings, fit.Section3DMarginMm);
        using (Transaction transaction = new(ui.Document, "TormeTia: Section 3D"))
        {
            transaction.Start();
            view.SetSectionBox(box);
            view.IsSectionBoxActive = true;
            if (settings.AlignViewToCut)
            {
                // Looking at the cut from its positive side; a level cut is looked at from above.
                XYZ up = box.Transform.BasisY;
                view.SetOrientation(new ViewOrientation3D(box.Transform.Origin + normal * UnitConversion.ToInternalMeters(20), up, normal.Negate()));
            }
            transaction.Commit();
        }
        fit.Section3DPlane = settings.PlaneIndex;
        fit.Section3DHalfDepthMm = settings.SliceThickness;
        fit.Section3DTurnView = settings.AlignViewToCut;
        fit.Save();
        Log.Info($"{CommandName}: element {RevitHelpers.GetIdValue(element.Id)}, plane {settings.PlaneIndex}, position {settings.Position:0} mm, slice ±{settings.SliceThickness:0} mm");
        return Result.Succeeded;
    }

    /// <summary>The dialog's change callback: the preview shows the cut's outline at its plane and position, and the
    /// corners of the slice its thickness takes each side.</summary>
    internal static void PreviewCut(SurfacePreview? preview, UIDocument ui, Element element, XYZ click, double marginMm, SectionSettings settings)
    {
        if (preview == null)
            return;
        BoundingBoxXYZ box = BuildSectionBox(element, click, CutNormal(ElementAxis(element), settings.PlaneIndex), settings, marginMm);
        preview.SetPoints(Corners(box).ToList(), new[] { 0, 1, 3, 2, 0 }.Select(i => box.Transform.OfPoint(new XYZ((i & 1) == 0 ? box.Min.X : box.Max.X, (i & 2) == 0 ? box.Min.Y : box.Max.Y, 0))).ToList());
        SurfacePreview.Refresh(ui);
    }

    /// <summary>The element's axis: its location line, else the longer horizontal side of its box.</summary>
    internal static XYZ ElementAxis(Element element)
    {
        if (element.Location is LocationCurve location && location.Curve != null)
        {
            XYZ along = location.Curve.GetEndPoint(1) - location.Curve.GetEndPoint(0);
            if (along.GetLength() > 1e-9)
                return along.Normalize();
        }
        BoundingBoxXYZ box = element.get_BoundingBox(null);
        return box != null && box.Max.Y - box.Min.Y > box.Max.X - box.Min.X ? XYZ.BasisY : XYZ.BasisX;
    }

    /// <summary>The normal of the cut: 0 the vertical plane along the axis, 1 square to it (level for
    /// a riser), 2 the level cut.</summary>
    internal static XYZ CutNormal(XYZ axis, int planeIndex)
    {
        XYZ flat = new XYZ(axis.X, axis.Y, 0);
        bool riser = flat.GetLength() < 0.1;
        if (planeIndex == 2 || planeIndex == 1 && riser)
            return XYZ.BasisZ;
        if (riser)
            return XYZ.BasisX;
        flat = flat.Normalize();
        return planeIndex == 0 ? flat.CrossProduct(XYZ.BasisZ).Normalize() : flat;
    }

    /// <summary>
    /// The section box: the element's box (plus the margin) seen in the plane, and the slice
    /// thickness each side of the plane, which passes through the click moved by the position.
    /// </summary>
    internal static BoundingBoxXYZ BuildSectionBox(Element element, XYZ click, XYZ normal, SectionSettings settings, double marginMm)
    {
        XYZ origin = click + normal * UnitConversion.ToInternalMillimeters(settings.Position);
        XYZ v = Math.Abs(normal.Z) > 0.9 ? XYZ.BasisY : XYZ.BasisZ;
        XYZ u = v.CrossProduct(normal).Normalize();
        Transform frame = Transform.CreateTranslation(origin);
        frame.BasisX = u;
        frame.BasisY = v;
        frame.BasisZ = normal;
        double margin = UnitConversion.ToInternalMillimeters(marginMm);
        double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
        BoundingBoxXYZ elementBox = element.get_BoundingBox(null);
        foreach (XYZ corner in elementBox == null ? new[] { click } : Corners(elementBox))
        {
            XYZ local = corner - origin;
            minU = Math.Min(minU, local.DotProduct(u));
            maxU = Math.Max(maxU, local.DotProduct(u));
            minV = Math.Min(minV, local.DotProduct(v));
            maxV = Math.Max(maxV, local.DotProduct(v));
        }
        double half = UnitConversion.ToInternalMillimeters(settings.SliceThickness);
        return new BoundingBoxXYZ
        {
            Transform = frame,
            Min = new XYZ(minU - margin, minV - margin, -half),
            Max = new XYZ(maxU + margin, maxV + margin, half)
        };
    }

    private static XYZ Centre(Element element)
    {
        BoundingBoxXYZ box = element.get_BoundingBox(null) ?? throw new UtilityException("The element has no extent to cut through.");
        return (box.Min + box.Max) / 2;
    }

    private static XYZ[] Corners(BoundingBoxXYZ box)
    {
        XYZ[] corners = new XYZ[8];
        for (int i = 0; i < 8; i++)
            corners[i] = box.Transform.OfPoint(new XYZ((i & 1) == 0 ? box.Min.X : box.Max.X, (i & 2) == 0 ? box.Min.Y : box.Max.Y, (i & 4) == 0 ? box.Min.Z : box.Max.Z));
        return corners;
    }
}
