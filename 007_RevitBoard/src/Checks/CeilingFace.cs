namespace RevitBoard.Checks
{
    /// <summary>A ceiling surface found in a scan: its extent in plan and its height, in feet.</summary>
    public sealed class CeilingFace
    {
        public double X0, X1, Y0, Y1, Z;
    }
}
