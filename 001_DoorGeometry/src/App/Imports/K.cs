using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Commands;

namespace App.Imports
{
    // hide / show the pdf images placed in the active view.
    [Transaction(TransactionMode.Manual)]
    public class PdfHideShowCommand : HideShowCommand
    {
        protected override string CategoryName => "PDF";

        protected override List<Element> CollectElements(Document doc, View view)
        {
            // Only images owned by this view are gathered, so other views' PDFs are left alone.
            return new FilteredElementCollector(doc).OfClass(typeof(ImageInstance))
                .Where(e => e.OwnerViewId == view.Id && IsPdf(doc, e))
                .ToList();
        }

        // an image is a pdf when its type's path or name says so
        private static bool IsPdf(Document doc, Element element)
        {
            if (doc.GetElement(element.GetTypeId()) is not ImageType type) return false;

            // If the type's path cannot be read, the empty path means only the type name decides.
            string path = "";
            try
            {
                path = type.Path ?? "";
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
            }

            // Case is ignored. The path has to end in .pdf, while the name only has to contain it.
            return path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || type.Name.IndexOf(".pdf", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    // hide / show the cad imports in the active view, and those not owned by any view.
    [Transaction(TransactionMode.Manual)]
    public class CadHideShowCommand : HideShowCommand
    {
        protected override string CategoryName => "CAD";

        protected override List<Element> CollectElements(Document doc, View view)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(ImportInstance))
                .Where(e => e.OwnerViewId == view.Id || e.OwnerViewId == ElementId.InvalidElementId)
                .ToList();
        }
    }
}
