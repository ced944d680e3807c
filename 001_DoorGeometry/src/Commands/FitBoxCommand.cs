using Accounts;
using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Commands;

/// <summary>
/// Fits a box to the point cloud, starting from the four clicked corners of one of
/// its faces.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class FitBoxCommand : RevitCommandBase
{
    private const string Caption = "Fit Box";

    /// <summary>
    /// Does nothing when no preview exists; otherwise updates it and then refreshes the view.
    /// </summary>
    private static void UpdatePreview(SurfacePreview? pb, UIDocument uidoc, IList<XYZ> eyeline, XYZ[] guideB, XYZ? guide5)
    {
        if (pb == null) return;
        pb.Update(eyeline, guideB, guide5);
        SurfacePreview.Refresh(uidoc);
    }

    private static double ToMillimeters(double feet) => UnitConversion.FromInternalMillimeters(feet);

    /// <summary>
    /// One prompt for each of the four corner clicks, in click order; any face of the box may be
    /// used, including top or underside.
    /// </summary>
    private static readonly string[] Prompts =
    {
        "Click corner 1 of a FACE of the box (a side, or its underside / top)",
        "Click corner 2 of the face",
        "Click corner 3 of the face",
        "Click corner 4 of the face"
    };
}

/// <summary>Fits a cylindrical box to the point cloud.</summary>
[Transaction(TransactionMode.Manual)]
public class CylinderBoxCommand : RevitCommandBase
{
    private const string Caption = "Cylindrical Box";
    /// <summary>
    /// Number of faces used to approximate the cylinder.
    /// </summary>
    private const int Faces = 72;

    /// <summary>
    /// Skips the refresh when no preview exists.
    /// </summary>
    private static void UpdatePreview(SurfacePreview? pc, UIDocument uidoc, List<XYZ> eyelineBasePts,
        List<XYZ> eyelineHeightPts)
    {
        if (pc == null) return;
        pc.Update(eyelineBasePts, eyelineHeightPts);
        SurfacePreview.Refresh(uidoc);
    }

    private static double ToMillimeters(double feet) => UnitConversion.FromInternalMillimeters(feet);
}
