/*
 * Converts a floor, roof or toposolid into another of those kinds inside one transaction. Convert
 * reads the source outline into a PointSet, creates the new element via CreateSurface, shapes and
 * checks it, copies parameters, deletes the source and commits. If any step fails, the transaction
 * is not committed and the source stays. For roofs with openings, a sub-transaction retries
 * without them and records a note that ends up in both the log and the returned summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DoorGeometry;

namespace WindowGeometry;

// turns a floor, roof or toposolid into another of those kinds over the same outline.
public static class SlabConverter
{
    // makes the new element from the source's outline (with its openings), shapes it
    // to the source's points, copies the parameters across and deletes the source,
    // then reports what was made - or throws, having committed nothing.
    public static string Convert(UIDocument uiDocument, Element source, TormeTia.Revit.Services.SurfaceKind kind, SymbolReference symbol, TormeTia.Revit.Infrastructure.FitSettings settings, out ElementId createdId)
    {
        Document document = uiDocument.Document;
        OutlineBundle outline = SurfaceEditor.GetOutline(source);
        PointSet points = new PointSet(outline.Boundary(), outline.Interior());
        // Fewer than three hull points or zero area cannot make a closed outline, so this fails
        // before any transaction opens.
        if (points.GetHullPoints().Count < 3 || points.GetArea() <= 0)
        {
            throw new UtilityException("Its outline does not span an area.");
        }
        // The source's own level is used when it has one; otherwise the level is looked up from
        // the lowest point elevation.
        Level level = document.GetElement(source.LevelId) as Level ?? LevelFinder.FindLevelByElevation(document, points.GetMinZ());
        var notes = new List<string>();
        var failures = new FailureHandler("Convert");
        string kindName = kind.ToString().ToLowerInvariant();
        using (Transaction transaction = new(document, "Convert to " + kindName))
        {
            // The failure handler is attached before Start so it can capture the error text used
            // if Commit is refused.
            failures.Attach(transaction);
            transaction.Start();
            try
            {
                Element created = CreateSurface(document, kind, symbol, points, level, outline.Openings(), notes);
                // Regenerating first lets the shape editor be read from a fully built element.
                document.Regenerate();
                SlabShapeEditor shapeEditor = SurfaceEditor.GetSlabShapeEditor(created);
                // shape the new element to the points, with the openings' points added.
                if (shapeEditor is not null && outline.Openings().Count > 0)
                {
                    SurfaceEditor.ApplyVertexElevations(document, shapeEditor, points, points.GetBaseElevation(), outline.Openings().SelectMany(ring => ring).ToList());
                }
                // check its top face, copy the parameters across, then delete the source.
                SurfaceBuilder.VerifyTopFace(created, points, kind, settings);
                int copiedCount = SurfaceEditor.CopyParameters(source, created);
                // The id is captured before deletion so the log line can still report it.
                ElementId sourceId = source.Id;
                document.Delete(sourceId);
                createdId = created.Id;
                Log.Info($"Convert: {source.GetType().Name} id {RevitHelpers.GetIdValue(sourceId)} -> {kindName} '{symbol.Name()}' id {RevitHelpers.GetIdValue(createdId)} on level '{level.Name}': {points.GetHullPoints().Count} on the boundary, {points.GetInsidePoints().Count} inside, {outline.Openings().Count} opening(s), {copiedCount} parameter(s) copied{(notes.Count > 0 ? "; " + string.Join(" ", notes) : "")}");
                // A refused commit is turned into a UtilityException that carries the handler's
                // last error, or "unknown reason" when none was recorded.
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    throw new UtilityException("Revit refused the " + kindName + ": " + (failures.LastError ?? "unknown reason"));
                }
            }
            catch (UtilityException)
            {
                // Already worded errors pass through unchanged, so they are not wrapped twice.
                throw;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancellation passes through as is, so the caller can tell it apart from a
                // failure.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is logged and rewrapped with Revit's message. Disposing the
                // uncommitted transaction rolls back the partial work.
                Log.LogError(ex, "Convert " + kindName);
                throw new UtilityException("Revit could not make the " + kindName + " (" + ex.Message + ")");
            }
        }
        // createdId is always set here, because every path that misses it throws.
        return $"{kindName} '{symbol.Name()}' id {RevitHelpers.GetIdValue(createdId)}, {points.GetPoints().Count} points{(notes.Count > 0 ? " (" + string.Join(" ", notes) + ")" : "")}";
    }

    /// <summary>
    /// Any kind other than Floor or Roof is built as a toposolid. Roofs only take the retry path
    /// when there are openings.
    /// </summary>
    static Element CreateSurface(Document document, TormeTia.Revit.Services.SurfaceKind kind, SymbolReference symbol, PointSet points, Level level, List<IList<XYZ>> openings, List<string> notes) => kind switch
    {
        TormeTia.Revit.Services.SurfaceKind.Floor => SurfaceBuilder.CreateFloor(document, symbol, points, level, openings),
        TormeTia.Revit.Services.SurfaceKind.Roof when openings.Count > 0 => CreateRoofKeepingOpenings(
            document,
            symbol,
            points,
            level,
            openings,
            notes),
        TormeTia.Revit.Services.SurfaceKind.Roof => SurfaceBuilder.CreateRoof(document, symbol, points, level, null),
        _ => SurfaceBuilder.CreateToposolid(document, symbol, points, level, openings),
    };

    static Element CreateRoofKeepingOpenings(Document document, SymbolReference symbol, PointSet points, Level level, List<IList<XYZ>> openings, List<string> notes)
    {
        // The sub-transaction lets a failed roof-with-openings attempt be undone inside the outer
        // transaction without losing it.
        using (var subTransaction = new SubTransaction(document))
        {
            subTransaction.Start();
            try
            {
                Element roof = SurfaceBuilder.CreateRoof(document, symbol, points, level, openings);
                subTransaction.Commit();
                return roof;
            }
            catch (Exception ex) when (ex is not UtilityException)
            {
                subTransaction.RollBack();
                Log.Info($"Convert: a roof with its openings was refused ({ex.Message}): made without them");
                notes.Add("openings not kept on the roof.");
            }
        }
        // Reached only after a rollback, so the roof is rebuilt from the same outline with no
        // openings.
        return SurfaceBuilder.CreateRoof(document, symbol, points, level, null);
    }
}
