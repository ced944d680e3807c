/*
 * Fast Transfer Family command. It builds the family with TransferHelpers.CreateFreeFormFamily and
 * turns the result into what the base class expects. A non-positive final volume closes the
 * unsaved document and aborts. Parts that could not be transferred become a warning, which keeps
 * the in-place element.
 */
namespace FamilyTransfer;

using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Commands;
using DoorGeometry;
using System.Collections.Generic;

[Transaction(TransactionMode.Manual)]
public class FastTransferFamilyCommand : TransferCommandBase
{
    protected override string GetTitle() => "Fast Transfer Family";

    protected override Document TransferToNewDocument(Autodesk.Revit.UI.UIApplication uiApp, Document doc, string templatePath, BuiltInCategory category, FamilyInstance oldFamilyInstance, XYZ selectionPoint, List<string> createdFamilies, out string warning)
    {
        var treatedDoc = TransferHelpers.CreateFreeFormFamily(uiApp.Application, doc, templatePath, category, oldFamilyInstance, selectionPoint, createdFamilies, out int partsNotTransferred, out double finalVolume, out _);
        if (finalVolume <= 0)
        {
            // Closed without saving before the throw, because the caller never receives this
            // document to close it.
            treatedDoc.Close(false);
            throw new UtilityException("This element could not be transferred.");
        }
        warning = partsNotTransferred > 0
            ? $"{partsNotTransferred} part(s) could not be transferred; the in-place element was kept."
            : null;
        return treatedDoc;
    }
}
