/*
 * Turns a generated window design into a family loaded into the project and returns a type sized
 * for the given wall. FindOrCreateWindowType first looks for a loaded family whose first type
 * carries the design key and, if one exists, picks or adds a type through GetOrCreateType.
 * Otherwise it opens the template, sets sizes, builds the geometry, saves under a free name and
 * loads it back. If that build throws anything other than a UtilityException or
 * OutOfMemoryException, BuildFromParts repeats the work the earlier way: parametric part families
 * when they build, plain extrusions otherwise, and swing lines either nested or drawn directly.
 * Each family document is closed unsaved in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Commands;
using Autodesk.Revit.DB;
using DoorGeometry;
using TormeTia.Revit.Services;
using Framing;

namespace WindowGeometry
{
    /// <summary>
    /// Makes a generated window into a loadable family. One family is opened
    /// off Template_Window.rfa and holds a type per size and wall. A family
    /// that already carries the design's key is reused, and only a type is
    /// added to it. If the template build fails, the family is built the
    /// earlier way from the part families. Plain solids and symbolic swing
    /// lines are drawn when the parametric build is not possible.
    /// </summary>
    internal static class WindowFamilies
    {
        public const string TemplateFileName = "Template_Window";

        public static string TemplateFolder;

        /// <summary>
        /// Reads the key from the family's first type only; a family with no types yields null and
        /// so never matches a design key.
        /// </summary>
        private static string ReadFamilyKey(Document document, Family family)
        {
            var symbolId = family.GetFamilySymbolIds().FirstOrDefault();
            return symbolId == null ? null : (document.GetElement(symbolId) as FamilySymbol)?.LookupParameter("FastWindow_Key")?.AsString();
        }

        /// <summary>
        /// The type name: the opening's width over its height.
        /// </summary>
        public static string FormatSize(WindowSizes sizes) =>
            string.Format(CultureInfo.InvariantCulture, "{0} x {1}", LengthUnits.FormatLength(sizes.Width), LengthUnits.FormatLength(sizes.Height));

        /// <summary>
        /// Returns a type for the design and wall, reusing or extending a loaded family when its
        /// key matches, or building, saving and loading a new one. The description out value is set
        /// on every return path, including the fallback.
        /// </summary>
        public static FamilySymbol FindOrCreateWindowType(Document document, WindowSizes sizes, double wallThickness, out string description)
        {
            // The ";R1" suffix separates families from this path from those made by
            // BuildFromParts, which stores the bare DesignKey; a family from one path is never
            // matched by the other.
            var designKey = sizes.DesignKey + ";R1";
            // Listed once and used both for the key lookup and for choosing a family name nobody
            // has taken yet.
            var families = new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>().ToList();
            var existing = families.FirstOrDefault(family => ReadFamilyKey(document, family) == designKey);
            if (existing != null)
            {
                var type = GetOrCreateType(document, existing, sizes, wallThickness, out var reused);
                description = reused ? "type " + type.Name + " of " + existing.Name + " reused" : "new type " + type.Name + " in " + existing.Name;
                Log.Info("Fast Window: family '" + existing.Name + "' has this design: " + description);
                return type;
            }
            // A trimmed design name is used when FamilyLoader accepts it as a file name; otherwise
            // the name is built from kind and sizes, with {1:0} rounding, so Width 899.6 and
            // Height 1200 give "..._900x1200".
            var baseName = FamilyLoader.IsValidFileName((sizes.Name ?? "").Trim()) ? sizes.Name.Trim() : string.Format(CultureInfo.InvariantCulture, "FP_Window_{0}_{1:0}x{2:0}", sizes.Kind, sizes.Width, sizes.Height);
            var familyName = baseName;
            var counter = 2;
            // Appends a counter until the name is free: if "A" and "A (2)" exist, the loop tries
            // "A (2)", then settles on "A (3)".
            while (families.Any(family => family.Name == familyName))
            {
                familyName = baseName + " (" + counter + ")";
                counter++;
            }
            var templatePath = Path.Combine(FamilyLoader.GetFamiliesFolder(), "Template_Window.rfa");
            // A missing template is a UtilityException, which the catch filter below lets through,
            // so no fallback build is tried without a template.
            if (!File.Exists(templatePath))
            {
                throw new UtilityException("The window family file is missing: " + templatePath + ". Reinstall the add-in. Nothing was created.");
            }
            // The saved .rfa goes under the panel data folder's "windows" subfolder, created if
            // absent; a file with the same name there is overwritten.
            var folder = Path.Combine(StoragePaths.PanelDataFolder(), "windows");
            Directory.CreateDirectory(folder);
            var savePath = Path.Combine(folder, familyName + ".rfa");
            var stopwatch = Stopwatch.StartNew();
            Document familyDocument = null;
            try
            {
                familyDocument = document.Application.OpenDocumentFile(templatePath);
                // The sill height is read before the transaction because it only inspects the
                // template and logs what it finds.
                var sillHeight = ReadSillHeight(familyDocument);
                string buildSummary; Family loaded;
                using (var tx = new Transaction(familyDocument, "TormeTia: window"))
                {
                    tx.Start();
                    var manager = familyDocument.FamilyManager;
                    // A family with no current type cannot take parameter values, so a type is
                    // made first and renamed to the size label later.
                    if (manager.CurrentType == null)
                    {
                        manager.NewType("Scan");
                    }
                    SetTypeSizes(manager, sizes);
                    buildSummary = DoorFamilyBuilder2.BuildWindow(familyDocument, familyName, sizes, wallThickness, sillHeight);
                    // The key is written in the same transaction as the geometry, so a build that
                    // throws leaves no keyed family behind; the transaction is rolled back when
                    // disposed uncommitted.
                    SetParameter(manager, "FastWindow_Key", designKey);
                    manager.RenameCurrentType(FormatSize(sizes));
                    tx.Commit();
                }
                // Saved before loading so the family on disk and the one in the project match;
                // MaximumBackups = 1 keeps at most one backup file.
                familyDocument.SaveAs(savePath, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 });
                loaded = familyDocument.LoadFamily(document, new TransferHelpers.FamilyLoadOptions());
                if (loaded == null)
                {
                    // Thrown as UtilityException so the catch below does not turn a load failure
                    // into a second build attempt.
                    throw new UtilityException("The window family could not be loaded into the project. Nothing was created.");
                }
                description = "new family " + familyName;
                Log.Info(string.Format("Fast Window: family '{0}' built in {1} ms, {2} ({3})", familyName, stopwatch.ElapsedMilliseconds, buildSummary, savePath));
                // The family's first type is returned.
                return (FamilySymbol)document.GetElement(loaded.GetFamilySymbolIds().First());
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException) && !(ex is UtilityException))
            {
                // Only failures other than OutOfMemoryException and UtilityException reach here;
                // the warning is logged and control falls through to BuildFromParts after the
                // finally block.
                Log.Warn("Fast Window: the children could not be made (" + ex.GetType().Name + ": " + ex.Message + "): built the earlier way (parts + Symbols)");
            }
            finally
            {
                // Closes without saving, on success, failure or fallback alike, so the template
                // file is never changed.
                familyDocument?.Close(false);
            }
            // Reached only after the template build threw a caught exception; description is
            // assigned by BuildFromParts.
            return BuildFromParts(document, sizes, wallThickness, out description);
        }

        /// <summary>
        /// The fallback build: the same reuse check and naming as the template path, but the
        /// geometry comes from part families built first, or from plain boxes when those fail. Only
        /// Revit ApplicationExceptions during the build are turned into a UtilityException; any
        /// other exception thrown after the part-family stage passes up to the caller.
        /// </summary>
        private static FamilySymbol BuildFromParts(Document document, WindowSizes sizes, double wallThickness, out string description)
        {
            // The bare key without the ";R1" suffix, so only families built by this path are
            // matched here.
            var designKey = sizes.DesignKey;
            var families = new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>().ToList();
            var existing = families.FirstOrDefault(family => ReadFamilyKey(document, family) == designKey);
            if (existing != null)
            {
                var type = GetOrCreateType(document, existing, sizes, wallThickness, out var reused);
                description = reused ? "type " + type.Name + " of " + existing.Name + " reused" : "new type " + type.Name + " in " + existing.Name;
                Log.Info("Fast Window: family '" + existing.Name + "' has this design: " + description);
                return type;
            }
            var baseName = FamilyLoader.IsValidFileName((sizes.Name ?? "").Trim()) ? sizes.Name.Trim() : string.Format(CultureInfo.InvariantCulture, "FP_Window_{0}_{1:0}x{2:0}", sizes.Kind, sizes.Width, sizes.Height);
            var familyName = baseName;
            var counter = 2;
            while (families.Any(family => family.Name == familyName))
            {
                familyName = baseName + " (" + counter + ")";
                counter++;
            }
            var templatePath = Path.Combine(FamilyLoader.GetFamiliesFolder(), "Template_Window.rfa");
            if (!File.Exists(templatePath))
            {
                throw new UtilityException("The window family file is missing: " + templatePath + ". Reinstall the add-in. Nothing was created.");
            }
            var folder = Path.Combine(StoragePaths.PanelDataFolder(), "windows");
            Directory.CreateDirectory(folder);
            var savePath = Path.Combine(folder, familyName + ".rfa");
            var stopwatch = Stopwatch.StartNew();
            Dictionary<string, string> partFamilies = null;
            var sourcePath = templatePath;
            try
            {
                // The part families are built before the family document is opened; a null result
                // or a caught exception leaves partFamilies null, and then the boxes are drawn at
                // fixed sizes.
                partFamilies = DoorFamilyBuilder3.BuildPartFamilies(document.Application, true);
                if (partFamilies != null)
                {
                    // When the base family cannot be made, the method returns null and the plain
                    // template is opened instead.
                    sourcePath = DoorFamilyBuilder3.BuildDoorBaseFamily(document.Application, templatePath, partFamilies, "FP_WindowBase", 4) ?? templatePath;
                }
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                Log.Warn("Fast Window: the parametric parts could not be built (" + ex.GetType().Name + ": " + ex.Message + "): drawn at fixed sizes");
                partFamilies = null;
            }
            // The elapsed times are split into parts, open and build phases for the log: parts
            // finished at 1200 ms and open at 1500 ms give openMs 300.
            var partsMs = stopwatch.ElapsedMilliseconds;
            Document familyDocument = null;
            try
            {
                familyDocument = document.Application.OpenDocumentFile(sourcePath);
                var openMs = stopwatch.ElapsedMilliseconds - partsMs;
                var sillHeight = ReadSillHeight(familyDocument);
                var parametric = false;
                long buildMs; Family loaded;
                using (var tx = new Transaction(familyDocument, "TormeTia: window"))
                {
                    tx.Start();
                    var manager = familyDocument.FamilyManager;
                    if (manager.CurrentType == null)
                    {
                        manager.NewType("Scan");
                    }
                    SetTypeSizes(manager, sizes);
                    // The values must be applied before BuildWindowParts and BuildParameterList
                    // read them to lay out the boxes.
                    WindowLayout2.ApplyParameters(sizes, wallThickness);
                    // The layout's boxes start at z = 0, so each is raised by the sill height: a
                    // box from 0 to 50 mm with a 900 mm sill ends up from 900 to 950 mm.
                    var boxes = WindowLayout2.BuildWindowParts(sizes).Select(box => new DoorFamilyBuilder.DoorBox(box.Kind, box.MinX, box.MaxX, box.MinY, box.MaxY, box.MinZ + DoorFamilyBuilder.Dimension.FromNumber(sillHeight), box.MaxZ + DoorFamilyBuilder.Dimension.FromNumber(sillHeight))).ToList();
                    if (partFamilies != null)
                    {
                        // The parametric write runs inside its own sub-transaction so a failure
                        // can be undone without losing the type sizes already set in the outer
                        // transaction.
                        var subTransaction = new SubTransaction(familyDocument);
                        subTransaction.Start();
                        try
                        {
                            parametric = DoorFamilyBuilder.WriteParametricFamily(familyDocument, boxes, WindowLayout2.BuildParameterList(sizes, wallThickness), new KeyValuePair<string, string>[0], partFamilies, "window");
                        }
                        catch (Exception ex) when (!(ex is OutOfMemoryException))
                        {
                            Log.Warn("Fast Window: the parametric window failed (" + ex.GetType().Name + ": " + ex.Message + "): drawn at fixed sizes");
                        }
                        if (parametric)
                        {
                            subTransaction.Commit();
                        }
                        else
                        {
                            subTransaction.RollBack(); // the failed build's solids are dropped so they can't pile up
                        }
                    }
                    // Subcategories are fetched or made once here and shared by the box drawing
                    // and the directly drawn symbols.
                    var subcategories = GetSubcategories(familyDocument);
                    if (!parametric)
                    {
                        // Boxes of kind "GlassLine" are left out of the fixed-size solids.
                        foreach (var box in boxes.Where(part => part.Kind != "GlassLine"))
                        {
                            DrawBox(familyDocument, box, subcategories);
                        }
                    }
                    // Applied a second time before the swing symbols are laid out from the sizes.
                    WindowLayout2.ApplyParameters(sizes, wallThickness);
                    // When the swing lines cannot be nested as their own "<family> Symbols"
                    // family, they are drawn straight into this window family instead.
                    if (!DoorFamilyBuilder3.NestSymbolsFamily(document.Application, familyDocument, familyName + " Symbols", BuiltInCategory.OST_Windows, symbolsDocument => DrawSwingSymbols(symbolsDocument, sizes, sillHeight, GetSubcategories(symbolsDocument))))
                    {
                        DrawSwingSymbols(familyDocument, sizes, sillHeight, subcategories); // drawn as symbolic curves so the swing shows in plans
                    }
                    SetParameter(manager, "FastWindow_Key", designKey);
                    manager.RenameCurrentType(FormatSize(sizes));
                    tx.Commit();
                }
                // The build phase is what remains after the parts and open phases: at 2600 ms
                // total with parts 1200 and open 300, buildMs is 1100.
                buildMs = stopwatch.ElapsedMilliseconds - partsMs - openMs;
                familyDocument.SaveAs(savePath, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 });
                loaded = familyDocument.LoadFamily(document, new TransferHelpers.FamilyLoadOptions());
                if (loaded == null)
                {
                    throw new UtilityException("The window family could not be loaded into the project. Nothing was created.");
                }
                // The description notes when the solids fell back to fixed sizes, so callers can
                // tell the family will not resize.
                description = "new family " + familyName + (parametric ? "" : " (fixed sizes)");
                Log.Info(string.Format("Fast Window: family '{0}' built in {1} ms (parts {2}, open {3}, build {4}), {5} ({6})", familyName, stopwatch.ElapsedMilliseconds, partsMs, openMs, buildMs, parametric ? "parametric" : "fixed sizes", savePath));
                return (FamilySymbol)document.GetElement(loaded.GetFamilySymbolIds().First());
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                // Revit API failures during the build are logged and rethrown as UtilityException,
                // so callers see one kind of error and nothing is left loaded.
                Log.Info("Fast Window: the family could not be built: " + ex.GetType().Name + ": " + ex.Message);
                throw new UtilityException("The window family could not be built: " + ex.Message + " Nothing was created.");
            }
            finally
            {
                // Closed unsaved whatever happened; the saved copy on disk is the one that was
                // loaded.
                familyDocument?.Close(false);
            }
        }

        /// <summary>
        /// Logs the template's reference planes, its parameters and its host
        /// wall, and returns the height of the plane named "Sill" (the
        /// window's bottom) in millimetres, or 0 when there is none.
        /// </summary>
        private static double ReadSillHeight(Document familyDocument)
        {
            var planes = new FilteredElementCollector(familyDocument).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>().ToList();
            // Evaluated lazily; the descriptions are only built when joined into the log line.
            var planeDescriptions = planes.Select(DescribePlane);
            // The name check is case-insensitive and contains-based, and the normal must be within
            // 0.99 of ±Z, so only a horizontal plane can set the sill height; the first such plane
            // wins.
            var sillPlane = planes.FirstOrDefault(plane => plane.Name.IndexOf("Sill", StringComparison.OrdinalIgnoreCase) >= 0 && Math.Abs(plane.Normal.Z) > 0.99);
            // BubbleEnd lies on the plane, so its Z is the plane's height; it is converted from
            // internal units to millimetres.
            var sillHeight = sillPlane == null ? 0d : UnitConversion.FromInternalMillimeters(sillPlane.BubbleEnd.Z);
            var parameters = familyDocument.FamilyManager.Parameters.Cast<FamilyParameter>().Select(parameter => parameter.Definition.Name + (string.IsNullOrEmpty(parameter.Formula) ? "" : " = " + parameter.Formula));
            var hostWall = new FilteredElementCollector(familyDocument).OfClass(typeof(Wall)).Cast<Wall>().FirstOrDefault();
            Log.Info(string.Format(CultureInfo.InvariantCulture, "Fast Window: template planes: {0}; parameters: {1}; {2}; the window's bottom at z {3:0} mm ({4})", string.Join("; ", planeDescriptions), string.Join(", ", parameters), (hostWall == null) ? "no host wall" : string.Format(CultureInfo.InvariantCulture, "host wall {0:0} mm thick", UnitConversion.FromInternalMillimeters(hostWall.Width)), sillHeight, (sillPlane == null) ? "no Sill plane" : "the Sill plane"));
            return sillHeight;
        }

        /// <summary>
        /// Formats a plane for the log with its bubble-end position in millimetres and its normal
        /// to two decimals.
        /// </summary>
        private static string DescribePlane(ReferencePlane plane)
        {
            return string.Format(CultureInfo.InvariantCulture, "'{0}' at ({1:0}, {2:0}, {3:0}) normal ({4:0.##}, {5:0.##}, {6:0.##})", plane.Name, UnitConversion.FromInternalMillimeters(plane.BubbleEnd.X), UnitConversion.FromInternalMillimeters(plane.BubbleEnd.Y), UnitConversion.FromInternalMillimeters(plane.BubbleEnd.Z), plane.Normal.X, plane.Normal.Y, plane.Normal.Z);
        }

        private static void SetTypeSizes(FamilyManager manager, WindowSizes sizes)
        {
            // The two arrays are matched by index, so their order must stay in step.
            var values = new[] { sizes.Width, sizes.Height, sizes.RoughWidth, sizes.RoughHeight };
            var names = new[] { "Width", "Height", "Rough_Width", "Rough_Height" };
            for (var i = 0; i < names.Length; i++)
            {
                var parameter = manager.get_Parameter(names[i]);
                // Parameters that are missing, formula-driven or not stored as doubles are skipped
                // with a warning, because setting a value on them would fail or be overridden.
                if (parameter == null || !string.IsNullOrEmpty(parameter.Formula) || parameter.StorageType != StorageType.Double)
                {
                    Log.Warn("Fast Window: template parameter '" + names[i] + "' " + (parameter == null ? "missing" : "not set (formula or not a length)"));
                    continue;
                }
                manager.Set(parameter, UnitConversion.ToInternalMillimeters(values[i])); // millimetres to the project's internal units
            }
            // The full design data, kind and cell kinds are stored as text so a later reuse check
            // can rebuild the design from the type alone.
            SetParameter(manager, "FastWindow_Data", sizes.ToData());
            SetParameter(manager, "Window_Kind", sizes.Kind);
            SetParameter(manager, "Window_Cells", string.Join(",", sizes.CellKinds));
        }

        private static void SetParameter(FamilyManager manager, string name, object value)
        {
            DoorBuilder.SetFamilyParameter(manager, name, value);
        }

        /// <summary>
        /// The family's type for this design and wall: an existing type whose
        /// stored data and wall thickness give the same key is reused,
        /// otherwise the first type is duplicated and given the sizes.
        /// </summary>
        private static FamilySymbol GetOrCreateType(Document document, Family family, WindowSizes sizes, double wallThickness, out bool reused)
        {
            var typeKey = BuildTypeKey(sizes, wallThickness);
            var types = family.GetFamilySymbolIds().Select(id => document.GetElement(id)).OfType<FamilySymbol>().ToList();
            var match = types.FirstOrDefault(symbol =>
            {
                var data = symbol.LookupParameter("FastWindow_Data")?.AsString();
                var wallParameter = symbol.LookupParameter("Wall_Thickness");
                // Each existing type is judged by rebuilding its key from its stored data and its
                // Wall_Thickness converted back to millimetres; a type lacking either parameter is
                // never reused.
                return data != null && wallParameter != null && BuildTypeKey(WindowSizes.FromData(data), UnitConversion.FromInternalMillimeters(wallParameter.AsDouble())) == typeKey;
            });
            reused = match != null;
            if (match != null)
            {
                return match;
            }
            using (var tx = new Transaction(document, "TormeTia: Fast Window type"))
            {
                tx.Start();
                var baseName = FormatSize(sizes);
                var typeName = baseName;
                var counter = 2;
                // Type names get the same counter suffix as family names: "900 x 1200" taken gives
                // "900 x 1200 (2)".
                while (types.Any(symbol => symbol.Name == typeName))
                {
                    typeName = baseName + " (" + counter + ")";
                    counter++;
                }
                var newType = (FamilySymbol)types[0].Duplicate(typeName);
                // The layout values come first and the four opening sizes are added after them, so
                // if a name appears twice the later size value is the one left set.
                var values = WindowLayout2.BuildParameterList(sizes, wallThickness);
                values.Add(new KeyValuePair<string, double>("Width", sizes.Width));
                values.Add(new KeyValuePair<string, double>("Height", sizes.Height));
                values.Add(new KeyValuePair<string, double>("Rough_Width", sizes.RoughWidth));
                values.Add(new KeyValuePair<string, double>("Rough_Height", sizes.RoughHeight));
                foreach (var value in values)
                {
                    var parameter = newType.LookupParameter(value.Key);
                    // Read-only and non-length parameters are skipped silently, so a duplicated
                    // type keeps the copied value for those.
                    if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.Double) // millimetres to the project's internal units
                    {
                        parameter.Set(UnitConversion.ToInternalMillimeters(value.Value));
                    }
                }
                newType.LookupParameter("FastWindow_Data")?.Set(sizes.ToData());
                tx.Commit();
                Log.Info("Fast Window: type '" + typeName + "' made in '" + family.Name + "' (" + sizes?.ToString() + ")");
                return newType;
            }
        }

        private static string BuildTypeKey(WindowSizes sizes, double wallThickness)
        {
            // The sizes are round-tripped through their text data so clearing fields below never
            // changes the caller's object.
            var copy = WindowSizes.FromData(sizes.ToData());
            copy.Name = ""; // the design name doesn't sit in the key
            copy.FlipFacing = copy.FlipHand = false;
            copy.Sill = 0; // the key doesn't name the sill
            // The wall is rounded to whole millimetres, so 199.6 and 200.4 share a key; Math.Round
            // rounds halves to even, so 200.5 becomes 200 and 201.5 becomes 202.
            return copy.ToData() + ";Wall=" + Math.Round(wallThickness).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Draws one box as a solid: a rectangle in the XZ plane at y = minY, extruded along +Y by
        /// the box's depth, then given the subcategory matching its part kind when one exists.
        /// </summary>
        private static void DrawBox(Document familyDocument, DoorFamilyBuilder.DoorBox box, Dictionary<string, Category> subcategories)
        {
            Func<double, double> toInternal = UnitConversion.ToInternalMillimeters;
            double minX = box.MinX.Value;
            double maxX = box.MaxX.Value;
            double minY = box.MinY.Value;
            double maxY = box.MaxY.Value;
            double minZ = box.MinZ.Value;
            double maxZ = box.MaxZ.Value;
            // Boxes under 0.5 mm in any direction are skipped, since an extrusion that thin would
            // fail or be meaningless.
            if (maxX - minX < 0.5 || maxY - minY < 0.5 || maxZ - minZ < 0.5)
            {
                return;
            }
            var sketchPlane = SketchPlane.Create(familyDocument, Plane.CreateByNormalAndOrigin(XYZ.BasisY, new XYZ(0, toInternal(minY), 0)));
            var profile = new CurveArray();
            var p1 = new XYZ(toInternal(minX), toInternal(minY), toInternal(minZ)); var p2 = new XYZ(toInternal(maxX), toInternal(minY), toInternal(minZ)); var p3 = new XYZ(toInternal(maxX), toInternal(minY), toInternal(maxZ)); var p4 = new XYZ(toInternal(minX), toInternal(minY), toInternal(maxZ));
            profile.Append(Line.CreateBound(p1, p2)); profile.Append(Line.CreateBound(p2, p3)); profile.Append(Line.CreateBound(p3, p4)); profile.Append(Line.CreateBound(p4, p1));
            var profiles = new CurveArrArray();
            profiles.Append(profile);
            var extrusion = familyDocument.FamilyCreate.NewExtrusion(true, profiles, sketchPlane, toInternal(maxY - minY));
            if (subcategories.TryGetValue(DoorFamilyBuilder3.GetPartDisplayName(box.Kind, true), out var subcategory))
            {
                extrusion.Subcategory = subcategory;
            }
        }

        /// <summary>
        /// Draws the opening lines as symbolic curves: elevation lines on a vertical plane at the
        /// frame's front face, plan lines on a horizontal plane at the sill height.
        /// </summary>
        private static void DrawSwingSymbols(Document familyDocument, WindowSizes sizes, double sillHeight, Dictionary<string, Category> subcategories)
        {
            Func<double, double> toInternal = UnitConversion.ToInternalMillimeters;
            WindowLayout2.BuildOpeningLines(sizes, out var elevationLines, out var planLines);
            double frontY = WindowLayout2.ComputeFrameSpan(sizes);
            Log.Info(string.Format(CultureInfo.InvariantCulture, "Fast Window: symbols on the frame's front face y {0:0} mm (wall {1:0} mm in the values)", frontY, DoorFamilyBuilder.Dimension.ParameterValues.TryGetValue("Wall_Thickness", out var wall) ? wall : double.NaN));
            var elevationPlane = SketchPlane.Create(familyDocument, Plane.CreateByNormalAndOrigin(XYZ.BasisY, new XYZ(0, toInternal(frontY), 0)));
            var planPlane = SketchPlane.Create(familyDocument, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, toInternal(sillHeight))));
            foreach (var line in elevationLines)
            {
                // Elevation lines hold x and height pairs measured from the sill, so the sill
                // height is added to their second and fourth values.
                DrawSymbolicLine(familyDocument, elevationPlane, new XYZ(toInternal(line[0]), toInternal(frontY), toInternal(sillHeight + line[1])), new XYZ(toInternal(line[2]), toInternal(frontY), toInternal(sillHeight + line[3])), subcategories, "Elevation Swing");
            }
            foreach (var line in planLines)
            {
                // Plan lines hold x and y pairs and are laid flat at the sill height; they are
                // hidden in coarse views.
                DrawSymbolicLine(familyDocument, planPlane, new XYZ(toInternal(line[0]), toInternal(line[1]), toInternal(sillHeight)), new XYZ(toInternal(line[2]), toInternal(line[3]), toInternal(sillHeight)), subcategories, "Swing Arc", false);
            }
        }

        private static void DrawSymbolicLine(Document familyDocument, SketchPlane sketchPlane, XYZ start, XYZ end, Dictionary<string, Category> subcategories, string subcategoryName, bool shownInCoarse = true)
        {
            // Lines under 0.003 internal units, about 0.9 mm if the internal unit is the foot, are
            // skipped because Line.CreateBound rejects curves shorter than Revit's short-curve
            // tolerance.
            if (start.DistanceTo(end) < 0.003)
            {
                return;
            }
            var curve = familyDocument.FamilyCreate.NewSymbolicCurve(Line.CreateBound(start, end), sketchPlane);
            if (subcategories.TryGetValue(subcategoryName, out var subcategory))
            {
                // Symbolic curves take a graphics style rather than a category, so the
                // subcategory's projection style is used.
                curve.Subcategory = subcategory.GetGraphicsStyle(GraphicsStyleType.Projection);
            }
            if (!shownInCoarse)
            {
                // The visibility is view-specific with coarse turned off, so such lines appear
                // only at medium and fine detail.
                curve.SetVisibility(new FamilyElementVisibility(FamilyElementVisibilityType.ViewSpecific) { IsShownInCoarse = false });
            }
        }

        private static Dictionary<string, Category> GetSubcategories(Document familyDocument) // the template's subcategories and the ones the window needs
        {
            // The lookup is case-insensitive, and a family with no category yields an empty map,
            // so callers' TryGetValue lookups just leave the default styles.
            var familyCategory = familyDocument.OwnerFamily.FamilyCategory;
            var subcategories = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
            if (familyCategory == null)
            {
                return subcategories;
            }
            foreach (Category subcategory in familyCategory.SubCategories)
            {
                subcategories[subcategory.Name] = subcategory;
            }
            // Missing names from this list are created directly; a failure is logged and the name
            // left out rather than stopping the build.
            foreach (var name in new[] { "Frame/Mullion", "Sash", "Glass", "Louver", "Hardware", "Plan Swing", "Elevation Swing" })
            {
                if (!subcategories.ContainsKey(name))
                {
                    try
                    {
                        subcategories[name] = familyDocument.Settings.Categories.NewSubcategory(familyCategory, name);
                    }
                    catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                    {
                        Log.Warn("Fast Window: subcategory '" + name + "' not made: " + ex.Message);
                    }
                }
            }
            // These two go through the shared helper, which receives true only for "Swing Arc"; a
            // null result leaves the name out.
            foreach (var name in new[] { "Sill and Hood", "Swing Arc" })
            {
                if (!subcategories.ContainsKey(name))
                {
                    var created = DoorFamilyBuilder3.GetOrCreateSubcategory(familyDocument, name, name == "Swing Arc");
                    if (created != null)
                    {
                        subcategories[name] = created;
                    }
                }
            }
            return subcategories;
        }
    }
}
