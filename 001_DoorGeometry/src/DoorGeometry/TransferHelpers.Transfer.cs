using System.Globalization;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace DoorGeometry;

/// <summary>Turning an element's geometry into a loadable family, loading and placing it.</summary>
public static partial class TransferHelpers
{
    /// <summary>The geometry's objects with every instance opened up into its placed geometry, nested ones included.</summary>
    public static IEnumerable<GeometryObject> FlattenGeometry(GeometryElement geometry)
    {
        if (geometry == null)
            yield break;
        foreach (GeometryObject item in geometry)
        {
            if (item is GeometryInstance instance)
            {
                foreach (GeometryObject inner in FlattenGeometry(instance.GetInstanceGeometry()))
                    yield return inner;
            }
            else
                yield return item;
        }
    }

    /// <summary>
    /// A new family document from the template, of the category, whose forms are the element's solids as
    /// free-form elements, moved so the selection point (the element's bottom centre) is the family's origin.
    /// A solid Revit refuses is counted in partsNotTransferred; finalVolume is the volume of the forms made.
    /// </summary>
    public static Document CreateFreeFormFamily(Autodesk.Revit.ApplicationServices.Application app, Document doc, string templatePath, BuiltInCategory category,
        FamilyInstance instance, XYZ selectionPoint, List<string> createdFamilies, out int partsNotTransferred, out double finalVolume, out int partsTransferred)
    {
        Document familyDoc = app.NewFamilyDocument(templatePath)
            ?? throw new UtilityException("Revit could not open the family template " + templatePath + ".");
        partsNotTransferred = 0;
        partsTransferred = 0;
        finalVolume = 0;
        Transform toFamily = Transform.CreateTranslation(selectionPoint.Negate());
        List<Solid> solids = FlattenGeometry(instance.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }))
            .OfType<Solid>().Where(solid => solid.Volume > 1e-9).ToList();
        using (Transaction transaction = new Transaction(familyDoc, "TormeTia: free-form family"))
        {
            transaction.Start();
            familyDoc.OwnerFamily.FamilyCategory = Category.GetCategory(familyDoc, category);
            foreach (Solid solid in solids)
            {
                try
                {
                    FreeFormElement.Create(familyDoc, SolidUtils.CreateTransformed(solid, toFamily));
                    finalVolume += solid.Volume;
                    partsTransferred++;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    partsNotTransferred++;
                    createdFamilies.Add("  a part was not transferred: " + ex.Message);
                }
            }
            transaction.Commit();
        }
        createdFamilies.Add(string.Format(CultureInfo.InvariantCulture, "  {0} form(s) made, {1} part(s) not transferred, {2:0.000} m³",
            partsTransferred, partsNotTransferred, finalVolume * Math.Pow(UnitConversion.FromInternalMeters(1), 3)));
        return familyDoc;
    }

    /// <summary>
    /// Loads the family document into the project under the family name, closes it, and places the family's
    /// type where the element was (its bottom centre, on its level); the element is deleted when asked.
    /// </summary>
    public static FamilyInstance LoadAndPlaceFamily(Document doc, Document familyDoc, string familyName, FamilyInstance oldInstance, ElementId levelId, BoundingBoxXYZ bounds,
        XYZ origin, bool deleteInPlace, string transactionName, List<string> log)
    {
        Family family = familyDoc.LoadFamily(doc, new FamilyLoadOptions())
            ?? throw new UtilityException("Revit did not load the family.");
        familyDoc.Close(false);
        using (Transaction transaction = new Transaction(doc, transactionName + ": name"))
        {
            transaction.Start();
            family.Name = familyName;
            transaction.Commit();
        }
        return PlaceFamilyInstance(doc, family, oldInstance, levelId, bounds, origin, deleteInPlace, transactionName, log, 0, false);
    }

    /// <summary>
    /// Places the family's first type at the point (on the level when there is one), turned by the angle about
    /// the vertical through it when asked, and deletes the in-place element when asked; one transaction.
    /// </summary>
    public static FamilyInstance PlaceFamilyInstance(Document doc, Family family, Element inPlace, ElementId levelId, BoundingBoxXYZ originalBox, XYZ location,
        bool deleteInPlace, string transactionName, List<string> log, double angle, bool turn)
    {
        FamilyInstance placed;
        using (Transaction transaction = new Transaction(doc, transactionName))
        {
            transaction.Start();
            FamilySymbol symbol = family.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>().FirstOrDefault()
                ?? throw new UtilityException("The family '" + family.Name + "' has no type.");
            if (!symbol.IsActive)
                symbol.Activate();
            placed = doc.GetElement(levelId) is Level level
                ? doc.Create.NewFamilyInstance(location, symbol, level, StructuralType.NonStructural)
                : doc.Create.NewFamilyInstance(location, symbol, StructuralType.NonStructural);
            if (turn && Math.Abs(angle) > 1e-9)
                ElementTransformUtils.RotateElement(doc, placed.Id, Line.CreateBound(location, location + XYZ.BasisZ), angle);
            if (deleteInPlace)
                doc.Delete(inPlace.Id);
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new UtilityException("Revit did not place the family.");
        }
        BoundingBoxXYZ box = placed.get_BoundingBox(null);
        log.Add($"  placed '{family.Name}' as instance {RevitHelpers.GetIdValue(placed.Id)} at {FormatPointMillimetres(location)}; box {(box == null ? "?" : FormatPointMillimetres(box.Min) + " .. " + FormatPointMillimetres(box.Max))}, the element's {FormatPointMillimetres(originalBox.Min)} .. {FormatPointMillimetres(originalBox.Max)}; in-place element {(deleteInPlace ? "deleted" : "kept")}");
        return placed;
    }
}
