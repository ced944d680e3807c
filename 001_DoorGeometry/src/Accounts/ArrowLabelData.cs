namespace Accounts;

/// <summary>
/// Plain holder for a label's text, description and bounding box.
/// </summary>
public sealed class ArrowLabelData
{
    public string Label;
    public string Description;
    public double X;
    public double Y;
    public double Width;
    public double Height;
}
