/*
 * Turns an in-place family element into a loadable family: the user pastes the element's forms
 * into a temporary family file, and the code then loads that family and places it where the
 * element was. StartTransfer builds the family from a template, saves it in a temp folder, opens
 * it for the paste and shows a modeless panel. The panel's Done and Cancel buttons only record an
 * outcome and raise an external event; the handler then runs Finish or Abandon inside Revit's API
 * context. Every step shares one static pending state, so only one transfer waits at a time. A
 * failed Done leaves that state in place for a retry, and EndTransfer clears it.
 */
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Framing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WindowGeometry;

namespace DoorGeometry;

internal static class PasteTransfer
{
    /// <summary>
    /// Revit's internal lengths are feet, so every feet value is multiplied by this to compare or
    /// log it in millimetres.
    /// </summary>
    const double FeetToMm = 304.8;
    /// <summary>
    /// Used both for the size check and for the placement check: a difference above 10 mm keeps the
    /// in-place element.
    /// </summary>
    const double ToleranceMm = 10;

    /// <summary>
    /// Non-null from the end of StartTransfer until EndTransfer; every handler step reads this one
    /// object.
    /// </summary>
    static TransferState pending;
    static PasteTransferWindow panel;
    /// <summary>
    /// Created on the first transfer and reused by every later one.
    /// </summary>
    static ExternalEvent externalEvent;
    /// <summary>
    /// Written by Request just before the event is raised and read by the handler; if both buttons
    /// are pressed before the handler runs, the last press wins.
    /// </summary>
    static TransferOutcome outcome;

    public static bool IsTransferPending => pending != null;

    public static void StartTransfer(UIApplication uiApp, ElementId inPlaceId, BoundingBoxXYZ originalBox, XYZ originalLocation, ElementId typeId, string templatePath,
        BuiltInCategory category, string familyName, bool deleteInPlace, string description, List<string> log)
    {
        // A second transfer would overwrite the first's state and panel, so it is refused.
        if (pending != null)
            throw new UtilityException("A transfer is already waiting for its paste: press Done or Cancel in its panel first.");

        var project = uiApp.ActiveUIDocument.Document;
        var inPlace = (FamilyInstance)project.GetElement(inPlaceId);

        var transform = inPlace.GetTransform();
        var keepReasons = new List<string>();
        // Each reason found here later keeps the in-place element even when the new family fits.
        if (transform.HasReflection) keepReasons.Add("it is mirrored");
        // BasisZ.Z is 1 only when the element's up axis is the model's up axis; any other value is
        // treated as a tilt.
        if (Math.Abs(transform.BasisZ.Z - 1) > 1e-6) keepReasons.Add("it is tilted");
        if (inPlace.GroupId != ElementId.InvalidElementId) keepReasons.Add("it is in a group");
        if (inPlace.DesignOption != null) keepReasons.Add("it is in a design option");

        //  the in-place element keeps its transform: its own geometry bounds are in its own local frame
        //  and must be carried through it, or Min/Max are compared in different frames
        BoundingBoxXYZ ownBox = ReadOwnBox(inPlace);
        // The basis vector is logged in raw units through FormatPoint, the origin and box in
        // millimetres.
        log.Add($"  in-place transform: origin {FormatMm(transform.Origin)}, x {FormatPoint(transform.BasisX)}{(keepReasons.Count > 0 ? ", " + string.Join(", ", keepReasons) : "")}; own box {(ownBox != null ? FormatMm(ownBox.Min) + " .. " + FormatMm(ownBox.Max) + " mm" : "not read")}");

        // The first 8 hex characters of a new Guid give each transfer its own folder, so a
        // leftover folder from another run is not reused.
        var tempFolder = Path.Combine(Path.GetTempPath(), "TormeTia", "paste-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tempFolder);
        var familyPath = Path.Combine(tempFolder, familyName + ".rfa");
        // The new document lives only in memory until the SaveAs below.
        var familyDoc = uiApp.Application.NewFamilyDocument(templatePath);
        long maxId = 0;
        try
        {
            // Setting the category changes the document, so it must happen inside a transaction.
            using var transaction = new Transaction(familyDoc, "Category");
            transaction.Start();
            familyDoc.OwnerFamily.FamilyCategory = Category.GetCategory(familyDoc, category);
            //  the family takes the project's units, so millimetres match the rest of the model;
            //  if this Revit cannot set them, the template's own units stay
            try
            {
                familyDoc.SetUnits(project.GetUnits());
                log.Add("  family units: the project's");
            }
            catch (Exception unitsError)
            {
                // Only the units step is optional; a failure here is logged and the category
                // change is still committed.
                log.Add("  family units: the template's (" + unitsError.Message + ")");
            }
            // The element-id cutoff is read after this commit, so it also covers anything the
            // commit created.
            transaction.Commit();
            //  the highest id before the paste: on a fresh family template the present
            //  ids start low, so the cutoff keeps anything already in it
            maxId = new FilteredElementCollector(familyDoc).WhereElementIsNotElementType().ToElementIds()
                .Concat(new FilteredElementCollector(familyDoc).WhereElementIsElementType().ToElementIds())
                .Max(id => RevitHelpers.GetIdValue(id));
            // OverwriteExistingFile matters only if the generated path already holds a file.
            familyDoc.SaveAs(familyPath, new SaveAsOptions { OverwriteExistingFile = true });
        }
        finally
        {
            // The file is already saved, so closing without saving loses nothing; the closed file
            // is then reopened as a visible window for the user.
            familyDoc.Close(false);
        }

        // The user pastes into this window; the panel below waits for them to finish.
        var familyUiDoc = uiApp.OpenAndActivateDocument(familyPath);
        log.Add($"  family '{familyName}' ({category}) opened for the paste: {familyUiDoc.Document.PathName}");
        Log.Info(string.Join("\n", log));

        // The job's log starts empty, so StartTransfer's lines, already written to Log, are not
        // repeated when the job finishes.
        pending = new TransferState
        {
            Project = project, inPlaceElementId = inPlaceId, originalBox = originalBox, originalLocation = originalLocation, typeId = typeId,
            familyName = familyName, deleteInPlace = deleteInPlace, tempFolder = tempFolder, familyPath = familyPath, log = new List<string>(),
            instanceTransform = transform, instanceBox = ownBox, keepReasons = keepReasons, maxElementId = maxId
        };
        externalEvent ??= ExternalEvent.Create(new PasteEventHandler());
        panel = new PasteTransferWindow(familyName, () => Request(TransferOutcome.Done), () => Request(TransferOutcome.Cancel));
        // Owning the panel to Revit's main window keeps it in front of Revit.
        new System.Windows.Interop.WindowInteropHelper(panel).Owner = uiApp.MainWindowHandle;
        // Show is modeless, so StartTransfer returns at once and the rest of the job runs only
        // when a panel button raises the event.
        panel.Show();
    }

    static void Request(TransferOutcome requested)
    {
        outcome = requested;
        // Raise only queues the request; Revit calls PasteEventHandler.Execute later, when API
        // calls are allowed.
        externalEvent.Raise();
    }

    static void Finish(UIApplication uiApp)
    {
        // The handler returns early when nothing is pending, so the state here is never null.
        var state = pending;

        //  already loaded (a retry after a failed placement, say): place the loaded copy
        if (state.loadedFamilyId == null)
            LoadPastedFamily(uiApp, state);
        else
            state.log.Add($"Transfer by Paste: '{state.familyName}': the family is already loaded; placing it again");

        // A failure in either step throws to the handler, which keeps the state for another Done.
        PlaceLoadedFamily(uiApp, state);
    }

    static void LoadPastedFamily(UIApplication uiApp, TransferState state)
    {
        //  the pasted forms are in the family window: the active document,
        //  or the family file opened and activated again
        var familyUiDoc = uiApp.ActiveUIDocument;
        // The user may have switched windows while pasting, so the family file is made active
        // again unless it is already the active document. The path comparison ignores case.
        if (familyUiDoc == null || !familyUiDoc.Document.IsFamilyDocument || !string.Equals(familyUiDoc.Document.PathName, state.familyPath, StringComparison.OrdinalIgnoreCase))
            familyUiDoc = uiApp.OpenAndActivateDocument(state.familyPath);
        var familyDoc = familyUiDoc.Document;

        var forms = new FilteredElementCollector(familyDoc).WhereElementIsNotElementType().OfType<GenericForm>().ToList();
        // Void forms only cut, so the box and the empty-paste check use solid forms only.
        var solids = forms.Where(form => form.IsSolid).ToList();
        state.log.Add($"Transfer by Paste: '{state.familyName}': {forms.Count} form(s) in the family, {solids.Count} solid, {forms.Count - solids.Count} void ({string.Join(", ", forms.GroupBy(form => form.GetType().Name).Select(group => group.Key + " " + group.Count()))})");

        if (solids.Count == 0)
            throw new UtilityException("Nothing has been pasted into the family yet.\n\n" +
                          "In the family: Modify > Paste > Aligned to Current View, then Done.");

        //  the paste's centre over the in-place element's, its bottom face on the origin's level
        var pastedBox = UnionBox(solids);
        if (pastedBox == null)
            throw new UtilityException("The pasted forms have no size. Paste them again.");

        // The middle of the pasted box in plan, at its lowest point. Example: a box from (0,0,0)
        // to (3,1,7) ft gives (1.5, 0.5, 0).
        var bottomCentre = new XYZ((pastedBox.Min.X + pastedBox.Max.X) / 2, (pastedBox.Min.Y + pastedBox.Max.Y) / 2, pastedBox.Min.Z);
        state.log.Add($"  pasted box {FormatMm(pastedBox.Min)} .. {FormatMm(pastedBox.Max)} mm, original {FormatMm(state.originalBox.Min)} .. {FormatMm(state.originalBox.Max)} mm");

        var origin = MoveOriginToForms(familyDoc, bottomCentre, state.log);
        // Only vertical origin planes are moved, so Z stays the bottom's height above the family's
        // zero level. X and Y are near zero when those planes reached the forms.
        var offset = new XYZ(bottomCentre.X - origin.X, bottomCentre.Y - origin.Y, pastedBox.Min.Z);

        //  the original's own size, for the size check below
        var originalSize = state.instanceBox ?? state.originalBox;
        var dx = pastedBox.Max.X - pastedBox.Min.X - (originalSize.Max.X - originalSize.Min.X);
        var dy = pastedBox.Max.Y - pastedBox.Min.Y - (originalSize.Max.Y - originalSize.Min.Y);
        var dz = pastedBox.Max.Z - pastedBox.Min.Z - (originalSize.Max.Z - originalSize.Min.Z);
        // The largest single-axis extent difference, in millimetres. Example: pasted width 3.00 ft
        // against 2.95 ft gives 0.05 × 304.8 = 15.24 mm, above the 10 mm tolerance, so the sizes
        // do not match.
        var sizeDifference = Math.Max(Math.Abs(dx), Math.Max(Math.Abs(dy), Math.Abs(dz))) * FeetToMm;
        var sizeMatches = sizeDifference <= ToleranceMm;

        //  the forms' distance from the origin: more than a millimetre when the origin could not be moved onto them
        double originDistance = new XYZ(offset.X, offset.Y, 0).GetLength() * FeetToMm;
        state.log.Add($"  forms left as pasted; their bottom centre is {FormatMm(offset)} mm from the family origin" +
                   (originDistance > 1 ? " (the origin could not be moved onto them)" : "") +
                   $"; size differs from the original by {sizeDifference:0.0} mm" + (sizeMatches ? "" : " (the original is kept)"));

        // This is the first step that changes the project; everything before it touched only the
        // family file.
        var family = familyDoc.LoadFamily(state.Project, new TransferHelpers.FamilyLoadOptions());
        if (family == null)
            throw new UtilityException("Revit did not load the family. Check it in the family window.");

        //  kept for the placement and for a retry
        state.loadedFamilyId = family.Id;
        // Set only after a successful load, so a retry skips loading and places this copy.
        state.placementOffset = offset;
        state.sizeMatches = sizeMatches;
        state.sizeDifferenceMm = sizeDifference;

        //  close the family window and return to the project
        if (ReactivateProject(uiApp, state.Project, state.log)) familyDoc.Close(false);
        else
        {
            // The flag delays the close-it-yourself message until the family has been placed.
            state.familyWindowOpen = true;
            state.log.Add("  the family window is left open");
        }
    }

    /// <summary>
    /// Reads only what LoadPastedFamily stored, so a retry can run it without loading again.
    /// </summary>
    static void PlaceLoadedFamily(UIApplication uiApp, TransferState state)
    {
        //  the loaded family can have been undone or deleted since: it must still be there
        if (state.Project.GetElement(state.loadedFamilyId) is not Family family)
            throw new UtilityException("The loaded family '" + state.familyName + "' is no longer in the project (undone or deleted).");

        var offset = state.placementOffset;
        var sizeMatches = state.sizeMatches;
        var sizeDifference = state.sizeDifferenceMm;
        var familyWindowOpen = state.familyWindowOpen;
        var inPlace = state.Project.GetElement(state.inPlaceElementId);
        if (inPlace == null)
            throw new UtilityException("The in-place element is gone: the family was loaded, place it yourself.");

        //  the in-place element keeps its transform: the point is in the element's own frame, and the
        //  turn is the element's own turn about the up axis
        XYZ target = state.originalLocation;
        double angle = 0;
        // Without the element's own box, the placement falls back to the given location with no
        // turn.
        if (state.instanceBox != null)
        {
            // The own box is in the element's local frame; its transform carries the bottom centre
            // into project coordinates.
            target = state.instanceTransform.OfPoint(new XYZ((state.instanceBox.Min.X + state.instanceBox.Max.X) / 2, (state.instanceBox.Min.Y + state.instanceBox.Max.Y) / 2, state.instanceBox.Min.Z));
            // The turn about the up axis, taken from the element's local X direction. Example: a
            // BasisX of (0,1,0) gives 90°.
            angle = Math.Atan2(state.instanceTransform.BasisX.Y, state.instanceTransform.BasisX.X);
        }
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        // The offset is turned by the element's angle in plan; its Z is subtracted unturned.
        // Example: an offset of (1,0,0) at 90° becomes (0,1,0).
        var location = target - new XYZ(offset.X * cos - offset.Y * sin, offset.X * sin + offset.Y * cos, offset.Z);

        //  the in-place element is kept when the size differs or something else calls for it
        bool keepOriginal = !sizeMatches || state.keepReasons.Count > 0;

        FamilyInstance placed;
        double placementDistance;
        // The group merges the placement and the delete into one undo step.
        using (var group = new TransactionGroup(state.Project, "TormeTia: Transfer by Paste"))
        {
            group.Start();
            //  the placement is checked: when it is not where the old one was, the old one stays
            placed = TransferHelpers.PlaceFamilyInstance(state.Project, family, inPlace, state.typeId, state.originalBox, location, false, "TormeTia: Transfer by Paste", state.log, angle, true);
            var placedBox = placed.get_BoundingBox(null);
            // The larger of the distances between matching corners of the new and old boxes, in
            // mm. A missing box counts as infinitely far and so keeps the original.
            placementDistance = placedBox == null ? double.MaxValue : (Math.Max(placedBox.Min.DistanceTo(state.originalBox.Min), placedBox.Max.DistanceTo(state.originalBox.Max)) * FeetToMm);
            state.log.Add($"  placed box {(placedBox == null ? "?" : placementDistance.ToString("0.0"))} mm from the in-place element's");
            // Placement is the last reason to keep the original; it is checked after placing
            // because only then is the real box known.
            if (placementDistance > ToleranceMm) keepOriginal = true;

            //  the old element is deleted only when the new one is in place and there is nothing to keep it for
            if (state.deleteInPlace && !keepOriginal)
            {
                using (var delete = new Transaction(state.Project, "Delete the in-place element"))
                {
                    delete.Start();
                    state.Project.Delete(inPlace.Id);
                    delete.Commit();
                }
                state.log.Add("  in-place element deleted");
            }
            // Assimilate merges the group's committed transactions into a single entry in the undo
            // list.
            group.Assimilate();
        }

        Log.Info(string.Join("\n", state.log));

        //  the family stays loaded: select its new instance for further work
        if (uiApp.ActiveUIDocument != null && uiApp.ActiveUIDocument.Document.Title == state.Project.Title)
            uiApp.ActiveUIDocument.Selection.SetElementIds(new[] { placed.Id });

        // Ended before the dialogs, so the panel closes and the temp folder is deleted whatever
        // the user does with them.
        EndTransfer();

        // Size and placement messages are mutually exclusive; the keep-reasons and window messages
        // can add to either one.
        if (!sizeMatches)
            TaskDialog.Show("Transfer by Paste",
                $"The pasted shape is {LengthUnits.FormatMillimetres(Math.Round(sizeDifference), "0")} different in size from the in-place element: the in-place element was kept. Check the new family.");
        else if (placementDistance > ToleranceMm)
            TaskDialog.Show("Transfer by Paste",
                $"The new family is {LengthUnits.FormatMillimetres(Math.Round(placementDistance), "0")} away from the in-place element: the in-place element was kept. Check the new family.");

        if (state.keepReasons.Count > 0)
            TaskDialog.Show("Transfer by Paste",
                $"The family was placed, but the in-place element was kept because {string.Join(" and ", state.keepReasons)}: check the new family's position and turn.");

        if (familyWindowOpen)
            TaskDialog.Show("Transfer by Paste",
                "The family was loaded and placed. The family window could not be closed for you: close it yourself without saving (the project's tab is beside it).");
    }

    /// <summary>
    /// Makes the project the active document again so the family window can be closed. Returns
    /// false when it could not, and the caller then leaves that window open.
    /// </summary>
    static bool ReactivateProject(UIApplication uiApp, Document project, List<string> log)
    {
        try
        {
            // A cloud model has no local path, so it is reopened through its cloud model path.
            if (project.IsModelInCloud)
            {
                uiApp.OpenAndActivateDocument(project.GetCloudModelPath(), new OpenOptions(), false);
                log.Add("  project made active again (cloud model)");
                return true;
            }
            if (!string.IsNullOrEmpty(project.PathName))
            {
                uiApp.OpenAndActivateDocument(project.PathName);
                log.Add("  project made active again");
                return true;
            }
            // An unsaved project has no path to reopen it with.
            log.Add("  the project was never saved: it cannot be made active again by the API");
        }
        catch (Exception error)
        {
            log.Add($"  the project could not be made active again ({error.GetType().Name}: {error.Message})");
        }
        return false;
    }

    //  cancel: leave the family window, report what stays loaded, end the transfer
    static void Abandon(UIApplication uiApp, string reason)
    {
        // Cancelling runs only the cleanup: nothing is undone, so a family already loaded stays
        // loaded.
        var state = pending;
        var log = new List<string>();
        string message = null;
        bool loaded = state.loadedFamilyId != null;

        try
        {
            Document familyDoc = null;
            var active = uiApp.ActiveUIDocument;
            // The family window is closed only if it is the active window and is this transfer's
            // file.
            if (active != null && active.Document.IsFamilyDocument && string.Equals(active.Document.PathName, state.familyPath, StringComparison.OrdinalIgnoreCase))
                familyDoc = active.Document;

            if (familyDoc != null)
            {
                if (ReactivateProject(uiApp, state.Project, log)) familyDoc.Close(false);
                else message = "The family window could not be closed for you: close it yourself without saving (the project's tab is beside it).";
            }
            else if (state.familyWindowOpen)
                message = "Close the family window yourself without saving (the project's tab is beside it).";
        }
        catch (Exception error)
        {
            log.Add("  leaving the family: " + error.GetType().Name + ": " + error.Message);
            message = "The family window could not be closed for you: close it yourself without saving.";
        }

        // The loaded-family notice goes before any window message, so both are shown together in
        // one dialog.
        if (loaded)
            message = "The family '" + state.familyName + "' is loaded in the project but was not placed: place it yourself from the Project Browser, or delete it." +
                 (message != null ? "\n\n" + message : "");

        Log.Info("Transfer by Paste: " + reason + (log.Count > 0 ? "\n" + string.Join("\n", log) : ""));
        // The state is cleared even when leaving the family failed, so a new transfer can start.
        EndTransfer();

        //  the end message is shown as well as logged
        if (message != null)
        {
            Log.Info("Message to the user: " + message);
            TaskDialog.Show("Transfer by Paste", message);
        }
    }

    static void EndTransfer()
    {
        // Pending and panel are cleared before the window is closed, so any event raised meanwhile
        // finds nothing pending and returns early.
        var state = pending;
        pending = null;
        var window = panel;
        panel = null;

        window?.ConfirmClose();

        //  the temporary family file goes
        try
        {
            // Deleting recursively removes the saved family file too; an error leaves the folder
            // and is ignored.
            if (state != null && Directory.Exists(state.tempFolder))
                Directory.Delete(state.tempFolder, true);
        }
        catch (Exception)
        {
        }
    }

    //  the forms' joint bounding box, or null when none has one
    static BoundingBoxXYZ UnionBox(IList<GenericForm> forms)
    {
        // Forms without a bounding box are skipped. The joint box takes the smallest minimum and
        // largest maximum on each axis, or null when no form has a box.
        XYZ min = null;
        XYZ max = null;
        foreach (var form in forms)
        {
            var box = form.get_BoundingBox(null);
            if (box != null)
            {
                min = min == null ? box.Min : new XYZ(Math.Min(min.X, box.Min.X), Math.Min(min.Y, box.Min.Y), Math.Min(min.Z, box.Min.Z));
                max = max == null ? box.Max : new XYZ(Math.Max(max.X, box.Max.X), Math.Max(max.Y, box.Max.Y), Math.Max(max.Z, box.Max.Z));
            }
        }
        return min == null ? null : new BoundingBoxXYZ { Min = min, Max = max };
    }

    /// <summary>
    /// Vertical reference planes that define the origin are slid onto the forms' bottom centre, and
    /// the resulting origin is read back from them. Each plane that cannot be moved stays where it
    /// was and is logged.
    /// </summary>
    static XYZ MoveOriginToForms(Document familyDoc, XYZ bottomCentre, List<string> log)
    {
        //  the vertical reference planes that define the family's origin
        var planes = new FilteredElementCollector(familyDoc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>()
            .Where(plane => plane.get_Parameter(BuiltInParameter.DATUM_PLANE_DEFINES_ORIGIN)?.AsInteger() == 1 && Math.Abs(plane.Normal.Z) < 1e-6)
            .ToList();

        if (planes.Count == 0)
            log.Add("  no reference plane defines the family's origin: it stays");

        using (var transaction = new Transaction(familyDoc, "Origin on the forms"))
        {
            transaction.Start();
            foreach (var plane in planes)
            {
                //  the plane's offset along its normal, and the forms' centre's
                XYZ normal = plane.Normal;
                // BubbleEnd is a point on the plane, so its dot product with the normal gives the
                // plane's signed distance from the origin along that normal.
                double planeOffset = plane.BubbleEnd.DotProduct(normal);
                double formsOffset = new XYZ(bottomCentre.X, bottomCentre.Y, 0).DotProduct(normal);
                // Planes already within 0.01 mm are left alone.
                if (Math.Abs(formsOffset - planeOffset) * FeetToMm >= 0.01)
                {
                    try
                    {
                        // A pinned plane cannot be moved, so it is unpinned first.
                        if (plane.Pinned)
                            plane.Pinned = false;
                        // Example: a plane with normal (1,0,0) at X 0 and forms centred at X 2 ft
                        // moves 2 ft (609.6 mm) along X.
                        ElementTransformUtils.MoveElement(familyDoc, plane.Id, normal * (formsOffset - planeOffset));
                        log.Add($"  origin plane '{plane.Name}' moved {((formsOffset - planeOffset) * FeetToMm):0.0} mm");
                    }
                    catch (Exception error)
                    {
                        log.Add($"  origin plane '{plane.Name}' NOT moved: {error.Message}");
                    }
                }
            }

            familyDoc.Regenerate();
            transaction.Commit();
        }
        double originX = 0;
        double originY = 0;
        // Reads each plane after the move, so a moved plane gives the forms' coordinate and one
        // that failed keeps its old one. An axis with no such plane counts as 0.
        foreach (var plane in planes.Where(plane => plane.IsValidObject))
        {
            // Planes whose normal is neither almost X nor almost Y are skipped.
            if (Math.Abs(plane.Normal.X) > 0.999) originX = plane.BubbleEnd.X;
            else if (Math.Abs(plane.Normal.Y) > 0.999) originY = plane.BubbleEnd.Y;
        }
        return new XYZ(originX, originY, 0);
    }

    //  the in-place element's own bounding box, for comparing the new family's placement and size:
    //  read from the tessellated edges of its solids, in its own frame
    static BoundingBoxXYZ ReadOwnBox(FamilyInstance instance)
    {
        // Any failure reading the geometry gives null, and callers then use the given box and
        // location instead.
        try
        {
            // GetOriginalGeometry returns the geometry without the instance's transform, which
            // keeps the box in the element's own frame.
            var solids = TransferHelpers.FlattenGeometry(instance.GetOriginalGeometry(new Options { DetailLevel = ViewDetailLevel.Fine })).OfType<Solid>();
            // Solids with no volume are dropped. Tessellated points lie on the edges, so a curved
            // edge's extreme between two points can fall just outside the box.
            var points = solids.Where(solid => solid.Volume > 1e-9).SelectMany(solid => solid.Edges.Cast<Edge>()).SelectMany(edge => edge.Tessellate()).ToList();
            if (points.Count == 0)
                return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z))
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    static string FormatPoint(XYZ point) => $"({point.X:0.000}, {point.Y:0.000}, {point.Z:0.000})";

    static string FormatMm(XYZ point) => $"({point.X * FeetToMm:0.0}, {point.Y * FeetToMm:0.0}, {point.Z * FeetToMm:0.0})";

    //  the panel's job in flight: the family opened from the temp file, the in-place element's placement
    sealed class TransferState
    {
        /// <summary>
        /// Every field from Project to maxElementId is set in StartTransfer; the fields from
        /// loadedFamilyId on are filled by LoadPastedFamily.
        /// </summary>
        public Document Project;
        public ElementId inPlaceElementId;
        public BoundingBoxXYZ originalBox;
        public XYZ originalLocation;
        public ElementId typeId;
        public string familyName;
        public bool deleteInPlace;
        public string tempFolder;
        public string familyPath;
        public List<string> log;
        public Transform instanceTransform;
        public BoundingBoxXYZ instanceBox;
        public List<string> keepReasons;
        public long maxElementId;
        /// <summary>
        /// Null until the family has been loaded; this null is what Finish tests to decide whether
        /// to load again.
        /// </summary>
        public ElementId loadedFamilyId;
        /// <summary>
        /// The forms' bottom centre relative to the family origin, in family feet, turned by the
        /// element's angle before placing.
        /// </summary>
        public XYZ placementOffset;
        public bool sizeMatches;
        public double sizeDifferenceMm;
        /// <summary>
        /// Set when the project could not be made active again, so the user is told to close the
        /// family window.
        /// </summary>
        public bool familyWindowOpen;
    }

    //  runs Done or Cancel in Revit's API context
    sealed class PasteEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Every failure is caught here, so no exception reaches Revit. The state stays pending
        /// afterwards, which keeps the panel usable for Done or Cancel.
        /// </summary>
        public void Execute(UIApplication uiApp)
        {
            // Guards against a raised event that arrives after the transfer has already ended.
            if (pending == null) return;

            try
            {
                if (outcome == TransferOutcome.Done) Finish(uiApp);
                else Abandon(uiApp, "cancelled");
            }
            catch (Exception error)
            {
                //  the failure's stack goes to the log before the panel stays open for a retry
                Log.Info((pending != null && pending.log.Count > 0 ? string.Join("\n", pending.log) + "\n" : "") + "Transfer by Paste: " + error.GetType().Name + ": " + error.Message + "\n" + error.StackTrace);

                //  a job that was left half-done is shown as well as logged,
                //  and the staged messages do not leak into the next job
                pending?.log.Clear();
                // Messages from UtilityException are shown as written; any other error gets a
                // general lead-in.
                var message = error is UtilityException ? error.Message : "It could not be finished: " + error.Message;
                // When the family is already loaded, the user is told that Done retries only the
                // placement.
                message += pending != null && pending.loadedFamilyId != null ? "\n\nThe family '" + pending.familyName + "' is loaded in the project. Press Done to try placing it again, or Cancel (the family stays loaded: place it yourself from the Project Browser)." : "\n\nThe panel stays open: fix it and press Done, or Cancel.";
                Log.Info("Message to the user: " + message);
                TaskDialog.Show("Transfer by Paste", message);
            }
        }

        public string GetName() => "TormeTia: Transfer by Paste";
    }

    enum TransferOutcome { Done, Cancel }
}
