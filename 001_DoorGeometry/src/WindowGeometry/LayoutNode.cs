using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace WindowGeometry;

/// <summary>A node of a window layout tree: either a split into child nodes or a single cell.</summary>
[DataContract]
internal sealed class LayoutNode
{
    /// <summary>
    /// The short member names are the JSON keys; with EmitDefaultValue off, null or zero fields are
    /// left out of the JSON.
    /// </summary>
    [DataMember(Name = "s", EmitDefaultValue = false)]
    public string? Orientation;

    [DataMember(Name = "p", EmitDefaultValue = false)]
    public List<LayoutNode>? Children;

    [DataMember(Name = "z", EmitDefaultValue = false)]
    public string? Size;

    [DataMember(Name = "lw", EmitDefaultValue = false)]
    public double LineWidth;

    [DataMember(Name = "ld", EmitDefaultValue = false)]
    public double LineDepth;

    [DataMember(Name = "k", EmitDefaultValue = false)]
    public string? CellKind;

    [DataMember(Name = "i", EmitDefaultValue = false)]
    public string? FillKind;

    [DataMember(Name = "bx", EmitDefaultValue = false)]
    public int BorderX;

    [DataMember(Name = "by", EmitDefaultValue = false)]
    public int BorderY;

    [DataMember(Name = "sw", EmitDefaultValue = false)]
    public double SashWidth;

    [DataMember(Name = "st", EmitDefaultValue = false)]
    public double StileWidth;

    [DataMember(Name = "h", EmitDefaultValue = false)]
    public int Height;

    /// <summary>True when the node has no split, i.e. it is a single cell.</summary>
    public bool IsEmpty => string.IsNullOrEmpty(Orientation) || Children == null || Children.Count == 0;

    /// <summary>The cell kind, or "FIX" when it is not a known kind.</summary>
    public string CellKindOrDefault => WindowLayout2.TypeCodes.Contains(CellKind) ? CellKind! : "FIX";

    /// <summary>The fill kind: "Solid" or "Empty", anything else reads as "Glass".</summary>
    public string FillKindOrGlass => FillKind == "Solid" || FillKind == "Empty" ? FillKind : "Glass";

    /// <summary>Copies the cell settings (not the split) of another node.</summary>
    public void CopyFrom(LayoutNode other)
    {
        // Orientation, Children and Size are not copied, so the target keeps its own place in the
        // tree.
        CellKind = other.CellKind;
        FillKind = other.FillKind;
        BorderX = other.BorderX;
        BorderY = other.BorderY;
        SashWidth = other.SashWidth;
        StileWidth = other.StileWidth;
        Height = other.Height;
    }

    /// <summary>This node followed by all nodes below it, depth first.</summary>
    public IEnumerable<LayoutNode> Descendants()
    {
        yield return this;
        // A node with an orientation but no children counts as a leaf and is not descended.
        if (IsEmpty) yield break;
        foreach (LayoutNode child in Children!)
        {
            foreach (LayoutNode node in child.Descendants())
                yield return node;
        }
    }
}
