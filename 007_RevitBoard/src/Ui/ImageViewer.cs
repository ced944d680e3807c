/*
 * Shows one picture at a time from a list of images in its own window, with the previous and next
 * buttons and the arrow keys moving through the list. Each picture is placed with a scale
 * transform followed by a translate transform on an image inside a clipping canvas. Load gets the
 * bitmap from the item's Load delegate and then calls Fit, which picks the scale and centres the
 * picture. Zoom and mouse dragging change the same two transforms, and the _fitted flag decides
 * whether a resize of the canvas refits the picture. Copy and Save act on the bitmap that is
 * currently shown.
 */
using Microsoft.Win32;
using RevitBoard.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RevitBoard.Ui;

/// <summary>
/// PNG image viewer: zoom with the mouse wheel toward the cursor, panning by dragging, fit to the window,
/// 100% view, copying to the clipboard and saving.
/// </summary>
public sealed class ImageViewer : Window
{
    /// <summary>
    /// Kept as the caller's list. Show clamps _index into range and Step checks it, so _index
    /// always points at a valid entry.
    /// </summary>
    private readonly IList<ViewerImage> _images;
    private readonly Image _image;
    private readonly Canvas _canvas;
    /// <summary>
    /// The group applies _zoom before _pan, so _pan is measured in canvas units. A canvas point p
    /// therefore shows the image point (p - pan) / scale.
    /// </summary>
    private readonly ScaleTransform _zoom = new();
    private readonly TranslateTransform _pan = new();
    private readonly TextBlock _caption;
    private readonly TextBlock _hint;
    private readonly TextBlock _size;
    private readonly Button _previous;
    private readonly Button _next;
    private int _index;
    private BitmapSource? _picture;
    private Point? _dragFrom;
    private Point _panStart;
    /// <summary>
    /// While true, the view follows the window: each size change of the canvas refits the picture.
    /// Zoom and dragging set it to false.
    /// </summary>
    private bool _fitted = true;

    /// <summary>Opens the viewer on a given picture, or shows nothing when there is none.</summary>
    public static void Show(Window? owner, IList<ViewerImage> images, int index)
    {
        if (images == null || images.Count == 0) { return; }
        // The index is clamped into range: 7 with three images becomes 2, and -1 becomes 0.
        var w = new ImageViewer(images, Math.Max(0, Math.Min(index, images.Count - 1)));
        // WPF throws when Owner is set to a window that has never been shown, so an owner that is
        // not visible is left out.
        if (owner != null && owner.IsVisible)
        {
            w.Owner = owner;
            w.Topmost = owner.Topmost;
        }
        w.Show();
    }

    private ImageViewer(IList<ViewerImage> images, int index)
    {
        _images = images;
        _index = index;

        Title = "TormeTia picture";
        // The window takes 85% of the work area, up to at most 1500 by 950.
        Width = Math.Min(1500, SystemParameters.WorkArea.Width * 0.85);
        Height = Math.Min(950, SystemParameters.WorkArea.Height * 0.85);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        SetResourceReference(BackgroundProperty, "PanelBrush");
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/LorreNia.UI;component/Ui/ToolStyles.xaml", UriKind.Relative)
        });
        Theme.ApplyTool(this, Theme.ToolIsDark());

        // With Stretch.None and Width and Height set to the pixel size in Load, all scaling comes
        // from _zoom alone.
        _image = new Image
        {
            Stretch = Stretch.None,
            SnapsToDevicePixels = true
        };
        var transforms = new TransformGroup();
        transforms.Children.Add(_zoom);
        transforms.Children.Add(_pan);
        _image.RenderTransform = transforms;
        _image.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);

        // A transparent background, unlike a null one, lets the canvas receive wheel and drag
        // events over its empty areas.
        _canvas = new Canvas { ClipToBounds = true, Background = Brushes.Transparent };
        _canvas.Children.Add(_image);

        _caption = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        _caption.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(Button("Fit", "Whole picture in the window (F)", (_, _) => Fit()));
        buttons.Children.Add(Button("100 %", "Real size (1)", (_, _) => Zoom(1, Center())));
        buttons.Children.Add(Button("Copy", "Copy the picture (Ctrl+C)", (_, _) => Copy()));
        buttons.Children.Add(Button("Save...", "Save the picture as a PNG file", (_, _) => Save()));
        buttons.Children.Add(Button("✕", "Close (Esc)", (_, _) => Close(), "BarButton"));

        var header = new DockPanel { Margin = new Thickness(14, 8, 10, 8) };
        DockPanel.SetDock(buttons, Dock.Right);
        header.Children.Add(buttons);
        header.Children.Add(_caption);
        var headerBorder = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = header
        };
        headerBorder.SetResourceReference(Border.BackgroundProperty, "ToolbarBrush");
        headerBorder.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        _hint = new TextBlock();
        _size = new TextBlock();
        _hint.SetResourceReference(TextBlock.ForegroundProperty, "DimBrush");
        _size.SetResourceReference(TextBlock.ForegroundProperty, "DimBrush");
        _hint.FontSize = _size.FontSize = 12;
        _hint.VerticalAlignment = _size.VerticalAlignment = VerticalAlignment.Center;
        var footer = new DockPanel { Margin = new Thickness(14, 5, 14, 5) };
        DockPanel.SetDock(_size, Dock.Right);
        footer.Children.Add(_size);
        footer.Children.Add(_hint);
        var footerBorder = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = footer
        };
        footerBorder.SetResourceReference(Border.BackgroundProperty, "ToolbarBrush");
        footerBorder.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        _previous = NavigationButton("‹", "Previous picture (←)", -1, HorizontalAlignment.Left);
        _next = NavigationButton("›", "Next picture (→)", +1, HorizontalAlignment.Right);

        // All three children share the single grid cell, so the navigation buttons float over the
        // picture at the left and right edges.
        var body = new Grid { Children = { _canvas, _previous, _next } };
        body.SetResourceReference(Panel.BackgroundProperty, "ShotBrush");
        var content = new DockPanel();
        DockPanel.SetDock(headerBorder, Dock.Top);
        DockPanel.SetDock(footerBorder, Dock.Bottom);
        content.Children.Add(headerBorder);
        content.Children.Add(footerBorder);
        content.Children.Add(body);
        Content = content;

        _canvas.MouseWheel += OnWheel;
        _canvas.MouseLeftButtonDown += OnMouseDown;
        _canvas.MouseMove += OnMouseMove;
        _canvas.MouseLeftButtonUp += OnMouseUp;
        _canvas.SizeChanged += (_, _) => { if (_fitted) { Fit(); } };
        PreviewKeyDown += OnKeyDown;
        // Load runs only once the window has loaded, because Fit returns early while the canvas
        // still has no size.
        Loaded += (_, _) => Load();
    }

    private Button NavigationButton(string text, string tip, int step, HorizontalAlignment align)
    {
        var b = new Button
        {
            Content = text,
            ToolTip = tip,
            FontSize = 30,
            Width = 44,
            Height = 64,
            Margin = new Thickness(10),
            HorizontalAlignment = align,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.85
        };
        b.SetResourceReference(StyleProperty, "OutlineButton");
        b.Click += (_, _) => Step(step);
        return b;
    }

    private Point Center() => new(_canvas.ActualWidth / 2, _canvas.ActualHeight / 2);

    private void Step(int step)
    {
        var target = _index + step;
        // Steps past either end are ignored. The arrow keys can still ask for them even when the
        // matching button is collapsed.
        if (target < 0 || target >= _images.Count) { return; }
        _index = target;
        Load();
    }

    /// <summary>Shows the picture of the current index and its caption.</summary>
    private void Load()
    {
        var current = _images[_index];
        try
        {
            // A missing delegate or one that throws leaves _picture null. The zoom, copy and save
            // actions then do nothing.
            _picture = current.Load?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Write("picture not loaded: " + ex.Message);
            _picture = null;
        }
        _image.Source = _picture;
        if (_picture != null)
        {
            _image.Width = _picture.PixelWidth;
            _image.Height = _picture.PixelHeight;
        }
        _caption.Text = current.Title ?? "";
        _hint.Text = _images.Count > 1
            ? $"{_index + 1} / {_images.Count}   ·   wheel: zoom   ·   drag: move   ·   double-click: 100 % / fit"
            : "wheel: zoom   ·   drag: move   ·   double-click: 100 % / fit";
        _previous.Visibility = _index > 0 ? Visibility.Visible : Visibility.Collapsed;
        _next.Visibility = _index < _images.Count - 1 ? Visibility.Visible : Visibility.Collapsed;
        // Every newly shown picture starts fitted, with any zoom or pan from the previous one
        // discarded.
        Fit();
    }

    /// <summary>Fits the picture into the window and centers it.</summary>
    private void Fit()
    {
        if (_picture == null || _canvas.ActualWidth < 1) { return; }
        // On a 1000 × 600 canvas, a 2000 × 800 picture gets min(0.5, 0.75) = 0.5. Its pan becomes
        // X = (1000 - 1000) / 2 = 0 and Y = (600 - 400) / 2 = 100.
        var scale = Math.Min(_canvas.ActualWidth / _picture.PixelWidth, _canvas.ActualHeight / _picture.PixelHeight);
        // For example, a 100 × 50 picture in that canvas would give min(10, 12) = 10, which is
        // capped to 4.
        scale = Math.Min(scale, 4);           // small images are not blown up beyond four times
        _zoom.ScaleX = _zoom.ScaleY = scale;
        _pan.X = (_canvas.ActualWidth - _picture.PixelWidth * scale) / 2;
        _pan.Y = (_canvas.ActualHeight - _picture.PixelHeight * scale) / 2;
        _fitted = true;
        UpdateInfo();
    }

    /// <summary>Zooms toward a point of the canvas, whose image point stays under it.</summary>
    private void Zoom(double factor, Point around)
    {
        if (_picture == null) { return; }
        // The factor is the new absolute scale, not a multiplier, and it is kept between 5% and
        // 1600%.
        factor = Math.Max(0.05, Math.Min(16, factor));
        // Example: with a pan of 100, a scale of 0.5 and the cursor at X = 300, imageX = 400. At a
        // factor of 1 the pan becomes 300 - 400 = -100, so image point 400 stays under X = 300.
        var imageX = (around.X - _pan.X) / _zoom.ScaleX;
        var imageY = (around.Y - _pan.Y) / _zoom.ScaleY;
        _zoom.ScaleX = _zoom.ScaleY = factor;
        _pan.X = around.X - imageX * factor;
        _pan.Y = around.Y - imageY * factor;
        _fitted = false;
        UpdateInfo();
    }

    private void UpdateInfo()
    {
        // The zoom is shown as a whole percentage.
        _size.Text = _picture == null
            ? "no picture"
            : $"{_picture.PixelWidth} × {_picture.PixelHeight}   ·   {_zoom.ScaleX * 100:0} %";
    }

    /// <summary>Copies the picture to the clipboard.</summary>
    private void Copy()
    {
        if (_picture == null) { return; }
        try
        {
            Clipboard.SetImage(_picture);
            _hint.Text = "Copied.";
        }
        catch (Exception ex)
        {
            _hint.Text = "Not copied: " + ex.Message;
        }
    }

    /// <summary>Saves the picture to a file chosen by the user.</summary>
    private void Save()
    {
        if (_picture == null) { return; }
        // Characters that a file name cannot hold are replaced by underscores, so a title "Plan:
        // 1" is offered as "Plan_ 1.png".
        var name = string.Join("_", (_images[_index].Title ?? "picture").Split(Path.GetInvalidFileNameChars()));
        var dialog = new SaveFileDialog
        {
            Filter = "PNG picture (*.png)|*.png",
            FileName = name + ".png"
        };
        // ShowDialog returns a nullable bool, so a cancel and a null result both end here.
        if (dialog.ShowDialog(this) != true) { return; }
        try
        {
            // A failed write is reported in the footer hint rather than thrown.
            File.WriteAllBytes(dialog.FileName, ImageStore.EncodePng(_picture));
            _hint.Text = "Saved " + dialog.FileName;
        }
        catch (Exception ex)
        {
            _hint.Text = "Not saved: " + ex.Message;
        }
    }

    /// <summary>
    /// A shared button factory, used here for the header buttons. Its style defaults to
    /// OutlineButton.
    /// </summary>
    internal static Button Button(string text, string tip, RoutedEventHandler click, string style = "OutlineButton")
    {
        var b = new Button { Content = text, ToolTip = tip, Margin = new Thickness(6, 0, 0, 0) };
        b.SetResourceReference(StyleProperty, style);
        b.Click += click;
        return b;
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Each wheel notch multiplies or divides the current scale by 1.2. Three notches up from
        // 100% give 172.8%, and Zoom keeps the result within its limits.
        Zoom(_zoom.ScaleX * (e.Delta > 0 ? 1.2 : 1 / 1.2), e.GetPosition(_canvas));
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The first click of a double-click has already started and ended a drag. The second click
        // toggles between the 100% view and the fitted view, depending on _fitted.
        if (e.ClickCount == 2)
        {
            // 100 % view around the cursor; next double-click fits the picture.
            if (_fitted) { Zoom(1, e.GetPosition(_canvas)); } else { Fit(); }
            return;
        }
        _dragFrom = e.GetPosition(_canvas);
        _panStart = new Point(_pan.X, _pan.Y);
        // Capturing the mouse keeps move and button-up events coming to the canvas while the
        // cursor leaves it during a drag.
        _canvas.CaptureMouse();
        _canvas.Cursor = System.Windows.Input.Cursors.SizeAll;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragFrom == null) { return; }
        var now = e.GetPosition(_canvas);
        // The pan is computed from where the drag started, not added up move by move, so it does
        // not drift. The scale is unchanged, so the footer text needs no update.
        _pan.X = _panStart.X + now.X - _dragFrom.Value.X;
        _pan.Y = _panStart.Y + now.Y - _dragFrom.Value.Y;
        _fitted = false;
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Ends the drag so that later moves without a pressed button no longer pan.
        _dragFrom = null;
        _canvas.ReleaseMouseCapture();
        _canvas.Cursor = System.Windows.Input.Cursors.Arrow;
    }

    /// <summary>
    /// Handled on the window's preview event, so keys such as the arrows reach the viewer before a
    /// focused button can handle them.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape: Close(); break;
            case Key.Left: Step(-1); break;
            case Key.Right: Step(+1); break;
            case Key.F: Fit(); break;
            case Key.D1: case Key.NumPad1: Zoom(1, Center()); break;
            // Copies only when Control alone is held: Ctrl+Shift+C does not match.
            case Key.C when Keyboard.Modifiers == ModifierKeys.Control: Copy(); break;
            // Unlisted keys are left unhandled so they keep their normal routing.
            default: return;
        }
        e.Handled = true;
    }
}
