/*
 * Builds a two-panel picture legend for joining two pipes at a corner: a working case on the left
 * and a failing case on the right. CreateLegend asks BuildExample for each case. BuildExample
 * draws on a fixed 200 × 130 canvas with the helpers DrawPipe, DrawDashedPipe and DrawMarker, then
 * stacks a verdict line, the picture and a wrapped hint inside a rounded border. The border and
 * verdict are green or red depending on the case. The shared colours are the only state, and they
 * are read-only.
 */
using System.Windows.Controls;
using System.Windows.Shapes;
using WindowGeometry;
using Color = System.Windows.Media.Color;
using DoubleCollection = System.Windows.Media.DoubleCollection;
using Grid = System.Windows.Controls.Grid;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;

namespace Framing;

/// <summary>A pictorial legend for picking two pipes to join at a corner: one example
/// that works and one that fails, each with a picture and a hint line.</summary>
internal static class PipeIllustrations
{
    /// <summary>
    /// Palette shared by the helpers: fill and edge make up each pipe in DrawPipe, the elbow colour
    /// strokes the corner arc, the works and fails colours tint the verdict, border and cross, and
    /// the dash colour marks pipe that is cut away.
    /// </summary>
    private static readonly Color PipeFill = Color.FromRgb(100, 181, 246);

    private static readonly Color PipeEdge = Color.FromRgb(21, 101, 192);

    private static readonly Color ElbowColor = Color.FromRgb(255, 167, 38);

    private static readonly Color WorksColor = Color.FromRgb(46, 158, 79);

    private static readonly Color FailsColor = Color.FromRgb(211, 47, 47);

    private static readonly Color DashColor = Color.FromRgb(160, 168, 178);

    /// <summary>
    /// Returns the two examples side by side in one horizontal panel, the working one first, so a
    /// caller only has to place a single element.
    /// </summary>
    public static System.Windows.UIElement CreateLegend()
    {
        StackPanel stackPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new System.Windows.Thickness(20.0, 4.0, 20.0, 0.0)
        };
        stackPanel.Children.Add(BuildExample(works: true));
        stackPanel.Children.Add(BuildExample(works: false));
        return stackPanel;
    }

    private static System.Windows.UIElement BuildExample(bool works)
    {
        // Every coordinate below is in this 200 × 130 canvas, and ClipToBounds keeps any stroke
        // that overhangs its edge from drawing outside the panel.
        Canvas canvas = new Canvas
        {
            Width = 200.0,
            Height = 130.0,
            ClipToBounds = true
        };
        if (works)
        {
            // The two pipes' centre lines cross at (160,100); these dashed stubs are the parts
            // past that corner which get trimmed away. They are drawn first so the solid pipes and
            // the elbow sit on top of them.
            DrawDashedPipe(canvas, 160.0, 100.0, 192.0, 100.0);
            DrawDashedPipe(canvas, 160.0, 108.0, 160.0, 126.0);
            // Both kept pipes stop 20 units short of the corner, horizontal at x = 140 and
            // vertical at y = 80, which leaves room for the elbow.
            DrawPipe(canvas, 14.0, 100.0, 140.0, 100.0);
            DrawPipe(canvas, 160.0, 14.0, 160.0, 80.0);
            // The arc of radius 20 runs from the horizontal pipe's end (140,100) to the vertical
            // pipe's end (160,80), bending round the corner point (160,100). Its 12-unit stroke
            // roughly matches the 13-unit pipe edge.
            Path path = new Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 140,100 A 20,20 0 0 0 160,80"),
                Stroke = new System.Windows.Media.SolidColorBrush(ElbowColor),
                StrokeThickness = 12.0
            };
            canvas.Children.Add(path);
            // The numbered markers sit on the kept part of each pipe, matching the "click 1, then
            // 2" order given in the hint text.
            DrawMarker(canvas, 70.0, 100.0, "1");
            DrawMarker(canvas, 160.0, 42.0, "2");
        }
        else
        {
            // Two horizontal pipes 50 units apart (y = 100 and y = 50) never meet, so there is no
            // corner to trim to.
            DrawPipe(canvas, 14.0, 100.0, 186.0, 100.0);
            DrawPipe(canvas, 14.0, 50.0, 186.0, 50.0);
            // Together with the next line, this forms a 22 × 22 cross centred at (100,75), midway
            // between the two parallel pipes.
            Line crossLine = new Line
            {
                X1 = 89.0,
                Y1 = 64.0,
                X2 = 111.0,
                Y2 = 86.0,
                Stroke = new System.Windows.Media.SolidColorBrush(FailsColor),
                StrokeThickness = 4.0,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round
            };
            Line otherCrossLine = new Line
            {
                X1 = 111.0,
                Y1 = 64.0,
                X2 = 89.0,
                Y2 = 86.0,
                Stroke = new System.Windows.Media.SolidColorBrush(FailsColor),
                StrokeThickness = 4.0,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round
            };
            canvas.Children.Add(crossLine);
            canvas.Children.Add(otherCrossLine);
            DrawMarker(canvas, 50.0, 100.0, "1");
            DrawMarker(canvas, 150.0, 50.0, "2");
        }
        TextBlock verdict = new TextBlock
        {
            Text = (works ? "✔  Works" : "✘  Fails"),
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontSize = 13.0,
            Foreground = new System.Windows.Media.SolidColorBrush(works ? WorksColor : FailsColor),
            Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 4.0)
        };
        // The failing hint builds its minimum-length figure through LengthUnits.FormatMillimetres
        // instead of writing it as fixed text.
        TextBlock explanation = new TextBlock
        {
            Text = (works ? "Click each pipe on the part to keep (1, 2). Both are trimmed to the corner and joined by an elbow; where no elbow fits (a sharp corner), the ends just meet." : ("Parallel pipes never meet: no corner. A kept part shorter than " + LengthUnits.FormatMillimetres(50.0, "0") + ", or a pinned pipe, is refused too.")),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            FontSize = 11.5,
            Foreground = System.Windows.Media.Brushes.DimGray,
            Width = 200.0,
            Margin = new System.Windows.Thickness(0.0, 6.0, 0.0, 0.0)
        };
        // The verdict goes above the picture and the hint below it. The border colour repeats the
        // verdict colour, so each panel reads as a whole.
        StackPanel stackPanel = new StackPanel();
        stackPanel.Children.Add(verdict);
        stackPanel.Children.Add(canvas);
        stackPanel.Children.Add(explanation);
        return new Border
        {
            Child = stackPanel,
            Padding = new System.Windows.Thickness(10.0),
            Margin = new System.Windows.Thickness(6.0, 0.0, 6.0, 0.0),
            BorderThickness = new System.Windows.Thickness(1.5),
            BorderBrush = new System.Windows.Media.SolidColorBrush(works ? WorksColor : FailsColor),
            CornerRadius = new System.Windows.CornerRadius(6.0),
            Background = new System.Windows.Media.SolidColorBrush(Color.FromRgb(250, 251, 252))
        };
    }

    /// <summary>
    /// A pipe is two strokes on the same segment: a 13-wide edge line with flat caps, then a 7-wide
    /// fill line on top. Drawing order matters, because the fill must come second to leave a 3-unit
    /// dark rim on each side.
    /// </summary>
    private static void DrawPipe(Canvas canvas, double x1, double y1, double x2, double y2)
    {
        Line edge = new Line
        {
            X1 = x1,
            Y1 = y1,
            X2 = x2,
            Y2 = y2,
            Stroke = new System.Windows.Media.SolidColorBrush(PipeEdge),
            StrokeThickness = 13.0,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Flat,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Flat
        };
        canvas.Children.Add(edge);
        Line fill = new Line
        {
            X1 = x1,
            Y1 = y1,
            X2 = x2,
            Y2 = y2,
            Stroke = new System.Windows.Media.SolidColorBrush(PipeFill),
            StrokeThickness = 7.0
        };
        canvas.Children.Add(fill);
    }

    /// <summary>
    /// WPF dash lengths scale with stroke thickness, so with an 8-wide stroke the {0.6, 0.5}
    /// pattern draws dashes about 4.8 units long with 4-unit gaps.
    /// </summary>
    private static void DrawDashedPipe(Canvas canvas, double x1, double y1, double x2, double y2)
    {
        Line element = new Line
        {
            X1 = x1,
            Y1 = y1,
            X2 = x2,
            Y2 = y2,
            Stroke = new System.Windows.Media.SolidColorBrush(DashColor),
            StrokeThickness = 8.0,
            StrokeDashArray = new DoubleCollection
            {
                0.6,
                0.5
            }
        };
        canvas.Children.Add(element);
    }

    /// <summary>
    /// The 20 × 20 grid is shifted left and up by half its size, so the circle is centred on (x,
    /// y). The ellipse stretches to fill the grid, and the label is centred over it.
    /// </summary>
    private static void DrawMarker(Canvas canvas, double x, double y, string label)
    {
        Grid grid = new Grid
        {
            Width = 20.0,
            Height = 20.0
        };
        grid.Children.Add(new Ellipse
        {
            Fill = System.Windows.Media.Brushes.White,
            Stroke = new System.Windows.Media.SolidColorBrush(Color.FromRgb(31, 41, 55)),
            StrokeThickness = 1.5
        });
        grid.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11.0,
            FontWeight = System.Windows.FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        Canvas.SetLeft(grid, x - 10.0);
        Canvas.SetTop(grid, y - 10.0);
        canvas.Children.Add(grid);
    }
}
