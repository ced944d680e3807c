using Framing;

namespace DoorGeometry;

// The listed sizes of the run-options panel with their displayed distance from the measured one.
public static partial class RunPanelState
{
    /// <summary>Distinct sizes, nearest to the scanned one first, each labelled with its distance from the scan.</summary>
    private static List<OptionsWindow.SizeChoice> BuildSizeChoices(IEnumerable<double> sizes, double scanned, Func<double, string> format, string suffix)
    {
        // Equal distances keep their input order, since OrderBy is stable. For a scan of 98 and
        // sizes 100 and 90, 100 comes first labelled +2, then 90 labelled -8.
        return sizes.Distinct()
            .OrderBy(s => Math.Abs(s - scanned))
            .Select(s => new OptionsWindow.SizeChoice
            {
                Value = s,
                Label = string.Format("{0}{3}   ({1}{2}{3} from the scan)", format(s), s >= scanned ? "+" : "-", format(Math.Abs(s - scanned)), suffix),
            })
            .ToList();
    }
}
