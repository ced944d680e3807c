/*
 * Shows the point clouds a host reports, lets the user tick which ones to recolour, pick a mode
 * and one or two palette colours, and sends a colour request back through the host. The static
 * fields hold the state that outside callers share: the one persisted window, the current model
 * context and the host. ShowSingle and SetModelContext use them to reach an open window. Listing
 * and applying both go through host callbacks: LoadClouds asks the host, HandleClouds rebuilds the
 * grid, and Apply sends the ticked ids, then reports the result and reloads the list. Closing the
 * persisted window clears the static instance, so the next ShowSingle opens a new one.
 */
using RevitBoard.Checks;
using RevitBoard.Storage;
using RevitBoard.Ui;
using RevitBoard.Viewpoints;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColors = System.Windows.Media.Colors;
using MediaButton = System.Windows.Controls.Button;
using WpfButton = System.Windows.Controls.Button;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace RevitBoard.Checks;

/// <summary>The small point-cloud display tool: one floating, resizable window that lists
/// the point clouds of the view and sets their colour.</summary>
public partial class PointCloudWindow
{

    /// <summary>
    /// Show the colour tool: focus it if it is already open, otherwise open one, owned by
    /// the <paramref name="owner"/> window when a handle is given.
    /// </summary>
    public static PointCloudWindow ShowSingle(
        System.IntPtr owner, ModelContext context, IViewpointHost host)
    {
        // Host and context are set before the instance check, so an already open window also picks
        // them up.
        _host = host;
        SetModelContext(context);

        if (_instance == null)
        {
            // With persist set to true, the constructor stores itself in _instance, which is what
            // the return below hands back.
            var window = new PointCloudWindow(persist: true);

            // A zero handle means no owner, so the window floats unowned.
            if (owner != System.IntPtr.Zero)
            {
                new WindowInteropHelper(window).Owner = owner;
            }

            window.Show();
        }
        else
        {
            if (_instance.WindowState == WindowState.Minimized)
            {
                _instance.WindowState = WindowState.Normal;
            }

            _instance.Activate();
            // Reloading on reuse brings the list up to date with the view even when the context
            // did not change.
            _instance.LoadClouds();
        }

        return _instance!;
    }

    /// <summary>
    /// Set the model the rows describe. Nothing happens when it is the model already shown.
    /// </summary>
    public static void SetModelContext(ModelContext? context)
    {
        // An unchanged context returns before any refresh, so repeated calls with the same model
        // do not query the host again.
        if (ModelContext.Same(_context, context))
        {
            return;
        }

        _context = context;
        // A window that is not yet loaded picks up the context in OnLoaded instead.
        _instance?.RefreshContext();
    }

    public static void ModelClosing(string key)
    {
        // Only the model currently shown is dropped; a null key or any other model's key leaves
        // the context alone.
        if (key is not null && _context?.Key == key)
        {
            SetModelContext(null);
        }
    }

    /// <summary>What the next Apply does: every point in one colour, or back to as scanned.</summary>
    private CloudColourMode _mode = CloudColourMode.Single;
    /// <summary>
    /// These defaults equal the first two palette entries, so MarkChosen outlines them as soon as
    /// the swatch rows are built.
    /// </summary>
    private string _colour1 = "#FF7A00";
    private string _colour2 = "#E5302F";

    public PointCloudWindow(
        bool persist,
        IViewpointHost? host = null,
        ModelContext? context = null)
    {
        InitializeComponent();

        if (host is not null)
        {
            _host = host;
        }

        if (context is not null)
        {
            _context = context;
        }

        if (persist)
        {
            // A window that is not persisted leaves _instance untouched, so ShowSingle never finds
            // it and its close clears nothing.
            _instance = this;
        }

        SetUpWindow("cloud-colours-window", 860, 560, persist);
        SwatchRow(Colour1Colours, SetColour1);
        SwatchRow(Colour2Colours, SetColour2);
        // Checking this radio raises Mode_Checked, which sets _mode and the panel visibility from
        // the radio's Tag.
        ModeSingle.IsChecked = true;

        Closed += OnClosed;
        // Clouds are first read on Loaded, after the named controls exist and the window is shown.
        Loaded += OnLoaded;
    }

    /// <summary>The clouds the grid was last built from, for the host's apply waiter.</summary>
    public IReadOnlyList<CloudRow> Clouds =>
        CloudList.ItemsSource is List<CloudRow> rows ? rows : new List<CloudRow>();

    private void RefreshContext()
    {
        ModelName.Text = _context is null ? "No model" : _context.Name;
        LoadClouds();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        LoadClouds();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        RefreshContext();
    }

    private static string ModeLabel(CloudColourMode m) => m switch
    {
        CloudColourMode.Single => "one colour",
        CloudColourMode.AsScanned => "as scanned",
        _ => m.ToString().ToLowerInvariant()
    };

    private void LoadClouds()
    {
        // Without a host there is nothing to ask, so the grid keeps whatever it last showed.
        if (_host is null)
        {
            return;
        }

        // The host answers through HandleClouds, which replaces the whole grid rather than
        // updating rows.
        _host.ListPointClouds(HandleClouds);
    }

    private void HandleClouds(List<CloudInfo> all)
    {
        var rows = all.Select(c => new CloudRow
        {
            Info = c,
            // The TormeTia deviation map is not ours to recolour: leave it alone.
            Ticked = c.SupportsOverrides && !c.IsDeviationMap
        }).ToList();

        // Assigning a new list resets every tick to its default, including on the reload that
        // follows Apply.
        CloudList.ItemsSource = rows;
        EmptyHint.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CountText.Text = rows.Count == 0
            ? "No point cloud in the active view"
            : $"{rows.Count} point cloud(s) in the active view";
    }

    /// <summary>
    /// Each grid row has one writable choice, Ticked; every other property reads through to the
    /// cloud info.
    /// </summary>
    public sealed class CloudRow
    {
        public CloudInfo Info { get; set; } = default!;
        public bool Ticked { get; set; }

        public bool Enabled => Info.SupportsOverrides;
        public string Name => Info.Name;

        public string Sub
        {
            get
            {
                // The no-overrides text takes precedence, so a deviation map that refuses
                // overrides shows that text instead.
                if (!Info.SupportsOverrides)
                {
                    return "colours cannot be changed";
                }

                return Info.IsDeviationMap
                   ? "TormeTia deviation map"
                   : "now: " + ModeLabel(Info.Mode);
            }
        }
    }

    // ---- swatches ------------------------------------------------------------

    private static readonly (string Name, string Hex)[] Palette =
    {
        ("Orange",  "#FF7A00"),
        ("Red",     "#E5302F"),
        ("Yellow",  "#F2C511"),
        ("Green",   "#22B04A"),
        ("Cyan",    "#14B8C8"),
        ("Blue",    "#1E5ADC"),
        ("Purple",  "#8E44D6"),
        ("White",   "#FFFFFF"),
        ("Grey",    "#8C8C8C"),
        ("Black",   "#202020")
    };

    private void SwatchRow(StackPanel panel, Action<string> onPick)
    {
        // Each row gets one button per palette entry, ten in all, and the hex goes in Tag so
        // MarkChosen can match it.
        foreach (var (name, hex) in Palette)
        {
            var colour = (Color)ColorConverter.ConvertFromString(hex);

            var button = new WpfButton
            {
                Style = (Style)FindResource("Swatch"),
                Width = 28,
                Height = 28,
                ToolTip = name,
                Tag = hex,
                Content = new Border
                {
                    Width = 18,
                    Height = 18,
                    CornerRadius = new CornerRadius(9),
                    Background = new SolidColorBrush(colour),
                    BorderBrush = MediaBrushes.Gray,
                    BorderThickness = new Thickness(1)
                }
            };

            button.Click += (_, _) =>
            {
                onPick(hex);
                // The outline is recomputed after each pick so the previous choice loses its
                // highlight.
                MarkChosen();
            };

            panel.Children.Add(button);
        }

        // This runs once per row; on the first call the second row has no buttons yet, so nothing
        // is marked there.
        MarkChosen();
    }

    /// <summary>Outline each row's current colour so the pick is visible.</summary>
    private void MarkChosen()
    {
        // Matching ignores case; a colour that is not in the palette outlines no swatch.
        foreach (var (panel, hex) in new[] { (Colour1Colours, _colour1), (Colour2Colours, _colour2) })
        {
            foreach (var child in panel.Children)
            {
                if (child is MediaButton button)
                {
                    button.Background = string.Equals(
                        (string)button.Tag, hex, System.StringComparison.OrdinalIgnoreCase)
                        ? (Brush)FindResource("CheckedBrush")
                       : MediaBrushes.Transparent;
                }
            }
        }
    }

    private void SetColour1(string hex) => _colour1 = hex;
    private void SetColour2(string hex) => _colour2 = hex;

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // The sender's Tag must name a CloudColourMode member exactly, otherwise Enum.Parse
        // throws.
        _mode = (CloudColourMode)System.Enum.Parse(typeof(CloudColourMode), (string)((FrameworkElement)sender).Tag);

        // Elevation and Intensity span two colours, low to high, and Single uses one; any other
        // mode, such as AsScanned, hides both panels.
        var two = _mode is CloudColourMode.Elevation or CloudColourMode.Intensity;
        SoleColourPanel.Visibility = (_mode == CloudColourMode.Single || two)
            ? Visibility.Visible : Visibility.Collapsed;
        Colour2Panel.Visibility = two ? Visibility.Visible : Visibility.Collapsed;
        Colour1Caption.Text = two ? "Low" : "Colour";

        // A two-colour span wants a different low colour from a single one, so move the
        // default towards blue when the span is picked.
        if (two && _colour1 == "#FF7A00")
        {
            // Only the untouched orange default is swapped, and a colour the user picked stays.
            // For example, choosing Elevation while orange is set moves Low to the blue swatch.
            _colour1 = "#1E5ADC";
            MarkChosen();
        }
    }

    private void Colour_Click(object sender, RoutedEventArgs e)
    {
        Apply(_mode);
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        Apply(CloudColourMode.AsScanned);
    }

    public void Apply(CloudColourMode mode, System.Action<string?>? done = null)
    {
        // The grid is read as last built, and Enabled drops ticked rows whose cloud refuses
        // overrides.
        var ids = Clouds.Where(r => r.Ticked && r.Enabled)
                        .Select(r => r.Info.Id)
                        .ToList();

        if (ids.Count == 0)
        {
            StatusText.Text = "Tick at least one point cloud (Refresh reads the active view).";
            // "none" tells the caller nothing was sent, as distinct from null, which the callback
            // passes on success.
            done?.Invoke("none");
            return;
        }

        var request = new CloudColourRequest
        {
            CloudIds = ids,
            Mode = mode,
            Colour1 = _colour1,
            Colour2 = _colour2
        };

        // Both colours are sent whatever the mode is.
        _host!.SetCloudColour(request, (error) =>
        {
            // A null error means success, for example "3 point cloud(s): as scanned in the active
            // view."
            StatusText.Text = error
               ?? $"{ids.Count} point cloud(s): {ModeLabel(mode)} in the active view.";

            if (error is not null)
            {
                MessageBox.Show(this, error, "TormeTia", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // Reloading updates each row's "now:" mode but also resets the ticks.
            LoadClouds();
            done?.Invoke(error);
        });
    }

    private void OnClosed(object? sender, System.EventArgs e)
    {
        // A window that is not persisted, or one already replaced, must not clear the window that
        // _instance currently holds.
        if (ReferenceEquals(_instance, this))
        {
            _instance = null;
        }
    }

    private static PointCloudWindow? _instance;
    private static ModelContext? _context;
    private static IViewpointHost? _host;
}
