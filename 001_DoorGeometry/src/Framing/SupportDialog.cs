/*
 * A WPF modal dialog leads the user through three choices: a system (round or rectangular),
 * hanging or standing, and then a support type from the catalog filtered by both. For the current
 * pick it shows a large 3-D picture and option checkboxes. Prompt builds the dialog from saved
 * FitSettings, shows it over a native owner window, and on acceptance writes every choice back and
 * saves. The fields system, kind and selected hold the state. Rebuild refills the support cards
 * when system or kind changes, and Refresh re-derives the enabled checkboxes and the picture after
 * any option change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using TormeTia.Revit.Infrastructure;
using WindowGeometry;
using Orientation = System.Windows.Controls.Orientation;

namespace Framing
{
    /// <summary>Pick the system, then the support: what, where and how it is hung. The material comes along.</summary>
    internal sealed class SupportDialog : Window
    {
        /// <summary>
        /// These colours are shared by every card, badge and button of every dialog instance: the
        /// accent marks step badges, selected borders and the Place button.
        /// </summary>
        private static readonly Brush AccentBrush = Frozen<SolidColorBrush>(new SolidColorBrush(Color.FromRgb(30, 110, 230)));      // the accent
        private static readonly Brush SelectedBrush = Frozen<SolidColorBrush>(new SolidColorBrush(Color.FromRgb(232, 241, 253)));   // the selected card
        private static readonly Brush RuleBrush = Frozen<SolidColorBrush>(new SolidColorBrush(Color.FromRgb(214, 219, 226)));       // a rule
        private static readonly Brush MutedBrush = Frozen<SolidColorBrush>(new SolidColorBrush(Color.FromRgb(100, 108, 120)));      // a whisper
        // Cards and swatches are repainted on every pick; a frozen brush can be shared.
        private static T Frozen<T>(T value) where T : Freezable { value.Freeze(); return value; }

        /// <summary>
        /// The two fixed choice rows are built once in the constructor and repainted by matching
        /// their Tag, while the support cards are cleared and refilled on each Rebuild.
        /// </summary>
        private readonly List<Border> systemCards = new List<Border>();                                                         // the system cards
        private readonly List<Border> kindCards = new List<Border>();                                                           // the kind cards
        private readonly WrapPanel supportCards = new WrapPanel();                                                              // the support cards
        /// <summary>
        /// Drawn at a fixed 300 by 300 but placed in a Viewbox, so it scales uniformly with the
        /// width of the right column.
        /// </summary>
        private readonly SupportDiagram diagram = new SupportDiagram { Width = 300, Height = 300 };
        private readonly TextBlock titleText = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) };
        /// <summary>
        /// The fixed height keeps the checkboxes below in place when descriptions of different
        /// lengths are swapped in.
        /// </summary>
        private readonly TextBlock descriptionText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = MutedBrush, Height = 58 };
        private readonly CheckBox uBoltCheck = new CheckBox { Content = "Add a U-bolt round the pipe", Margin = new Thickness(0, 8, 0, 0),
            ToolTip = "Round trapeze and round H-frame: a round U-bolt over the pipe, its legs through the channel" };
        private readonly CheckBox topPlateCheck = new CheckBox { Content = "Top anchor plate", Margin = new Thickness(0, 6, 0, 0),
            ToolTip = "The plate at the top of each rod, under the slab. Off: the rods end at the roof or slab (user 2026-11-10: roofs)" };
        private readonly CheckBox bundleCheck = new CheckBox { Content = "Several runs (a bundle): click them, then Finish", Margin = new Thickness(0, 6, 0, 0),
            ToolTip = "Trapeze hanger and H-frame support: one support under several parallel pipes, ducts or trays (user 2026-11-10)" };
        private readonly CheckBox cloudCheck = new CheckBox { Content = "Find the structure / floor in the point cloud too", Margin = new Thickness(0, 6, 0, 0),
            ToolTip = "On: where the model has no slab, roof, beam or floor there, the scan's surface is used. Off: the model only." };
        /// <summary>
        /// These are restored from settings in the constructor and changed by card clicks; selected
        /// is null when the catalog has no type for the current system and kind.
        /// </summary>
        private ClampStyle system;
        private BundleKind kind;
        private HangerType selected;
        private readonly SteelSelectorPanel steelSelector = new SteelSelectorPanel();

        /// <summary>
        /// The getters read live control state, so they are meant to be called on the dialog that
        /// Prompt returns after acceptance.
        /// </summary>
        public HangerType GetSelectedSupport() => selected;
        public bool IsCloudChecked() => cloudCheck.IsChecked == true;
        public bool IsUBoltChecked() => uBoltCheck.IsChecked == true;
        public bool IsTopPlateChecked() => topPlateCheck.IsChecked == true;
        /// <summary>
        /// The steel kind is whatever the selector currently holds, which Refresh reshapes through
        /// ApplySpec for each support.
        /// </summary>
        public SupportDimensions GetSteelKind() => steelSelector.GetSelection();
        /// <summary>On for a bundle that is ticked and allowed for the chosen support, and only then.</summary>
        public bool IsBundleChecked() => bundleCheck.IsChecked == true && bundleCheck.IsEnabled;

        /// <summary>
        /// The constructor builds both columns, restores every option from settings, then runs
        /// Rebuild once to fill the support cards and the first Refresh.
        /// </summary>
        private SupportDialog(FitSettings settings)
        {
            Title = "FastSupport";
            Width = 960; Height = 780;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            MinWidth = 960; MinHeight = 780;
            ShowInTaskbar = false;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            Background = Brushes.White;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var left = new StackPanel { Margin = new Thickness(20, 14, 16, 16) };
            left.Children.Add(BuildStepHeader("1", "System"));
            // Values and labels are parallel arrays: label i names value i, and the card carries
            // the value in its Tag.
            left.Children.Add(BuildChoiceRow(systemCards, new object[] { ClampStyle.Round, ClampStyle.Rectangular }, new[] { "Pipe / round duct", "Rectangular duct / cable tray" }, OnSystemPicked));
            left.Children.Add(BuildStepHeader("2", "Hanging or standing"));
            left.Children.Add(BuildChoiceRow(kindCards, new object[] { BundleKind.Hanging, BundleKind.Standing }, new[] { "Hanging · rods to the structure above", "Standing · from the floor" }, OnKindPicked));
            left.Children.Add(BuildStepHeader("3", "Support type"));
            left.Children.Add(supportCards);

            // The right column: the 3-D drawing of the support, with its settings under it.
            var right = new StackPanel { Margin = new Thickness(18, 14, 20, 16) };
            right.Children.Add(new Border
            {
                BorderBrush = RuleBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Child = new Viewbox { Child = diagram, Stretch = Stretch.Uniform },
            });
            right.Children.Add(titleText);
            right.Children.Add(descriptionText);
            // These ticks are restored before the Checked and Unchecked handlers are attached
            // further down, so restoring them triggers no Refresh before selected exists.
            uBoltCheck.IsChecked = settings.SupportUBolt;
            cloudCheck.IsChecked = settings.SupportUseCloud;
            topPlateCheck.IsChecked = settings.SupportTopPlateOn;
            // The saved steel text is parsed back into dimensions, the inverse of the ToString
            // that Prompt stores.
            steelSelector.SetSelection(SupportDimensions.Parse(settings.SupportSteel));
            steelSelector.Changed += OnSteelChanged;
            bundleCheck.IsChecked = settings.SupportBundle;
            right.Children.Add(uBoltCheck);
            right.Children.Add(topPlateCheck);
            right.Children.Add(bundleCheck);
            right.Children.Add(cloudCheck);
            right.Children.Add(steelSelector);
            right.Children.Add(new TextBlock
            {
                Text = "Then click the runs in the model: one support per click, Esc to finish.",
                TextWrapping = TextWrapping.Wrap, Foreground = MutedBrush, Margin = new Thickness(0, 12, 0, 0),
            });
            var placeButton = new Button
            {
                Content = "Place supports", IsDefault = true, Height = 38, Margin = new Thickness(0, 12, 0, 0), FontSize = 14,
                FontWeight = FontWeights.SemiBold, Background = AccentBrush, Foreground = Brushes.White, BorderBrush = AccentBrush,
            };
            placeButton.Click += OnPlaceClick;
            var cancelButton = new Button { Content = "Cancel", IsCancel = true, Height = 30, Margin = new Thickness(0, 6, 0, 0) };
            right.Children.Add(placeButton);
            right.Children.Add(cancelButton);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The star weights split the width roughly 65 to 35 (1 : 0.55), and MinWidth stops the
            // right column from going below 340 pixels.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.55, GridUnitType.Star), MinWidth = 340 });
            var rightBorder = new Border
            {
                Background = Frozen(new SolidColorBrush(Color.FromRgb(247, 249, 251))), BorderBrush = RuleBrush,
                BorderThickness = new Thickness(1, 0, 0, 0),
                Child = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            };
            Grid.SetColumn(rightBorder, 1);
            // Without a Grid.SetColumn call the left scroller sits in column 0.
            grid.Children.Add(new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            grid.Children.Add(rightBorder);
            Content = grid;
            // TryParse falls back to Round and Hanging when the saved text is missing or does not
            // name a member.
            system = Enum.TryParse(settings.SupportSystem, out ClampStyle parsedSystem) ? parsedSystem : ClampStyle.Round;
            kind = Enum.TryParse(settings.SupportKind, out BundleKind parsedKind) ? parsedKind : BundleKind.Hanging;
            // The saved type key is preferred; if the filtered list lacks it, Rebuild takes the
            // first type instead.
            Rebuild(settings.SupportType);
            // These are subscribed after Rebuild, so Rebuild's own Refresh is the only initial
            // one; after this, every tick change redraws.
            bundleCheck.Checked += OnBundleChecked;
            topPlateCheck.Checked += OnTopPlateChecked;
            topPlateCheck.Unchecked += OnTopPlateUnchecked;
            bundleCheck.Unchecked += OnBundleUnchecked;
            uBoltCheck.Checked += OnUBoltChecked;
            uBoltCheck.Unchecked += OnUBoltUnchecked;
        }

        /// <summary>
        /// Prompt returns null on Cancel, Esc or closing the window, since ShowDialog is then not
        /// true, and in those cases the settings are left unwritten.
        /// </summary>
        public static SupportDialog Prompt(nint ownerHandle, FitSettings settings)
        {
            var dialog = new SupportDialog(settings);
            // Setting the owner through the native handle lets CenterOwner centre the dialog over
            // the host window and keeps it modal to it.
            new WindowInteropHelper(dialog).Owner = ownerHandle;
            if (dialog.ShowDialog() != true)
            {
                return null;
            }
            settings.SupportSystem = dialog.system.ToString();
            settings.SupportKind = dialog.kind.ToString();
            // selected is non-null here, because OnPlaceClick is the only path that sets
            // DialogResult to true and it does so only when a type is chosen.
            settings.SupportType = dialog.selected.Key;
            settings.SupportUseCloud = dialog.IsCloudChecked();
            settings.SupportUBolt = dialog.IsUBoltChecked();
            settings.SupportTopPlateOn = dialog.IsTopPlateChecked();
            settings.SupportSteel = dialog.GetSteelKind().ToString();
            // This stores the raw tick rather than IsBundleChecked, so a ticked bundle is
            // remembered even when the chosen type disables the box.
            settings.SupportBundle = dialog.bundleCheck.IsChecked == true;
            settings.Save();
            return dialog;
        }

        /// <summary>
        /// Rebuild repaints the system and kind rows and lists the catalog types for that pair as
        /// clickable cards. It then selects the preferred key or the first type, and refreshes.
        /// </summary>
        private void Rebuild(string preferredKey)
        {
            HighlightCards(systemCards, system);
            HighlightCards(kindCards, kind);
            supportCards.Children.Clear();
            var types = HangerCatalog.FindByShapeAndStyle(system, kind).ToList();
            // For example, after a new system is picked the key is null, so the first type listed
            // becomes selected; an empty list leaves selected null and no cards.
            var preferred = types.FirstOrDefault(type => type.Key == preferredKey) ?? types.FirstOrDefault();
            selected = preferred;
            foreach (var type in types)
            {
                var picture = new SupportDiagram { Width = 128, Height = 112, IsHitTestVisible = false };
                // Each thumbnail is drawn with the U-bolt on, the top plate and bundle off and no
                // steel choice, so every card shows the same fixed options whatever the checkboxes
                // say.
                picture.Configure(type, true, false, false, null);
                var cardContent = new StackPanel();
                cardContent.Children.Add(picture);
                cardContent.Children.Add(new TextBlock { Text = type.Name, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(4, 6, 4, 0), Height = 36 });
                var card = new Border { Child = cardContent, Tag = type, Width = 140, Margin = new Thickness(0, 0, 10, 10), Padding = new Thickness(5),
                    CornerRadius = new CornerRadius(6), Cursor = System.Windows.Input.Cursors.Hand };
                // A card click changes only the selection, so it repaints the borders and
                // refreshes without rebuilding the list.
                card.MouseLeftButtonUp += (sender, e) => { selected = (HangerType)((Border)sender).Tag; HighlightSupportCards(); Refresh(); };
                supportCards.Children.Add(card);
            }
            HighlightSupportCards();
            Refresh();
        }

        /// <summary>
        /// Refresh works out which options fit the selected type and redraws the large picture with
        /// the live option values.
        /// </summary>
        private void Refresh()
        {
            titleText.Text = selected?.Name ?? "";
            descriptionText.Text = selected?.Description ?? "";
            // Bundles fit only types whose key ends in "trapeze" or "hframe"; a null selection
            // enables nothing.
            var bundleFits = selected != null && (selected.Key.EndsWith("trapeze") || selected.Key.EndsWith("hframe"));
            // The bundle box must be enabled or disabled before the U-bolt line, because
            // IsBundleChecked reads IsEnabled.
            bundleCheck.IsEnabled = bundleFits;
            bundleCheck.Opacity = bundleFits ? 1 : 0.45;
            // The U-bolt is offered when the type has one, or when a bundle is both allowed and
            // ticked; for example, a trapeze without its own U-bolt still offers it once the
            // bundle box is on.
            uBoltCheck.IsEnabled = (selected?.HasUBolt ?? false) || (bundleFits && IsBundleChecked());
            uBoltCheck.Opacity = uBoltCheck.IsEnabled ? 1 : 0.45;
            topPlateCheck.IsEnabled = selected?.Style == BundleKind.Hanging;                                                   // a standing support stands on its base, so theres nothing above to plate
            steelSelector.ApplySpec(selected, IsUBoltChecked(), IsTopPlateChecked());                                           // the steel choice follows the support
            topPlateCheck.Opacity = topPlateCheck.IsEnabled ? 1 : 0.45;
            // The large diagram gets the current ticks and steel, unlike the card thumbnails.
            diagram.Configure(selected, IsUBoltChecked(), IsTopPlateChecked(), IsBundleChecked(), GetSteelKind());
        }

        private void HighlightSupportCards()
        {
            foreach (var card in supportCards.Children.OfType<Border>())
            {
                // Identity comparison works because selected is always taken from the same catalog
                // list whose objects are the card Tags.
                var isSelected = ReferenceEquals(card.Tag, selected);
                card.BorderThickness = new Thickness(isSelected ? 2 : 1);
                card.BorderBrush = isSelected ? AccentBrush : RuleBrush;
                card.Background = isSelected ? SelectedBrush : Brushes.White;
            }
        }

        /// <summary>
        /// Equals rather than ReferenceEquals is needed, because the Tags and the value are boxed
        /// enums in separate boxes, and boxed enum Equals compares the values.
        /// </summary>
        private static void HighlightCards(List<Border> cards, object value)
        {
            foreach (var card in cards)
            {
                var isSelected = Equals(card.Tag, value);
                card.BorderBrush = isSelected ? AccentBrush : RuleBrush;
                card.BorderThickness = new Thickness(isSelected ? 2 : 1);
                card.Background = isSelected ? SelectedBrush : Brushes.White;
                ((TextBlock)card.Child).FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }

        private static StackPanel BuildChoiceRow(List<Border> cards, object[] values, string[] labels, Action<object> onPick)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            for (int index = 0; index < values.Length; index++)
            {
                var card = new Border
                {
                    Tag = values[index], MinWidth = 150, Height = 40, Margin = new Thickness(0, 0, 10, 0),
                    Padding = new Thickness(14, 0, 14, 0), CornerRadius = new CornerRadius(6), Cursor = System.Windows.Input.Cursors.Hand,
                    Child = new TextBlock { Text = labels[index], VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center },
                };
                // The callback receives the boxed enum from the Tag; OnSystemPicked and
                // OnKindPicked cast it back.
                card.MouseLeftButtonUp += (sender, e) => onPick(((Border)sender).Tag);
                cards.Add(card);
                row.Children.Add(card);
            }
            return row;
        }

        private static StackPanel BuildStepHeader(string number, string text)
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 8) };
            header.Children.Add(new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = AccentBrush, Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock { Text = number, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            });
            header.Children.Add(new TextBlock { Text = text, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            return header;
        }

        /// <summary>
        /// Passing a null key makes Rebuild select the first type of the newly filtered list.
        /// </summary>
        private void OnSystemPicked(object value) { system = (ClampStyle)value; Rebuild((string)null); }
        private void OnKindPicked(object value) { kind = (BundleKind)value; Rebuild((string)null); }
        private void OnSteelChanged(object s, EventArgs e) => Refresh();                                                        // the steel choice repictures the support and repaints the notes
        /// <summary>
        /// With no type selected, a click does nothing and the dialog stays open; setting
        /// DialogResult closes the modal window.
        /// </summary>
        private void OnPlaceClick(object sender, RoutedEventArgs e) { if (selected != null) { DialogResult = true; } }
        /// <summary>
        /// Every tick change reruns Refresh, because the U-bolt's availability depends on the
        /// bundle tick and the picture and steel spec depend on all three ticks.
        /// </summary>
        private void OnBundleChecked(object sender, RoutedEventArgs e) => Refresh();
        private void OnTopPlateChecked(object sender, RoutedEventArgs e) => Refresh();
        private void OnTopPlateUnchecked(object sender, RoutedEventArgs e) => Refresh();
        private void OnBundleUnchecked(object sender, RoutedEventArgs e) => Refresh();
        private void OnUBoltChecked(object sender, RoutedEventArgs e) => Refresh();
        private void OnUBoltUnchecked(object sender, RoutedEventArgs e) => Refresh();
    }
}
