using System.Windows;
using System.Windows.Controls;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Services;
using TormeTia.Revit.Views;
using DoorGeometry;
using Framing;
using WindowGeometry;

namespace Accounts;

public sealed partial class ConvertDialog
{
    /// <summary>The three groups with their target kinds, the surface type list, the count hint and the buttons; the
    /// group with the most selected elements starts checked.</summary>
    private ConvertDialog(IList<MepKind> mepKinds, IList<SurfaceKind> surfaceKinds, Func<SurfaceKind, IList<SymbolReference>> typeProvider, Func<SurfaceKind, string> defaultTypeName)
    {
        this.typeProvider = typeProvider;
        this.defaultTypeName = defaultTypeName;
        radioButtons = [];
        comboBoxes = [];
        DialogHelpers.ConfigureDialogWindow(this, "Convert MEP", 560);
        var round = mepKinds.Where(FittingHelper.BasicMepKinds.Contains).ToList();
        var rectangular = mepKinds.Where(FittingHelper.OtherMepKinds.Contains).ToList();
        selectionCounts[ConvertGroup.Round] = round.Count;
        selectionCounts[ConvertGroup.Rectangular] = rectangular.Count;
        selectionCounts[ConvertGroup.Surface] = surfaceKinds.Count;
        var panel = new StackPanel { Margin = new(16) };
        AddGroupRow(panel, ConvertGroup.Round, "Round", "pipes, round ducts, conduits",
            FittingHelper.BasicMepKinds.Select(kind => new KindOption(FittingHelper.GetMepKindName(kind), kind, null)).ToList(),
            MostCommon(round.Select(kind => FittingHelper.GetMepKindName(kind).Replace(" ", ""))) ?? "");
        AddGroupRow(panel, ConvertGroup.Rectangular, "Rectangular", "rectangular ducts, cable trays",
            FittingHelper.OtherMepKinds.Select(kind => new KindOption(FittingHelper.GetMepKindName(kind), kind, null)).ToList(),
            MostCommon(rectangular.Select(kind => FittingHelper.GetMepKindName(kind).Replace(" ", ""))) ?? "");
        ComboBox surfaces = AddGroupRow(panel, ConvertGroup.Surface, "Surface", "floors, footprint roofs, toposolids",
            Enum.GetValues<SurfaceKind>().Select(kind => new KindOption(kind.ToString(), null, kind)).ToList(),
            MostCommon(surfaceKinds.Select(kind => kind.ToString())) ?? "");
        typeComboBox = new ComboBox { Height = 28, Margin = new(116, 6, 0, 0) };
        panel.Children.Add(typeComboBox);
        surfaces.SelectionChanged += OnSurfaceSelectionChanged;
        RefreshTypes();
        hintText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 14, 0, 0), Foreground = ButtonStyles.TextBrush };
        panel.Children.Add(hintText);
        convertButton = ButtonStyles.CreateDefaultButton("Convert");
        convertButton.IsDefault = true;
        convertButton.Click += OnConvertClick;
        Button cancel = ButtonStyles.CreateCancelButton("Cancel");
        cancel.IsCancel = true;
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 14, 0, 0) };
        buttons.Children.Add(convertButton);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        Content = panel;
        // Checking the radio selects its group, which fills the hint and the button label.
        radioButtons[selectionCounts.OrderByDescending(pair => pair.Value).First().Key].IsChecked = true;
    }
}
