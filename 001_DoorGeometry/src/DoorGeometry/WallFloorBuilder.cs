/*
 * Turns wall and floor orders into Revit elements. BuildWalls loads FitSettings and
 * WallFitOptions, then for each WallLine either moves an existing wall through ApplyWall or makes
 * a new one through CreateWall. BuildFloors picks one source floor type and, for each shape, gets
 * a fitted type from FloorTypeForThickness and creates a floor. Each element gets its own
 * transaction with a FailureHandler attached, and all of them run inside one TransactionGroup. A
 * Revit or UtilityException for one element becomes a message line instead of stopping the loop,
 * so the outcome holds one id (null when not made) and one message per input, in input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Accounts;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuateRix.Revit;
using TormeTia.Revit.Infrastructure;
using TrimMep;
using WindowGeometry;

namespace DoorGeometry {
  internal static class WallFloorBuilder {
    /// <summary>
    /// Moves and resizes a wall to a <see cref="WallLine"/>, switching it to a type of the
    /// target thickness when its width differs.
    /// </summary>
    static string ApplyWall(Document doc, Wall w, WallLine order, FitSettings f, WallFitOptions plan) {
      // In imperial documents the inch rounding step is turned into millimetres (0.5 in becomes
      // 12.7 mm), the thickness is snapped to that step in millimetres, and the result is
      // converted back to internal units.
      bool inch = UnitConversion.IsImperialDocument(doc);
      double roundMm = inch ? f.FastWallThicknessRoundInches * 25.4 : f.FastWallThicknessRoundMm;
      double target = UnitConversion.ToInternalMillimeters(FamilyNameLookup.Snap(UnitConversion.FromInternalMillimeters(order.Thickness), roundMm));
      var trial = new FailureHandler("QuateRix walls");
      trial.CanUnjoin = true;
      string wtName;
      using (var t = new Transaction(doc, "TormeTia: QuateRix wall moved")) {
        trial.Attach(t);
        t.Start();

        // The type changes only when the width is off by more than 0.5 mm, so a 200.3 mm wall with
        // a 200 mm target keeps its type.
        if (Math.Abs(w.Width - target) > UnitConversion.ToInternalMillimeters(0.5)) {
          var baseType = FamilyNameLookup.FindWallType(doc, plan.SourceType);
          w.WallType = FamilyNameLookup.GetOrCreateWallType(doc, baseType, plan.TypeNameFor(UnitConversion.FromInternalMillimeters(target), inch), target, out _);
        }

        // The type name is read inside the transaction because both messages after it use it.
        wtName = w.WallType.Name;
        var level = (Level)doc.GetElement(w.LevelId);
        // Room bounding and joins at both ends are switched off, with their old states remembered,
        // and the document is regenerated so the curve is replaced while the wall has no end
        // joins.
        var roomBounding = w.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
        // A missing room-bounding parameter counts as 0; the restore further down is skipped for
        // it by the null check anyway.
        var oldRoomBounding = roomBounding == null ? 0 : roomBounding.AsInteger();
        roomBounding?.Set(0);
        var allow = new[] { WallUtils.IsWallJoinAllowedAtEnd(w, 0), WallUtils.IsWallJoinAllowedAtEnd(w, 1) };
        WallUtils.DisallowWallJoinAtEnd(w, 0);
        WallUtils.DisallowWallJoinAtEnd(w, 1);
        doc.Regenerate();

        ((LocationCurve)w.Location).Curve = Line.CreateBound(
          new XYZ(order.A.X, order.A.Y, level.Elevation),
          new XYZ(order.B.X, order.B.Y, level.Elevation));

        // With a 10 mm snap, a bottom 8 mm above the level gives a base offset of 0, while one 12
        // mm above keeps the 12 mm offset.
        var snap = UnitConversion.ToInternalMillimeters(f.FastWallSnapLevelMm);
        var bottomOffset = order.Bottom - level.Elevation;
        if (Math.Abs(bottomOffset) <= snap) bottomOffset = 0;
        w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.Set(bottomOffset);

        // WALL_HEIGHT_TYPE holds the top constraint level; when it does not resolve to a level,
        // the height is set directly, e.g. top 3000 mm over a level at 0 with no base offset gives
        // 3000 mm.
        var topLevel = doc.GetElement(w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId()
          ?? ElementId.InvalidElementId) as Level;
        if (topLevel != null) {
          var topOffset = order.Top - topLevel.Elevation;
          w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.Set(Math.Abs(topOffset) <= snap ? 0 : topOffset);
        }
        else {
          w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.Set(order.Top - (level.Elevation + bottomOffset));
        }
        doc.Regenerate();
        // Joins come back only at the ends that allowed them before the move.
        for (var i = 0; i < 2; i++)
          if (allow[i]) WallUtils.AllowWallJoinAtEnd(w, i);
        roomBounding?.Set(oldRoomBounding);

        if (!String.IsNullOrEmpty(order.Comment)) w.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(order.Comment);
        // A refused commit throws, and BuildWalls turns that into a "not made" line.
        if (t.Commit() != TransactionStatus.Committed)
          throw new UtilityException("Revit refused the change" + (trial.LastError != null ? ": " + trial.LastError : "."));
      }
      // The log gets the full endpoints in millimetres; the caller gets a shorter line with the
      // length.
      var result = $"QuateRix walls: wall {RevitHelpers.GetIdValue(w.Id)} moved to ({UnitConversion.FromInternalMillimeters(order.A.X):0}, {UnitConversion.FromInternalMillimeters(order.A.Y):0}) - ({UnitConversion.FromInternalMillimeters(order.B.X):0}, {UnitConversion.FromInternalMillimeters(order.B.Y):0}), type '{wtName}'";
      Log.Info(result);
      return $"wall {RevitHelpers.GetIdValue(w.Id)} moved / resized, '{wtName}', {LengthUnits.FormatMetres(order.A.DistanceTo(order.B))}";
    }

    /// <summary>
    /// Creates a wall on a <see cref="WallLine"/> (Fast Wall's and QuateRix's): a Basic Wall of the
    /// rounded thickness (Settings > Wall), base on the level under its bottom, top on the level
    /// above, both offsets from the line and snapped to the levels within the snap distance.
    /// </summary>
    internal static Wall CreateWall(Document doc, WallLine order, FitSettings f, WallFitOptions plan, out string note) {
      bool inch = UnitConversion.IsImperialDocument(doc);
      double roundMm = inch ? f.FastWallThicknessRoundInches * 25.4 : f.FastWallThicknessRoundMm;
      double target = UnitConversion.ToInternalMillimeters(FamilyNameLookup.Snap(UnitConversion.FromInternalMillimeters(order.Thickness), roundMm));
      var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
      // The base level is the one named in the settings, else one found by elevation at the bottom
      // raised by the snap distance.
      var level = levels.FirstOrDefault(l => l.Name == f.FastWallBaseLevel) ?? LevelFinder.FindLevelByElevation(doc, order.Bottom + UnitConversion.ToInternalMillimeters(f.FastWallSnapLevelMm));
      // "Unconnected" leaves the top free; an empty name means the level above the base.
      var topLevel = f.FastWallTopLevel == "Unconnected" ? null
        : levels.FirstOrDefault(l => l.Name == f.FastWallTopLevel) ?? levels.FirstOrDefault(l => l.Elevation > level.Elevation + LevelFinder.ElevationTolerance);
      var snap = UnitConversion.ToInternalMillimeters(f.FastWallSnapLevelMm);
      // Same snapping as when moving a wall: an offset within the snap distance of the level
      // becomes 0.
      var bottomOffset = order.Bottom - level.Elevation;
      if (Math.Abs(bottomOffset) <= snap) bottomOffset = 0;
      var trial = new FailureHandler("Walls");
      Wall wall;
      using (var t = new Transaction(doc, "TormeTia: wall")) {
        trial.Attach(t);
        t.Start();
        var baseType = FamilyNameLookup.FindWallType(doc, plan.SourceType);
        // The note stays empty for Fixed mode and is otherwise replaced by GetOrCreateWallType's
        // note.
        note = "";
        // Fixed keeps the chosen type as it is; otherwise a type of the measured thickness.
        var type = f.FastWallTypeMode == "Fixed" ? baseType
          : FamilyNameLookup.GetOrCreateWallType(doc, baseType, plan.TypeNameFor(UnitConversion.FromInternalMillimeters(target), inch), target, out note);
        // The height runs from the base level plus offset, e.g. bottom 50 mm above the level with
        // a 10 mm snap and top 3000 mm gives 2950 mm.
        var height = order.Top - (level.Elevation + bottomOffset);
        wall = Wall.Create(doc, Line.CreateBound(new XYZ(order.A.X, order.A.Y, level.Elevation), new XYZ(order.B.X, order.B.Y, level.Elevation)),
          type.Id, level.Id, height, bottomOffset, false, f.FastWallStructural);
        // The top constraint is set after creation, and its offset is snapped to the top level the
        // same way.
        if (topLevel != null) {
          var topOffset = order.Top - topLevel.Elevation;
          wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(topLevel.Id);
          wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.Set(Math.Abs(topOffset) <= snap ? 0 : topOffset);
        }
        // A comment on the line wins over the default comment from the settings.
        var comment = !String.IsNullOrEmpty(order.Comment) ? order.Comment : f.FastWallComments;
        if (!String.IsNullOrEmpty(comment)) wall.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(comment);
        if (t.Commit() != TransactionStatus.Committed)
          throw new UtilityException("Revit refused the wall" + (trial.LastError != null ? ": " + trial.LastError : "."));
      }
      return wall;
    }

    /// <summary>
    /// Builds an order's walls, each in its own transaction inside one transaction group: a line
    /// with an existing wall's id moves and resizes that wall, the others are new walls.
    /// </summary>
    public static BuildOutcome BuildWalls(UIDocument ui, WallOrder order) {
      License.RequireLicense();
      var doc = ui.Document;
      var f = FitSettings.Load();
      var plan = WallFitOptions.FromSettings(f);
      // A wall type named in the order replaces the source type from the settings for every line.
      if (order.WallType != null) plan.SourceType = order.WallType;
      var outcome = new BuildOutcome();
      Log.Info($"QuateRix walls: {order.Walls.Count} wall(s), source type '{plan.SourceType}'");
      using (var group = new TransactionGroup(doc, "TormeTia: QuateRix walls")) {
        group.Start();
        for (var i = 0; i < order.Walls.Count; i++) {
          var line = order.Walls[i];
          ElementId created = null;
          string message;
          try {
            // A positive Existing id means move that wall; an id that is not a wall throws and is
            // reported like any other failure.
            if (line.Existing > 0) {
              var existing = doc.GetElement(RevitHelpers.ToElementId(line.Existing)) as Wall
                ?? throw new UtilityException($"element {line.Existing} is not a wall.");
              message = ApplyWall(doc, existing, line, f, plan);
              created = existing.Id;
            }
            else {
              var wall = CreateWall(doc, line, f, plan, out var note);
              created = wall.Id;
              message = $"wall {i + 1}: '{wall.WallType.Name}'{note}, {LengthUnits.FormatMetres(line.A.DistanceTo(line.B))}";
            }
          }
          catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException || ex is UtilityException) {
            message = $"wall {i + 1}: not made: {ex.Message}";
          }
          // created stays null on failure so Ids and Lines stay aligned with the input lines.
          outcome.Ids.Add(created);
          outcome.Lines.Add(message);
        }
        // Assimilate merges the committed transactions into one undo step.
        group.Assimilate();
      }
      Log.Info("QuateRix walls: " + String.Join(" | ", outcome.Lines));
      return outcome;
    }

    /// <summary>
    /// Builds an order's floors from one floor type, each floor in its own transaction
    /// inside one transaction group.
    /// </summary>
    public static BuildOutcome BuildFloors(UIDocument ui, FloorOrder order) {
      License.RequireLicense();
      var doc = ui.Document;
      var f = FitSettings.Load();
      var floorTypes = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>()
        .Where(t => !t.IsFoundationSlab).ToList();
      // Without a name, the default floor type is used, else the first non-foundation type with
      // layers; with a name, the first non-foundation type whose name contains it ignoring case,
      // so "conc" matches "Concrete 200".
      var sourceType = order.FloorType == null
        ? doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.FloorType)) as FloorType
          ?? floorTypes.FirstOrDefault(t => t.GetCompoundStructure() != null)
          ?? throw new UtilityException("The project has no floor type.")
        : floorTypes.FirstOrDefault(t => t.Name.IndexOf(order.FloorType, StringComparison.OrdinalIgnoreCase) >= 0)
          ?? throw new UtilityException($"No floor type named like '{order.FloorType}'.");
      var plan = WallFitOptions.FromSettings(f);
      // Fitted floor type names come from the same naming options as walls, with the prefix set to
      // Floor.
      plan.NamePrefix = "Floor";
      var inch = UnitConversion.IsImperialDocument(doc);

      var outcome = new BuildOutcome();
      Log.Info($"QuateRix floors: {order.Floors.Count} floor(s), source type '{sourceType.Name}'");
      using (var group = new TransactionGroup(doc, "TormeTia: QuateRix floors")) {
        group.Start();
        for (var i = 0; i < order.Floors.Count; i++) {
          var shape = order.Floors[i];
          var trial = new FailureHandler("QuateRix floors");
          ElementId created = null;
          string message;
          using (var tx = new Transaction(doc, "TormeTia: QuateRix floor")) {
            trial.Attach(tx);
            tx.Start();
            try {
              // The thickness is rounded to whole millimetres, so 199.6 becomes 200 for both the
              // type name and the layer width.
              var target = Math.Round(UnitConversion.FromInternalMillimeters(shape.Thickness));
              var fitted = FloorTypeForThickness(doc, sourceType, plan.TypeNameFor(target, inch), UnitConversion.ToInternalMillimeters(target));
              // The level is looked up from the top elevation; the profile is drawn at that level
              // and the floor is then raised to the top by SetElevation.
              var level = LevelFinder.FindLevelByElevation(doc, shape.Top);
              var profile = new CurveLoop();
              for (var v = 0; v < shape.Boundary.Count; v++) {
                var p0 = shape.Boundary[v];
                // The modulo closes the loop: with four points the last edge runs from point 3
                // back to point 0.
                var p1 = shape.Boundary[(v + 1) % shape.Boundary.Count];
                profile.Append(Line.CreateBound(new XYZ(p0.X, p0.Y, level.Elevation), new XYZ(p1.X, p1.Y, level.Elevation)));
              }
              var floor = Floor.Create(doc, new List<CurveLoop> { profile }, fitted.Id, level.Id);
              // Regeneration comes before the height-above-level parameter is set on the new
              // floor.
              doc.Regenerate();
              SurfaceBuilder.SetElevation(doc, floor, shape.Top, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
              // A null comment writes an empty string.
              floor.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(shape.Comment ?? "");
              created = floor.Id;
              message = $"floor {i + 1}: '{fitted.Name}' on '{level.Name}', top {LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(shape.Top), "0")}";
              // Unlike walls, a refused commit is reported here rather than thrown.
              if (tx.Commit() != TransactionStatus.Committed) {
                created = null;
                message = $"floor {i + 1}: not made: Revit refused it{(trial.LastError == null ? "" : ": " + trial.LastError)}";
              }
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException || ex is UtilityException) {
              // Rollback runs only while the transaction is still started, since a failed commit
              // may already have ended it.
              if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
              created = null;
              message = $"floor {i + 1}: not made: {ex.Message}";
            }
          }
          outcome.Ids.Add(created);
          outcome.Lines.Add(message);
        }
        group.Assimilate();
      }
      Log.Info("QuateRix floors: " + String.Join(" | ", outcome.Lines));
      return outcome;
    }

    /// <summary>
    /// The floor type called <paramref name="name"/> (or a numbered variant of it) that is
    /// <paramref name="mm"/> thick, duplicated from <paramref name="source"/> when none exists.
    /// </summary>
    static FloorType FloorTypeForThickness(Document doc, FloorType source, string name, double mm) {
      var existing = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().ToList();
      var epsilon = UnitConversion.ToInternalMillimeters(0.5);
      var candidate = name;
      // Names are tried as given, then with " (2)", " (3)" and so on; a type of matching width
      // within 0.5 mm is reused, and the first unused name becomes the new type's name, e.g.
      // "Floor 200" existing at 180 mm leads to "Floor 200 (2)".
      for (var attempt = 2; ; attempt++) {
        var found = existing.FirstOrDefault(t => t.Name == candidate);
        if (found == null) break;
        if (found.GetCompoundStructure() is CompoundStructure structure && Math.Abs(structure.GetWidth() - mm) <= epsilon)
          return found;
        candidate = name + " (" + attempt + ")";
      }
      // A source without layers cannot be resized by layer, so the first non-foundation type with
      // layers is used instead.
      if (source.GetCompoundStructure() == null)
        source = existing.FirstOrDefault(t => !t.IsFoundationSlab && t.GetCompoundStructure() != null)
          ?? throw new UtilityException("The project has no floor type with layers to start from.");
      var fitted = (FloorType)source.Duplicate(candidate);
      var cs = fitted.GetCompoundStructure();
      var layers = cs.GetLayers();
      // The carrier layer is a Structure layer if there is one, the widest among those, else the
      // widest layer.
      var carrier = Enumerable.Range(0, layers.Count)
        .OrderByDescending(i => layers[i].Function == MaterialFunctionAssignment.Structure ? 1 : 0)
        .ThenByDescending(i => layers[i].Width).First();
      var others = Enumerable.Range(0, layers.Count)
        .Where(i => i != carrier)
        .Sum(i => layers[i].Width);
      // The carrier takes the remainder so the total equals the target, e.g. 200 mm with 50 mm in
      // other layers gives a 150 mm carrier; below 1 mm left, one layer of the carrier's material
      // takes the whole thickness.
      if (mm - others >= UnitConversion.ToInternalMillimeters(1))
        cs.SetLayerWidth(carrier, mm - others);
      else
        cs = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, mm, layers[carrier].MaterialId);
      fitted.SetCompoundStructure(cs);
      return fitted;
    }
  }
}
