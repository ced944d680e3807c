using System.Linq;
using System.Windows;
using System.Windows.Media;
using TormeTia.Revit.Services;
using WindowGeometry;

namespace Framing;

internal sealed partial class BeamCanvas
{
    public BeamCanvas()
    {
        _zoom = 1;
        ClipToBounds = true;
        MouseWheel += HandleMouseWheel;
        MouseDown += HandleMouseDown;
        MouseUp += HandleMouseUp;
        MouseMove += HandleMouseMove;
    }

    /// <summary>Shows the window in a wall of the thickness (mm).</summary>
    public void SetWindow(WindowSizes sizes, double wallThickness)
    {
        _rough = sizes;
        _length = wallThickness;
        InvalidateVisual();
    }

    /// <summary>
    /// The wall, then the window's parts (glass first, frame last) in the view: the elevation (x across, z up), the plan
    /// (x across, y through the wall) or the vertical section (y through the wall, z up); the opening lines, and in plan
    /// the flip buttons.
    /// </summary>
    private void RenderContent(DrawingContext ctx)
    {
        if (_rough == null || ActualWidth <= 20 || ActualHeight <= 20) return;
        WindowLayout2.ApplyParameters(_rough, _length);
        var half = _rough.RoughWidth / 2 + 250;
        if (Plan) Rect(ctx, FillBrush, null, -half, -_length / 2, half, _length / 2);
        else if (ViewMode == "Vertical") Rect(ctx, FillBrush, null, -_length / 2, -200, _length / 2, _rough.RoughHeight + 200);
        foreach (var box in WindowLayout2.BuildWindowParts(_rough).Where(b => b.Kind != "GlassLine").OrderBy(b => LayerOrder(b.Kind)))
        {
            if (Plan) Rect(ctx, MemberBrush(box.Kind), GridPen, box.MinX.Value, box.MinY.Value, box.MaxX.Value, box.MaxY.Value);
            else if (ViewMode == "Vertical") Rect(ctx, MemberBrush(box.Kind), GridPen, box.MinY.Value, box.MinZ.Value, box.MaxY.Value, box.MaxZ.Value);
            else Rect(ctx, MemberBrush(box.Kind), GridPen, box.MinX.Value, box.MinZ.Value, box.MaxX.Value, box.MaxZ.Value);
        }
        WindowLayout2.BuildOpeningLines(_rough, out var elevation, out var plan);
        foreach (var line in Plan ? plan : ViewMode == "Vertical" ? new() : elevation)
            ctx.DrawLine(SmallGridPen, ToCanvasPoint(line[0], line[1]), ToCanvasPoint(line[2], line[3]));
        if (Plan) DrawFlipButtons(ctx, _rough);
        Text(ctx, (Plan ? "Plan" : ViewMode == "Vertical" ? "Vertical section" : "Elevation") + "  " + LengthUnits.FormatLength(_rough.RoughWidth) + " x " + LengthUnits.FormatLength(_rough.RoughHeight), 6, 4);
    }
}
