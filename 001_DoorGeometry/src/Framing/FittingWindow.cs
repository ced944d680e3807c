/*
 * Shows a fitting picker built from two combo boxes and a status line, and reads the chosen
 * fitting and reference back by casting each box's selected item. It also turns an axis snap or a
 * three-number array into display text.
 */
using System.Windows;
using System.Windows.Controls;
using DoorGeometry;
using TormeTia.Core.Fitting;

namespace Framing;

/// <summary>Lets the user choose a fitting and the reference it is placed by.</summary>
public sealed partial class FittingWindow : Window
{
    private readonly ComboBox _fittingBox;
    private readonly ComboBox _referenceBox;
    private readonly TextBlock _statusText;

    /// <summary>
    /// Null when nothing is selected or the item is not a PipeTypeEntry, because "as" yields null
    /// instead of throwing.
    /// </summary>
    public PipeTypeEntry? SelectedFitting => _fittingBox.SelectedItem as PipeTypeEntry;

    public NamedTypeId? SelectedReference => _referenceBox.SelectedItem as NamedTypeId;

    private static string DescribeAxis(AxisSnap snap)
    {
        switch (snap)
        {
            case AxisSnap.Vertical:
                return "Vertical (snapped)";
            case AxisSnap.Horizontal:
                return "Horizontal (snapped)";
            default:
                return "As scanned (sloped)";
        }
    }

    /// <summary>
    /// Reads only the first three entries, each to three decimals; a shorter array throws.
    /// </summary>
    private static string FormatTriple(double[] values)
    {
        return string.Format("{0:0.000}; {1:0.000}; {2:0.000}", values[0], values[1], values[2]);
    }
}
