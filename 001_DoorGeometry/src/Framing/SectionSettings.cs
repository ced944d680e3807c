namespace Framing;

/// <summary>
/// Holds the state the dialog edits; the dialog works on a copy and passes that copy to its
/// live-update callback.
/// </summary>
public sealed class SectionSettings
{
    public int PlaneIndex;                          // index into PlaneNames
    public double Position;

    public double SliceThickness = 300;

    public bool AlignViewToCut = true;              // turn the 3D view straight at the cut

    public string[] PlaneNames = { "Along", "Across", "Level" };
    public double[] PositionLimits = { -1000, 1000 };

    /// <summary>
    /// MemberwiseClone is shallow, so PlaneNames and PositionLimits stay shared with the original;
    /// only the scalar fields are independent.
    /// </summary>
    public SectionSettings Copy() => (SectionSettings)MemberwiseClone();
}
