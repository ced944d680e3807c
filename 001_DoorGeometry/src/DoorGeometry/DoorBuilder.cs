/*
 * Finds or builds a Revit door family for a door model and returns a type of it that is loaded
 * into the project. FindOrCreateDoorSymbol first looks for a loaded family whose FastDoor_Key type
 * parameter equals a design key, and reuses or adds a type in it. Otherwise it opens the door
 * template, writes the sizes and key, saves the family to a doors folder and loads it. If the
 * first builder fails, a parts-based builder takes over; it adds parametric nested parts when it
 * can and draws solids and symbolic lines through DrawDoor. The static flags below are set by the
 * builders before each drawing pass and read by every drawing helper, so they must be in place
 * before DrawDoor runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using TormeTia.Revit.Services;

namespace DoorGeometry;
/// <summary>
/// All state lives in the static fields, so the fields carry over from one call to the next. The
/// builder resets the flags it relies on after each drawing pass.
/// </summary>
static class DoorBuilder
{
	/// <summary>
	/// Holds the name stored under "Void" in the parts dictionary, or null when no parts were built
	/// or the dictionary has no such entry.
	/// </summary>
	static string voidPart;
	/// <summary>
	/// When true, AddBox, AddPocketVoid and the drum extrusions return without making any solid, so
	/// a DrawDoor pass produces only symbolic lines.
	/// </summary>
	static bool skipSolids = false;
	/// <summary>
	/// When true, the plan outline lines of swing, sliding and pivot leaves are left out and only
	/// arcs and arrows remain.
	/// </summary>
	static bool hidePlanOutline = false;
	/// <summary>
	/// When true, AddSymbolicLine makes nothing, so a DrawDoor pass produces only solids.
	/// </summary>
	static bool skipSymbolicLines = false;
	/// <summary>
	/// Collects the id of every extrusion AddBox makes. DrawLeaf clears it for each leaf, so a
	/// "Wing" leaf rotates only its own solids.
	/// </summary>
	static List<ElementId> createdSolids = new List<ElementId> ();
	/// <summary>
	/// Reads FastDoor_Key from the family's first type. It returns null when the family has no
	/// types or the parameter is missing, and null never equals the non-null keys the builders
	/// compare against.
	/// </summary>
	static string ReadFamilyKey (Document document, Family family)
	{
		var symbolId = family.GetFamilySymbolIds ().FirstOrDefault ();
		return symbolId == null ? null : (document.GetElement (symbolId) as FamilySymbol)?.LookupParameter ("FastDoor_Key")?.AsString ();
	}
	/// <summary>
	/// The outcome text says whether an existing type or family was reused or a new one was made;
	/// callers receive it whichever builder ran.
	/// </summary>
	public static FamilySymbol FindOrCreateDoorSymbol (Document document, DoorFrameModel model, out string outcome)
	{
		return !UsesFlexingChildren (model.Sizes) ? BuildPartsFamily (document, model, out outcome) : BuildFlexingFamily (document, model, out outcome);
	}
	/// <summary>
	/// Tries three ways in order. First, for variable sizes, it takes a family with the same design
	/// key and reuses or adds a type. Second, it reuses a family whose key equals the full model
	/// data, returning that family's first type. Third, it builds, saves and loads a new family.
	/// </summary>
	static FamilySymbol BuildPartsFamily (Document document, DoorFrameModel model, out string outcome)
	{
		// For example, a DesignKey of "X" gives "X;P4;S". The literal 4 is the same number passed
		// to BuildDoorBaseFamily below.
		string designKey = model.Sizes.DesignKey + ";P" + 4 + ";S";
		// The family list is collected once and used by both key lookups and the name loop.
		// ReadFamilyKey runs once per family in each lookup.
		var families = new FilteredElementCollector (document).OfClass (typeof (Family)).Cast<Family> ().ToList ();
		var variable = DoorFamilyBuilder.HasVariableSizes (model.Sizes);
		// For fixed sizes designFamily stays null, so only the exact data match below can reuse a
		// family.
		var designFamily = variable ? families.FirstOrDefault (h => ReadFamilyKey (document, h) == designKey) : null;
		if (designFamily != null)
		{
			var symbol = GetOrCreateType (document, designFamily, model, out var reused);
			outcome = reused ? "type " + symbol.Name + " of " + designFamily.Name + " reused" : "new type " + symbol.Name + " in " + designFamily.Name;
			global::WindowGeometry.Log.Info ("Fast Door: family '" + designFamily.Name + "' has this design: " + outcome);
			return symbol;
		}
		// The fallback key is the whole model data string, so only an identical door reuses the
		// family, and no new type is made for it.
		string fallbackKey = model.ToDataString ();
		var fallbackFamily = families.FirstOrDefault (h => ReadFamilyKey (document, h) == fallbackKey);
		if (fallbackFamily != null)
		{
			outcome = "family " + fallbackFamily.Name + " reused";
			return (FamilySymbol) document.GetElement (fallbackFamily.GetFamilySymbolIds ().First ());
		}
		string familyName = model.GetFamilyName ();
		// The condition is checked again after each rename. For example, if "D" is taken the name
		// becomes "D (2)", and if that is also taken, "D (3)".
		for (int suffix = 2; families.Any (h => h.Name == familyName); suffix++)
			familyName = model.GetFamilyName () + " (" + suffix + ")";
		string templatePath = Path.Combine (global::Framing.FamilyLoader.GetFamiliesFolder (), "Template_Door.rfa");
		if (!File.Exists (templatePath))
			throw new global::App.Commands.UtilityException ("The door family file is missing: " + templatePath + ". Reinstall the add-in. Nothing was created.");
		string doorsFolder = Path.Combine (global::WindowGeometry.StoragePaths.PanelDataFolder (), "doors");
		// Does nothing when the folder already exists.
		Directory.CreateDirectory (doorsFolder);
		string familyPath = Path.Combine (doorsFolder, familyName + ".rfa");
		var stopwatch = Stopwatch.StartNew ();
		Dictionary<string, string> parts = null;
		string sourcePath = templatePath;
		try
		{
			// If parts come back null, or the base family builder returns null, sourcePath stays
			// on the plain template. Any exception other than OutOfMemoryException is only logged,
			// and the build goes on at fixed sizes.
			parts = DoorFamilyBuilder3.BuildPartFamilies (document.Application, false);
			if (parts != null)
				sourcePath = DoorFamilyBuilder3.BuildDoorBaseFamily (document.Application, templatePath, parts, "FP_DoorBase", 4) ?? templatePath;
		}
		catch (Exception partsError) when (partsError is not OutOfMemoryException)
		{
			global::WindowGeometry.Log.Warn ("Fast Door: the parametric parts could not be built (" + partsError.GetType ().Name + ": " + partsError.Message + "): the door is drawn at fixed sizes");
		}
		Document familyDoc = null;
		bool parametric = false;
		var timings = new List<string> ();
		var lastElapsed = stopwatch.ElapsedMilliseconds;
		// Records each step's name with the milliseconds since the previous step. For example,
		// with the stopwatch at 1200 and lastElapsed at 900, it adds "sizes 300" and moves
		// lastElapsed to 1200.
		Action<string> logStep = step =>
		{
			timings.Add (step + " " + (stopwatch.ElapsedMilliseconds - lastElapsed));
			lastElapsed = stopwatch.ElapsedMilliseconds;
		};
		logStep ("parts");
		try
		{
			// Opens either the generated base family or the template. The finally block closes it
			// without saving, whether or not the build succeeds.
			familyDoc = document.Application.OpenDocumentFile (sourcePath);
			logStep (sourcePath == templatePath ? "open template" : "open base");
			// Writes diagnostic output only; the family is not changed.
			LogTemplatePlanes (familyDoc);
			using (var transaction = new Transaction (familyDoc, "TormeTia: door"))
			{
				transaction.Start ();
				// The type parameters are written before the parametric step, so ApplyDoorSizes
				// sees the door's width, height and rough sizes.
				ApplyTypeParameters (familyDoc, model);
				logStep ("sizes");
				voidPart = parts != null && parts.TryGetValue ("Void", out var voidName) ? voidName : null;
				// The parametric step runs only when parts exist and the sizes are variable;
				// otherwise parametric stays false.
				if (parts != null & variable)
				{
					// The sub-transaction lets a failed parametric step be rolled back while the
					// outer transaction keeps the parameters already written.
					var subTransaction = new SubTransaction (familyDoc);
					subTransaction.Start ();
					try
					{
						parametric = DoorFamilyBuilder.ApplyDoorSizes (familyDoc, model.Sizes, model.DefaultWallThickness, parts);
						hidePlanOutline = false;
					}
					catch (Exception parametricError) when (parametricError is not OutOfMemoryException)
					{
						// A failure here only switches the door to fixed sizes. The rollback below
						// removes whatever ApplyDoorSizes had changed.
						global::WindowGeometry.Log.Warn ("Fast Door: the parametric door failed (" + parametricError.GetType ().Name + ": " + parametricError.Message + "): drawn at fixed sizes");
						parametric = false;
					}
					// The changes are kept only when ApplyDoorSizes returned true. Both a false
					// result and an exception roll them back.
					if (parametric)
						subTransaction.Commit ();
					else
						subTransaction.RollBack ();
					logStep ("parametric");
				}
				// When the parametric parts carry the geometry, this pass draws no solids;
				// otherwise it draws the fixed-size solids.
				skipSolids = parametric;
				if (!parametric)
					hidePlanOutline = false;
				try
				{
					// The lines are held back in this pass because the symbols pass draws them.
					// The finally block clears both flags even if DrawDoor throws.
					skipSymbolicLines = true;
					DrawDoor (familyDoc, model);
				}
				finally
				{
					skipSolids = skipSymbolicLines = false;
				}
				// A second DrawDoor pass with solids switched off. skipSymbolicLines is already
				// false here, so only lines are drawn, into whatever document the callback is
				// given.
				Action<Document> drawSymbols = symbolsDoc =>
				{
					skipSolids = true;
					try
					{
						DrawDoor (symbolsDoc, model);
					}
					finally
					{
						skipSolids = false;
					}
				};
				// If the nested symbols family cannot be made, the lines are drawn straight into
				// the door family instead.
				if (!DoorFamilyBuilder3.NestSymbolsFamily (document.Application, familyDoc, familyName + " Symbols", BuiltInCategory.OST_Doors, drawSymbols))
					drawSymbols (familyDoc);
				FamilyManager familyManager = familyDoc.FamilyManager;
				// A parametric family stores the design key, so later doors of other sizes can add
				// types to it. A fixed-size family stores the full data, which matches only an
				// identical door.
				SetFamilyParameter (familyManager, "FastDoor_Key", parametric ? designKey : fallbackKey);
				// The current type is named after the door's size text from FormatSize.
				familyManager.RenameCurrentType (FormatSize (model.Sizes));
				transaction.Commit ();
			}
			logStep ("symbols");
			// Overwrites a same-named file in the doors folder and keeps at most one backup.
			familyDoc.SaveAs (familyPath, new SaveAsOptions
			{
				OverwriteExistingFile = true,
				MaximumBackups = 1
			});
			logStep ("save");
			// A null result is turned into an exception, so the caller never receives a missing
			// type.
			var loaded = familyDoc.LoadFamily (document, new TransferHelpers.FamilyLoadOptions ());
			logStep ("load");
			if (loaded == null)
				throw new global::App.Commands.UtilityException ("The door family could not be loaded into the project. Nothing was created.");
			outcome = "new family " + familyName + (parametric ? "" : " (fixed sizes)");
			global::WindowGeometry.Log.Info (string.Format ("Fast Door: family '{0}' built in {1:0} ms ({4} ms), {2} ({3})", familyName, stopwatch.ElapsedMilliseconds, parametric ? "parametric" : "fixed sizes", familyPath, string.Join (", ", timings)));
			// The new family's first type is the one renamed above.
			return (FamilySymbol) document.GetElement (loaded.GetFamilySymbolIds ().First ());
		}
		catch (Autodesk.Revit.Exceptions.ApplicationException buildError)
		{
			// Only Revit API exceptions are converted into a UtilityException here; other
			// exceptions propagate unchanged.
			global::WindowGeometry.Log.Info ("Fast Door: the family could not be built: " + buildError.GetType ().Name + ": " + buildError.Message);
			throw new global::App.Commands.UtilityException ("The door family could not be built: " + buildError.Message + " Nothing was created.");
		}
		finally
		{
			familyDoc?.Close (false);
		}
	}
	/// <summary>
	/// Returns true for any sizes, so FindOrCreateDoorSymbol takes BuildFlexingFamily, and
	/// BuildPartsFamily runs only as its fallback.
	/// </summary>
	static bool UsesFlexingChildren (DoorSizes sizes)
	{
		return true;
	}
	/// <summary>
	/// Reuses a family by design key, or builds the door in the template through
	/// DoorFamilyBuilder2. Any failure except the ones it reports to the user hands the work to
	/// BuildPartsFamily.
	/// </summary>
	static FamilySymbol BuildFlexingFamily (Document document, DoorFrameModel model, out string outcome)
	{
		// The key is DesignKey plus ";R4". For round-head codes the wall key is added, so those
		// families are shared only by doors with the same data and the same wall thickness. The
		// suffix keeps this key apart from the parts builder's ";P4;S".
		string designKey = model.Sizes.DesignKey + ";R4" + (DoorFamilyBuilder2.IsRoundHeadCode (model.Sizes) ? ";" + WallKey (model) : "");
		var families = new FilteredElementCollector (document).OfClass (typeof (Family)).Cast<Family> ().ToList ();
		// There is no variable-size check here, so any family carrying the key gets a reused or
		// new type.
		var designFamily = families.FirstOrDefault (h => ReadFamilyKey (document, h) == designKey);
		if (designFamily != null)
		{
			var symbol = GetOrCreateType (document, designFamily, model, out var reused);
			outcome = reused ? "type " + symbol.Name + " of " + designFamily.Name + " reused" : "new type " + symbol.Name + " in " + designFamily.Name;
			global::WindowGeometry.Log.Info ("Fast Door: family '" + designFamily.Name + "' has this design: " + outcome);
			return symbol;
		}
		string familyName = model.GetFamilyName ();
		for (int suffix = 2; families.Any (h => h.Name == familyName); suffix++)
			familyName = model.GetFamilyName () + " (" + suffix + ")";
		string templatePath = Path.Combine (global::Framing.FamilyLoader.GetFamiliesFolder (), "Template_Door.rfa");
		if (!File.Exists (templatePath))
			throw new global::App.Commands.UtilityException ("The door family file is missing: " + templatePath + ". Reinstall the add-in. Nothing was created.");
		string doorsFolder = Path.Combine (global::WindowGeometry.StoragePaths.PanelDataFolder (), "doors");
		Directory.CreateDirectory (doorsFolder);
		string familyPath = Path.Combine (doorsFolder, familyName + ".rfa");
		var stopwatch = Stopwatch.StartNew ();
		Document familyDoc = null;
		try
		{
			familyDoc = document.Application.OpenDocumentFile (templatePath);
			string summary;
			using (var transaction = new Transaction (familyDoc, "TormeTia: door"))
			{
				transaction.Start ();
				ApplyTypeParameters (familyDoc, model);
				// BuildDoor returns a summary string, which appears only in the log below.
				summary = DoorFamilyBuilder2.BuildDoor (familyDoc, familyName, model.Sizes, model.DefaultWallThickness);
				// The design key is written so that later calls find this family in the lookup
				// above.
				SetFamilyParameter (familyDoc.FamilyManager, "FastDoor_Key", designKey);
				familyDoc.FamilyManager.RenameCurrentType (FormatSize (model.Sizes));
				transaction.Commit ();
			}
			familyDoc.SaveAs (familyPath, new SaveAsOptions
			{
				OverwriteExistingFile = true,
				MaximumBackups = 1
			});
			var loaded = familyDoc.LoadFamily (document, new TransferHelpers.FamilyLoadOptions ());
			if (loaded == null)
				throw new global::App.Commands.UtilityException ("The door family could not be loaded into the project. Nothing was created.");
			outcome = "new family " + familyName;
			global::WindowGeometry.Log.Info (string.Format ("Fast Door: family '{0}' built in {1:0} ms, {2} ({3})", familyName, stopwatch.ElapsedMilliseconds, summary, familyPath));
			return (FamilySymbol) document.GetElement (loaded.GetFamilySymbolIds ().First ());
		}
		catch (Exception buildError) when (buildError is not OutOfMemoryException and not global::App.Commands.UtilityException)
		{
			// Missing-template and load failures are UtilityExceptions and still reach the caller.
			// Every other failure except OutOfMemoryException is logged and falls through to the
			// parts builder.
			global::WindowGeometry.Log.Warn ("Fast Door: the two flexing children could not be made (" + buildError.GetType ().Name + ": " + buildError.Message + "): built the earlier way (parts + Symbols)");
		}
		finally
		{
			// The family document is closed before the fallback, which opens its own copy of the
			// template.
			familyDoc?.Close (false);
		}
		// Reached only after the catch, so outcome is set by the parts builder.
		return BuildPartsFamily (document, model, out outcome);
	}
	/// <summary>
	/// Gives "&lt;width&gt; x &lt;height&gt;", with each length formatted by LengthUnits. The
	/// result is used both as the family type name and as the base for new type names.
	/// </summary>
	public static string FormatSize (DoorSizes sizes)
	{
		return string.Format (CultureInfo.InvariantCulture, "{0} x {1}", global::WindowGeometry.LengthUnits.FormatLength (sizes.Width), global::WindowGeometry.LengthUnits.FormatLength (sizes.Height));
	}
	/// <summary>
	/// Matches existing types by comparing wall keys. A type missing FastDoor_Data or
	/// Wall_Thickness gets a null key and never matches. Otherwise the method duplicates a type
	/// inside its own transaction on the project, so it must be called while no other transaction
	/// is open there.
	/// </summary>
	static FamilySymbol GetOrCreateType (Document document, Family family, DoorFrameModel model, out bool reused)
	{
		string wallKey = WallKey (model);
		var symbols = family.GetFamilySymbolIds ().Select (id => document.GetElement (id)).OfType<FamilySymbol> ().ToList ();
		var match = symbols.FirstOrDefault (h => WallKey (h.LookupParameter ("FastDoor_Data")?.AsString (), h.LookupParameter ("Wall_Thickness")) == wallKey);
		reused = match != null;
		if (match != null)
			return match;
		using (var transaction = new Transaction (document, "TormeTia: Fast Door type"))
		{
			transaction.Start ();
			string baseName = FormatSize (model.Sizes);
			string typeName = baseName;
			// Keeps the new type name unique within this family, adding " (2)", " (3)" and so on.
			for (int suffix = 2; symbols.Any (h => h.Name == typeName); suffix++)
				typeName = baseName + " (" + suffix + ")";
			// The family was found through ReadFamilyKey, which read its first type, so symbols
			// holds at least one entry.
			var symbol = (FamilySymbol) symbols [0].Duplicate (typeName);
			// Each value is written only if the parameter exists, is writable and stores a double.
			// Any other parameter is skipped without a message.
			var values = DoorFamilyBuilder.BuildSizeParameters (model.Sizes, model.DefaultWallThickness);
			values.Add (new KeyValuePair<string, double> ("Width", model.Sizes.Width));
			values.Add (new KeyValuePair<string, double> ("Height", model.Sizes.Height));
			values.Add (new KeyValuePair<string, double> ("Rough_Width", model.Sizes.RoughWidth));
			values.Add (new KeyValuePair<string, double> ("Rough_Height", model.Sizes.RoughHeight));
			foreach (var value in values)
			{
				var parameter = symbol.LookupParameter (value.Key);
				if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.Double)
					parameter.Set (global::App.Commands.UnitConversion.ToInternalMillimeters (value.Value));
			}
			// Stores the data so later GetOrCreateType calls can compute this type's wall key and
			// match it.
			symbol.LookupParameter ("FastDoor_Data")?.Set (model.Sizes.ToData ());
			transaction.Commit ();
			global::WindowGeometry.Log.Info ("Fast Door: type '" + typeName + "' made in '" + family.Name + "' (" + model.Sizes + ")");
			return symbol;
		}
	}
	/// <summary>
	/// Works on a copy of the sizes parsed from the data string and clears the name and both flips,
	/// so doors that differ only in these share a key. The wall thickness is rounded to whole
	/// millimetres with banker's rounding: 149.6 gives ";Wall=150", 150.5 gives 150 and 151.5 gives
	/// 152.
	/// </summary>
	static string WallKey (DoorFrameModel model)
	{
		var sizes = DoorSizes.FromData (model.Sizes.ToData ());
		sizes.Name = "";
		sizes.FlipFacing = sizes.FlipHand = false;
		return sizes.ToData () + ";Wall=" + Math.Round (model.DefaultWallThickness).ToString (CultureInfo.InvariantCulture);
	}
	/// <summary>
	/// Builds the same key for an existing type, reading the wall from the Wall_Thickness parameter
	/// converted back to millimetres. Both overloads must produce identical strings for a type to
	/// match. The result is null when the data or the parameter is missing.
	/// </summary>
	static string WallKey (string data, Parameter wallThickness)
	{
		if (String.IsNullOrEmpty (data) || wallThickness == null)
			return null;
		var sizes = DoorSizes.FromData (data);
		sizes.Name = "";
		sizes.FlipFacing = sizes.FlipHand = false;
		return sizes.ToData () + ";Wall=" + Math.Round (global::App.Commands.UnitConversion.FromInternalMillimeters (wallThickness.AsDouble ())).ToString (CultureInfo.InvariantCulture);
	}
	/// <summary>
	/// Logs each reference plane's name, its bubble end in millimetres and its normal, followed by
	/// the host wall's thickness. It writes diagnostics only and changes nothing.
	/// </summary>
	static void LogTemplatePlanes (Document familyDoc)
	{
		string planes = String.Join ("; ", new FilteredElementCollector (familyDoc).OfClass (typeof (ReferencePlane))
																								.Cast<ReferencePlane> ()
																								.Select (plane => string.Format (CultureInfo.InvariantCulture, "'{0}' at ({1:0}, {2:0}, {3:0}) normal ({4:0.##}, {5:0.##}, {6:0.##})",
																									plane.Name,
																									global::App.Commands.UnitConversion.FromInternalMillimeters (plane.BubbleEnd.X),
																									global::App.Commands.UnitConversion.FromInternalMillimeters (plane.BubbleEnd.Y),
																									global::App.Commands.UnitConversion.FromInternalMillimeters (plane.BubbleEnd.Z),
																									plane.Normal.X,
																									plane.Normal.Y,
																									plane.Normal.Z)));
		var hostWall = new FilteredElementCollector (familyDoc).OfClass (typeof (Wall)).Cast<Wall> ().FirstOrDefault ();
		global::WindowGeometry.Log.Info ("Fast Door: template planes: " + planes + (hostWall == null ? "; no host wall" : string.Format ("; host wall {0:0} mm thick", global::App.Commands.UnitConversion.FromInternalMillimeters (hostWall.Width))));
	}
	/// <summary>
	/// Family parameters can only be set while a current type exists, so "Scan" is created when
	/// there is none. The four main sizes are written only to existing length parameters that have
	/// no formula, with a warning for each one skipped. The rest goes through SetFamilyParameter,
	/// which adds any parameters that are missing.
	/// </summary>
	static void ApplyTypeParameters (Document familyDoc, DoorFrameModel model)
	{
		var familyManager = familyDoc.FamilyManager;
		if (familyManager.CurrentType == null)
			familyManager.NewType ("Scan");
		double[] values = new double[]
		{
			model.Sizes.Width,
			model.Sizes.Height,
			model.Sizes.RoughWidth,
			model.Sizes.RoughHeight
		};
		string[] names = new string[]
		{
			"Width",
			"Height",
			"Rough_Width",
			"Rough_Height"
		};
		for (int i = 0; i < names.Length; i++)
		{
			FamilyParameter parameter = familyManager.get_Parameter (names [i]);
			if (parameter == null || !string.IsNullOrEmpty (parameter.Formula) || parameter.StorageType != StorageType.Double)
				global::WindowGeometry.Log.Warn ("Fast Door: template parameter '" + names [i] + "' " + (parameter == null ? "missing" : "not set (formula or not a length)"));
			else
				familyManager.Set (parameter, global::App.Commands.UnitConversion.ToInternalMillimeters (values [i]));
		}
		var sizes = model.Sizes;
		SetFamilyParameter (familyManager, "FastDoor_Data", sizes.ToData ());
		SetFamilyParameter (familyManager, "Door_Operation", sizes.Code);
		// The small-leaf width applies only to code "SWU". Its glass grid is written only when the
		// infill is also "Glass".
		if (sizes.Code == "SWU")
			SetFamilyParameter (familyManager, "Small_Leaf_Width", sizes.SmallLeaf);
		if (sizes.Code == "SWU" && sizes.Infill == "Glass")
		{
			SetFamilyParameter (familyManager, "Small_Glass_Columns", sizes.SmallColumns);
			SetFamilyParameter (familyManager, "Small_Glass_Rows", sizes.SmallRows);
		}
		SetFamilyParameter (familyManager, "Infill", sizes.Infill);
		// Frame_Width takes the model's side clearance, the same value DrawDoor uses for the jamb
		// width.
		SetFamilyParameter (familyManager, "Frame_Width", model.GetSideClearance ());
		SetFamilyParameter (familyManager, "Frame_Depth", model.GetFrameDepth ());
		SetFamilyParameter (familyManager, "Leaf_Thickness", model.GetLeafThickness ());
		SetFamilyParameter (familyManager, "Leaf_Offset", sizes.LeafOffset);
		if (sizes.Infill == "Glass")
		{
			SetFamilyParameter (familyManager, "Glass_Columns", sizes.Columns);
			SetFamilyParameter (familyManager, "Glass_Rows", sizes.Rows);
		}
		// The stop width is written only when the door has a stop, and the architrave width only
		// when at least one side has an architrave.
		if (sizes.Stop)
			SetFamilyParameter (familyManager, "Door_Stop_Width", sizes.StopWidth);
		if (sizes.ArchitraveFront || sizes.ArchitraveBack)
			SetFamilyParameter (familyManager, "Architrave_Width", sizes.ArchitraveWidth);
	}
	/// <summary>
	/// A missing parameter is added as a type parameter in the Data group. Its kind follows the
	/// value's runtime type: a string gives text, an int gives an integer, and anything else gives
	/// a length, converted from millimetres as a double. A Revit API error only logs a warning, so
	/// one bad parameter does not stop the build.
	/// </summary>
	public static void SetFamilyParameter (FamilyManager familyManager, string name, object value)
	{
		try
		{
			var parameter = familyManager.get_Parameter (name);
			if (parameter == null)
				parameter = familyManager.AddParameter (name, GroupTypeId.Data, value is string ? SpecTypeId.String.Text : value is int ? SpecTypeId.Int.Integer : SpecTypeId.Length, false);
			// A formula-driven value cannot be set directly, so the parameter is left under its
			// formula.
			if (!string.IsNullOrEmpty (parameter.Formula)) return;
			if (value is string text)
				familyManager.Set (parameter, text);
			else if (value is int)
				{
					int number = (int) value;
					familyManager.Set (parameter, number);
				}
			else
				familyManager.Set (parameter, global::App.Commands.UnitConversion.ToInternalMillimeters ((double) value));
		}
		catch (Autodesk.Revit.Exceptions.ApplicationException error)
		{
			global::WindowGeometry.Log.Warn ("Fast Door: parameter '" + name + "' not written: " + error.Message);
		}
	}
	/// <summary>
	/// Uses millimetre coordinates: x runs across the opening centred on 0, y runs through the wall
	/// with elevation planes at given offsets, and z runs up from the floor. Each solid and line
	/// respects the skipSolids and skipSymbolicLines flags, so the same method serves both drawing
	/// passes.
	/// </summary>
	static void DrawDoor (Document familyDoc, DoorFrameModel model)
	{
		Func<double, double> toInternal = global::App.Commands.UnitConversion.ToInternalMillimeters;
		double width = model.Sizes.Width;
		double height = model.Sizes.Height, sideClearance = model.GetSideClearance (), topClearance = model.GetTopClearance (), wall = model.DefaultWallThickness, leafThickness = model.GetLeafThickness ();
		var subcategories = GetSubcategories (familyDoc);
		double frameDepth = model.GetFrameDepth (), frameOffset = model.GetFrameOffset ();
		// Frame boxes start on this plane and extrude towards +y by frameDepth.
		var framePlane = ElevationPlane (familyDoc, frameOffset);
		var pockets = DoorLayout.PocketBounds (model.Sizes);
		// The slot for a pocket leaf is its half thickness plus 10. For example, a 40 mm leaf
		// gives 30, so the slot spans y -30 to 30.
		double halfGap = leafThickness / 2 + 10;
		if (model.Sizes.HasFrame)
		{
			var sides = new[]
			{
				-1,
				1
			};
			for (int i = 0; i < sides.Length; i++)
			{
				int side = sides [i];
				// For example, with width 900 and side clearance 50, the left jamb spans x -500 to
				// -450 and the right jamb 450 to 500.
				double left = side < 0 ? (-width / 2 - sideClearance) : (width / 2), right = side < 0 ? (-width / 2) : (width / 2 + sideClearance);
				// A jamb is split only when a pocket reaches its side (right: the pocket ends past
				// width/2 - 1; left: it starts before -width/2 + 1) and the slot fits inside the
				// frame depth with 1 mm to spare. Otherwise one full-height jamb is drawn.
				if (!(pockets.Any (p => side >= 0 ? (p [1] > width / 2 - 1) : (p [0] < -width / 2 + 1)) && -halfGap > frameOffset + 1 && halfGap < frameOffset + frameDepth - 1))
				{
					AddBox (familyDoc, framePlane, left, right, 0, height + topClearance, frameDepth, subcategories, "Frame/Mullion");
					continue;
				}
				// The jamb is split into a front piece up to -halfGap and a back piece from
				// halfGap, leaving the slot open. For example, with frameOffset -60, depth 120 and
				// halfGap 30, the pieces are -60 to -30 and 30 to 60. The part above the door
				// height is drawn whole.
				AddBox (familyDoc, framePlane, left, right, 0, height, -halfGap - frameOffset, subcategories, "Frame/Mullion");
				AddBox (familyDoc, ElevationPlane (familyDoc, halfGap), left, right, 0, height, frameOffset + frameDepth - halfGap, subcategories, "Frame/Mullion");
				AddBox (familyDoc, framePlane, left, right, height, height + topClearance, frameDepth, subcategories, "Frame/Mullion");
			}
			// Draws the head between the jambs, from the door height up through the top clearance.
			AddBox (familyDoc, framePlane, -width / 2, width / 2, height, height + topClearance, frameDepth, subcategories, "Frame/Mullion");
		}
		foreach (var pocket in pockets)
			AddPocketVoid (familyDoc, pocket [0], pocket [1], -halfGap, halfGap, 0, height + 20);
		double outerX = width / 2 + sideClearance, outerTop = height + topClearance, trimWidth = model.Sizes.ArchitraveWidth, trimThickness = model.Sizes.ArchitraveThickness;
		foreach (bool front in new[]
		{
			true,
			false
		})
		{
			if (front ? !model.Sizes.ArchitraveFront : !model.Sizes.ArchitraveBack) continue;
			// The front trim starts at the wall face and extrudes outwards. The back trim's plane
			// sits one trim thickness behind the back face, so it ends at that face. For example,
			// with wall 200 and trim 20, they span y 100 to 120 and -120 to -100.
			var trimPlane = ElevationPlane (familyDoc, front ? (wall / 2) : (-wall / 2 - trimThickness));
			// With ArchitraveInside, the trim wraps the clear opening rather than the outer edge
			// of the frame.
			double inner = model.Sizes.ArchitraveInside ? (width / 2) : outerX, top = model.Sizes.ArchitraveInside ? height : outerTop;
			// Two legs run from the floor to the top plus the trim width, and a head piece spans
			// between them.
			AddBox (familyDoc, trimPlane, -inner - trimWidth, -inner, 0, top + trimWidth, trimThickness, subcategories, "Trim");
			AddBox (familyDoc, trimPlane, inner, inner + trimWidth, 0, top + trimWidth, trimThickness, subcategories, "Trim");
			AddBox (familyDoc, trimPlane, -inner, inner, top, top + trimWidth, trimThickness, subcategories, "Trim");
		}
		var sweeps = DoorLayout.BuildSweeps (model.Sizes);
		foreach (var sweep in sweeps)
			DrawLeaf (familyDoc, model, subcategories, sweep);
		var track = DoorLayout.SlideTrackBounds (model.Sizes);
		// The track bounds are read as x from index 0 to 1 and z from index 2 to 3; the track
		// extrudes from the front wall face.
		if (track != null)
			AddBox (familyDoc, ElevationPlane (familyDoc, wall / 2), track [0], track [1], track [2], track [3], DoorLayout.TrackDepthOf (model.Sizes), subcategories, "Trim");
		var swingPoints = DoorLayout.SwingArcPoints (sweeps, DoorLayout.ComputeWallExtent (model.Sizes, wall));
		// Each pair of neighbouring points becomes one plan segment, so at least two points are
		// needed.
		if (swingPoints.Count > 1)
		{
			SketchPlane planPlane = SketchPlane.Create (familyDoc, Plane.CreateByNormalAndOrigin (XYZ.BasisZ, XYZ.Zero));
			for (int i = 1; i < swingPoints.Count; i++)
				AddSymbolicLine (familyDoc, planPlane, Line.CreateBound (new XYZ (toInternal (swingPoints [i - 1] [0]), toInternal (swingPoints [i - 1] [1]), 0), new XYZ (toInternal (swingPoints [i] [0]), toInternal (swingPoints [i] [1]), 0)), subcategories, "Plan Swing");
		}
		// Roller doors get posts and a head box, and revolving codes get the drum, in addition to
		// the leaves drawn above.
		if (model.Sizes.Code == "RLS")
			DrawRollerFrame (familyDoc, model, subcategories);
		if (model.Sizes.Code == "RV3" || model.Sizes.Code == "RV4")
			DrawRevolvingDrum (familyDoc, model, subcategories);
		if (model.Sizes.Stop && model.Sizes.Leaves > 0 && DoorSizes.IsSwing (model.Sizes.Code))
		{
			// The stop's face is the wall face minus the leaf offset and the leaf thickness. For
			// example, with wall 200, offset 0 and a 40 mm leaf, it is 60. A flush stop reaches
			// back to frameOffset; a depth under 1 mm falls back to StopThickness.
			double stopFace = wall / 2 - model.Sizes.LeafOffset - model.GetLeafThickness ();
			double stopWidth = model.Sizes.StopWidth;
			double stopDepth = model.Sizes.StopFlush ? (stopFace - frameOffset) : model.Sizes.StopThickness;
			if (stopDepth < 1)
				stopDepth = model.Sizes.StopThickness;
			// The plane sits one depth before the stop face, so the extrusion ends at that face.
			// Two jamb stops and a head stop follow.
			var stopPlane = ElevationPlane (familyDoc, stopFace - stopDepth);
			AddBox (familyDoc, stopPlane, -width / 2, -width / 2 + stopWidth, 0, height, stopDepth, subcategories, "Trim");
			AddBox (familyDoc, stopPlane, width / 2 - stopWidth, width / 2, 0, height, stopDepth, subcategories, "Trim");
			AddBox (familyDoc, stopPlane, -width / 2 + stopWidth, width / 2 - stopWidth, height - stopWidth, height, stopDepth, subcategories, "Trim");
		}
	}
	/// <summary>
	/// Draws one leaf: the panel between the sweep's coordinates, any glass or louver, hardware on
	/// the closing edge, then plan and elevation symbols chosen by open mode. The leaf occupies y
	/// from face - thickness to face.
	/// </summary>
	static void DrawLeaf (Document familyDoc, DoorFrameModel model, Dictionary<string, Category> subcategories, DoorLayout.LeafSweep sweep)
	{
		Func<double, double> toInternal = global::App.Commands.UnitConversion.ToInternalMillimeters;
		double start = sweep.StartCoord, end = sweep.EndCoord, wall = model.DefaultWallThickness;
		double thickness = model.GetLeafThickness ();
		double height = model.Sizes.Height;
		double face = DoorLayout.ResolveLeafPosition (model.Sizes, sweep.Source, wall, thickness);
		int direction = Math.Sign (end - start);
		double left = Math.Min (start, end), right = Math.Max (start, end);
		// Roll leaves get no opening; the others ask DoorLayout for a glass region, which may be
		// null.
		var opening = sweep.Source.OpenMode == "Roll" ? null : DoorLayout.GlassRegion (model.Sizes, left, right, sweep.Source.Reversed);
		// Cleared for this leaf, so the Wing rotation below turns only the solids made from here
		// on.
		createdSolids = new List<ElementId> ();
		// The opening becomes an inner loop of the profile, cutting a hole in the panel. The panel
		// starts at the minimum margin above the floor.
		AddBox (familyDoc, ElevationPlane (familyDoc, face - thickness), left, right, model.GetMinimumMargin (), height, thickness, subcategories, "Panel", opening);
		if (opening != null && model.Sizes.Infill == "Louver")
		{
			// The louver is 20 thick, centred on the leaf's mid-plane; glass below is 6 thick,
			// also centred.
			AddBox (familyDoc, ElevationPlane (familyDoc, face - thickness / 2 - 10), opening [0], opening [1], opening [2], opening [3], 20, subcategories, "Louver");
		}
		else if (opening != null)
		{
			AddBox (familyDoc, ElevationPlane (familyDoc, face - thickness / 2 - 3), opening [0], opening [1], opening [2], opening [3], 6, subcategories, "Glass");
			// Bars are 0.6 of the leaf thickness, running from face - 0.8t to face - 0.2t.
			foreach (var bar in DoorLayout.MullionBars (model.Sizes, opening, sweep.Source.Reversed))
				AddBox (familyDoc, ElevationPlane (familyDoc, face - thickness * .8), bar [0], bar [1], bar [2], bar [3], thickness * .6, subcategories, "Panel");
		}
		var sizes = model.Sizes;
		// The handle is measured back from the closing edge towards the hinge. For example, with
		// start 0, end 900 and HandleFromEdge 60, it sits at x 840.
		double handleX = end - direction * sizes.HandleFromEdge, handleZ = sizes.HandleHeight;
		foreach (var front in new[]
		{
			true,
			false
		})
		{
			// Hardware goes only on terminal leaves, and nowhere when Handle is "None".
			if (sizes.Handle == "None" || !sweep.Source.IsTerminal)
				continue;
			if (sizes.HandleSides == "Front" && !front || sizes.HandleSides == "Back" && front)
				continue;
			// Front hardware starts gap beyond the face; back hardware ends gap behind the back
			// face. For example, with face 100, thickness 40, gap 10 and depth 45, the front spans
			// 110 to 155 and the back 5 to 50.
			Func<double, double, double> planeY = (gap, depth) => front ? (face + gap) : (face - thickness - gap - depth);
			if (sizes.Handle == "Pull")
			{
				// A pull is a 25 mm square bar 600 tall standing 40 off the leaf, with two 20 mm
				// posts at ±260 bridging that gap.
				AddBox (familyDoc, ElevationPlane (familyDoc, planeY (40, 25)), handleX - 12.5, handleX + 12.5, handleZ - 300, handleZ + 300, 25, subcategories, "Hardware");
				foreach (double z in new double[]
				{
					handleZ - 260,
					handleZ + 260
				})
					AddBox (familyDoc, ElevationPlane (familyDoc, planeY (0, 40)), handleX - 10, handleX + 10, z - 10, z + 10, 40, subcategories, "Hardware");
			}
			else if (sizes.Handle == "Knob")
			{
				// A knob is a 60 mm rose 10 thick with a 50 mm knob 45 deep on it.
				AddBox (familyDoc, ElevationPlane (familyDoc, planeY (0, 10)), handleX - 30, handleX + 30, handleZ - 30, handleZ + 30, 10, subcategories, "Hardware");
				AddBox (familyDoc, ElevationPlane (familyDoc, planeY (10, 45)), handleX - 25, handleX + 25, handleZ - 25, handleZ + 25, 45, subcategories, "Hardware");
			}
			else
			{
				// Any other handle value draws a lever: a 50 × 80 rose, and a bar from 10 past the
				// handle point to 120 towards the hinge.
				AddBox (familyDoc, ElevationPlane (familyDoc, planeY (0, 10)), handleX - 25, handleX + 25, handleZ - 40, handleZ + 40, 10, subcategories, "Hardware");
				double leverStart = handleX + 10 * direction, leverEnd = handleX - 120 * direction;
				AddBox (familyDoc, ElevationPlane (familyDoc, planeY (10, 50)), Math.Min (leverStart, leverEnd), Math.Max (leverStart, leverEnd), handleZ - 10, handleZ + 10, 50, subcategories, "Hardware");
			}
		}
		var planPlane = SketchPlane.Create (familyDoc, Plane.CreateByNormalAndOrigin (XYZ.BasisZ, XYZ.Zero));
		double swing = Math.Abs (end - start);
		// A sliding leaf's arrow points against the sweep direction, back towards the start
		// coordinate.
		if (sweep.Source.IsSlide ())
			DrawSlidingSwing (familyDoc, model, subcategories, planPlane, left, right, face, -direction);
		else if (sweep.Source.OpenMode == "Roll")
			DrawRollSwing (familyDoc, model, subcategories, planPlane, left, right, face);
		else if (sweep.Source.OpenMode == "Wing")
		{
			// Rotates this leaf's solids about the vertical axis through the origin by the sweep
			// angle, for example 90° becoming π/2. This is skipped when no solids were made, as in
			// the lines-only pass.
			double angle = sweep.Angle * Math.PI / 180;
			if (createdSolids.Count > 0)
				ElementTransformUtils.RotateElements (familyDoc, createdSolids, Line.CreateBound (XYZ.Zero, XYZ.BasisZ), angle);
			AddSymbolicLine (familyDoc, planPlane, Line.CreateBound (XYZ.Zero, new XYZ (toInternal (right * Math.Cos (angle)), toInternal (right * Math.Sin (angle)), 0)), subcategories, "Plan Swing");
		}
		else if (sweep.Source.OpenMode == "Pivot")
			DrawPivotSwing (familyDoc, model, subcategories, planPlane, sweep, face);
		else if (sweep.Source.OpenMode == "Fold")
		{
			// A fold draws an elevation V: lines from the closing edge's bottom and top meet at
			// mid-height over the start coordinate.
			var elevationPlane = ElevationPlane (familyDoc, face);
			var bottom = new XYZ (toInternal (end), toInternal (face), toInternal (model.GetMinimumMargin ()));
			var top = new XYZ (toInternal (end), toInternal (face), toInternal (height));
			var apex = new XYZ (toInternal (start), toInternal (face), toInternal ((model.GetMinimumMargin () + height) / 2));
			AddSymbolicLine (familyDoc, elevationPlane, Line.CreateBound (bottom, apex), subcategories, "Elevation Swing");
			AddSymbolicLine (familyDoc, elevationPlane, Line.CreateBound (apex, top), subcategories, "Elevation Swing");
		}
		else
		{
			// A hinged leaf draws a plan line of swing length from the hinge point along +y. The
			// quarter arc lies on the +x side when the sweep runs forwards (0 to π/2), otherwise
			// from π/2 to π. It then draws the same elevation V as a fold.
			double hinge = DoorLayout.ComputeWallExtent (model.Sizes, wall);
			var center = new XYZ (toInternal (start), toInternal (hinge), 0);
			if (!hidePlanOutline)
				AddSymbolicLine (familyDoc, planPlane, Line.CreateBound (center, center + XYZ.BasisY * toInternal (swing)), subcategories, "Plan Swing");
			AddSymbolicLine (familyDoc, planPlane, direction > 0
			? (Autodesk.Revit.DB.Curve) Arc.Create (center, toInternal (swing), 0, Math.PI / 2, XYZ.BasisX, XYZ.BasisY)
			: (Autodesk.Revit.DB.Curve) Arc.Create (center, toInternal (swing), Math.PI / 2, Math.PI, XYZ.BasisX, XYZ.BasisY), subcategories, "Swing Arc");
			var elevationPlane = ElevationPlane (familyDoc, face);
			var bottom = new XYZ (toInternal (end), toInternal (face), toInternal (model.GetMinimumMargin ()));
			var top = new XYZ (toInternal (end), toInternal (face), toInternal (height));
			var apex = new XYZ (toInternal (start), toInternal (face), toInternal ((model.GetMinimumMargin () + height) / 2));
			AddSymbolicLine (familyDoc, elevationPlane, Line.CreateBound (bottom, apex), subcategories, "Elevation Swing");
			AddSymbolicLine (familyDoc, elevationPlane, Line.CreateBound (apex, top), subcategories, "Elevation Swing");
		}
	}
	/// <summary>
	/// Draws the leaf outline in plan, then an arrow in plan and in elevation. The arrow is at most
	/// 300 long or half the leaf width, and is centred on the leaf. For example, with left 0, right
	/// 400 and direction -1, the arrow runs from 300 to 100.
	/// </summary>
	static void DrawSlidingSwing (Document familyDoc, DoorFrameModel model, Dictionary<string, Category> subcategories, SketchPlane planPlane, double left, double right, double face, int direction)
	{
		Func<double, double> toInternal = global::App.Commands.UnitConversion.ToInternalMillimeters;
		double thickness = model.GetLeafThickness (), back = face - thickness;
		var corners = new[]
		{
			new XYZ (toInternal (left), toInternal (back), 0),
			new XYZ (toInternal (right), toInternal (back), 0),
			new XYZ (toInternal (right), toInternal (face), 0),
			new XYZ (toInternal (left), toInternal (face), 0)
		};
		if (!hidePlanOutline)
			for (int i = 0; i < 4; i++)
				AddSymbolicLine (familyDoc, planPlane, Line.CreateBound (corners [i], corners [(i + 1) % 4]), subcategories, "Plan Swing");
		double middle = (left + right) / 2, arrowLength = Math.Min (300, (right - left) / 2);
		double arrowBase = Math.Max (face, DoorLayout.ComputeWallExtent (model.Sizes, model.DefaultWallThickness));
		// The plan arrow sits 60 beyond the further of the leaf face and the wall extent.
		DrawArrow (familyDoc, planPlane, subcategories, "Plan Swing", p => new XYZ (toInternal (p [0]), toInternal (arrowBase + 60 + p [1]), 0), middle - direction * arrowLength / 2, direction, arrowLength);
		var elevationPlane = ElevationPlane (familyDoc, face);
		double elevation = (model.GetMinimumMargin () + model.Sizes.Height) / 2;
		// The elevation arrow is drawn at mid-height between the minimum margin and the door
		// height.
		DrawArrow (familyDoc, elevationPlane, subcategories, "Elevation Swing", p => new XYZ (toInternal (p [0]), toInternal (face), toInternal (elevation + p [1])), middle - direction * arrowLength / 2, direction, arrowLength);
	}
	/// <summary>
	/// The plan outline is drawn whatever hidePlanOutline holds. The elevation arrow maps its first
	/// coordinate to z and the second to x, giving a 300 mm upward arrow from 150 below mid-height
	/// at the leaf's centre.
	/// </summary>
	static void DrawRollSwing (Document familyDoc, DoorFrameModel model, Dictionary<string, Category> subcategories, SketchPlane planPlane, double left, double right, double face)
	{
		Func<double, double> toInternal = global::App.Commands.UnitConversion.ToInternalMillimeters;
		double back = face - model.GetLeafThickness ();
		var corners = new[]
		{
			new XYZ (toInternal (left), toInternal (back), 0),
			new XYZ (toInternal (right), toInternal (back), 0),
			new XYZ (toInternal (right), toInternal (face), 0),
			new XYZ (toInternal (left), toInternal (face), 0)
		};
		for (int i = 0; i < 4; i++)
			AddSymbolicLine (familyDoc, planPlane, Line.CreateBound (corners [i], corners [(i + 1) % 4]), subcategories, "Plan Swing");
		double middle = (left + right) / 2;
		double elevation = (model.GetMinimumMargin () + model.Sizes.Height) / 2;
		DrawArrow (familyDoc, ElevationPlane (familyDoc, face), subcategories, "Elevation Swing", p => new XYZ (toInternal (middle + p [1]), toInternal (face), toInternal (p [0])), elevation - 150, 1, 300);
	}
	/// <summary>
	/// The pivot lies at sweep.Offset; outer and inner are the leaf lengths from the pivot to the
	/// end and to the start. diagonal is cos 45°. For example, with pivot 200 and end 900, the
	/// outer arc runs from (900, hinge) to (200, hinge + 700) through (695, hinge + 495).
	/// </summary>
	static void DrawPivotSwing (Document familyDoc, DoorFrameModel model, Dictionary<string, Category> subcategories, SketchPlane planPlane, DoorLayout.LeafSweep sweep, double face)
	{
		Func<double, double> toInternal = global::App.Commands.UnitConversion.ToInternalMillimeters;
		double pivot = sweep.Offset, outer = Math.Abs (sweep.EndCoord - pivot), inner = Math.Abs (pivot - sweep.StartCoord), diagonal = Math.Sqrt (.5);
		int direction = Math.Sign (sweep.EndCoord - sweep.StartCoord);
		double hinge = DoorLayout.ComputeWallExtent (model.Sizes, model.DefaultWallThickness);
		if (!hidePlanOutline)
			AddSymbolicLine (familyDoc, planPlane, Line.CreateBound (new XYZ (toInternal (pivot), toInternal (hinge - inner), 0), new XYZ (toInternal (pivot), toInternal (hinge + outer), 0)), subcategories, "Plan Swing");
		AddSymbolicLine (familyDoc, planPlane, Arc.Create (new XYZ (toInternal (sweep.EndCoord), toInternal (hinge), 0), new XYZ (toInternal (pivot), toInternal (hinge + outer), 0), new XYZ (toInternal (pivot + direction * outer * diagonal), toInternal (hinge + outer * diagonal), 0)), subcategories, "Swing Arc");
		// An inner arc is drawn only when the inner part is longer than 50.
		if (inner > 50)
			AddSymbolicLine (familyDoc, planPlane, Arc.Create (new XYZ (toInternal (sweep.StartCoord), toInternal (hinge), 0), new XYZ (toInternal (pivot), toInternal (hinge - inner), 0), new XYZ (toInternal (pivot - direction * inner * diagonal), toInternal (hinge - inner * diagonal), 0)), subcategories, "Swing Arc");
		var elevationPlane = ElevationPlane (familyDoc, face);
		double bottom = model.GetMinimumMargin (), top = model.Sizes.Height, middle = (bottom + top) / 2;
		// The V for the far edge is always drawn; the start edge gets one only when the inner part
		// is longer than 200. Both Vs have their apex at the pivot at mid-height.
		foreach (double edge in inner > 200 ? new double[]
		{
			sweep.EndCoord,
			sweep.StartCoord
		} : new double[]
		{
			sweep.EndCoord
		})
		{
			AddSymbolicLine (familyDoc, elevationPlane, Line.CreateBound (new XYZ (toInternal (edge), toInternal (face), toInternal (bottom)), new XYZ (toInternal (pivot), toInternal (face), toInternal (middle))), subcategories, "Elevation Swing");
			AddSymbolicLine (familyDoc, elevationPlane, Line.CreateBound (new XYZ (toInternal (pivot), toInternal (face), toInternal (middle)), new XYZ (toInternal (edge), toInternal (face), toInternal (top))), subcategories, "Elevation Swing");
		}
	}
	/// <summary>
	/// Draws posts 80 wide centred 50 outside each opening edge, extruding from the front wall face
	/// by the architrave offset plus the leaf plus 20. For example, width 1000 gives posts from x
	/// 510 to 590 and -590 to -510. A 300-tall head box spans both posts, at least 300 deep.
	/// </summary>
	static void DrawRollerFrame (Document familyDoc, DoorFrameModel model, Dictionary<string, Category> subcategories)
	{
		double width = model.Sizes.Width, height = model.Sizes.Height, wall = model.DefaultWallThickness, postX = width / 2 + 50, postWidth = 80, depth = DoorLayout.ArchitraveOffset (model.Sizes) + model.GetLeafThickness () + 20;
		foreach (int side in new[]
		{
			-1,
			1
		})
			AddBox (familyDoc, ElevationPlane (familyDoc, wall / 2), side * postX - postWidth / 2, side * postX + postWidth / 2, 0, height, depth, subcategories, "Frame/Mullion");
		AddBox (familyDoc, ElevationPlane (familyDoc, wall / 2), -postX - postWidth / 2, postX + postWidth / 2, height, height + 300, Math.Max (depth, 300), subcategories, "Frame/Mullion");
	}
	/// <summary>
	/// The drum's radius is half the door width. Two 90° glass walls, 20 thick, are centred on
	/// angles 0 and π, each a closed loop of outer arc, radial line, inner arc and radial line. A
	/// single three-point arc cannot close, so both the 150-thick roof disc and the plan circle are
	/// made from two half arcs.
	/// </summary>
	static void DrawRevolvingDrum (Document familyDoc, DoorFrameModel model, Dictionary<string, Category> subcategories)
	{
		Func<double, double> toInternal = global::App.Commands.UnitConversion.ToInternalMillimeters;
		double radius = model.Sizes.Width / 2, height = model.Sizes.Height;
		Func<double, double, XYZ> polar = (distance, angle) => new XYZ (toInternal (distance * Math.Cos (angle)), toInternal (distance * Math.Sin (angle)), 0);
		var floorPlane = SketchPlane.Create (familyDoc, Plane.CreateByNormalAndOrigin (XYZ.BasisZ, XYZ.Zero));
		foreach (double midAngle in new double[]
		{
			0,
			Math.PI
		})
		{
			double startAngle = midAngle - Math.PI / 4, endAngle = midAngle + Math.PI / 4;
			var loop = new CurveArray ();
			// Arc.Create takes two end points and a point on the arc; the mid angle makes the arc
			// bulge outwards.
			loop.Append (Arc.Create (polar (radius + 20, startAngle), polar (radius + 20, endAngle), polar (radius + 20, midAngle)));
			loop.Append (Line.CreateBound (polar (radius + 20, endAngle), polar (radius, endAngle)));
			loop.Append (Arc.Create (polar (radius, endAngle), polar (radius, startAngle), polar (radius, midAngle)));
			loop.Append (Line.CreateBound (polar (radius, startAngle), polar (radius + 20, startAngle)));
			var profile = new CurveArrArray ();
			profile.Append (loop);
			if (!skipSolids)
			{
				var drumWall = familyDoc.FamilyCreate.NewExtrusion (true, profile, floorPlane, toInternal (height));
				if (subcategories.TryGetValue ("Glass", out var glass))
					drumWall.Subcategory = glass;
			}
		}
		var roofPlane = SketchPlane.Create (familyDoc, Plane.CreateByNormalAndOrigin (XYZ.BasisZ, new XYZ (0, 0, toInternal (height))));
		var lift = new XYZ (0, 0, toInternal (height));
		var rim = new CurveArray ();
		rim.Append (Arc.Create (polar (radius + 20, 0) + lift, polar (radius + 20, Math.PI) + lift, polar (radius + 20, Math.PI / 2) + lift));
		rim.Append (Arc.Create (polar (radius + 20, Math.PI) + lift, polar (radius + 20, 0) + lift, polar (radius + 20, -Math.PI / 2) + lift));
		var roofProfile = new CurveArrArray ();
		roofProfile.Append (rim);
		if (!skipSolids)
		{
			var roof = familyDoc.FamilyCreate.NewExtrusion (true, roofProfile, roofPlane, toInternal (150));
			if (subcategories.TryGetValue ("Frame/Mullion", out var frame))
				roof.Subcategory = frame;
		}
		AddSymbolicLine (familyDoc, floorPlane, Arc.Create (polar (radius, 0), polar (radius, Math.PI), polar (radius, Math.PI / 2)), subcategories, "Swing Arc");
		AddSymbolicLine (familyDoc, floorPlane, Arc.Create (polar (radius, Math.PI), polar (radius, 0), polar (radius, -Math.PI / 2)), subcategories, "Swing Arc");
		global::WindowGeometry.Log.Info (string.Format (CultureInfo.InvariantCulture, "Fast Door: revolving drum {0:0} mm across, {1:0} high", 2 * radius, height));
	}
	/// <summary>
	/// Makes a void extrusion (the false argument) through the pocket slot, then regenerates so the
	/// void has geometry before any cut check. The void cuts only the first wall found. It checks
	/// for an existing cut, then tries to add one, and logs the outcome with the wall's x range.
	/// </summary>
	static void AddPocketVoid (Document familyDoc, double xMin, double xMax, double yMin, double yMax, double zMin, double zMax)
	{
		if (skipSolids)
			return;
		var plane = ElevationPlane (familyDoc, yMin);
		var profile = new CurveArrArray ();
		// The plane origin's y is already in internal units, which is what Rectangle expects; x
		// and z are still in millimetres.
		profile.Append (Rectangle (plane.GetPlane ().Origin.Y, xMin, xMax, zMin, zMax));
		var pocketVoid = familyDoc.FamilyCreate.NewExtrusion (false, profile, plane, global::App.Commands.UnitConversion.ToInternalMillimeters (yMax - yMin));
		familyDoc.Regenerate ();
		string hostReport;
		var hostWall = new FilteredElementCollector (familyDoc).OfClass (typeof (Wall)).Cast<Wall> ().FirstOrDefault ();
		if (hostWall == null)
			hostReport = "no host wall in the family";
		else
		{
			var notes = new List<string> ();
			try
			{
				if (SolidSolidCutUtils.CutExistsBetweenElements (pocketVoid, hostWall, out var voidCutsWall))
					notes.Add ("cut already");
				else if (SolidSolidCutUtils.CanElementCutElement (pocketVoid, hostWall, out var reason))
				{
					SolidSolidCutUtils.AddCutBetweenSolids (familyDoc, hostWall, pocketVoid);
					notes.Add ("Cut Geometry added");
				}
				else
					notes.Add ("Cut Geometry refused (" + reason + ")");
			}
			catch (Exception cutError) when (cutError is not OutOfMemoryException)
			{
				notes.Add ("Cut Geometry failed (" + cutError.Message + ")");
			}
			// A null view gives the wall's model bounding box.
			var box = hostWall.get_BoundingBox (null);
			notes.Add (box == null ? "host box unknown" : string.Format (CultureInfo.InvariantCulture, "host wall x {0:0} .. {1:0} mm", global::App.Commands.UnitConversion.FromInternalMillimeters (box.Min.X), global::App.Commands.UnitConversion.FromInternalMillimeters (box.Max.X)));
			hostReport = String.Join ("; ", notes);
		}
		var culture = CultureInfo.InvariantCulture;
		string format = "Fast Door: pocket void x {0:0} .. {1:0}, y {2:0} .. {3:0}, z {4:0} .. {5:0} mm; host wall {6}";
		global::WindowGeometry.Log.Info (string.Format (culture, format, xMin, xMax, yMin, yMax, zMin, zMax, hostReport));
	}
	static void DrawArrow (Document familyDoc, SketchPlane plane, Dictionary<string, Category> subcategories, string subcategory, Func<double[], XYZ> toPoint, double start, int direction, double length)
	{
		double tip = start + direction * length;
		AddSymbolicLine (familyDoc, plane, Line.CreateBound (toPoint (new double[] { start, 0 }), toPoint (new double[] { tip, 0 })), subcategories, subcategory, false);
		AddSymbolicLine (familyDoc, plane, Line.CreateBound (toPoint (new double[] { tip, 0 }), toPoint (new double[] { tip - direction * 60, 40 })), subcategories, subcategory, false);
		AddSymbolicLine (familyDoc, plane, Line.CreateBound (toPoint (new double[] { tip, 0 }), toPoint (new double[] { tip - direction * 60, -40 })), subcategories, subcategory, false);
	}
	/// <summary>
	/// Makes a vertical plane with normal +y at y = offset millimetres. Extrusions on it grow
	/// towards +y.
	/// </summary>
	static SketchPlane ElevationPlane (Document familyDoc, double offset)
	{
		return SketchPlane.Create (familyDoc, Plane.CreateByNormalAndOrigin (XYZ.BasisY, new XYZ (0, global::App.Commands.UnitConversion.ToInternalMillimeters (offset), 0)));
	}
	/// <summary>
	/// Extrudes an x/z rectangle from the plane by depth along +y, with an optional opening loop
	/// cut through it, and records the new solid's id. Trim is hidden only at coarse detail.
	/// Hardware is hidden at coarse and medium detail and in plan, top/bottom, front/back and
	/// left/right views. Panel, glass and louver are hidden in plan and top/bottom views.
	/// </summary>
	static void AddBox (Document familyDoc, SketchPlane plane, double xMin, double xMax, double zMin, double zMax, double depth, Dictionary<string, Category> subcategories, string subcategory, double[] opening = null)
	{
		if (skipSolids)
			return;
		Func<double, double> toInternal = global::App.Commands.UnitConversion.ToInternalMillimeters;
		double y = plane.GetPlane ().Origin.Y;
		var profile = new CurveArrArray ();
		profile.Append (Rectangle (y, xMin, xMax, zMin, zMax));
		if (opening != null)
			profile.Append (Rectangle (y, opening [0], opening [1], opening [2], opening [3]));
		var solid = familyDoc.FamilyCreate.NewExtrusion (true, profile, plane, toInternal (depth));
		createdSolids.Add (solid.Id);
		if (subcategories.TryGetValue (subcategory, out var category))
			solid.Subcategory = category;
		if (subcategory == "Trim" || subcategory == "Hardware")
			solid.SetVisibility (new FamilyElementVisibility (FamilyElementVisibilityType.Model)
			{
				IsShownInPlanRCPCut = subcategory == "Trim",
				IsShownInTopBottom = subcategory == "Trim",
				IsShownInFrontBack = subcategory == "Trim",
				IsShownInLeftRight = subcategory == "Trim",
				IsShownInCoarse = false,
				IsShownInMedium = subcategory == "Trim"
			});
		else if (subcategory == "Panel" || subcategory == "Glass" || subcategory == "Louver")
		{
			var visibility = new FamilyElementVisibility (FamilyElementVisibilityType.Model)
			{
				IsShownInPlanRCPCut = false,
				IsShownInTopBottom = false,
				IsShownInFrontBack = subcategory != "Hardware",
				IsShownInLeftRight = subcategory != "Hardware"
			};
			solid.SetVisibility (visibility);
		}
	}
	/// <summary>
	/// Builds a closed four-sided loop at constant y, from bottom left through bottom right and top
	/// right to top left. y is given in internal units; x and z are in millimetres.
	/// </summary>
	static CurveArray Rectangle (double y, double xMin, double xMax, double zMin, double zMax)
	{
		Func<double, double> toInternal = global::App.Commands.UnitConversion.ToInternalMillimeters;
		var bottomLeft = new XYZ (toInternal (xMin), y, toInternal (zMin));
		var bottomRight = new XYZ (toInternal (xMax), y, toInternal (zMin));
		var topRight = new XYZ (toInternal (xMax), y, toInternal (zMax));
		var topLeft = new XYZ (toInternal (xMin), y, toInternal (zMax));
		var loop = new CurveArray ();
		loop.Append (Line.CreateBound (bottomLeft, bottomRight));
		loop.Append (Line.CreateBound (bottomRight, topRight));
		loop.Append (Line.CreateBound (topRight, topLeft));
		loop.Append (Line.CreateBound (topLeft, bottomLeft));
		return loop;
	}
	/// <summary>
	/// The line takes the subcategory's projection style when that subcategory exists; otherwise it
	/// stays in the family's default style. With hideInCoarse it is hidden at coarse detail.
	/// </summary>
	static void AddSymbolicLine (Document familyDoc, SketchPlane plane, Autodesk.Revit.DB.Curve curve, Dictionary<string, Category> subcategories, string subcategory, bool hideInCoarse = false)
	{
		if (skipSymbolicLines)
			return;
		var line = familyDoc.FamilyCreate.NewSymbolicCurve (curve, plane);
		if (subcategories.TryGetValue (subcategory, out var category))
			line.Subcategory = category.GetGraphicsStyle (GraphicsStyleType.Projection);
		if (hideInCoarse)
			line.SetVisibility (new FamilyElementVisibility (FamilyElementVisibilityType.ViewSpecific)
			{
				IsShownInCoarse = false
			});
	}
	/// <summary>
	/// Returns the family category's subcategories keyed case-insensitively, adding any of the
	/// eight standard names that are missing. A subcategory that cannot be made is only logged and
	/// left out, so callers use TryGetValue and leave such elements in the default style. With no
	/// family category, the result is empty.
	/// </summary>
	static Dictionary<string, Category> GetSubcategories (Document familyDoc)
	{
		var familyCategory = familyDoc.OwnerFamily.FamilyCategory;
		var result = new Dictionary<string, Category> (StringComparer.OrdinalIgnoreCase);
		if (familyCategory == null)
			return result;
		foreach (Category subcategory in familyCategory.SubCategories)
			result [subcategory.Name] = subcategory;
		foreach (string name in new[]
		{
			"Frame/Mullion",
			"Panel",
			"Glass",
			"Louver",
			"Hardware",
			"Trim",
			"Plan Swing",
			"Elevation Swing"
		})
			if (!result.ContainsKey (name))
				try
				{
					result [name] = familyDoc.Settings.Categories.NewSubcategory (familyCategory, name);
				}
				catch (Autodesk.Revit.Exceptions.ApplicationException error)
				{
					global::WindowGeometry.Log.Warn ("Fast Door: subcategory '" + name + "' not made: " + error.Message);
				}
		if (!result.ContainsKey ("Swing Arc"))
		{
			// "Swing Arc" is created through DoorFamilyBuilder3 and is added only when that call
			// returns a subcategory.
			var swingArc = DoorFamilyBuilder3.GetOrCreateSubcategory (familyDoc, "Swing Arc", true);
			if (swingArc != null)
				result ["Swing Arc"] = swingArc;
		}
		return result;
	}
}
