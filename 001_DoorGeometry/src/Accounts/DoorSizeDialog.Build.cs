using System.Linq;
using TormeTia.Revit.Services;
using WindowGeometry;
using Wpf = System.Windows.Controls;

namespace Accounts;

public sealed partial class DoorSizeDialog
{
    /// <summary>
    /// The prompt, built in code: seven tabs (1. Scan, 2. Door, 3. Frame, 4. Leaf, 5. Infill, 6. Stop and trim,
    /// 7. Handle) over the two drawings (the elevation, and the plan or vertical section), then the buttons, the
    /// error line and the status line.
    /// </summary>
    private DoorSizeDialog()
    {
        Title = "Fast Door";
        Width = ExpandedWidth + 60d;
        SizeToContent = System.Windows.SizeToContent.Height;
        ShowInTaskbar = false;
        var suffix = LengthUnits.CurrentSuffix();
        System.Func<double, Wpf::TextBox> length = value => new Wpf::TextBox { Text = LengthUnits.FormatLength(value), Margin = new System.Windows.Thickness(0, 2, 0, 2) };
        System.Func<string, Wpf::TextBox> number = text => new Wpf::TextBox { Text = text, Margin = new System.Windows.Thickness(0, 2, 0, 2) };
        System.Func<string, System.Windows.FrameworkElement, System.Windows.FrameworkElement> row = Framing.DialogHelpers.CreateLabeledRow;

        typeBox = new Wpf::ComboBox { ItemsSource = names, SelectedIndex = 0 };
        wallThicknessBox = length(200d);
        widthBox = length(900d);
        heightBox = length(2100d);
        roughWidthBox = length(1000d);
        roughHeightBox = length(2150d);
        frameSideBox = length(50d);
        frameHeadBox = length(50d);
        frameDepthBox = length(0d);
        frameAlignBox = new Wpf::ComboBox { ItemsSource = new[] { "Front", "Center", "Back" }, SelectedIndex = 0 };
        openingFrameCheck = new Wpf::CheckBox { Content = "With a frame", Visibility = System.Windows.Visibility.Collapsed, Margin = new System.Windows.Thickness(0, 4, 0, 0) };
        leafThicknessBox = length(40d);
        leafOffsetBox = length(0d);
        smallLeafBox = length(400d);
        smallColumnsBox = number("1");
        smallRowsBox = number("1");
        smallMarginSideBox = length(100d);
        smallMarginTopBox = length(100d);
        smallMarginBottomBox = length(200d);
        trackLengthBox = length(0d);
        trackDepthBox = length(0d);
        trackHeightBox = length(80d);
        infillBox = new Wpf::ComboBox { ItemsSource = marks, SelectedIndex = 0 };
        marginSideBox = length(100d);
        marginTopBox = length(100d);
        marginBottomBox = length(200d);
        columnsBox = number("1");
        rowsBox = number("1");
        barWidthBox = length(40d);
        stopCheck = new Wpf::CheckBox { Content = "Door stop", IsChecked = true };
        stopWidthBox = length(40d);
        stopThicknessBox = length(15d);
        stopFlushBox = new Wpf::ComboBox { ItemsSource = new[] { "Its own thickness", "Flush with the frame" }, SelectedIndex = 0 };
        architraveFrontCheck = new Wpf::CheckBox { Content = "Architrave on the front" };
        architraveBackCheck = new Wpf::CheckBox { Content = "Architrave on the back" };
        architraveInsideCheck = new Wpf::CheckBox { Content = "Around the door, not the opening" };
        architraveWidthBox = length(60d);
        architraveThicknessBox = length(15d);
        handleBox = new Wpf::ComboBox { ItemsSource = new[] { "Lever", "Knob", "Pull", "None" }, SelectedIndex = 0 };
        handleSidesBox = new Wpf::ComboBox { ItemsSource = new[] { "Both", "Front", "Back" }, SelectedIndex = 0 };
        handleHeightBox = length(900d);
        handleFromEdgeBox = length(60d);
        nameBox = number("");
        infoText = new Wpf::TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DimGray, Text = "Scan: click the frame's outer corner at the bottom, then the opposite one at the top." };
        errorText = new Wpf::TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.Firebrick };
        statusText = new Wpf::TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        actionButton = SmallButton("Scan the door", "Click the frame's corners in the scan");
        cancelActionButton = SmallButton("Stop", "Stop picking (Esc)");
        acceptButton = SmallButton("Make the door", "Make the door of these sizes in the scanned wall");
        acceptButton.FontWeight = System.Windows.FontWeights.SemiBold;
        editOnlyButton = SmallButton("Done", "Stop editing");
        editOnlyButton.Visibility = System.Windows.Visibility.Collapsed;
        var useDetected = SmallButton("Use the scanned opening", "The rough opening as the scan found it");
        var headFromSide = SmallButton("= side", "The head as wide as a side");
        var architraveFromFrame = SmallButton("From the frame", "The architrave as wide as the frame, around the door");
        var leafFlush = SmallButton("Flush", "No set-back");
        var leafCentre = SmallButton("Centre", "The leaf in the middle of the wall");
        var flip = SmallButton("Flip", "Flip the last door");
        var resetName = SmallButton("↺", "Name it from the sizes again");

        smallLeafPanel = new Wpf::StackPanel { Visibility = System.Windows.Visibility.Collapsed };
        smallLeafPanel.Children.Add(row("Small leaf" + suffix, smallLeafBox));
        trackPanel = new Wpf::StackPanel { Visibility = System.Windows.Visibility.Collapsed };
        trackPanel.Children.Add(row("Track length" + suffix, trackLengthBox));
        trackPanel.Children.Add(row("Track depth" + suffix, trackDepthBox));
        trackPanel.Children.Add(row("Track height" + suffix, trackHeightBox));
        glassPanel = new Wpf::StackPanel();
        glassPanel.Children.Add(SideBySide(row("Columns", columnsBox), row("Rows", rowsBox)));
        glassPanel.Children.Add(row("Bar width" + suffix, barWidthBox));
        infillPanel = new Wpf::StackPanel { Visibility = System.Windows.Visibility.Collapsed };
        infillPanel.Children.Add(row("Side margin" + suffix, marginSideBox));
        infillPanel.Children.Add(row("Top margin" + suffix, marginTopBox));
        infillPanel.Children.Add(row("Bottom margin" + suffix, marginBottomBox));
        infillPanel.Children.Add(glassPanel);
        smallGlassPanel = new Wpf::StackPanel();
        smallGlassPanel.Children.Add(SideBySide(row("Columns", smallColumnsBox), row("Rows", smallRowsBox)));
        smallInfillPanel = new Wpf::StackPanel { Visibility = System.Windows.Visibility.Collapsed };
        smallInfillPanel.Children.Add(new Wpf::TextBlock { Text = "Small leaf", FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 6, 0, 0) });
        smallInfillPanel.Children.Add(row("Side margin" + suffix, smallMarginSideBox));
        smallInfillPanel.Children.Add(row("Top margin" + suffix, smallMarginTopBox));
        smallInfillPanel.Children.Add(row("Bottom margin" + suffix, smallMarginBottomBox));
        smallInfillPanel.Children.Add(smallGlassPanel);

        var scan = NewPage();
        scan.Children.Add(WithButtons(infoText, actionButton));
        scan.Children.Add(row("Wall thickness" + suffix, wallThicknessBox));
        scan.Children.Add(useDetected);
        var door = NewPage();
        door.Children.Add(Emphasize(row("Type", typeBox)));
        door.Children.Add(Emphasize(row("Width" + suffix, widthBox)));
        door.Children.Add(Emphasize(row("Height" + suffix, heightBox)));
        door.Children.Add(smallLeafPanel);
        door.Children.Add(trackPanel);
        door.Children.Add(WithButtons(row("Name", nameBox), resetName));
        var frame = NewPage();
        frame.Children.Add(openingFrameCheck);
        frame.Children.Add(row("Frame side" + suffix, frameSideBox));
        frame.Children.Add(WithButtons(row("Frame head" + suffix, frameHeadBox), headFromSide));
        frame.Children.Add(row("Rough width" + suffix, roughWidthBox));
        frame.Children.Add(row("Rough height" + suffix, roughHeightBox));
        frame.Children.Add(MoreExpander(new Wpf::StackPanel { Children = { row("Frame depth" + suffix, frameDepthBox), row("In the wall", frameAlignBox) } }));
        var leaf = NewPage();
        leaf.Children.Add(row("Leaf thickness" + suffix, leafThicknessBox));
        leaf.Children.Add(WithButtons(row("Set-back" + suffix, leafOffsetBox), leafFlush, leafCentre));
        var infill = NewPage();
        infill.Children.Add(row("Infill", infillBox));
        infill.Children.Add(infillPanel);
        infill.Children.Add(smallInfillPanel);
        var stop = NewPage();
        stop.Children.Add(stopCheck);
        stop.Children.Add(SideBySide(row("Stop width" + suffix, stopWidthBox), row("Thickness" + suffix, stopThicknessBox)));
        stop.Children.Add(row("Stop", stopFlushBox));
        stop.Children.Add(architraveFrontCheck);
        stop.Children.Add(architraveBackCheck);
        stop.Children.Add(WithButtons(architraveInsideCheck, architraveFromFrame));
        stop.Children.Add(SideBySide(row("Architrave width" + suffix, architraveWidthBox), row("Thickness" + suffix, architraveThicknessBox)));
        var handle = NewPage();
        handle.Children.Add(row("Handle", handleBox));
        handle.Children.Add(row("On", handleSidesBox));
        handle.Children.Add(row("Height" + suffix, handleHeightBox));
        handle.Children.Add(row("From the edge" + suffix, handleFromEdgeBox));
        var contents = new[] { Page("1. Scan", scan), Page("2. Door", door), Page("3. Frame", frame), Page("4. Leaf", leaf), Page("5. Infill", infill), Page("6. Stop, trim", stop), Page("7. Handle", handle) };
        pages = contents.Select(page => (System.Windows.UIElement)page.Value).ToList();
        tabs = new System.Collections.Generic.List<Wpf::Button>();
        var tabRow = new Wpf::WrapPanel();
        for (var i = 0; i < contents.Length; i++)
        {
            var index = i;
            var button = new Wpf::Button { Content = contents[i].Key, Padding = new System.Windows.Thickness(6, 3, 6, 3), BorderThickness = new System.Windows.Thickness(0) };
            button.Click += (_, _) => ShowTab(index);
            tabs.Add(button);
            tabRow.Children.Add(button);
        }
        pane = new Wpf::ContentControl();

        previewView = new DoorSectionView { Height = 220, ViewMode = "Elevation" };
        sectionView = new DoorSectionView { Height = 180, ViewMode = "Plan" };
        sectionView.SubscribeStateChanged(ToggleFlip);
        planRadio = new Wpf::RadioButton { Content = "Plan", IsChecked = true, Margin = new System.Windows.Thickness(0, 0, 10, 0) };
        verticalRadio = new Wpf::RadioButton { Content = "Vertical section", Margin = new System.Windows.Thickness(0, 0, 10, 0) };
        var zoomIn = SmallButton("+", "Zoom in");
        var zoomOut = SmallButton("−", "Zoom out");
        var fit = SmallButton("Fit", "Show all");
        var viewRow = new Wpf::StackPanel { Orientation = Wpf::Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 4, 0, 0) };
        foreach (var element in new System.Windows.UIElement[] { planRadio, verticalRadio, zoomIn, zoomOut, fit, flip }) viewRow.Children.Add(element);
        var buttons = new Wpf::StackPanel { Orientation = Wpf::Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 8, 0, 0) };
        foreach (var element in new[] { acceptButton, cancelActionButton, editOnlyButton }) buttons.Children.Add(element);

        var root = new Wpf::StackPanel { Margin = new System.Windows.Thickness(8) };
        foreach (var element in new System.Windows.UIElement[] { tabRow, Framed(pane), Framed(previewView), Framed(sectionView), viewRow, errorText, buttons, statusText }) root.Children.Add(element);
        Content = new Wpf::ScrollViewer { Content = root, VerticalScrollBarVisibility = Wpf::ScrollBarVisibility.Auto, MaxHeight = 950 };

        typeBox.SelectionChanged += OnTypeSelectionChanged;
        infillBox.SelectionChanged += OnInfillSelectionChanged;
        frameAlignBox.SelectionChanged += OnFrameAlignChanged;
        stopFlushBox.SelectionChanged += OnStopFlushChanged;
        handleBox.SelectionChanged += OnHandleChanged;
        handleSidesBox.SelectionChanged += OnHandleChanged;
        widthBox.TextChanged += OnWidthChanged;
        heightBox.TextChanged += OnHeightChanged;
        frameSideBox.TextChanged += OnFrameSideChanged;
        frameHeadBox.TextChanged += OnFrameHeadChanged;
        roughWidthBox.TextChanged += OnRoughWidthChanged;
        roughHeightBox.TextChanged += OnRoughHeightChanged;
        foreach (var box in new[] { widthBox, heightBox, roughWidthBox, roughHeightBox, wallThicknessBox, leafThicknessBox, leafOffsetBox, smallLeafBox, frameDepthBox, trackLengthBox, trackDepthBox, trackHeightBox })
            box.TextChanged += OnDimensionTextChanged;
        foreach (var box in new[] { marginSideBox, marginTopBox, marginBottomBox, columnsBox, rowsBox, barWidthBox, smallColumnsBox, smallRowsBox, smallMarginSideBox, smallMarginTopBox, smallMarginBottomBox, stopWidthBox, stopThicknessBox, architraveWidthBox, architraveThicknessBox })
            box.TextChanged += OnDetailTextChanged;
        handleHeightBox.TextChanged += OnHandleTextChanged;
        handleFromEdgeBox.TextChanged += OnHandleTextChanged;
        // The name follows the type and the sizes until the user types one.
        typeBox.SelectionChanged += (_, _) => UpdateName();
        infillBox.SelectionChanged += (_, _) => UpdateName();
        widthBox.TextChanged += (_, _) => UpdateName();
        heightBox.TextChanged += (_, _) => UpdateName();
        nameBox.TextChanged += OnNameTextChanged;
        openingFrameCheck.Checked += OnRedrawChecked;
        openingFrameCheck.Unchecked += OnRedrawUnchecked;
        stopCheck.Checked += OnLeafOptionChecked;
        stopCheck.Unchecked += OnLeafOptionUnchecked;
        foreach (var check in new[] { architraveFrontCheck, architraveBackCheck, architraveInsideCheck })
        {
            check.Checked += OnArchitraveChecked;
            check.Unchecked += OnArchitraveUnchecked;
        }
        planRadio.Checked += OnPlanClick;
        verticalRadio.Checked += OnVerticalClick;
        actionButton.Click += OnActionClick;
        cancelActionButton.Click += OnPickClick;
        acceptButton.Click += OnAcceptClick;
        editOnlyButton.Click += OnCancelActionClick;
        useDetected.Click += OnUseDetectedClick;
        headFromSide.Click += OnHeadFromSideClick;
        architraveFromFrame.Click += OnArchitraveFromFrameClick;
        leafFlush.Click += OnLeafFlushClick;
        leafCentre.Click += OnLeafCentreClick;
        zoomIn.Click += OnViewsStepClick;
        zoomOut.Click += OnViewsAltStepClick;
        fit.Click += OnResetViewsClick;
        flip.Click += OnFlipClick;
        resetName.Click += OnResetNameClick;
        KeyDown += OnWindowKeyDown;
        Closed += OnWindowClosed;
        WallHeight = 200d;
        ShowTab(0);
        UpdateName();
    }
}
