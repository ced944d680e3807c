/*
 * Draws a member section on a WPF element and turns mouse input into view changes and flip-facing
 * requests. Every drawing coordinate goes through DrawingBox, ViewScale and ToCanvasPoint, so the
 * box picked by ViewMode, together with _zoom, _pan and the FlipV/FlipH mirrors, decides where
 * each shape lands. DrawFlipButtons stores the canvas centres of its two buttons during rendering,
 * and HandleMouseDown hit-tests clicks against those stored points. Wheel zoom, right- or
 * middle-button panning and double-click reset each change only _zoom or _pan and then call
 * InvalidateVisual to redraw.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Accounts;
using TormeTia.Revit.Services;
using WindowGeometry;
using Point = System.Windows.Point;
using Brushes=System.Windows.Media.Brushes;

namespace Framing;

/// <summary>Canvas drawing a member section with the flip-facing buttons; zoom with the wheel, pan with the right or
/// middle button, double-click to reset the view.</summary>
internal sealed partial class BeamCanvas : FrameworkElement
{
    /// <summary>
    /// When set, DrawArrow draws nothing, and OnRender passes the flag to WpfDesigner so that Text
    /// also skips its labels.
    /// </summary>
    public bool IsPrinting;
    /// <summary>
    /// Text is static and cannot read IsPrinting, so OnRender copies that flag here for the length
    /// of one render; ThreadStatic keeps it per thread.
    /// </summary>
    [ThreadStatic] private static bool WpfDesigner;

    private WindowSizes _rough;
    private Vector _pan;
    private Point _mouseStart;
    private bool _panning;

    /// <summary>
    /// Canvas centres of the two flip buttons from the last render; they stay null until
    /// DrawFlipButtons has run, and until then clicks cannot hit either button.
    /// </summary>
    private Point? _flipButtonA, _flipButtonB;

    private static readonly Pen GridPen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(40, 45, 55)), 0.8));
    private static readonly Pen SmallGridPen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(70, 75, 85)), 0.9)
    {
        DashStyle = new DashStyle(new double[] { 4, 3 }, 0)
    });
    private static readonly Brush WoodBrush = Frozen(new SolidColorBrush(Color.FromArgb(170, 160, 120, 80)));
    private static readonly Brush InsulationBrush = Frozen(new SolidColorBrush(Color.FromArgb(150, 225, 205, 165)));
    private static readonly Brush GlassBrush = Frozen(new SolidColorBrush(Color.FromArgb(130, 120, 190, 235)));
    private static readonly Brush FoamBrush = Frozen(new SolidColorBrush(Color.FromArgb(170, 150, 160, 120)));
    private static readonly Brush WindowLineBrush = Frozen(new SolidColorBrush(Color.FromRgb(70, 75, 85)));
    private static readonly Brush FillBrush = Frozen(new SolidColorBrush(Color.FromArgb(70, 160, 165, 175)));
    private static readonly Brush SketchBrush = Frozen(new SolidColorBrush(Color.FromArgb(150, 60, 70, 85)));
    private static readonly Brush JoinedBrush = Frozen(new SolidColorBrush(Color.FromRgb(225, 100, 15)));

    /// <summary>
    /// Called with true for button A and false for button B; listeners are added and removed only
    /// through AddHandleListener and RemoveHandleListener.
    /// </summary>
    private Action<bool> FlipFacingRequested;
    private bool FlipV, FlipH;

    private void DrawArrow(DrawingContext ctx, Point from, Point to, double size, string label, Brush brush)
    {
        if (!IsPrinting) ArrowRenderer.DrawArrow(ctx, from, to, size, label, brush);
    }

    // ---- Public interface
    public void AddHandleListener(Action<bool> handler) { FlipFacingRequested += handler; }

    public void RemoveHandleListener(Action<bool> handler) { FlipFacingRequested -= handler; }

    public string ViewMode;
    private double _length, _zoom;

    public void ResetView() { _zoom = 1; _pan = default; InvalidateVisual(); }

    // ---- Geometry mapping
    private bool Plan => ViewMode == "Plan";

    /// <summary>The highest top of the cut lines, for sizing the clearance above the host.</summary>
    private double MaxCutTop(WindowSizes size)
    {
        WindowLayout2.BuildOpeningLines(size, out _, out var cuts);
        // With no cut lines the result is 200; otherwise it is the highest of elements 1 and 3
        // over all cut arrays, measured above the member's half length, plus 60.
        return cuts.Count == 0 ? 200 : cuts.Max(c => Math.Max(c[1], c[3])) - _length / 2 + 60;
    }

    private Rect DrawingBox()
    {
        var size = _rough;
        // Half the box width: the rough width halved plus a 300 margin, so a RoughWidth of 900
        // gives ±750.
        var half = size.RoughWidth / 2 + 300;
        if (Plan) return new Rect(new Point(-half, -_length / 2 - 200),
            new Point(half, _length / 2 + Math.Max(200, MaxCutTop(size))));
        if (ViewMode == "Vertical") return new Rect(new Point(-_length / 2 - 300, -250),
            new Point(_length / 2 + 300, size.RoughHeight + 250));
        return new Rect(new Point(-half, -250), new Point(half, size.RoughHeight + 250));
    }

    /// <summary>
    /// Fits DrawingBox into the element with 10 px left free on each side, then applies _zoom; a
    /// 620×420 element and a 1200×800 box give min(0.5, 0.5) = 0.5 at zoom 1.
    /// </summary>
    private double ViewScale => Math.Min((ActualWidth - 20) / DrawingBox().Width, (ActualHeight - 20) / DrawingBox().Height) * _zoom;

    /// <summary>Drawing coordinates → canvas point, mirrored on the axes whose flip flag is set.</summary>
    private Point ToCanvasPoint(double aM, double bM)
    {
        if (FlipV) aM = -aM;
        if (FlipH) bM = -bM;
        var bounds = DrawingBox();
        var scale = ViewScale;
        // Puts the box centre at the element centre shifted by _pan; the vertical axis is
        // subtracted so that larger b values land higher on screen.
        return new Point(ActualWidth / 2 + (aM - (bounds.Left + bounds.Right) / 2) * scale + _pan.X,
            ActualHeight / 2 - (bM - (bounds.Top + bounds.Bottom) / 2) * scale + _pan.Y);
    }

    // ---- Rendering
    private void Rect(DrawingContext ctx, Brush fill, Pen pen, double x0, double y0, double x1, double y1)
    {
        ctx.DrawRectangle(fill, pen, new Rect(ToCanvasPoint(x0, y0), ToCanvasPoint(x1, y1)));
    }
    
    /// <summary>
    /// Frame and Trim share the wood fill, and any unlisted class falls back to the line colour.
    /// </summary>
    private static Brush MemberBrush(string MemberClass) => MemberClass switch
    {
        "Frame" or "Trim" => WoodBrush,
        "Panel" => InsulationBrush,
        "Glass" => GlassBrush,
        "Louver" => FoamBrush,
        _ => WindowLineBrush
    };

    /// <summary>
    /// Ranks member classes from Glass at 0 up to Frame at 3; Trim and any other class get 4.
    /// </summary>
    private static int LayerOrder(string MemberClass) => MemberClass switch
    {
        "Glass" => 0,
        "Louver" => 1,
        "Panel" => 2,
        "Frame" => 3,
        _ => 4
    };
    protected override void OnRender(DrawingContext ctx)
    {
        // The finally block sets the flag back to false even when rendering throws, so labels are
        // not left hidden on later renders.
        WpfDesigner = IsPrinting;
        try
        {
            RenderContent(ctx);
        }
        finally
        {
            WpfDesigner = false;
        }
    }

    private void DrawFlipButtons(DrawingContext ctx, WindowSizes size)
    {
        var centerZ = _length / 2;
        _flipButtonA = ToCanvasPoint(0, size.FlipFacing ? -centerZ - 120 : centerZ + 120);
        _flipButtonB = ToCanvasPoint(size.RoughWidth / 2 + 180, size.FlipFacing ? -centerZ - 60 : centerZ + 60);
        foreach (var plus in new[] { true, false })
        {
            var center = plus ? _flipButtonA.Value : _flipButtonB.Value;
            ctx.DrawEllipse(Frozen(new SolidColorBrush(Color.FromArgb(230, 255, 255, 255))), new Pen(Brushes.SteelBlue, 1.2), center, 11, 11);
            var glyph = new FormattedText(plus ? "\u21c5" : "\u21c4", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new("Segoe UI Symbol"), 16, Brushes.SteelBlue, 1.25);
            ctx.DrawText(glyph, new Point(center.X - glyph.Width / 2, center.Y - glyph.Height / 2));
        }
    }

    // ---- Small helpers
    private static void Text(DrawingContext ctx, string text, double x, double y)
    {
        // Returns early while a printing render is in progress.
        if (WpfDesigner) return;
        ctx.DrawText(new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new("Segoe UI Semibold"), 11, Brushes.DimGray, 1.25), new Point(x, y));
    }

    /// <summary>
    /// Freezing makes a brush or pen unmodifiable, which lets the static instances be shared across
    /// every canvas.
    /// </summary>
    private static T Frozen<T>(T v) where T : Freezable
    {
        v.Freeze();
        return v;
    }

    // ---- Handlers
    private void HandleMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var mouse = e.GetPosition(this);
        var factor = e.Delta > 0 ? 1.2 : 1 / 1.2;
        // focus is the cursor's offset from the panned centre; taking focus × (factor − 1) off
        // _pan keeps the drawing point under the cursor fixed while the scale changes by factor.
        var focus = mouse - new Point(ActualWidth / 2, ActualHeight / 2) - _pan;
        _pan -= focus * (factor - 1);
        _zoom *= factor;
        InvalidateVisual();
        e.Handled = true;
    }

    private void HandleMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A left double-click resets the view and skips the button hit test.
        if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2) { ResetView(); return; }

        if (e.ChangedButton is MouseButton.Right or MouseButton.Middle)
        {
            // Capturing the mouse keeps move and up events arriving while the pointer is outside
            // the element.
            _panning = true; _mouseStart = e.GetPosition(this); CaptureMouse(); return;
        }

        if (e.ChangedButton != MouseButton.Left) return;

        var position = e.GetPosition(this);
        foreach (var plus in new[] { true, false })
        {
            var button = plus ? _flipButtonA : _flipButtonB;
            // Hits within 13 px of a button centre count, a little wider than the 11 px circle;
            // overlapping buttons can both fire on one click.
            if (button is not { } center || (center - position).Length > 13) continue;
            FlipFacingRequested?.Invoke(plus);
        }
    }

    /// <summary>
    /// Releasing any button ends panning.
    /// </summary>
    private void HandleMouseUp(object sender, MouseButtonEventArgs e) { _panning = false; ReleaseMouseCapture(); }

    private void HandleMouseMove(object sender, MouseEventArgs e)
    {
        if (!_panning) return;
        var position = e.GetPosition(this);
        // Moves the pan by the change since the last move, then takes the current point as the new
        // start, so the offsets add up over a drag.
        _pan += position - _mouseStart; _mouseStart = position;
        InvalidateVisual();
    }
}
