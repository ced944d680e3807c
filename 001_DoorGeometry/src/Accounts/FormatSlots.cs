namespace Accounts;

/// <summary>A size chosen for a measured one: whether it is a project size, the size, and the measurement, in internal units.</summary>
public sealed class FormatSlots(bool usesProjectSize, double size, double measured)
{
    public bool UsesProjectSize { get; } = usesProjectSize;

    public double Size { get; } = size;

    public double Measured { get; } = measured;
}
