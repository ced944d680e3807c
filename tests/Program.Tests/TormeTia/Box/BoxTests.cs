using App.Commands;
using Autodesk.Revit.DB;
using Commands;
using TormeTia.Revit.Infrastructure;
using Xunit;

namespace Program.Tests.TormeTia.Box;

public class BoxTests
{
    const double Ft = 0.3048;

    static readonly double Step = UnitConversion.ToInternalMillimeters(5);

    static XYZ M(double x, double y, double z) => new XYZ(x / Ft, y / Ft, z / Ft);

    static PointSampler Scan(IEnumerable<Vector3D> points) => (from, to, radius) => points.ToList();

    [Theory]
    // A side (in the plane y = 0, turned 0.5° off X), clicked out of order; the fifth click on the wall 0.4 m behind.
    [InlineData(false)]
    // An underside at 2 m; the fifth click on the ceiling 0.35 m above.
    [InlineData(true)]
    public void BoxTakesItsSizesFromTheClickedFaceAndTheFifthClick(bool underside)
    {
        FitSettings settings = new FitSettings { BoxFaceMode = "Clicks" };
        double a = 0.5 * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
        XYZ[] corners = underside
            ? new[] { M(0, 0, 2), M(0.5013, 0.3, 2), M(0.5, 0, 2), M(0, 0.3, 2) }
            : new[] { M(0, 0, 1), M(0.6 * c, 0.6 * s, 1.8), M(0.6 * c, 0.6 * s, 1), M(0, 0, 1.8) };
        XYZ fifth = underside ? M(0.2, 0.1, 2.35) : M(0.3 * c - 0.4012 * s, 0.3 * s + 0.4012 * c, 1.4);

        FitBoxCommand.BoxShape box = FitBoxCommand.Measure(corners, fifth, Scan([]), settings, Step);

        double[] sizes = { box.Width * Ft, box.Depth * Ft, box.Height * Ft };
        Assert.Equal(underside ? new[] { 0.5, 0.3, 0.35 } : new[] { 0.6, 0.4, 0.8 }, underside ? new[] { Math.Max(sizes[0], sizes[1]), Math.Min(sizes[0], sizes[1]), sizes[2] } : sizes,
            new Comparison(1e-6));
        Assert.Equal(underside ? 2 : 1, box.Location.Z * Ft, 3);
        // The 0.5° turn is within Settings > Box's 1°: the box is turned onto the axes.
        Assert.Equal(0, Math.Sin(2 * box.Angle), 9);
    }

    [Fact]
    public void ScanOnlyModeRefusesAFaceTheScanDoesNotShow()
    {
        FitSettings settings = new FitSettings { BoxFaceMode = "Scan" };
        XYZ[] corners = { M(0, 0, 1), M(0.6, 0, 1), M(0.6, 0, 1.8), M(0, 0, 1.8) };

        Assert.Throws<UtilityException>(() => FitBoxCommand.Measure(corners, M(0.3, 0.4, 1.4), Scan([]), settings, Step));
    }

    [Theory]
    // The edge clicked 5 mm inside the scanned side: the circle snaps to the scan (D 200, its centre too).
    [InlineData(0.095, 0.2, 1.0)]
    // 40 mm inside, beyond the 15 mm snap: the click stays (D 120, about the clicked centre).
    [InlineData(0.06, 0.12, 1.01)]
    public void CylinderSnapsItsCircleToTheScannedSideWithin15Millimetres(double clickedRadius, double diameter, double centreX)
    {
        // The side, and the clicked underside at 2.5 m (rings every 2 mm): only the side gives the edge.
        List<Vector3D> side = new();
        for (int i = 0; i < 72; i++)
        {
            for (double z = 2.5; z <= 2.8; z += 0.05)
                side.Add(new Vector3D(1 + 0.1 * Math.Cos(i * Math.PI / 36), 1 + 0.1 * Math.Sin(i * Math.PI / 36), z));
            for (double r = 0.002; r < 0.1; r += 0.002)
                side.Add(new Vector3D(1 + r * Math.Cos(i * Math.PI / 36), 1 + r * Math.Sin(i * Math.PI / 36), 2.5));
        }

        FitBoxCommand.BoxShape box = CylinderBoxCommand.Measure(M(1.01, 1, 2.5), M(1.01 + clickedRadius, 1, 2.5), M(1.05, 1, 2.8), Scan(side), Step);

        Assert.Equal(diameter, box.Width * Ft, 6);
        Assert.Equal(0.3, box.Height * Ft, 6);
        Assert.Equal(centreX, box.Location.X * Ft, 3);
        Assert.Equal(2.5, box.Location.Z * Ft, 6);
    }

    sealed class Comparison(double tolerance) : IEqualityComparer<double>
    {
        public bool Equals(double x, double y) => Math.Abs(x - y) <= tolerance;

        public int GetHashCode(double value) => 0;
    }
}
