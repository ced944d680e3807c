using System.Linq;
using TormeTia.Revit.Services;
using WindowGeometry;
using Wpf = System.Windows.Controls;

namespace Accounts;

/// <summary>
/// The door prompt, opened in front of Revit. Pick a type, give the door its sizes,
/// frame, leaf, infill and hardware, and hand them back to the add-in.
/// </summary>
public sealed partial class DoorSizeDialog : System.Windows.Window
{
    private const int WmKeyDown = 256;
    private const int WmKeyUp = 257;
    private const int VkEscape = 27;

    // ---------- design

    /// <summary>The three infill answers.</summary>
    private static readonly string[] marks = { "Solid", "Glass", "Louver" };

    #region The field

    // ---------- the prompt

    /// <summary>The Revit window that owns the prompt.</summary>
    private System.IntPtr ownerHandle;

    // ---------- the ground

    /// <summary>The door types the picker shows; each name carries its code in brackets.</summary>
    public static readonly string[] names = new[]
    {
        "Swing door — Single (SW1)",
        "Swing door — Double (SW2)",
        "Opening (OPN)",
        "Swing door — Unequal double (SWU)",
        "Sliding door — Single, surface (SL1)",
        "Sliding door — Wall-sliding with track box (SLO)",
        "Sliding door — Pocket (SLP)",
        "Sliding door — Bypass, 2 leaves (SL2)",
        "Sliding door — Bypass, 4 leaves (SL4)",
        "Sliding door — Wall-sliding, 2 leaves apart (SO2)",
        "Sliding door — Pocket, 2 leaves (SP2)",
        "Folding door — Bi-fold, 2 panels (FD2)",
        "Folding door — Multi-fold, 4 panels (FDM)",
        "Revolving door — 3 wings (RV3)",
        "Revolving door — 4 wings (RV4)",
        "Pivot door — Centre pivot (PVC)",
        "Pivot door — Offset pivot (PVO)",
        "Rolling door — Roller shutter (RLS)",
    };

    /// <summary>The code inside each type's name, index-matched to <see cref="names"/>.</summary>
    private static readonly string[] codes =
    {
        "SW1", "SW2", "OPN", "SWU",
        "SL1", "SLO", "SLP", "SL2", "SL4", "SO2", "SP2",
        "FD2", "FDM", "RV3", "RV4", "PVC", "PVO", "RLS",
    };

    /// <summary>
    /// Handed in by the add-in; passed to the section view and used to centre the leaf.
    /// </summary>
    public double WallHeight;

    #endregion

    private readonly Wpf::ComboBox typeBox;
    private readonly Wpf::TextBox smallLeafBox;
    private readonly Wpf::StackPanel smallLeafPanel;
    private readonly Wpf::TextBox smallColumnsBox;
    private readonly Wpf::TextBox smallRowsBox;
    private readonly Wpf::TextBox smallMarginSideBox;
    private readonly Wpf::TextBox smallMarginTopBox;
    private readonly Wpf::TextBox smallMarginBottomBox;
    private readonly Wpf::StackPanel smallInfillPanel;
    private readonly Wpf::StackPanel smallGlassPanel;
    private readonly Wpf::TextBox trackLengthBox;
    private readonly Wpf::TextBox trackDepthBox;
    private readonly Wpf::TextBox trackHeightBox;
    private readonly Wpf::StackPanel trackPanel;
    private readonly Wpf::TextBox frameHeadBox;
    private readonly Wpf::Button actionButton;
    private readonly Wpf::Button cancelActionButton;
    private readonly Wpf::TextBlock statusText;
    private readonly Wpf::TextBlock infoText;
    private readonly DoorSectionView previewView;
    private readonly DoorSectionView sectionView;
    private readonly Wpf::TextBox wallThicknessBox;
    private readonly Wpf::TextBox widthBox;
    private readonly Wpf::TextBox heightBox;
    private readonly Wpf::TextBox roughWidthBox;
    private readonly Wpf::TextBox roughHeightBox;
    private readonly Wpf::TextBox leafOffsetBox;
    private readonly Wpf::ComboBox infillBox;
    private readonly Wpf::TextBox marginSideBox;
    private readonly Wpf::TextBox marginTopBox;
    private readonly Wpf::TextBox marginBottomBox;
    private readonly Wpf::TextBox columnsBox;
    private readonly Wpf::TextBox rowsBox;
    private readonly Wpf::TextBox barWidthBox;
    private readonly Wpf::StackPanel infillPanel;
    private readonly Wpf::StackPanel glassPanel;
    private readonly Wpf::CheckBox stopCheck;
    private readonly Wpf::TextBox stopWidthBox;
    private readonly Wpf::TextBox stopThicknessBox;
    private readonly Wpf::CheckBox architraveFrontCheck;
    private readonly Wpf::CheckBox architraveBackCheck;
    private readonly Wpf::TextBox architraveWidthBox;
    private readonly Wpf::TextBox architraveThicknessBox;
    private readonly Wpf::TextBlock errorText;
    private readonly Wpf::TextBox frameSideBox;
    private readonly Wpf::TextBox frameDepthBox;
    private readonly Wpf::ComboBox frameAlignBox;
    private readonly Wpf::ComboBox stopFlushBox;
    private double[] detectedOpening;

    private readonly Wpf::RadioButton planRadio;
    private readonly Wpf::RadioButton verticalRadio;
    private readonly Wpf::CheckBox architraveInsideCheck;
    private readonly Wpf::TextBox nameBox;
    private readonly Wpf::TextBox leafThicknessBox;
    private readonly Wpf::ComboBox handleBox;
    private readonly Wpf::ComboBox handleSidesBox;
    private readonly Wpf::TextBox handleHeightBox;

    private readonly Wpf::TextBox handleFromEdgeBox;

    // ---------- the user's last answer

    /// <summary>Whether the door is flipped to face the other side.</summary>
    private bool flipFacing;

    /// <summary>Whether the door's hand is flipped.</summary>
    private bool flipHand;

    /// <summary>The user has typed the name — stop rewriting it from the sizes.</summary>
    private bool nameEdited;

    /// <summary>True while the name is being written, so that write is not read back as an edit.</summary>
    private bool fillingName;

    // ---------- current working state

    /// <summary>The tab buttons, in tab order.</summary>
    private readonly System.Collections.Generic.List<Wpf::Button> tabs;

    /// <summary>The contents in tab order.</summary>
    private readonly System.Collections.Generic.List<System.Windows.UIElement> pages;

    /// <summary>Where the open tab's content is shown.</summary>
    private readonly Wpf::ContentControl pane;

    /// <summary>The open tab, as an index into <see cref="pages"/>.</summary>
    private int tab;

    private readonly Wpf::Button acceptButton;

    private readonly Wpf::CheckBox openingFrameCheck;

    private readonly Wpf::Button editOnlyButton;

    private bool isSyncing;

    /// <summary>Guards the frame and rough-size boxes while they rewrite each other.</summary>
    private bool syncingFrame;

    /// <summary>Width with the opening panel hidden.</summary>
    private const double CompactWidth = 150d;

    /// <summary>Width with the opening panel shown.</summary>
    private const double ExpandedWidth = 400d;

    /// <summary>Height with the opening panel hidden.</summary>
    public const double CompactHeight = 75d;

    /// <summary>True while the sizes are read quietly, so a failed read writes no complaint.</summary>
    private bool silentRead;

    public event System.Action<DoorAction> ActionRequested;

    public event System.Action PickRequested;

    public event System.Action<string> DoorTypeChanged;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "PostMessage")]
    private static extern bool PostMessage(System.IntPtr hWnd, int msg, System.IntPtr wParam, System.IntPtr lParam);

    /// <summary>
    /// Reads the type code out of a door-type name, eg "Opening (OPN)" → "OPN";
    /// empty when the name carries no known code.
    /// </summary>
    public static string ExtractDoorCode(string typeName)
    {
        // Exactly three capital letters or digits inside round brackets count as a code. A null
        // name is read as empty. A bracketed code that is not in codes gives empty, so "(XYZ)"
        // never gets through.
        var match = System.Text.RegularExpressions.Regex.Match(typeName ?? "", @"\(([A-Z0-9]{3})\)");
        // Callers treat empty as "no type". The stop and leaf count rules below depend on that.
        return match.Success && codes.Contains(match.Groups[1].Value) ? match.Groups[1].Value : "";
    }

    /// <summary>
    /// The type name carrying the given code, or the first type when none does.
    /// </summary>
    public static string FindTypeByCode(string code)
    {
        // The brackets are part of the search, so a code only matches the bracketed tag and not
        // other text in a name. An unknown or empty code matches nothing and falls back to the
        // first type.
        var found = names.FirstOrDefault(name => name.Contains("(" + code + ")"));
        return found ?? names[0];
    }

    /// <summary>
    /// Open a tab — or re-open the one that is open — and highlight its button.
    /// </summary>
    private void ShowTab(int index)
    {
        tab = index;
        pane.Content = pages[index];

        for (var i = 0; i < tabs.Count; i++)
        {
            var isOpen = i == index;
            tabs[i].Background = isOpen ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 110, 230)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 242, 245));
            // Disabled tabs are grey. This only updates when ShowTab runs, so it must be called
            // after any IsEnabled change.
            tabs[i].Foreground = isOpen ? System.Windows.Media.Brushes.White : tabs[i].IsEnabled ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Gray;
        }
    }

    /// <summary>True when the prompt was opened on an existing door.</summary>
    public bool IsSyncing
    {
        get { return isSyncing; }
        private set { isSyncing = value; }
    }

    #region The compact size

    // ---------- templates

    /// <summary>
    /// Shows a door's sizes in the boxes (a scanned opening, or a door to edit) with the wall's
    /// thickness. A door of another family shows its width, height and name only: its design
    /// boxes stay as they were. A door read from the scan keeps its rough sizes as the scanned
    /// opening ("Use the scanned opening"); a door to edit has none.
    /// </summary>
    public void LoadDoor(DoorSizes door, bool isFastDoor, double wallThickness, bool scanned = false)
    {
        silentRead = true;
        detectedOpening = scanned ? new[] { door.RoughWidth, door.RoughHeight } : null;
        widthBox.Text = LengthUnits.FormatLength(door.Width);
        heightBox.Text = LengthUnits.FormatLength(door.Height);
        roughWidthBox.Text = LengthUnits.FormatLength(door.RoughWidth > 0d ? door.RoughWidth : door.Width);
        roughHeightBox.Text = LengthUnits.FormatLength(door.RoughHeight > 0d ? door.RoughHeight : door.Height);
        wallThicknessBox.Text = LengthUnits.FormatLength(wallThickness);
        WallHeight = wallThickness;
        nameBox.Text = door.Name ?? "";
        if (isFastDoor)
        {
            leafThicknessBox.Text = LengthUnits.FormatLength(door.LeafThickness);
            leafOffsetBox.Text = LengthUnits.FormatLength(door.LeafOffset);
            columnsBox.Text = door.Columns.ToString(System.Globalization.CultureInfo.InvariantCulture);
            rowsBox.Text = door.Rows.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var typeName = names.FirstOrDefault(name => ExtractDoorCode(name) == door.Code);
            if (typeName != null)
            {
                SelectType(typeName);
            }
            // After the type (a sliding type turns a lever into a pull) and the infill (a louver
            // rewrites the margins), every design box CurrentDoorSizes reads takes the door's value.
            infillBox.SelectedItem = door.Infill;
            openingFrameCheck.IsChecked = door.HasFrame;
            marginSideBox.Text = LengthUnits.FormatLength(door.MarginSide);
            marginTopBox.Text = LengthUnits.FormatLength(door.MarginTop);
            marginBottomBox.Text = LengthUnits.FormatLength(door.MarginBottom);
            barWidthBox.Text = LengthUnits.FormatLength(door.BarWidth);
            stopCheck.IsChecked = door.Stop;
            stopWidthBox.Text = LengthUnits.FormatLength(door.StopWidth);
            stopThicknessBox.Text = LengthUnits.FormatLength(door.StopThickness);
            stopFlushBox.SelectedIndex = door.StopFlush ? 1 : 0;
            frameDepthBox.Text = LengthUnits.FormatLength(door.FrameDepth);
            frameAlignBox.SelectedItem = door.FrameAlign;
            architraveFrontCheck.IsChecked = door.ArchitraveFront;
            architraveBackCheck.IsChecked = door.ArchitraveBack;
            architraveInsideCheck.IsChecked = door.ArchitraveInside;
            architraveWidthBox.Text = LengthUnits.FormatLength(door.ArchitraveWidth);
            architraveThicknessBox.Text = LengthUnits.FormatLength(door.ArchitraveThickness);
            handleBox.SelectedItem = door.Handle;
            handleSidesBox.SelectedItem = door.HandleSides;
            handleHeightBox.Text = LengthUnits.FormatLength(door.HandleHeight);
            handleFromEdgeBox.Text = LengthUnits.FormatLength(door.HandleFromEdge);
            smallLeafBox.Text = LengthUnits.FormatLength(door.SmallLeaf);
            smallColumnsBox.Text = door.SmallColumns.ToString(System.Globalization.CultureInfo.InvariantCulture);
            smallRowsBox.Text = door.SmallRows.ToString(System.Globalization.CultureInfo.InvariantCulture);
            smallMarginSideBox.Text = LengthUnits.FormatLength(door.SmallMarginSide);
            smallMarginTopBox.Text = LengthUnits.FormatLength(door.SmallMarginTop);
            smallMarginBottomBox.Text = LengthUnits.FormatLength(door.SmallMarginBottom);
            trackLengthBox.Text = LengthUnits.FormatLength(door.TrackLength);
            trackDepthBox.Text = LengthUnits.FormatLength(door.TrackDepth);
            trackHeightBox.Text = LengthUnits.FormatLength(door.TrackHeight);
            flipFacing = door.FlipFacing;
            flipHand = door.FlipHand;
        }
        silentRead = false;
        RedrawViews(true);
    }

    /// <summary>Every element of the type inside the element (its logical tree), the element itself included.</summary>
    private static System.Collections.Generic.IEnumerable<T> Descendants<T>(System.Windows.DependencyObject element) where T : System.Windows.DependencyObject
    {
        if (element is T found)
        {
            yield return found;
        }
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(element).OfType<System.Windows.DependencyObject>())
        {
            foreach (var inner in Descendants<T>(child))
            {
                yield return inner;
            }
        }
    }

    /// <summary>
    /// Draws the door the boxes now describe in both views (each flipped as the panel shows it);
    /// with resetView their zoom and pan go back to the start. Boxes that do not read leave the
    /// views as they were.
    /// </summary>
    private void RedrawViews(bool resetView)
    {
        silentRead = true;
        var door = CurrentDoorSizes;
        silentRead = false;
        if (door == null)
        {
            return;
        }
        previewView.SetDoor(door, WallHeight, false);
        sectionView.SetDoor(door, WallHeight, sectionView.ViewMode != "Vertical");
        if (resetView)
        {
            previewView.ResetView();
            sectionView.ResetView();
        }
    }

    /// <summary>
    /// Sets everything inside the element in semi-bold and tints its text boxes.
    /// </summary>
    private static System.Windows.FrameworkElement Emphasize(System.Windows.FrameworkElement element)
    {
        foreach (var text in Descendants<Wpf::TextBlock>(element))
        {
            text.FontWeight = System.Windows.FontWeights.SemiBold;
        }

        foreach (var control in Descendants<Wpf::Control>(element))
        {
            control.FontWeight = System.Windows.FontWeights.SemiBold;

            if (control is Wpf::TextBox)
            {
                control.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 241, 253));
            }
        }

        var self = element as Wpf::Control;
        if (self != null)
        {
            self.FontWeight = System.Windows.FontWeights.SemiBold;
        }

        return element;
    }

    /// <summary>A collapsible "More" section around the given content.</summary>
    private static Wpf::Expander MoreExpander(System.Windows.UIElement content)
    {
        return new Wpf::Expander
        {
            Header = "More",
            Content = content,
            Margin = new System.Windows.Thickness(0, 6, 0, 0),
            Foreground = System.Windows.Media.Brushes.DimGray,
        };
    }

    #endregion

    /// <summary>
    /// Rewrites the name box from the current sizes, unless the user has typed a name.
    /// </summary>
    private void UpdateName()
    {
        if (nameEdited)
        {
            return;
        }

        // A quiet read leaves the error line alone, so an automatic name refresh never puts a
        // complaint in front of the user.
        silentRead = true;
        var door = CurrentDoorSizes;
        silentRead = false;

        if (door == null)
        {
            return;
        }

        // The flag tells OnNameTextChanged that this write is not a user edit. Without it, the
        // first automatic name would stop all later ones.
        fillingName = true;
        nameBox.Text = string.Format(
            "Door {0} {1} {2}x{3}",
            door.Code, door.InfillCode, LengthUnits.FormatLength(door.Width), LengthUnits.FormatLength(door.Height));
        fillingName = false;
    }

    private static Wpf::StackPanel NewPage()
    {
        return new Wpf::StackPanel { Margin = new System.Windows.Thickness(8, 10, 8, 8) };
    }

    private static System.Collections.Generic.KeyValuePair<string, Wpf::StackPanel> Page(string title, Wpf::StackPanel content)
    {
        return new System.Collections.Generic.KeyValuePair<string, Wpf::StackPanel>(title, content);
    }

    /// <summary>
    /// Switches the section view between plan and vertical and redraws it.
    /// </summary>
    private void SetSectionMode(string mode)
    {
        sectionView.ViewMode = mode;
        sectionView.ZoomOut();
        sectionView.ResetView();
        this.RedrawViews(false);
        var door = CurrentDoorSizes;
        if (door != null)
        {
            sectionView.SetDoor(door, WallHeight, mode != "Vertical");
        }
    }

    /// <summary>
    /// Rough opening = door width + two frame sides wide, door height + the frame head high.
    /// An empty head takes the side's width.
    /// </summary>
    private void UpdateRoughFromFrame()
    {
        // syncingFrame stops the ping-pong. Writing the rough boxes fires their change handlers,
        // which would call UpdateFrameFromRough and rewrite the side from rounded values. Only a
        // side above zero drives the rough opening.
        if (syncingFrame
            || !LengthUnits.TryParseLength(frameSideBox.Text, out var side)
            || side <= 0d
            || !LengthUnits.TryParseLength(widthBox.Text, out var width)
            || !LengthUnits.TryParseLength(heightBox.Text, out var height))
        {
            return;
        }

        // Example: width 900, height 2100, side 50 and an empty head give a head of 50. The rough
        // opening is then 900 + 2×50 = 1000 wide and 2100 + 50 = 2150 high.
        if (!LengthUnits.TryParseLength(frameHeadBox.Text, out var head)
            || head <= 0d)
        {
            head = side;
        }

        syncingFrame = true;
        roughWidthBox.Text = LengthUnits.FormatLength(width + 2d * side);
        roughHeightBox.Text = LengthUnits.FormatLength(height + head);
        // The fallback head is written back, so the box shows what was used. This fires
        // OnFrameHeadChanged, which the guard turns away.
        frameHeadBox.Text = LengthUnits.FormatLength(head);
        syncingFrame = false;
    }

    /// <summary>The frame side and head read back from the rough opening.</summary>
    private void UpdateFrameFromRough()
    {
        if (syncingFrame
            || !LengthUnits.TryParseLength(roughWidthBox.Text, out var roughWidth)
            || !LengthUnits.TryParseLength(widthBox.Text, out var width))
        {
            return;
        }

        syncingFrame = true;
        // Example: rough 1000 and width 900 give a side of (1000 − 900)/2 = 50. The result is
        // rounded to a whole unit, and it is clamped to zero when the rough opening is narrower
        // than the door.
        frameSideBox.Text = LengthUnits.FormatLength(System.Math.Max(0d, System.Math.Round((roughWidth - width) / 2d)));
        // The head is only updated when both heights read. The side is written either way.
        if (LengthUnits.TryParseLength(roughHeightBox.Text, out var roughHeight) && LengthUnits.TryParseLength(heightBox.Text, out var height))
        {
            frameHeadBox.Text = LengthUnits.FormatLength(System.Math.Max(0d, System.Math.Round(roughHeight - height)));
        }

        syncingFrame = false;
    }

    private void UpdateStopAndArchitrave()
    {
        // Only a swing door (or no type at all) has a stop.
        var code = ExtractDoorCode(SelectedDoorType);
        stopCheck.IsEnabled = code == "" || DoorSizes.IsSwing(code);

        // No front architrave on the face the leaf slides on.
        var frontAllowed = !DoorSizes.SlidesInFront(code);
        architraveFrontCheck.IsEnabled = frontAllowed;
        architraveFrontCheck.ToolTip = frontAllowed ? null : "Not on the face the leaf slides on";

        if (!frontAllowed)
        {
            architraveFrontCheck.IsChecked = false;
        }
    }

    private void UpdateInfillPanels()
    {
        var infill = infillBox.SelectedItem as string;

        // The small leaf's infill layout only applies to SWU, the one type with a small leaf, and
        // only when the infill is not solid.
        smallInfillPanel.Visibility = ExtractDoorCode(SelectedDoorType) == "SWU" && infill != "Solid" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        smallGlassPanel.Visibility = infill == "Glass" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    #region Events and state

    // ---------- identity

    public string SelectedDoorType
    {
        get { return typeBox.SelectedItem as string; }
    }

    /// <summary>
    /// The wall thickness box in metres, or NaN when it holds no thickness above 50.
    /// </summary>
    public double WallThickness
    {
        // The value must be above 50 to count, and it is turned into metres. Example: "200" gives
        // 0.2. Anything of 50 or less, or unreadable, gives NaN.
        get { return LengthUnits.TryParseLength(wallThicknessBox.Text, out var thickness) && thickness > 50d ? thickness / 1000d : double.NaN; }
    }

    #endregion

    /// <summary>
    /// Opens the prompt over Revit's window, without taking the focus.
    /// </summary>
    public static DoorSizeDialog OpenDialog(System.IntPtr owner, string typeName, double wallThickness, bool editing = false)
    {
        var dialog = new DoorSizeDialog
        {
            ownerHandle = owner,
            // Shown without activation — Revit keeps the focus.
            ShowActivated = false,
            ResizeMode = System.Windows.ResizeMode.CanResizeWithGrip
        };
        dialog.IsSyncing = editing;

        if (editing)
        {
            dialog.Title = "Edit Door";

            // The door exists already: its first tab goes, and Accept becomes Apply.
            dialog.tabs[0].Visibility = System.Windows.Visibility.Collapsed;
            dialog.ShowTab(1);
            dialog.acceptButton.Content = "Apply";
            dialog.editOnlyButton.Visibility = System.Windows.Visibility.Visible;
        }
        else
        {
            dialog.ShowTab(0);
        }

        // The owner is set by window handle, so the prompt stays above Revit's window and goes
        // with it.
        new System.Windows.Interop.WindowInteropHelper(dialog).Owner = owner;
        // An unknown type name leaves the picker as it is.
        if (names.Contains(typeName))
        {
            dialog.typeBox.SelectedItem = typeName;
        }

        // The thickness shown is the one passed in, in the form FormatLength gives it.
        dialog.wallThicknessBox.Text = LengthUnits.FormatLength(wallThickness);
        dialog.SetActionState(DoorAction.None);
        dialog.Show();
        return dialog;
    }

    /// <summary>
    /// Accent on the action button while that action runs; the cancel button is enabled off-idle.
    /// </summary>
    public void SetActionState(DoorAction state)
    {
        var active = state == DoorAction.Pick;
        actionButton.Background = active ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 110, 230)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 242, 245));
        actionButton.Foreground = active ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black;
        cancelActionButton.IsEnabled = state != DoorAction.None;
    }

    /// <summary>
    /// Writes the status line, in black, or in red when it reports a failure.
    /// </summary>
    public void ShowMessage(string message, bool ok = true)
    {
        statusText.Text = message ?? "";
        statusText.Foreground = ok ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Firebrick;
    }

    // ---------- publication

    /// <summary>
    /// Reads every box into a <see cref="DoorSizes"/>, checking each size before it is believed;
    /// null when a box holds no valid answer.
    /// </summary>
    public DoorSizes CurrentDoorSizes
    {
        get
        {
            // The order of these boxes fixes the meaning of sizes[0..3] used below: width, height,
            // rough width, rough height.
            var boxes = new[] { widthBox, heightBox, roughWidthBox, roughHeightBox };
            var sizes = new double[4];

            for (var i = 0; i < 4; i++)
            {
                // Zero and negative sizes are refused along with unreadable text. The first bad
                // box ends the read.
                if (!LengthUnits.TryParseLength(boxes[i].Text, out sizes[i])
                    || sizes[i] <= 0d)
                {
                    return Fail("Every size must be a length above zero, in " + LengthUnits.UnitDescription() + ".");
                }
            }

            // A set-back of zero is allowed, which is the flush leaf.
            if (!LengthUnits.TryParseLength(leafOffsetBox.Text, out var leafOffset)
                || leafOffset < 0d)
            {
                return Fail("The leaf's set-back must be a length of zero or more, in " + LengthUnits.UnitDescription() + ".");
            }

            // Columns must be 1 to 10 and rows 1 to 20. A bad value in either fails the read as a
            // whole.
            if (!int.TryParse(columnsBox.Text, out var columns)
                || columns < 1
                || columns > 10
                || !int.TryParse(rowsBox.Text, out var rows)
                || rows < 1
                || rows > 20)
            {
                return Fail("Columns: 1 to 10, rows: 1 to 20.");
            }

            if (!int.TryParse(smallColumnsBox.Text, out var smallColumns)
                || smallColumns < 1
                || smallColumns > 10
                || !int.TryParse(smallRowsBox.Text, out var smallRows)
                || smallRows < 1
                || smallRows > 20)
            {
                return Fail("Small leaf: columns 1 to 10, rows 1 to 20.");
            }

            // A good read clears the last complaint, unless it was a quiet one.
            if (!silentRead)
            {
                errorText.Text = "";
            }

            var door = new DoorSizes
            {
                Width = sizes[0],
                Height = sizes[1],
                RoughWidth = sizes[2],
                RoughHeight = sizes[3],
                LeafOffset = leafOffset,
                Operation = ExtractDoorCode(SelectedDoorType),
                Leaves = DoorSizes.LeavesOf(ExtractDoorCode(SelectedDoorType) == "" ? "SW1" : ExtractDoorCode(SelectedDoorType)),
            };

            // Every type but OPN always has a frame. OPN has one only when its box is ticked.
            door.HasFrame = ExtractDoorCode(SelectedDoorType) != "OPN" || openingFrameCheck.IsChecked == true;
            // The small leaf is at most half the door width. Example: width 700 with 400 typed
            // gives 350.
            door.SmallLeaf = System.Math.Min(ReadLength(smallLeafBox, 400d), sizes[0] / 2d);
            door.SmallColumns = smallColumns;
            door.SmallRows = smallRows;
            // These optional boxes fall back to their defaults when empty, zero or unreadable, so
            // they never make the read fail.
            door.SmallMarginSide = ReadLength(smallMarginSideBox, 100d);
            door.SmallMarginTop = ReadLength(smallMarginTopBox, 100d);
            door.SmallMarginBottom = ReadLength(smallMarginBottomBox, 200d);
            door.TrackLength = ReadLength(trackLengthBox, 0d);
            door.TrackDepth = ReadLength(trackDepthBox, 0d);
            door.TrackHeight = ReadLength(trackHeightBox, 80d);
            door.Infill = infillBox.SelectedItem as string ?? "Solid";
            door.MarginSide = ReadLength(marginSideBox, 100d);
            door.MarginTop = ReadLength(marginTopBox, 100d);
            door.MarginBottom = ReadLength(marginBottomBox, 200d);
            door.Columns = columns;
            door.Rows = rows;
            door.BarWidth = ReadLength(barWidthBox, 40d);
            // The type is checked again because a disabled check box keeps its tick. A stop ticked
            // under a swing door must not survive a switch to a sliding type.
            door.Stop = stopCheck.IsChecked == true
                                && (ExtractDoorCode(SelectedDoorType) == "" || DoorSizes.IsSwing(ExtractDoorCode(SelectedDoorType)));
            door.StopWidth = ReadLength(stopWidthBox, 40d);
            door.StopThickness = ReadLength(stopThicknessBox, 15d);
            door.StopFlush = stopFlushBox.SelectedIndex == 1;
            door.FrameDepth = ReadLength(frameDepthBox, 0d);
            // Index 1 means Center and index 2 means Back. Any other index, including no
            // selection, means Front.
            door.FrameAlign = frameAlignBox.SelectedIndex == 1 ? "Center" : frameAlignBox.SelectedIndex == 2 ? "Back" : "Front";
            // This is the same rule for the front architrave. A sliding type clears the box, but
            // the check here also covers reads taken before that happens.
            door.ArchitraveFront = architraveFrontCheck.IsChecked == true && !DoorSizes.SlidesInFront(ExtractDoorCode(SelectedDoorType));
            door.ArchitraveBack = architraveBackCheck.IsChecked == true;
            door.ArchitraveWidth = ReadLength(architraveWidthBox, 60d);
            door.ArchitraveThickness = ReadLength(architraveThicknessBox, 15d);
            door.ArchitraveInside = architraveInsideCheck.IsChecked == true;
            door.LeafThickness = ReadLength(leafThicknessBox, 40d);
            door.Handle = handleBox.SelectedItem as string ?? "Lever";
            door.HandleSides = handleSidesBox.SelectedItem as string ?? "Both";
            door.HandleHeight = ReadLength(handleHeightBox, 900d);
            door.HandleFromEdge = ReadLength(handleFromEdgeBox, 60d);
            door.FlipFacing = flipFacing;
            door.FlipHand = flipHand;
            door.Name = (nameBox.Text ?? "").Trim();

            return door;
        }
    }

    /// <summary>
    /// Shows the failure, unless the read is a quiet one, and answers null.
    /// </summary>
    private DoorSizes Fail(string message)
    {
        // Whether quiet or not, the caller always gets null and must check for it.
        if (!silentRead)
        {
            errorText.Text = message;
        }

        return null;
    }

    public void SetNoteText(string text)
    {
        errorText.Text = text ?? "";
    }

    /// <summary>
    /// Reads a box as a length, falling back to a default when it holds none above zero.
    /// </summary>
    private static double ReadLength(Wpf::TextBox box, double fallback)
    {
        // Zero or a negative value also takes the fallback, so these lengths can never be set to
        // zero.
        return LengthUnits.TryParseLength(box.Text, out var value) && value > 0d ? value : fallback;
    }

    /// <summary>
    /// The known dimension closest to what was measured, within the tolerance — else the
    /// measurement rounded to 5 mm.
    /// </summary>
    private static double Snap(double metres, System.Collections.Generic.List<double> known, double tolerance)
    {
        if (double.IsNaN(metres))
        {
            return double.NaN;
        }

        // The known sizes are in millimetres and the measurement is in metres, hence the factor
        // 1000. With known 900 and tolerance 5, 0.9012 m snaps to 900. With 0.9133 m, 913.3 is out
        // of tolerance and rounds to the nearest 5: 913.3/5 = 182.66, rounded to 183, times 5
        // gives 915. An empty list always gives the rounded value.
        var nearest = known.Count == 0 ? double.NaN : known.OrderBy(value => System.Math.Abs(value - metres * 1000d)).First();
        return double.IsNaN(nearest) || System.Math.Abs(nearest - metres * 1000d) > tolerance ? System.Math.Round(metres * 1000d / 5d) * 5d : nearest;
    }

    private static string SnapText(double metres, System.Collections.Generic.List<double> known, double tolerance)
    {
        if (double.IsNaN(metres))
        {
            return "not seen";
        }

        // This is the same snap as Snap, but as text. A snapped value also shows the rounded
        // measurement in brackets, so 0.9012 m with 900 known reads "900 (900)".
        var rounded = System.Math.Round(metres * 1000d / 5d) * 5d;
        var nearest = known.Count == 0 ? double.NaN : known.OrderBy(value => System.Math.Abs(value - metres * 1000d)).First();

        return (double.IsNaN(nearest) || System.Math.Abs(nearest - metres * 1000d) > tolerance) ? LengthUnits.FormatMillimetres(rounded, "0") : (LengthUnits.FormatMillimetres(nearest, "0") + " (" + LengthUnits.FormatMillimetres(rounded, "0") + ")");
    }

    private static System.Collections.Generic.List<double> ParseList(string text)
    {
        var values = new System.Collections.Generic.List<double>();
        // Commas, semicolons and spaces all split the list, so a decimal comma cannot be used.
        // "12,5" becomes 12 and 5.
        foreach (var part in (text ?? "").Split(new[] {
            ',', ';', ' '
        }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            // The invariant culture means "12.5" parses the same whatever the machine's locale.
            // Zero, negative and unreadable parts are dropped, and empty text gives an empty list.
            if (double.TryParse(part, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
                && value > 0d)
            {
                values.Add(value);
            }
        }

        return values;
    }

    /// <summary>
    /// Posts an Escape key press to the owner window.
    /// </summary>
    public void SendEscapeKey()
    {
        // With no owner handle, nothing is posted.
        if (ownerHandle == System.IntPtr.Zero)
        {
            return;
        }

        // A key-down and then a key-up are posted, so the owner sees a full press. PostMessage
        // returns without waiting for the owner to handle them.
        PostMessage(ownerHandle, WmKeyDown, (System.IntPtr)VkEscape, System.IntPtr.Zero);
        PostMessage(ownerHandle, WmKeyUp, (System.IntPtr)VkEscape, System.IntPtr.Zero);
    }

    // ---------- publication

    /// <summary>
    /// Lets go of what the window holds and of both section views.
    /// </summary>
    private void Release()
    {
        detectedOpening = null;
        previewView.Clear();
        sectionView.Clear();
    }

    #region Small helpers

    private static Wpf::Border Framed(System.Windows.FrameworkElement content)
    {
        return new Wpf::Border
        {
            BorderBrush = System.Windows.Media.Brushes.Gainsboro,
            BorderThickness = new System.Windows.Thickness(1),
            Child = content,
            Margin = new System.Windows.Thickness(0, 0, 0, 6)
        };
    }

    private static Wpf::Grid WithButtons(System.Windows.FrameworkElement content, params Wpf::Button[] buttons)
    {
        var grid = new Wpf::Grid { Margin = new System.Windows.Thickness(0, 2, 0, 0) };
        grid.ColumnDefinitions.Add(new Wpf::ColumnDefinition());
        grid.Children.Add(content);

        for (var i = 0; i < buttons.Length; i++)
        {
            grid.ColumnDefinitions.Add(new Wpf::ColumnDefinition { Width = System.Windows.GridLength.Auto });
            buttons[i].VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            buttons[i].Margin = new System.Windows.Thickness(6, 0, 0, 2);
            Wpf::Grid.SetColumn(buttons[i], i + 1);
            grid.Children.Add(buttons[i]);
        }

        return grid;
    }

    /// <summary>
    /// Two elements side by side, in equal columns with a gap between.
    /// </summary>
    private static Wpf::Grid SideBySide(System.Windows.FrameworkElement left, System.Windows.FrameworkElement right)
    {
        var grid = new Wpf::Grid();
        grid.ColumnDefinitions.Add(new Wpf::ColumnDefinition());
        grid.ColumnDefinitions.Add(new Wpf::ColumnDefinition { Width = new System.Windows.GridLength(10) });
        grid.ColumnDefinitions.Add(new Wpf::ColumnDefinition());
        Wpf::Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    private static Wpf::Button SmallButton(string text, string toolTip)
    {
        return new Wpf::Button
        {
            Content = text,
            ToolTip = toolTip,
            Padding = new System.Windows.Thickness(8, 3, 8, 3),
            Margin = new System.Windows.Thickness(0, 0, 6, 0)
        };
    }

    #endregion

    #region Prompt

    // ---------- init

    private void SelectType(string typeName)
    {
        typeBox.SelectedItem = typeName;
    }

    private void OnAcceptClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // The event only fires when every box reads valid. A failed read shows its reason in the
        // error line instead.
        if (this.CurrentDoorSizes != null)
        {
            ActionRequested?.Invoke(DoorAction.Apply);
        }
    }

    private void OnActionClick(object sender, System.Windows.RoutedEventArgs e)
    {
        ActionRequested?.Invoke(DoorAction.Pick);
    }

    private void OnPickClick(object sender, System.Windows.RoutedEventArgs e)
    {
        PickRequested?.Invoke();
    }

    private void OnCancelActionClick(object sender, System.Windows.RoutedEventArgs e)
    {
        ActionRequested?.Invoke(DoorAction.Finish);
    }

    // ---------- UI costs

    private void OnWindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            OnAcceptClick(sender, e);
        }
    }

    // ---------- state

    private void OnTypeSelectionChanged(object sender, Wpf::SelectionChangedEventArgs e)
    {
        var code = ExtractDoorCode(SelectedDoorType);
        var isOpening = code == "OPN";

        openingFrameCheck.Visibility = isOpening ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        smallLeafPanel.Visibility = code == "SWU" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        trackPanel.Visibility = code == "SLO" || code == "SO2"
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

        UpdateInfillPanels(); UpdateStopAndArchitrave();

        // A sliding door takes a pull, not a lever.
        if (DoorSizes.IsSliding(code) && !silentRead && handleBox.SelectedItem as string == "Lever")
        {
            handleBox.SelectedItem = "Pull";
        }

        // An opening has no leaf settings at all. Openings, revolving doors and roller shutters
        // also have no stop.
        var noLeafToStop = isOpening || code == "RV3" || code == "RV4" || code == "RLS";
        tabs[3].IsEnabled = !isOpening;
        tabs[5].IsEnabled = !noLeafToStop;
        // When the open tab has just been disabled, tab 2 is shown instead. Otherwise the same tab
        // is shown again, because tab colours depend on IsEnabled and must be repainted.
        if ((isOpening && tab == 3) || (noLeafToStop && tab == 5))
        {
            this.ShowTab(2);
        }
        else
        {
            this.ShowTab(tab);
        }
        DoorTypeChanged?.Invoke(SelectedDoorType);

        RedrawViews(false);
    }

    private void OnRedrawChecked(object sender, System.Windows.RoutedEventArgs e)
    {
        RedrawViews(false);
    }

    private void OnRedrawUnchecked(object sender, System.Windows.RoutedEventArgs e)
    {
        RedrawViews(false);
    }

    private void OnInfillSelectionChanged(object sender, Wpf::SelectionChangedEventArgs e)
    {
        var infill = infillBox.SelectedItem as string;

        // A solid panel has no infill layout; only glass has the glass options.
        infillPanel.Visibility = infill == "Solid" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        glassPanel.Visibility = infill == "Glass" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        UpdateInfillPanels();

        if (infill == "Louver")
        {
            double height, typed;
            // A height of 1000 or less, or an unreadable one, is taken as 2100. The top margin is
            // the height − 10 − 150 − 400, and at least 100. Example: 2100 gives 1540.
            height = LengthUnits.TryParseLength(heightBox.Text, out typed) && typed > 1000d ? typed : 2100d;
            marginBottomBox.Text = LengthUnits.FormatLength(150d);
            marginTopBox.Text = LengthUnits.FormatLength(System.Math.Max(100d, height - 10d - 150d - 400d));
            // The small leaf gets the same louver margins as the main leaf.
            smallMarginBottomBox.Text = marginBottomBox.Text;
            smallMarginTopBox.Text = marginTopBox.Text;
        }

        RedrawViews(false);
    }

    // ---------- frame

    private void OnWidthChanged(object sender, Wpf::TextChangedEventArgs e)
    {
        UpdateRoughFromFrame();
    }

    private void OnHeightChanged(object sender, Wpf::TextChangedEventArgs e)
    {
        UpdateRoughFromFrame();
    }

    private void OnFrameSideChanged(object sender, Wpf::TextChangedEventArgs e)
    {
        UpdateRoughFromFrame();
    }

    private void OnRoughWidthChanged(object sender, Wpf::TextChangedEventArgs e)
    {
        UpdateFrameFromRough();
    }

    private void OnRoughHeightChanged(object sender, Wpf::TextChangedEventArgs e)
    {
        UpdateFrameFromRough();
    }

    private void OnFrameHeadChanged(object sender, Wpf::TextChangedEventArgs e)
    {
        UpdateRoughFromFrame();
    }

    private void OnHeadFromSideClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (LengthUnits.TryParseLength(frameSideBox.Text, out var side) && side > 0d)
        {
            frameHeadBox.Text = LengthUnits.FormatLength(side);
        }
    }

    private void OnUseDetectedClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (detectedOpening == null)
        {
            return;
        }

        // Both rough boxes are written under the guard so no update runs with only one of them
        // new. The single explicit update after that sees both.
        syncingFrame = true;
        roughWidthBox.Text = LengthUnits.FormatLength(detectedOpening[0]);
        roughHeightBox.Text = LengthUnits.FormatLength(detectedOpening[1]);
        syncingFrame = false;
        UpdateFrameFromRough();
    }

    // ---------- outer

    private void OnPlanClick(object sender, System.Windows.RoutedEventArgs e)
    {
        SetSectionMode("Plan");
    }

    private void OnVerticalClick(object sender, System.Windows.RoutedEventArgs e)
    {
        SetSectionMode("Vertical");
    }

    // ---------- accept / cancel

    private void OnArchitraveFromFrameClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // A blank frame side leaves the architrave width as it was.
        if (!string.IsNullOrWhiteSpace(frameSideBox.Text))
        {
            architraveWidthBox.Text = frameSideBox.Text;
        }
        architraveInsideCheck.IsChecked = true;

        // An architrave needs a face, or both — not neither.
        if (architraveFrontCheck.IsChecked != true && architraveBackCheck.IsChecked != true)
        {
            // The front face is only ticked where it is allowed. The back face is always ticked,
            // so at least one face is set.
            architraveFrontCheck.IsChecked = architraveFrontCheck.IsEnabled;
            architraveBackCheck.IsChecked = true;
        }
    }

    // ---------- nudge

    private void OnLeafOptionChecked(object sender, System.Windows.RoutedEventArgs e)
    {
        RedrawViews(false);
    }

    private void OnLeafOptionUnchecked(object sender, System.Windows.RoutedEventArgs e)
    {
        RedrawViews(false);
    }

    private void OnFrameAlignChanged(object sender, Wpf::SelectionChangedEventArgs e)
    {
        RedrawViews(false);
    }

    private void OnStopFlushChanged(object sender, Wpf::SelectionChangedEventArgs e)
    {
        RedrawViews(false);
    }

    private void OnDimensionTextChanged(object sender, Wpf::TextChangedEventArgs e)
    {
        RedrawViews(false);
    }

    private void OnArchitraveChecked(object sender, System.Windows.RoutedEventArgs e)
    {
        RedrawViews(false);
    }

    private void OnArchitraveUnchecked(object sender, System.Windows.RoutedEventArgs e)
    {
        RedrawViews(false);
    }

    private void OnDetailTextChanged(object sender, Wpf::TextChangedEventArgs e)
    {
        RedrawViews(false);
    }

    /// <summary>
    /// Sets the leaf flush with its face — a set-back of zero.
    /// </summary>
    private void OnLeafFlushClick(object sender, System.Windows.RoutedEventArgs e)
    {
        leafOffsetBox.Text = LengthUnits.FormatLength(0d);
    }

    /// <summary>
    /// Centres the leaf: a set-back of half what <see cref="WallHeight"/> leaves beside the leaf's thickness.
    /// </summary>
    private void OnLeafCentreClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Example: WallHeight 200 and a 40 leaf give (200 − 40)/2 = 80. The result is rounded, and
        // never below zero.
        leafOffsetBox.Text = LengthUnits.FormatLength(System.Math.Max(0d, System.Math.Round((WallHeight - ReadLength(leafThicknessBox, 40d)) / 2d)));
    }

    private void OnViewsStepClick(object sender, System.Windows.RoutedEventArgs e)
    {
        previewView.ZoomIn();
        sectionView.ZoomIn();
    }

    private void OnViewsAltStepClick(object sender, System.Windows.RoutedEventArgs e)
    {
        previewView.ZoomOut();
        sectionView.ZoomOut();
    }

    private void OnResetViewsClick(object sender, System.Windows.RoutedEventArgs e)
    {
        previewView.ResetView();
        sectionView.ResetView();
    }

    // ---------- misc

    private void ToggleFlip(bool facing)
    {
        if (facing)
        {
            flipFacing = !flipFacing;
        }
        else
        {
            flipHand = !flipHand;
        }

        RedrawViews(false);

        // The flag is toggled and the view refreshed before the host is told, so the host's
        // handler sees the new flip.
        ActionRequested?.Invoke(facing ? DoorAction.FlipFacing : DoorAction.FlipHand);
    }

    private void OnFlipClick(object sender, System.Windows.RoutedEventArgs e)
    {
        ActionRequested?.Invoke(DoorAction.Flip);
    }

    private void OnResetNameClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Clearing the flag lets the name follow the sizes again, starting straight away.
        nameEdited = false;
        UpdateName();
    }

    private void OnNameTextChanged(object sender, Wpf::TextChangedEventArgs e)
    {
        // Only text the user typed locks the name. The writes from UpdateName are ignored.
        if (!fillingName)
        {
            nameEdited = true;
        }
    }

    private void OnHandleChanged(object sender, Wpf::SelectionChangedEventArgs e)
    {
        RedrawViews(false);
    }

    private void OnHandleTextChanged(object sender, Wpf::TextChangedEventArgs e)
    {
        RedrawViews(false);
    }

    private void OnWindowClosed(object sender, System.EventArgs e)
    {
        Release();
    }

    #endregion

}
