/*
 * Turns board model items into WPF canvas elements and keeps each element in step with its item.
 * Create picks a view class from the item's runtime type, turns off hit testing and calls Update
 * once, so the element already matches the model when it is returned. Update copies position, size
 * and styling from the model into the element, and callers run it again after a model change. Note
 * views also write back to the model: layout height through SizeChanged, and text from the editor.
 * Brush parses color strings, falling back to a given color, and freezes the result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RevitBoard.Model;
using RevitBoard.Storage;

namespace RevitBoard.Board;

/// <summary>A canvas-level wrapper the board can move, resize, select and delete.</summary>
public abstract class ItemView
{
    public abstract FrameworkElement Element { get; }
    public abstract BoardItem Item { get; }

    /// <summary>Pushes the latest model state into the element.</summary>
    public abstract void Update();

    /// <summary>
    /// Any BoardItem subtype not matched below throws ArgumentException, so each new item type
    /// needs a case here.
    /// </summary>
    public static ItemView Create(BoardItem item, ImageStore store)
    {
        ItemView view = item switch
        {
            ImageItem image => new ImageItemView(image, store),
            NoteItem note => new NoteItemView(note),
            StrokeItem stroke => new StrokeItemView(stroke),
            _ => throw new ArgumentException("Unknown item " + item.GetType().Name),
        };
        // Elements start without mouse input; BeginEdit turns it back on for a note card while it
        // is being edited.
        view.Element.IsHitTestVisible = false;
        view.Update();
        return view;
    }

    internal static Brush Brush(string color, Color fallback)
    {
        Color parsed;
        // Any parse failure, such as an unknown color name, is caught and replaced by the fallback
        // color.
        try { parsed = (Color)ColorConverter.ConvertFromString(color); }
        catch { parsed = fallback; }
        var brush = new SolidColorBrush(parsed);
        // A frozen brush is read-only and can be shared between elements and threads.
        brush.Freeze();
        return brush;
    }
}

internal sealed class ImageItemView : ItemView
{
    private readonly ImageItem item;
    private readonly Border root = new();

    public ImageItemView(ImageItem item, ImageStore store)
    {
        this.item = item;
        var bitmap = store.Get(item.ImageId);
        // When the store has no bitmap for the id, the view shows a gray placeholder instead of an
        // image.
        if (bitmap is { })
        {
            // Fill stretches the bitmap to exactly W by H, so the aspect ratio follows the item's
            // size rather than the image's.
            var image = new Image { Source = bitmap, Stretch = Stretch.Fill };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            root.Child = image;
        }
        else
        {
            root.Background = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
            root.Child = new TextBlock
            {
                Text = "missing image",
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
    }

    public override FrameworkElement Element { get { return root; } }

    public override BoardItem Item { get { return item; } }

    public override void Update()
    {
        Canvas.SetLeft(root, item.X);
        Canvas.SetTop(root, item.Y);
        // The 0.01 floor keeps WPF's Width and Height from receiving zero or negative values from
        // the model.
        root.Width = Math.Max(item.W, 0.01);
        root.Height = Math.Max(item.H, 0.01);
    }
}

/// <summary>
/// A sticky note. Shows a TextBlock until activated, then swaps in the
/// TextBox. Height grows with the text and is reported back so the model
/// matches what is on screen.
/// </summary>
internal sealed class NoteItemView : ItemView
{
    private static readonly FontFamily NoteFamily = new("Segoe UI");
    private static readonly Brush TextBrush = new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x22));

    private readonly NoteItem item;
    private readonly Border card = new()
    {
        CornerRadius = new CornerRadius(3),
    };
    private readonly TextBlock text = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontFamily = NoteFamily,
        Foreground = TextBrush,
    };
    /// <summary>
    /// Null except while editing; IsEditing and Update both test it.
    /// </summary>
    private TextBox editor;

    public NoteItemView(NoteItem item)
    {
        this.item = item;
        card.BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0, 0, 0));
        card.BorderThickness = new Thickness(1);
        card.Child = text;
        // Layout height is written back to the model here, because the card's height is set by its
        // wrapped text rather than by item.H.
        card.SizeChanged += OnSizeChanged;
    }

    public override FrameworkElement Element { get { return card; } }

    public override BoardItem Item { get { return item; } }

    /// <summary>Raised when the note's height changes.</summary>
    public event EventHandler HeightChanged;

    public bool IsEditing { get { return editor != null; } }

    public TextBox Editor { get { return editor; } }

    public override void Update()
    {
        Canvas.SetLeft(card, item.X);
        Canvas.SetTop(card, item.Y);
        // Every size below scales from the font size; with 14, MinHeight is 36.4 and the padding
        // is 8.4 on each side.
        double fontSize = Math.Max(item.FontSize, 0.01);
        // Only the width is fixed, so the card grows downward as the text wraps.
        card.Width = Math.Max(item.W, 0.01);
        card.MinHeight = fontSize * 2.6;
        card.Padding = new Thickness(fontSize * 0.6);
        // An unparseable note color falls back to pale yellow.
        card.Background = Brush(item.Color, Color.FromRgb(0xFF, 0xF5, 0x9D));
        text.FontSize = fontSize;
        text.FontFamily = ResolveFamily(item);
        text.FontWeight = item.Bold ? FontWeights.Bold : FontWeights.Normal;
        // A null TextColor means dark gray.
        text.Foreground = Brush(item.TextColor ?? "#222222", Color.FromRgb(0x22, 0x22, 0x22));
        text.Padding = new Thickness(2, 0, 2, 0);
        text.Text = item.Text;
        // Keeps the live editor styled like the text block while the model changes during editing.
        if (editor != null) UpdateEditorStyling();
    }

    private static FontFamily ResolveFamily(NoteItem item)
    {
        // A null, empty or whitespace family name uses the default note font.
        if (!string.IsNullOrWhiteSpace(item.FontFamily)) return new FontFamily(item.FontFamily);
        return NoteFamily;
    }

    private void UpdateEditorStyling()
    {
        editor.FontSize = Math.Max(item.FontSize, 0.01);
        editor.FontFamily = ResolveFamily(item);
        editor.FontWeight = item.Bold ? FontWeights.Bold : FontWeights.Normal;
        // The editor reuses the text block's brush, so text and caret color match the display.
        editor.Foreground = text.Foreground;
        editor.CaretBrush = text.Foreground;
    }

    /// <summary>Swaps the TextBlock for a live TextBox and returns it.</summary>
    public TextBox BeginEdit()
    {
        // Calling again while editing returns the same TextBox without rebuilding it.
        if (editor != null) return editor;
        editor = new TextBox
        {
            Text = item.Text,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            AcceptsTab = false,
        };
        UpdateEditorStyling();
        // Copies each keystroke into the model, so item.Text stays current before EndEdit.
        editor.TextChanged += OnEditorTextChanged;
        card.Child = editor;
        // The card must take mouse input while editing, because Create disabled it.
        card.IsHitTestVisible = true;
        return editor;
    }

    /// <summary>Restores the display text block and commits the editor text.</summary>
    public void EndEdit()
    {
        if (editor == null) return;
        // Commits the final editor text before the editor is dropped.
        item.Text = editor.Text;
        editor = null;
        card.Child = text;
        card.IsHitTestVisible = false;
        // Refreshes the text block with the committed text and current styling.
        Update();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only height changes matter, and the 0.01 tolerance ignores rounding noise; a model
        // height of 120 against a layout height of 120.005 raises nothing.
        if (e.HeightChanged && Math.Abs(item.H - e.NewSize.Height) > 0.01)
        {
            item.H = e.NewSize.Height;
            HeightChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnEditorTextChanged(object sender, TextChangedEventArgs e)
    {
        item.Text = editor.Text;
    }
}

internal sealed class StrokeItemView : ItemView
{
    private readonly StrokeItem item;
    private readonly Path path = new();

    public StrokeItemView(StrokeItem item)
    {
        // Round caps and joins make the ends and bends of freehand strokes look smooth.
        path.StrokeStartLineCap = PenLineCap.Round;
        path.StrokeEndLineCap = PenLineCap.Round;
        path.StrokeLineJoin = PenLineJoin.Round;
        this.item = item;
    }

    public override FrameworkElement Element { get { return path; } }

    public override BoardItem Item { get { return item; } }

    public override void Update()
    {
        // The geometry is rebuilt from the full point list on every Update.
        path.Data = BuildGeometry(item.Points);
        path.Stroke = Brush(item.Color, Colors.Red);
        path.StrokeThickness = Math.Max(item.Thickness, 0.01);
        path.Opacity = item.Opacity;
    }

    private static Geometry BuildGeometry(System.Collections.Generic.List<Point> points)
    {
        var g = new StreamGeometry();
        // An empty point list gives an empty geometry, so nothing is drawn.
        if (points.Count == 0) return g;
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(points[0], isFilled: false, isClosed: false);
            if (points.Count == 1)
            {
                // A single point: draw a tiny segment so a dot is still visible.
                ctx.LineTo(new Point(points[0].X + 0.01, points[0].Y), isStroked: true, isSmoothJoin: true);
            }
            else
            {
                // Each interior point acts as a Bezier control point, and each curve ends midway
                // to the next point; for A, B, C this draws a curve from A, controlled by B, to
                // the midpoint of B and C, then a line to C. With two points the loop is skipped
                // and the result is a straight line.
                for (int i = 1; i < points.Count - 1; i++)
                {
                    Point mid = new((points[i].X + points[i + 1].X) / 2, (points[i].Y + points[i + 1].Y) / 2);
                    ctx.QuadraticBezierTo(points[i], mid, isStroked: true, isSmoothJoin: true);
                }
                ctx.LineTo(points[points.Count - 1], isStroked: true, isSmoothJoin: true);
            }
        }
        // Freezing makes the finished geometry read-only so it can be shared.
        g.Freeze();
        return g;
    }
}
