/*
 * Hosts SteelSelectorPanel in a modal window under a SupportDiagram preview, a caption and
 * Apply/Cancel buttons. The preview is redrawn from the panel's selection every time the panel
 * raises Changed. ShowEditor attaches the window to a native owner handle and returns the chosen
 * SupportDimensions, or null when the user does not apply.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using WindowGeometry;
using Orientation = System.Windows.Controls.Orientation;

namespace Framing;

internal sealed class SupportEditDialog : Window
{
    /// <summary>
    /// The panel is created by the field initializer, so it already exists when the constructor
    /// body configures it.
    /// </summary>
    private readonly SteelSelectorPanel steelPanel = new SteelSelectorPanel();

    public SupportDimensions GetSelection()
    {
        return steelPanel.GetSelection();
    }

    private SupportEditDialog(HangerType type, SupportDimensions dimensions, bool includeOptional, bool allowEdit, bool isStandard, string caption)
    {
        SupportDiagram preview = new SupportDiagram
        {
            Width = 220.0,
            Height = 220.0,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        // SetSelection has to run before ApplySpec, because ApplySpec reads the cross bar combo to
        // decide which rows to enable.
        steelPanel.SetSelection(dimensions);
        steelPanel.ApplySpec(type, includeOptional, allowEdit);
        // The first drawing uses the incoming dimensions, not the values the panel snapped them
        // to.
        preview.Configure(type, includeOptional, allowEdit, isStandard, dimensions);
        // Later redraws use the panel's current selection, while the type and flags stay as
        // captured here.
        steelPanel.Changed += delegate
        {
            preview.Configure(type, includeOptional, allowEdit, isStandard, steelPanel.GetSelection());
        };
        Button applyButton = new Button
        {
            Content = "Apply",
            IsDefault = true,
            Padding = new Thickness(18.0, 5.0, 18.0, 5.0),
            Margin = new Thickness(0.0, 0.0, 8.0, 0.0),
            FontWeight = FontWeights.SemiBold
        };
        applyButton.Click += delegate
        {
            // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
            DialogResult = true;
        };
        base.Title = "Edit Support";
        base.Width = 420.0;
        base.SizeToContent = SizeToContent.Height;
        base.ResizeMode = ResizeMode.NoResize;
        base.ShowInTaskbar = false;
        base.FontFamily = new FontFamily("Segoe UI");
        base.FontSize = 13.0;
        base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        base.Content = new StackPanel
        {
            Margin = new Thickness(18.0, 14.0, 18.0, 16.0),
            Children =
            {
                preview,
                new TextBlock
                {
                    Text = caption,
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
                },
                steelPanel,
                new TextBlock
                {
                    Text = "The rods and posts keep reaching the same structure and floor.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brushes.DimGray,
                    Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new Thickness(0.0, 14.0, 0.0, 0.0),
                    Children =
                    {
                        applyButton,
                        new Button
                        {
                            Content = "Cancel",
                            IsCancel = true,
                            Padding = new Thickness(14.0, 5.0, 14.0, 5.0)
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Apply returns the panel's selection. Cancel or closing the window returns null.
    /// </summary>
    public static SupportDimensions ShowEditor(nint owner, HangerType type, SupportDimensions dimensions, bool includeOptional, bool allowEdit, bool isStandard, string caption)
    {
        SupportEditDialog dialog = new SupportEditDialog(type, dimensions, includeOptional, allowEdit, isStandard, caption);
        // The owner is set through its native handle, so CenterOwner positions the dialog over
        // that window.
        new WindowInteropHelper(dialog).Owner = owner;
        // A null ShowDialog result counts as false, so the method returns null.
        if (!dialog.ShowDialog().GetValueOrDefault())
        {
            return null;
        }
        return dialog.GetSelection();
    }
}
