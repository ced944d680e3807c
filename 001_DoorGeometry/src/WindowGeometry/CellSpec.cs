using DoorGeometry;

namespace WindowGeometry;

/// <summary>The placement of one layout cell: its node, span, sides and sizes.</summary>
internal sealed class CellSpec
{
    public LayoutNode Root;
    public int Span;
    public bool IsFixed;
    public DoorFamilyBuilder.Dimension LeftSide;
    public DoorFamilyBuilder.Dimension RightSide;
    public DoorFamilyBuilder.Dimension TopSide;
    public DoorFamilyBuilder.Dimension BottomSide;
    public double Size;
    public double[] Sizes;
}
