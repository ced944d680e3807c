namespace QuateRix.Core
{
    /// <summary>One line of a slice picture, in picture millimetres: the element it
    /// belongs to, its colour (RGB) and whether it is drawn faint.</summary>
    public readonly struct Segment
    {
        public readonly double U1, V1, U2, V2;
        public readonly long Element;
        public readonly int Color;
        public readonly bool Faint;

        public Segment(double u1, double v1, double u2, double v2, long element, int color, bool faint)
        {
            U1 = u1; V1 = v1; U2 = u2; V2 = v2; Element = element; Color = color; Faint = faint;
        }
    }
}
