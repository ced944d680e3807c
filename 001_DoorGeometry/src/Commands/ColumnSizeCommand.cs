/*
 * Places columns measured from point clouds in a loop and lets the panel retype or resize the last
 * one. ExecuteCore needs a view with point clouds that is cut from above. It opens the column
 * panel and then repeats two steps: ReadColumn fits an outline (one click, or three clicks for
 * "Pick to Column"), and PlaceColumn creates the column in its own transaction. The new column and
 * its closest types are then bound to the panel. ApplyColumnSize works from the panel: it switches
 * the last column to a named type or a size, creating the type when needed, and realigns its
 * rotation. ListSymbolSizes ranks the family's types by their deviation from a width and depth
 * pair, also trying the pair swapped, and both placing and resizing choose types from that
 * ranking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Accounts;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DoorGeometry;
using Framing;
using TormeTia.Revit.Infrastructure;
using WindowGeometry;

namespace Commands
{
    /// <summary>
    /// Applies a new column type, or a new size, to the last placed column in one transaction.
    /// A null size array keeps the sizes of the chosen type; otherwise it gives the size pair
    /// (or the diameter of a round column) to apply.
    /// </summary>
    public abstract class ColumnSizeCommand : RevitCommandBase
    {
        /// <summary>
        /// The command's display name. It prefixes messages and transaction names, and ReadColumn
        /// compares it with "Pick to Column" to choose three-click mode.
        /// </summary>
        protected abstract string CommandText { get; }

        /// <summary>
        /// Keeps placing columns until Esc or the panel's Finish: Fast Column reads the outline
        /// around a click in a view from above cut through the columns; Pick to Column takes the
        /// outline drawn by three clicks (two opposite corners and a third, or three points of a
        /// round column's edge). A type or size asked for in the panel ends the pick with Esc and
        /// is applied to the last column before picking goes on.
        /// </summary>
        protected override Result ExecuteCore(UIApplication app)
        {
            UIDocument uiDocument = app.ActiveUIDocument;
            Document doc = uiDocument.Document;
            FitSettings settings = FitSettings.Load();
            List<PointCloudInstance> clouds = PipeFitPicker.GetPointCloudInstances(doc, uiDocument.ActiveView);
            // Without a point cloud in the view there is nothing to sample, so the command stops
            // before the panel opens.
            if (clouds.Count == 0)
            {
                throw new UtilityException(CommandText + ": this view shows no point cloud.");
            }
            // The cut elevation becomes the Z of every click; a null means the view is not cut
            // from above, and the command stops.
            double cut = TrimMep.FamilyNameLookup.GetCutPlaneElevation(doc, uiDocument.ActiveView)
                ?? throw new UtilityException(CommandText + ": seen from above, cut the view through the columns (a plan, or a 3D view with its Section Box).");
            ColumnPanel.Show(app, settings, CommandText);
            // The sampler and the pick session are made once and reused for every column; the
            // session is disposed when the loop returns.
            PointSampler sampler = PipeFitPicker.CreateSampler(clouds, settings);
            using (PipeFitPicker.PickSession session = PipeFitPicker.StartPickSession(uiDocument, clouds, settings))
            {
                while (true)
                {
                    // Only the Revit cancel exception is caught here; a UtilityException from
                    // reading or placing ends the whole command, and RunCommand shows its message.
                    try
                    {
                        // The options are read again on each pass, so panel edits made between
                        // columns apply to the next column.
                        ColumnFitOptions options = ColumnPanel.GetCurrentSettings();
                        BoxFitting.ScanReport report = ReadColumn(uiDocument, session, options, cut, sampler, settings, CommandText);
                        ElementId columnId = PlaceColumn(doc, report, options, CommandText, out ColumnPanel.PanelPlacement placement, out string description);
                        Family family = ((FamilyInstance)doc.GetElement(columnId)).Symbol.Family;
                        // The panel gets at most 12 of the family's types, the closest to the
                        // placed size first.
                        ColumnPanel.Bind(doc, columnId, placement, description,
                            ListSymbolSizes(doc, family, options, placement.IsMirrored, placement.Width, placement.Height, null).Take(12).ToList(), "");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // Esc with a panel request pending applies it and picks on; a plain Esc ends.
                        if (!ColumnPanel.TryBuildDescription(doc, out _))
                        {
                            // Only a plain Esc leaves the loop, and the result is Succeeded; each
                            // column placed earlier was committed in its own transaction.
                            return Result.Succeeded;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads one column: the outline around a click, or the one drawn by three clicks for Pick
        /// to Column. Refuses a click on no column.
        /// </summary>
        internal static BoxFitting.ScanReport ReadColumn(UIDocument uiDocument, PipeFitPicker.PickSession session, ColumnFitOptions options, double cut, PointSampler sampler, FitSettings settings, string commandName)
        {
            // Each threshold is set in millimetres and divided by 1000 to match the metre points
            // from ToMetres; for example, a max size of 600 mm becomes MaxRange 0.6.
            BoxFitting.DetectionThresholds thresholds = new BoxFitting.DetectionThresholds
            {
                MaxAngle = settings.ColumnReadRadiusMm / 1000.0,
                MinWidth = settings.ColumnReadDepthMm / 1000.0,
                StepSize = settings.ColumnFaceToleranceMm / 1000.0,
                MaxRange = settings.ColumnMaxSizeMm / 1000.0,
                MinDepth = settings.ColumnVerticalGapMm / 1000.0,
                EdgeMargin = settings.ColumnDrawSnapMm / 1000.0
            };
            BoxFitting.ScanReport report;
            // The three-click mode is chosen by an exact match on the command name; any other name
            // reads a single click.
            if (commandName == "Pick to Column")
            {
                bool round = options.IsRound();
                Vector3D[] clicks = new Vector3D[3];
                string[] prompts = round ? new[] { "Click a point of the column's edge", "Click a second point of the edge", "Click a third point of the edge" }
                    : new[] { "Click a corner of the column", "Click the opposite corner", "Click one of the other two corners" };
                for (int i = 0; i < 3; i++)
                {
                    XYZ click = PipeFitPicker.PickPoint(uiDocument, session, commandName + "  ·  " + prompts[i] + " (Esc to stop)");
                    // Only X and Y of the click are kept; Z is set to the cut elevation before
                    // conversion to metres.
                    clicks[i] = PipeFitPicker.ToMetres(new XYZ(click.X, click.Y, cut));
                }
                // Round shapes are fitted with the Alternate profile mode and rectangles with
                // Standard; PlaceColumn treats a report whose Spec is Alternate as round.
                report = BoxFitting.ColumnFitter.FitClickedShape(clicks[0], clicks[1], clicks[2], round ? BoxFitting.ProfileMode.Alternate : BoxFitting.ProfileMode.Standard, true, sampler, thresholds);
            }
            else
            {
                XYZ click = PipeFitPicker.PickPoint(uiDocument, session, commandName + "  ·  Click inside a column's outline of points (Esc to stop)");
                report = BoxFitting.ColumnFitter.FindColumnAtClick(PipeFitPicker.ToMetres(new XYZ(click.X, click.Y, cut)), sampler, thresholds);
            }
            // The fitter's messages are logged whether or not the fit is valid.
            Log.Info(commandName + ": " + string.Join(" | ", report.Messages));
            if (!report.IsValid)
            {
                throw new UtilityException(report.Label);
            }
            return report;
        }

        /// <summary>
        /// Places a column of the panel's family for a measured outline: the nearest existing type
        /// within the suggestion tolerance, else a type of the rounded size; turned to the measured
        /// angle, base and top on the levels with offsets from the scan.
        /// </summary>
        internal static ElementId PlaceColumn(Document doc, BoxFitting.ScanReport report, ColumnFitOptions options, string commandName,
            out ColumnPanel.PanelPlacement placement, out string description)
        {
            // The family is matched by exact name within the chosen column category; with no
            // match, the method throws before any transaction starts.
            Family family = GetColumnFamilies(doc, options.IsStructural).FirstOrDefault(m => m.Name == options.Family)
                ?? throw new UtilityException("Choose the column family in the panel.");
            // Read from the document on each placement, so rounding and type names follow the
            // project's units.
            options.UseInches = UnitConversion.IsImperialDocument(doc);
            // The report's sizes are filled by position: Rotation the width, Width the depth, Depth
            // the diameter of a round column, Top the angle.
            bool isRound = report.Spec == BoxFitting.ProfileMode.Alternate;
            // Report sizes are in metres and are converted to millimetres before rounding; for
            // example, 0.4025 becomes 402.5 mm before RoundSize. For a round column the depth
            // equals the width, which is the diameter.
            double width = options.RoundSize((isRound ? report.Depth : report.Rotation) * 1000.0);
            double depth = isRound ? width : options.RoundSize(report.Width * 1000.0);
            // The angle is stored in OffsetX and the round flag in IsMirrored; ApplyColumnSize
            // reads them back under those names.
            placement = new ColumnPanel.PanelPlacement { OffsetX = report.Top, Width = width, Height = depth, IsMirrored = isRound };
            // Sorting by elevation makes the first level above the base the next level up.
            List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(m => m.Elevation).ToList();
            double bottom = UnitConversion.ToInternalMeters(report.Bottom);
            double top = UnitConversion.ToInternalMeters(report.Height);
            ColumnSpec spec = new ColumnSpec();
            spec.BaseLevel = levels.FirstOrDefault(m => m.Name == options.BaseLevel) ?? LevelFinder.FindLevelByElevation(doc, bottom);
            // When no top level is named, the top is the lowest level more than ElevationTolerance
            // above the base; if there is none, placement stops.
            spec.TopLevel = levels.FirstOrDefault(m => m.Name == options.TopLevel) ?? levels.FirstOrDefault(m => m.Elevation > spec.BaseLevel.Elevation + LevelFinder.ElevationTolerance)
                ?? throw new UtilityException("The project has no level above '" + spec.BaseLevel.Name + "' for the column's top.");
            // With BaseFromScan, the offset puts the base at the scanned bottom; for example, a
            // level at 0 and a bottom at 0.15 m give an offset of 0.15 m in internal units.
            spec.BaseOffset = options.BaseFromScan ? bottom - spec.BaseLevel.Elevation : UnitConversion.ToInternalMillimeters(options.BaseOffsetMm);
            spec.TopOffset = options.TopFromScan ? top - spec.TopLevel.Elevation : UnitConversion.ToInternalMillimeters(options.TopOffsetMm);
            // The point is the report's origin in plan, set at the base level's elevation; the
            // vertical position comes from the base offset.
            spec.Location = new XYZ(UnitConversion.ToInternalMeters(report.Origin.X), UnitConversion.ToInternalMeters(report.Origin.Y), spec.BaseLevel.Elevation);
            // An existing type is reused only if its deviation (the Depth field, in mm) is within
            // the tolerance; for example, a 405 x 300 reading deviates 5 mm from a 400 x 300 type.
            ElementSizing sizing = options.SuggestEnabled
                ? ListSymbolSizes(doc, family, options, isRound, width, depth, commandName).FirstOrDefault(m => m.Depth <= options.SuggestToleranceMm)
                : null;
            FamilyInstance column;
            using (Transaction transaction = new Transaction(doc, "TormeTia: " + commandName))
            {
                transaction.Start();
                try
                {
                    // When no type is reused, a type named from the rounded size is found or
                    // created; BuildSizeParameters can throw here, and the catch below rolls back.
                    FamilySymbol symbol = sizing != null ? FindSymbol(doc, family, sizing.Name)
                        : FamilySymbolPlacer.GetOrCreateSymbol(doc, family, options.BuildName(width, depth, isRound), BuildSizeParameters(options, isRound, width, depth), out _);
                    description = string.Format("✓ Column '{0}' ({1}){2}", symbol.Name,
                        isRound ? "D " + LengthUnits.FormatMillimetres(width, "0.#") : LengthUnits.FormatLength(width) + " x " + LengthUnits.FormatMillimetres(depth, "0.#"),
                        report.Complete ? "" : ", height not measured");
                    // A type matched with its sides swapped takes a further quarter turn.
                    column = ColumnPlacer.PlaceColumn(doc, commandName, spec, family, symbol, options.IsStructural,
                        report.Top + (sizing != null && sizing.Rounded ? Math.PI / 2 : 0), isRound, new Dictionary<string, double>(), description, report.Status);
                }
                catch (UtilityException)
                {
                    // A UtilityException is rolled back and rethrown, so it reaches ExecuteCore's
                    // caller.
                    transaction.RollBack();
                    throw;
                }
                // A commit that does not report Committed is turned into a message for the user.
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    throw new UtilityException("Revit did not accept the column.");
                }
            }
            Log.Info(commandName + ": " + description);
            return column.Id;
        }

        /// <summary>
        /// Changes the last placed column to the type typeName or, when typeName is null, to the
        /// size in sizes (mm, width then depth, or only the diameter for round). It needs the
        /// placement from PlaceColumn for the round flag and the angle, and it returns a status
        /// line and the refreshed type list.
        /// </summary>
        internal static string ApplyColumnSize(Document doc, ElementId columnId, ColumnPanel.PanelPlacement placement, ColumnFitOptions options, string typeName, double[] sizes, string commandName,
            out IList<ElementSizing> sizings, out string symbolName)
        {
            sizings = null;
            symbolName = null;
            // A closed document or a deleted or undone column gives null here, which leads to the
            // message below.
            FamilyInstance column = doc != null && doc.IsValidObject && columnId != null
                ? doc.GetElement(columnId) as FamilyInstance : null;
            if (doc != null && doc.IsValidObject)
            {
                options.UseInches = UnitConversion.IsImperialDocument(doc);
            }
            if (column == null || placement == null)
            {
                throw new UtilityException("The last column is gone (deleted or undone): nothing was changed.");
            }
            Family family = column.Symbol.Family;
            bool isRound = placement.IsMirrored;
            // A size change is refused when the panel shows a family other than the column's; a
            // type choice is not checked this way.
            if (sizes != null && family.Name != options.Family)
            {
                throw new UtilityException(string.Format(
                    "The last column is of '{0}', the panel now shows '{1}': choose '{0}' again to change its size.",
                    family.Name, options.Family));
            }
            ElementSizing sizing;
            if (typeName != null)
            {
                // The chosen type is looked up in the ranking to get its deviation from the placed
                // size; a name not in the list still goes through with NaN, and then the status
                // line leaves out the scan note.
                sizing = ListSymbolSizes(doc, family, options, isRound, placement.Width, placement.Height, null).FirstOrDefault(m => m.Name == typeName);
                if (sizing == null)
                {
                    sizing = new ElementSizing { Name = typeName, Depth = double.NaN };
                }
            }
            else
            {
                // For a size, an existing type is reused only if it deviates less than 0.5 mm in
                // either orientation; for example, 400.3 x 300 for a requested 400 x 300 deviates
                // 0.3 mm. Otherwise a named type is found or created.
                sizing = ListSymbolSizes(doc, family, options, isRound, sizes[0], isRound ? sizes[0] : sizes[1], null).FirstOrDefault(m => m.Depth < 0.5);
            }
            string result;
            using (Transaction transaction = new Transaction(doc, "TormeTia: column " + (typeName != null ? "type" : "size")))
            {
                transaction.Start();
                try
                {
                    Dictionary<string, double> parameters = new Dictionary<string, double>();
                    FamilySymbol symbol;
                    if (sizing != null)
                    {
                        symbol = FindSymbol(doc, family, sizing.Name);
                    }
                    else
                    {
                        double width = sizes[0];
                        double depth = isRound ? sizes[0] : sizes[1];
                        // The parameter values returned here are set on the column after the type
                        // change.
                        symbol = FamilySymbolPlacer.GetOrCreateSymbol(doc, family, options.BuildName(width, depth, isRound), BuildSizeParameters(options, isRound, width, depth), out parameters);
                    }
                    if (!symbol.IsActive)
                    {
                        symbol.Activate();
                    }
                    if (symbol.Id != column.Symbol.Id)
                    {
                        column.ChangeTypeId(symbol.Id);
                    }
                    foreach (KeyValuePair<string, double> parameter in parameters)
                    {
                        FamilySymbolPlacer.SetParameter(column, parameter.Key, parameter.Value);
                    }
                    // Regenerate so that the transform read below reflects the new type.
                    doc.Regenerate();
                    if (!isRound)
                    {
                        // The target angle is the placed angle, plus a quarter turn when the
                        // chosen type fits with its sides swapped.
                        double angle = placement.OffsetX + (sizing != null && sizing.Rounded ? Math.PI / 2 : 0);
                        Transform transform = column.GetTransform();
                        // The remainder modulo π keeps the turn within ±π/2, because a rectangle
                        // turned by half a turn looks the same; for example, a target of 170° from
                        // 0° turns -10°. Round columns skip this step.
                        double rotation = Math.IEEERemainder(angle - Math.Atan2(transform.BasisX.Y, transform.BasisX.X), Math.PI);
                        // Turns smaller than 1e-6 rad are ignored; only point-located columns are
                        // turned, about a vertical axis through their point.
                        if (Math.Abs(rotation) > 1e-6 && column.Location is LocationPoint location)
                        {
                            XYZ point = location.Point;
                            ElementTransformUtils.RotateElement(doc, column.Id,
                                Line.CreateBound(point, point + XYZ.BasisZ), rotation);
                        }
                    }
                    symbolName = symbol.Name;
                    // The status shows the requested dimensions for a size change, or the type's
                    // deviation from the scan for a type change, or nothing when that deviation is
                    // NaN.
                    result = string.Format("✓ Column {0} is now '{1}'{2}",
                        RevitHelpers.GetIdValue(column.Id), symbol.Name,
                        sizes != null ? string.Format(" ({0})",
                            isRound ? "D " + LengthUnits.FormatMillimetres(sizes[0], "0.#") : LengthUnits.FormatLength(sizes[0]) + " x " + LengthUnits.FormatMillimetres(sizes[1], "0.#"))
                        : !double.IsNaN(sizing.Depth) ? string.Format(" ({0} from the scan)", LengthUnits.FormatMillimetres(sizing.Depth, "0.#")) : "");
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    // Errors from the Revit API are rolled back and rethrown as a message for the
                    // user.
                    transaction.RollBack();
                    Log.Info(commandName + ": Revit refused the change: " + ex.Message);
                    throw new UtilityException("Revit could not change the column: " + ex.Message);
                }
                catch (UtilityException)
                {
                    transaction.RollBack();
                    throw;
                }
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    throw new UtilityException("Revit did not accept the change of the column.");
                }
            }
            Log.Info(commandName + ": " + result);
            // The ranking is rebuilt after the commit against the scanned size, so a type created
            // here appears in the panel's list.
            sizings = ListSymbolSizes(doc, family, options, isRound, placement.Width, placement.Height, null).Take(12).ToList();
            return result;
        }

        // The size parameter values of a new type: the width, and the depth unless the column is round.
        private static Dictionary<string, double> BuildSizeParameters(ColumnFitOptions options, bool isRound, double width, double depth)
        {
            // A round column needs only the width parameter; a rectangular one needs both.
            if (options.WidthParam == "" || !isRound && options.DepthParam == "")
            {
                throw new UtilityException("Choose the family's size parameters in the panel: a new type needs them.");
            }
            Dictionary<string, double> parameters = new Dictionary<string, double>
            {
                { options.WidthParam, UnitConversion.ToInternalMillimeters(width) }
            };
            if (!isRound)
            {
                parameters[options.DepthParam] = UnitConversion.ToInternalMillimeters(depth);
            }
            return parameters;
        }

        /// <summary>
        /// Looks up the type by exact name among the family's types; a type removed in the meantime
        /// gives a message for the user.
        /// </summary>
        private static FamilySymbol FindSymbol(Document doc, Family family, string name)
        {
            return family.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>()
                .FirstOrDefault(m => m.Name == name)
                ?? throw new UtilityException("The type '" + name + "' is not in '" + family.Name + "' any more.");
        }

        // The family's types with their sizes: the structural section first, else the size parameters in mm;
        // sorted by deviation from the requested pair.
        internal static List<ElementSizing> ListSymbolSizes(Document doc, Family family, ColumnFitOptions options, bool isRound, double width, double depth, string commandName)
        {
            List<ElementSizing> sizings = new List<ElementSizing>();
            int sectionCount = 0;
            int typeCount = 0;
            foreach (FamilySymbol symbol in family.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>())
            {
                typeCount++;
                // When Revit provides a structural section size, it is used instead of the panel's
                // size parameters.
                double[] section = SectionShapeHelpers.GetSectionSize(symbol);
                double symbolWidth, symbolDepth;
                if (section != null)
                {
                    sectionCount++;
                    symbolWidth = section[0];
                    symbolDepth = isRound ? symbolWidth : section[1];
                }
                else
                {
                    Parameter widthParameter = options.WidthParam == "" ? null : symbol.LookupParameter(options.WidthParam);
                    Parameter depthParameter = isRound || options.DepthParam == "" ? null : symbol.LookupParameter(options.DepthParam);
                    if (widthParameter == null || widthParameter.StorageType != StorageType.Double || (!isRound && (depthParameter == null || depthParameter.StorageType != StorageType.Double)))
                    {
                        // Types without double size parameters are left out, so they are never
                        // suggested or reused.
                        continue;
                    }
                    symbolWidth = UnitConversion.FromInternalMillimeters(widthParameter.AsDouble());
                    symbolDepth = isRound ? symbolWidth : UnitConversion.FromInternalMillimeters(depthParameter.AsDouble());
                }
                // The deviation is the larger of the two side differences in mm; for example, a
                // 400 x 300 type against a requested 410 x 295 gives 10.
                double deviation = isRound ? Math.Abs(symbolWidth - width) : Math.Max(Math.Abs(symbolWidth - width), Math.Abs(symbolDepth - depth));
                // The same comparison with the sides crossed; round columns get MaxValue, so they
                // never count as swapped. For example, a 300 x 400 type against 400 x 300 gives 0
                // here and 100 above.
                double rotatedDeviation = isRound ? double.MaxValue : Math.Max(Math.Abs(symbolWidth - depth), Math.Abs(symbolDepth - width));
                // Depth holds the smaller deviation, and Rounded marks a swapped fit, which the
                // callers turn into a quarter turn.
                sizings.Add(new ElementSizing
                {
                    Name = symbol.Name,
                    Width = symbolWidth,
                    Height = symbolDepth,
                    Depth = Math.Min(deviation, rotatedDeviation),
                    Rounded = rotatedDeviation < deviation
                });
            }
            // Logged only when a command name is given; the panel refresh calls pass null.
            if (commandName != null && sectionCount > 0)
            {
                Log.Info(string.Format("{0}: section sizes from Revit's structural section for {1} of {2} type(s) of '{3}' (shape {4})",
                    commandName, sectionCount, typeCount, family.Name, SectionShapeHelpers.GetSectionShape(family)));
            }
            // Sorted by deviation and then by name, so the first item is the closest type, and
            // ties keep a fixed order.
            return sizings.OrderBy(m => m.Depth).ThenBy(m => m.Name).ToList();
        }

        /// <summary>
        /// The families of the structural column category, or of the architectural column
        /// category, ordered by name.
        /// </summary>
        internal static List<Family> GetColumnFamilies(Document doc, bool structural)
        {
            BuiltInCategory category = structural ? BuiltInCategory.OST_StructuralColumns : BuiltInCategory.OST_Columns;
            return new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Where(m => m.FamilyCategory != null && RevitHelpers.GetBuiltInCategory(m.FamilyCategory) == category)
                .OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The names of the writable length parameters of the family's first type, sorted.
        /// </summary>
        internal static IList<string> GetSizeParameterNames(Document doc, Family family)
        {
            // Only the family's first type is inspected; a null family or a family with no types
            // gives an empty list.
            FamilySymbol symbol = family == null ? null : family.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>().FirstOrDefault();
            if (symbol == null)
            {
                return new List<string>();
            }
            List<string> names = new List<string>();
            foreach (Parameter parameter in symbol.Parameters)
            {
                // Only writable double parameters can hold a size that a new type can set.
                if (parameter.StorageType != StorageType.Double || parameter.IsReadOnly)
                {
                    continue;
                }
                bool isLength;
                try
                {
                    // If reading the data type throws, the parameter is kept as a length.
                    isLength = parameter.Definition.GetDataType() == SpecTypeId.Length;
                }
                catch (Exception)
                {
                    isLength = true;
                }
                if (isLength)
                {
                    names.Add(parameter.Definition.Name);
                }
            }
            // Duplicate names are removed because several parameters can share a name.
            return names.Distinct().OrderBy(m => m).ToList();
        }
    }
}
