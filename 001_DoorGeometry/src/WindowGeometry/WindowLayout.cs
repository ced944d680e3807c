using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using TormeTia.Revit.Services;

namespace WindowGeometry;

/// <summary>A window layout tree plus its frame dimensions, stored as JSON.</summary>
[DataContract]
internal sealed class WindowLayout
{
    [DataMember(Name = "fd", EmitDefaultValue = false)]
    public double[]? Dimensions;

    [DataMember(Name = "r")]
    public LayoutNode Root = new() { CellKind = "FIX" };

    public double GetDimension(int index)
    {
        // A missing array or an index past its end reads as 0.
        if (Dimensions == null || index >= Dimensions.Length) return 0d;
        return Dimensions[index];
    }

    /// <summary>Sets a dimension (never below zero); when all are zero the dimensions are dropped.</summary>
    public void SetDimension(int index, double value)
    {
        // A missing or shorter array is replaced by four zeros, so earlier values are lost; an
        // index of 4 or more throws.
        if (Dimensions == null || Dimensions.Length < 4) Dimensions = new double[4];
        Dimensions[index] = Math.Max(0d, value);
        // When all values are zero the field is cleared, so it is left out of the JSON.
        if (Dimensions.All(dimension => dimension == 0d)) Dimensions = null;
    }

    public string ToJson()
    {
        using MemoryStream stream = new();
        new DataContractJsonSerializer(typeof(WindowLayout)).WriteObject(stream, this);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Reads a layout from JSON; null for empty or unreadable text, or a layout without a root.</summary>
    public static WindowLayout? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using MemoryStream stream = new(Encoding.UTF8.GetBytes(json));
            WindowLayout? layout = (WindowLayout?)new DataContractJsonSerializer(typeof(WindowLayout)).ReadObject(stream);
            // JSON without a root gives null, not a layout with a null root.
            return layout?.Root == null ? null : layout;
        }
        catch (Exception exception) when (exception is SerializationException or InvalidCastException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// A JSON round trip gives a deep copy.
    /// </summary>
    public WindowLayout? Clone() => FromJson(ToJson());

    /// <summary>Builds a layout tree from cached window sizes: one node per row, each split into its cells.</summary>
    public static WindowLayout FromWindowSizes(WindowSizes sizes)
    {
        int[] columnCounts = sizes.ColumnsOf;
        string[] cellKinds = sizes.CellKinds;
        string[] heights = (sizes.RowHeights ?? "").Split(',');
        int cell = 0;
        List<LayoutNode> rows = new();
        for (int row = 0; row < sizes.Rows; row++)
        {
            string[] widths = sizes.WidthsOf(row).Split(',');
            List<LayoutNode> cells = new();
            for (int column = 0; column < columnCounts[row]; column++)
            {
                cells.Add(new LayoutNode { CellKind = cellKinds[cell++], Size = SizeAt(widths, column) });
            }
            // A row with exactly one cell becomes that cell itself, not a one-child split; a row
            // with no cells becomes an empty split.
            LayoutNode rowNode = cells.Count != 1
                ? new LayoutNode { Orientation = "V", Children = cells }
                : cells[0];
            rowNode.Size = SizeAt(heights, row);
            rows.Add(rowNode);
        }
        LayoutNode root = rows.Count != 1
            ? new LayoutNode { Orientation = "H", Children = rows }
            : rows[0];
        // The root's size is cleared, because the root takes the whole frame.
        root.Size = null;
        return new WindowLayout { Root = root };
    }

    /// <summary>The positive size at an index, formatted invariantly; null when missing or not positive.</summary>
    private static string? SizeAt(string[] values, int index)
    {
        if (index >= values.Length
            || !double.TryParse(values[index].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            || !(value > 0d))
            return null;
        // The "0.#" format keeps one decimal, so 812.46 becomes "812.5" and 900.0 becomes "900".
        return value.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>The node whose children contain <paramref name="target"/>, or null.</summary>
    public LayoutNode? FindNode(LayoutNode target) =>
        Root.Descendants().FirstOrDefault(node => !node.IsEmpty && node.Children!.Contains(target));
}
