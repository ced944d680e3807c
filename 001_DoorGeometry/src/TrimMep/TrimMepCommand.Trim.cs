using System;
using System.Linq;
using App.Commands;
using Autodesk.Revit.DB;
using TormeTia.Revit.Infrastructure;
using WindowGeometry;

namespace TrimMep;

public partial class TrimMepCommand
{
    /// <summary>One trim: the second segment is shifted square to its axis so that its axis meets the
    ///  first one's when it passes within Settings' trim shift, else it turns about its kept end; each
    ///  is cut or stretched to that corner on the side that was clicked, its section rolled to the first
    ///  one's, and an elbow of the first one's size joins them, with a transition to the second one's
    ///  size next to it; where Revit has no elbow for them, both are still cut to the corner, without one.
    ///  Null when done, else the reason; nothing is changed then.</summary>
    internal static string? Trim(Document document, PickedSegment first, PickedSegment second, FitSettings settings, out string? notice)
    {
        MEPCurve keeper = first.Segment;
        MEPCurve adjusted = second.Segment;
        string? unjoined = null;
        TrimOutcome outcome = RunInTransaction(document, result =>
        {
            Line keep = (Line)((LocationCurve)keeper.Location).Curve;
            Line move = (Line)((LocationCurve)adjusted.Location).Curve;
            if (!Meet(keep, move, out _, out XYZ corner, out XYZ shift))
                return "The two segments are parallel: there is no corner to trim them to.";
            // Farther apart than the trim shift, the second one is not moved: CutTo turns it about its kept end.
            if (shift.GetLength() > 1e-9 && shift.GetLength() <= UnitConversion.ToInternalMillimeters(settings.TrimShiftMaxMm))
            {
                ElementTransformUtils.MoveElement(document, adjusted.Id, shift);
                Log.Info($"Trim MEP: {adjusted.Id} shifted {ToMm(shift.GetLength()):0.0} mm so its axis meets {keeper.Id}'s");
            }
            result.FirstDistance = CutTo(keeper, first.ClickPoint, corner);
            result.SecondDistance = CutTo(adjusted, second.ClickPoint, corner);
            if (Math.Min(result.FirstDistance, result.SecondDistance) < UnitConversion.ToInternalMillimeters(MinimumRemainderMm))
                return $"Less than {MinimumRemainderMm:0} mm of a segment would be left at the corner {FormatPoint(corner)}: click the parts to keep.";
            document.Regenerate();
            XYZ far = ((LocationCurve)adjusted.Location).Curve.GetEndPoint(0).DistanceTo(corner) > 1e-9
                ? ((LocationCurve)adjusted.Location).Curve.GetEndPoint(0) : ((LocationCurve)adjusted.Location).Curve.GetEndPoint(1);
            RotateToCommonPlane(document, keeper, adjusted, corner, far);
            DisconnectFromEverything(keeper, MatchingSide(keeper, corner));
            DisconnectFromEverything(adjusted, MatchingSide(adjusted, corner));
            SizeSignature sizes = SizeSignature.ForCurve(adjusted), firstSizes = SizeSignature.ForCurve(keeper);
            if (!sizes.MatchesSizes(firstSizes))
                firstSizes.ApplySizes(adjusted);
            FamilyInstance elbow;
            try
            {
                elbow = document.Create.NewElbowFitting(MatchingSide(adjusted, corner), MatchingSide(keeper, corner));
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                // No elbow for the pair: both stay cut to the corner, the second one at its own size.
                Log.Info($"Trim MEP: no elbow between {keeper.Id} and {adjusted.Id}: {ex.Message}");
                if (!sizes.MatchesSizes(firstSizes))
                    sizes.ApplySizes(adjusted);
                unjoined = ", no elbow placed (Revit has none for them)";
                return null;
            }
            Log.Info($"Trim MEP: elbow {elbow.Id} at {FormatPoint(corner)} between {keeper.Id} and {adjusted.Id}");
            return sizes.MatchesSizes(firstSizes) ? null : FindTransition(document, elbow, adjusted, sizes, null, out _, out _);
        });
        notice = outcome.Message is null ? $"Trimmed: {ToMm(outcome.FirstDistance):0} + {ToMm(outcome.SecondDistance):0} mm to the corner{unjoined}" : null;
        return outcome.Message;
    }

    /// <summary>Where the moved axis meets the fixed one once shifted square to itself: the point at
    ///  parameter s on the fixed axis and the shift that brings the moved axis onto it. False when the
    ///  axes are nearly parallel and never meet.</summary>
    private static bool Meet(Line fixedAxis, Line moved, out double s, out XYZ at, out XYZ shift)
    {
        XYZ u = fixedAxis.Direction;
        XYZ v = moved.Direction;
        XYZ w = fixedAxis.GetEndPoint(0) - moved.GetEndPoint(0);
        double b = u.DotProduct(v);
        s = 0;
        at = shift = null!;
        if (1 - b * b < 1e-6)
            return false;
        s = (b * v.DotProduct(w) - u.DotProduct(w)) / (1 - b * b);
        double t = (v.DotProduct(w) - b * u.DotProduct(w)) / (1 - b * b);
        at = fixedAxis.GetEndPoint(0) + u * s;
        shift = at - (moved.GetEndPoint(0) + v * t);
        return true;
    }

    /// <summary>Brings the segment's end on the corner's side to the corner, keeping the part that was
    ///  clicked (the longer one without a click); returns the length left.</summary>
    private static double CutTo(MEPCurve segment, XYZ? click, XYZ corner)
    {
        Line line = (Line)((LocationCurve)segment.Location).Curve;
        XYZ[] ends = { line.GetEndPoint(0), line.GetEndPoint(1) };
        XYZ toward = click is null ? null! : click - corner;
        // The kept end lies on the clicked side of the corner; without a click, it is the farther end.
        XYZ kept = click is null || Math.Abs(ends[0].DistanceTo(ends[1])) < 1e-9
            ? ends.OrderByDescending(e => e.DistanceTo(corner)).First()
            : ends.OrderByDescending(e => (e - corner).DotProduct(toward)).First();
        double left = kept.DistanceTo(corner);
        // Too short a remainder is left as it is: the caller refuses the trim.
        if (left >= UnitConversion.ToInternalMillimeters(MinimumRemainderMm))
            ((LocationCurve)segment.Location).Curve = kept == ends[0] ? Line.CreateBound(kept, corner) : Line.CreateBound(corner, kept);
        return left;
    }

    /// <summary>Extend MEP: the branch's end on the main's side is brought to the main's axis, its far end
    ///  staying (a branch at another height turns about it), the main is broken there and a tee joins the
    ///  three ends; where Revit has no tee for them, the branch still reaches the main's axis, without one,
    ///  and the main is left whole. Null when done, else the reason; nothing is changed then.</summary>
    internal static string? ExtendToMain(Document document, PickedSegment main, PickedSegment branch, FitSettings settings, out string? notice)
    {
        MEPCurve mainSegment = main.Segment;
        MEPCurve branchSegment = branch.Segment;
        string? unjoined = null;
        TrimOutcome outcome = RunInTransaction(document, result =>
        {
            Line run = (Line)((LocationCurve)mainSegment.Location).Curve;
            Line side = (Line)((LocationCurve)branchSegment.Location).Curve;
            if (!Meet(run, side, out double s, out XYZ at, out _))
                return "The branch is parallel to the main: it cannot be extended to it.";
            // The tee must sit on the main, clear of its ends.
            double margin = UnitConversion.ToInternalMillimeters(MinimumRemainderMm);
            if (s < margin || s > run.Length - margin)
                return "The branch's axis meets the main's line beyond its ends: pick a main that runs past the branch.";
            result.SecondDistance = CutTo(branchSegment, branch.ClickPoint, at);
            if (result.SecondDistance < margin)
                return $"Less than {MinimumRemainderMm:0} mm of the branch would be left: click the part to keep.";
            DisconnectFromEverything(branchSegment, MatchingSide(branchSegment, at));
            // The break is taken back when Revit has no tee for them.
            using SubTransaction split = new SubTransaction(document);
            split.Start();
            MEPCurve rest = BreakAt(document, mainSegment, at);
            document.Regenerate();
            try
            {
                FamilyInstance tee = document.Create.NewTeeFitting(MatchingSide(mainSegment, at), MatchingSide(rest, at), MatchingSide(branchSegment, at));
                Log.Info($"Extend MEP: tee {tee.Id} at {FormatPoint(at)}: main {mainSegment.Id} + {rest.Id}, branch {branchSegment.Id}");
                split.Commit();
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                split.RollBack();
                Log.Info($"Extend MEP: no tee at {FormatPoint(at)}, main {mainSegment.Id} not split: {ex.Message}");
                unjoined = ", no tee placed (Revit has none for them) and the main not split";
            }
            return null;
        });
        notice = outcome.Message is null ? $"Extended: {ToMm(outcome.SecondDistance):0} mm of branch to the main{unjoined}" : null;
        return outcome.Message;
    }
}
