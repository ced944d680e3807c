/*
 * Stores one remembered panel choice per MEP kind as a tab-separated line in the settings' run
 * memory and reads it back. SaveRunMemory writes ten fields in a fixed order, and LoadRunMemory
 * reads them back by the same positions. Escape keeps the free-text fields from adding separators
 * or line breaks. A kind's line is found by its name followed by a tab.
 */
using System.Globalization;
using Accounts;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Infrastructure;

namespace DoorGeometry;

public static partial class RunPanelState
{
    /// <summary>Adds a size option once; later duplicates of the label are ignored.</summary>
    private static void AddSizeOption(List<string> labels, Dictionary<string, double> sizes, string label, double size)
    {
        // The first label wins: adding the same label twice keeps the first size and its place in
        // the list.
        if (sizes.ContainsKey(label))
            return;
        labels.Add(label);
        sizes[label] = size;
    }

    /// <summary>Replaces the kind's line in the run memory with this choice.</summary>
    private static void SaveRunMemory(FitSettings settings, MepKind kind, PipeEndMove run)
    {
        string modeText = Separator.ToString();
        // The field order is kind, type, system, level, the two labels, the two offsets, comments
        // and mark; LoadRunMemory reads parts 1 to 9 by these positions, so both must change
        // together.
        string line = string.Join(modeText, kind.ToString(), run.Start?.Name ?? "", run.Finish?.Name ?? "", run.Reference?.Name ?? "",
            run.StartLabel ?? "", run.EndLabel ?? "", run.StartOffset.ToString(CultureInfo.InvariantCulture), run.EndOffset.ToString(CultureInfo.InvariantCulture), Escape(run.Description), Escape(run.Label));
        // Every older line of this kind is dropped before the new one is appended, leaving one
        // line per kind.
        List<string> isolated = (settings.MepRunMemory ?? []).Where(l => !l.StartsWith(kind + "\t", StringComparison.Ordinal)).ToList();
        isolated.Add(line);
        settings.MepRunMemory = isolated;
    }

    /// <summary>Choice remembered from an earlier run of the kind (null when there is none, e.g. the first-ever run).</summary>
    private static PipeEndMove? LoadRunMemory(FitSettings settings, MepKind kind, List<NamedTypeId> types, List<NamedTypeId>? systems, List<NamedTypeId> levels)
    {
        string? line = settings.MepRunMemory?.FirstOrDefault(l => l.StartsWith(kind + "\t", StringComparison.Ordinal));
        if (line == null)
            return null;
        string[] parts = line.Split(Separator);
        // A line with fewer than ten fields is treated as if no memory existed.
        if (parts.Length < 10)
            return null;
        // An unparsable offset is left at 0.
        double.TryParse(parts[6], NumberStyles.Float, CultureInfo.InvariantCulture, out double startOffset);
        double.TryParse(parts[7], NumberStyles.Float, CultureInfo.InvariantCulture, out double endOffset);
        // Type, system and level are matched by name, so one renamed or removed since the save
        // comes back null; without a systems list the system is always null.
        var run = new PipeEndMove { Start = types.FirstOrDefault(t => t.Name == parts[1]) };
        run.Finish = systems != null ? systems.FirstOrDefault(s => s.Name == parts[2]) : null;
        run.Reference = levels.FirstOrDefault(l => l.Name == parts[3]);
        run.StartLabel = parts[4].Length > 0 ? parts[4] : null;
        run.EndLabel = parts[5].Length > 0 ? parts[5] : null;
        run.StartOffset = startOffset;
        run.EndOffset = endOffset;
        run.Description = parts[8];
        run.Label = parts[9];
        return run;
    }

    /// <summary>Keeps a value on one field of a run-memory line.</summary>
    private static string Escape(string? text)
    {
        return (text ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
    }
}
