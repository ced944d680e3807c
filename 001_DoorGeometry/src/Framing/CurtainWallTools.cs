using System.Linq;

namespace Framing;

internal static class CurtainWallTools
{
  public static string LastMessage;

  // Makes the curtain wall of the grid on the level, from the start point along the
  // direction: its type (named for its edge mullions), a grid line at each inner column and
  // row boundary with the mullions its label names (the type of the section's profile family,
  // from profileTypes, which CurtainProfiles.ResolveProfileTypes gives before the transaction),
  // the panel of each cell's kind (a loaded curtain door or window family of the kind, else
  // glass) and no mullion across a door's foot; types with a Handle_Height take the grid's.
  // Must run inside a transaction; LastMessage says what was made.
  public static Autodesk.Revit.DB.Wall BuildCurtainWall(Autodesk.Revit.DB.Document document,
      FacadeGrid facade,
      Autodesk.Revit.DB.XYZ start,
      Autodesk.Revit.DB.XYZ direction,
      Autodesk.Revit.DB.Level level,
      System.Collections.Generic.Dictionary<string, Autodesk.Revit.DB.ElementId> profileTypes)
  {
    double unitsPerMillimetre = global::App.Commands.UnitConversion.ToInternalMillimeters(1d);
    PanelSetup panels = new PanelSetup(document, facade.Cells);
    System.Collections.Generic.Dictionary<string, Autodesk.Revit.DB.ElementId> mullionTypes = [];
    System.Func<string, Autodesk.Revit.DB.ElementId> mullionTypeFor = code =>
    {
      if (Section.Parse(code) is not { } section)
      {
        return Autodesk.Revit.DB.ElementId.InvalidElementId;
      }

      if (!mullionTypes.TryGetValue(section.ToCode(), out Autodesk.Revit.DB.ElementId id))
      {
        mullionTypes[section.ToCode()] = id = GetHandleVariant(document,
            global::DoorGeometry.CurtainProfiles.GetOrCreateMullionType(document, section, profileTypes[section.ToCode()]).Id, facade.HandleDepth);
      }

      return id;
    };
    Autodesk.Revit.DB.WallType wallType = GetOrCreateCurtainWallType(document, facade, mullionTypeFor, panels.GetPanelTypeId("Glass"));
    Autodesk.Revit.DB.XYZ along = new Autodesk.Revit.DB.XYZ(direction.X, direction.Y, 0d).Normalize();
    Autodesk.Revit.DB.Wall wall = Autodesk.Revit.DB.Wall.Create(document,
        Autodesk.Revit.DB.Line.CreateBound(start, start + along * (facade.Width * unitsPerMillimetre)), wallType.Id, level.Id,
        facade.Height * unitsPerMillimetre, facade.BaseOffset * unitsPerMillimetre, false, false);
    Autodesk.Revit.DB.CurtainGrid grid = wall.CurtainGrid;
    double baseHeight = level.Elevation + facade.BaseOffset * unitsPerMillimetre;
    System.Collections.Generic.List<double> columns = FacadeGrid.CumulativeOffsets(facade.ColumnWidths);
    System.Collections.Generic.List<double> rows = FacadeGrid.CumulativeOffsets(facade.RowHeights);
    foreach (double offset in columns)
    {
      grid.AddGridLine(false, start + along * (offset * unitsPerMillimetre) + new Autodesk.Revit.DB.XYZ(0d, 0d, baseHeight - start.Z), false);
    }

    foreach (double offset in rows)
    {
      grid.AddGridLine(true, start + along * (facade.Width / 2d * unitsPerMillimetre) + new Autodesk.Revit.DB.XYZ(0d, 0d, baseHeight + offset * unitsPerMillimetre - start.Z), false);
    }

    int mullions = grid.GetVGridLineIds().ToList().Sum(id => ApplyGridLineMullions(document, id, true, start, along, baseHeight, columns, facade.VerticalMullions, mullionTypeFor, unitsPerMillimetre)) +
        grid.GetUGridLineIds().ToList().Sum(id => ApplyGridLineMullions(document, id, false, start, along, baseHeight, rows, facade.HorizontalMullions, mullionTypeFor, unitsPerMillimetre));
    System.Collections.Generic.List<Autodesk.Revit.DB.FamilySymbol> curtainFamilies = new Autodesk.Revit.DB.FilteredElementCollector(document)
        .OfClass(typeof(Autodesk.Revit.DB.FamilySymbol)).OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallPanels)
        .Cast<Autodesk.Revit.DB.FamilySymbol>().ToList();
    foreach (Autodesk.Revit.DB.ElementId panelId in grid.GetPanelIds().ToList())
    {
      // The cell is the one the panel's middle falls in, along the wall and above its base.
      Autodesk.Revit.DB.XYZ middle = ((Autodesk.Revit.DB.LocationPoint)document.GetElement(panelId).Location).Point;
      string rule = facade.GetCell(FindSpanIndex(facade.RowHeights, (middle.Z - baseHeight) / unitsPerMillimetre),
          FindSpanIndex(facade.ColumnWidths, (middle - start).DotProduct(along) / unitsPerMillimetre));
      Autodesk.Revit.DB.ElementId typeId = (Autodesk.Revit.DB.ElementId)curtainFamilies
          .FirstOrDefault(symbol => symbol.FamilyName == CurtainFamilyFactory.CurtainDisplayName(rule, 0d))?.Id ?? panels.GetPanelTypeId(rule);
      if (typeId != null && document.GetElement(GetHandleVariant(document, typeId, facade.HandleDepth)) is Autodesk.Revit.DB.ElementType panelType)
      {
        grid.ChangePanelType(document.GetElement(panelId), panelType);
      }
    }

    int removed = RemoveMullionsUnderDoors(document, grid, facade, start, along, baseHeight, unitsPerMillimetre);
    LastMessage = $"{facade.ColumnCount()} x {facade.RowCount()} cells, {mullions} mullions" +
        (removed > 0 ? $", {removed} under doors removed" : "") +
        (panels.WarningSummary.Length > 0 ? " (" + panels.WarningSummary + ")" : "") +
        (panels.Notes.Count > 0 ? "; " + string.Join("; ", panels.Notes) : "");
    global::WindowGeometry.Log.Info("Fast Curtain: wall " + global::App.Commands.RevitHelpers.GetIdValue(wall.Id) + ": " + LastMessage + " | " + facade);
    return wall;
  }

  // The grid of a curtain wall as it stands (millimetres): its length, height and base offset,
  // a column between each pair of its V lines and a row between each pair of its U lines,
  // each cell the kind of its panel's type (panels of other families as glass), and each
  // line the section of a mullion on it, the edges those of the wall type, read by their
  // sizes ("-" where none). BuildCurtainWall makes the same wall again from it.
  public static FacadeGrid ReadCurtainWall(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.Wall wall)
  {
    double unitsPerMillimetre = global::App.Commands.UnitConversion.ToInternalMillimeters(1d);
    Autodesk.Revit.DB.Curve line = ((Autodesk.Revit.DB.LocationCurve)wall.Location).Curve;
    Autodesk.Revit.DB.XYZ start = line.GetEndPoint(0);
    Autodesk.Revit.DB.XYZ along = (line.GetEndPoint(1) - start).Normalize();
    FacadeGrid facade = new FacadeGrid
    {
      Width = System.Math.Round(line.Length / unitsPerMillimetre),
      Height = System.Math.Round((wall.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0d) / unitsPerMillimetre),
      BaseOffset = System.Math.Round((wall.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0d) / unitsPerMillimetre)
    };
    double baseHeight = ((document.GetElement(wall.LevelId) as Autodesk.Revit.DB.Level)?.Elevation ?? 0d) + facade.BaseOffset * unitsPerMillimetre;
    // A point's place in millimetres: along the wall from its start, or above its base.
    System.Func<Autodesk.Revit.DB.XYZ, bool, double> place = (point, alongWall) => alongWall
        ? (point - start).DotProduct(along) / unitsPerMillimetre
        : (point.Z - baseHeight) / unitsPerMillimetre;
    Autodesk.Revit.DB.CurtainGrid grid = wall.CurtainGrid;
    facade.ColumnWidths = FacadeGrid.ComputeSpans(grid.GetVGridLineIds().Select(id =>
        place(((Autodesk.Revit.DB.CurtainGridLine)document.GetElement(id)).FullCurve.GetEndPoint(0), true)), facade.Width);
    facade.RowHeights = FacadeGrid.ComputeSpans(grid.GetUGridLineIds().Select(id =>
        place(((Autodesk.Revit.DB.CurtainGridLine)document.GetElement(id)).FullCurve.GetEndPoint(0), false)), facade.Height);
    // Each cell takes the kind of the panel whose middle falls in it.
    facade.Cells = Enumerable.Repeat("Glass", facade.ColumnCount() * facade.RowCount()).ToList();
    foreach (Autodesk.Revit.DB.ElementId panelId in grid.GetPanelIds())
    {
      Autodesk.Revit.DB.Element panel = document.GetElement(panelId);
      Autodesk.Revit.DB.XYZ middle = ((Autodesk.Revit.DB.LocationPoint)panel.Location).Point;
      facade.Cells[FindSpanIndex(facade.RowHeights, place(middle, false)) * facade.ColumnCount() + FindSpanIndex(facade.ColumnWidths, place(middle, true))] =
          GetPanelRule(document.GetElement(panel.GetTypeId()) as Autodesk.Revit.DB.ElementType);
    }

    // An inner line's mullion is one whose middle lies on it, upright on a V line and level on a
    // U line; an edge's is the wall type's.
    int fallbacks = 0;
    System.Collections.Generic.List<Autodesk.Revit.DB.Mullion> mullions = grid.GetMullionIds().Select(document.GetElement)
        .OfType<Autodesk.Revit.DB.Mullion>().Where(mullion => mullion.LocationCurve != null).ToList();
    System.Func<double, bool, string> mullionAt = (offset, alongWall) => DescribeMullionType(mullions.FirstOrDefault(mullion =>
        System.Math.Abs(mullion.LocationCurve.GetEndPoint(0).Z - mullion.LocationCurve.GetEndPoint(1).Z) > 10d * unitsPerMillimetre == alongWall &&
        System.Math.Abs(place(mullion.LocationCurve.Evaluate(0.5, true), alongWall) - offset) < 5d)?.MullionType, ref fallbacks);
    System.Func<int, string> edge = parameterId => DescribeMullionType(document.GetElement(
        wall.WallType.get_Parameter((Autodesk.Revit.DB.BuiltInParameter)parameterId)?.AsElementId() ?? Autodesk.Revit.DB.ElementId.InvalidElementId) as Autodesk.Revit.DB.MullionType, ref fallbacks);
    facade.VerticalMullions = [edge(-1007391), .. FacadeGrid.CumulativeOffsets(facade.ColumnWidths).Select(offset => mullionAt(offset, true)), edge(-1007392)];
    facade.HorizontalMullions = [edge(-1007393), .. FacadeGrid.CumulativeOffsets(facade.RowHeights).Select(offset => mullionAt(offset, false)), edge(-1007394)];
    return facade;
  }

  // The section code of a mullion type: read from its name, else from its circular radius
  // or its rectangular widths and thickness; a type with none of these is counted as a
  // fallback and gets R50x150.
  private static string DescribeMullionType(Autodesk.Revit.DB.MullionType mullionType,
      ref int fallbackCount)
  {
    // A missing type gives "-" and does not add to the fallback count.
    if (mullionType == null)
    {
      return "-";
    }

    Section section = Section.ParseDescription(mullionType.Name);
    if (section != null)
    {
      return section.ToCode();
    }

    // A positive radius means a circular section, coded by its diameter rounded to whole
    // millimetres.
    double radius = mullionType.get_Parameter((Autodesk.Revit.DB.BuiltInParameter)(-1007350))?.AsDouble()
        ?? 0d;
    if (radius > 0d)
    {
      return new Section
      {
        Shape = 'C',
        Width = System.Math.Round(
            global::App.Commands.UnitConversion.FromInternalMillimeters(radius * 2d))
      }.ToCode();
    }

    double thickness = mullionType.get_Parameter((Autodesk.Revit.DB.BuiltInParameter)(-1007304))?.AsDouble()
        ?? 0d;
    double firstWidth = mullionType.get_Parameter((Autodesk.Revit.DB.BuiltInParameter)(-1007300))?.AsDouble()
        ?? 0d;
    double secondWidth = mullionType.get_Parameter((Autodesk.Revit.DB.BuiltInParameter)(-1007301))?.AsDouble()
        ?? 0d;
    // A rectangular code needs a positive thickness and a positive sum of both widths. The two
    // widths are added together to form the section width.
    if (thickness > 0d && firstWidth + secondWidth > 0d)
    {
      return new Section
      {
        Shape = 'R',
        Width = System.Math.Round(
            global::App.Commands.UnitConversion.FromInternalMillimeters(firstWidth + secondWidth)),
        Height = System.Math.Round(
            global::App.Commands.UnitConversion.FromInternalMillimeters(thickness))
      }.ToCode();
    }

    fallbackCount++;
    return "R50x150";
  }

  // The panel rule a panel type stands for: a door or window family of the tool by its
  // family name, else Solid or Empty by name, else Glass.
  private static string GetPanelRule(Autodesk.Revit.DB.ElementType panelType)
  {
    if (panelType is Autodesk.Revit.DB.FamilySymbol symbol)
    {
      foreach (string rule in CurtainFamilyFactory.DoorTypes.Concat(CurtainFamilyFactory.WindowTypes))
      {
        // The && binds tighter than ||, so only the Louver rule also matches any family name
        // starting with "Curtain Louver".
        if (symbol.FamilyName == CurtainFamilyFactory.CurtainDisplayName(rule, 0d) || rule == "Louver" &&
            symbol.FamilyName.StartsWith("Curtain Louver", System.StringComparison.Ordinal))
        {
          return rule;
        }
      }
    }

    // With a null panelType the name is just " ", which falls through to Glass.
    string fullName = panelType?.FamilyName + " " + panelType?.Name;
    return
        fullName.IndexOf("Solid", System.StringComparison.OrdinalIgnoreCase) >= 0 ? "Solid" :
        fullName.IndexOf("Empty", System.StringComparison.OrdinalIgnoreCase) >= 0 ? "Empty" : "Glass";
  }

  // The type of a mullion family with a Handle_Height parameter for the given height in
  // millimetres: found by name or duplicated with the height set, and activated. Other
  // types are returned as they are.
  private static Autodesk.Revit.DB.ElementId GetHandleVariant(Autodesk.Revit.DB.Document document,
      Autodesk.Revit.DB.ElementId typeId,
      double height)
  {
    // A type that is not a family symbol, or that has no Handle_Height parameter, is returned
    // unchanged, so callers can pass any type through.
    if (document.GetElement(typeId) is not Autodesk.Revit.DB.FamilySymbol baseSymbol ||
        baseSymbol.LookupParameter("Handle_Height") == null)
    {
      return typeId;
    }

    // The height is rounded before formatting, so heights rounding to the same value share one
    // variant.
    string variantName = $"Handle {(global::WindowGeometry.LengthUnits.FormatLength(System.Math.Round(height)))}";
    Autodesk.Revit.DB.FamilySymbol variant = baseSymbol.Family.GetFamilySymbolIds()
        .Select(document.GetElement).OfType<Autodesk.Revit.DB.FamilySymbol>()
        .FirstOrDefault(symbol => symbol.Name == variantName);
    if (variant == null)
    {
      variant = (Autodesk.Revit.DB.FamilySymbol)baseSymbol.Duplicate(variantName);
      if (variant.LookupParameter("Handle_Height") is Autodesk.Revit.DB.Parameter heightParameter &&
                !heightParameter.IsReadOnly)
      {
        heightParameter.Set(global::App.Commands.UnitConversion.ToInternalMillimeters(height));
      }

      global::WindowGeometry.Log.Info(
          $"Fast Curtain: '{baseSymbol.FamilyName} : {variantName}' made");
    }

    // A symbol must be active before it is used; the document is regenerated after activating it.
    if (!variant.IsActive)
    {
      variant.Activate();
      document.Regenerate();
    }

    return variant.Id;
  }

  // Deletes the horizontal mullions along the foot of the door cells (unpinned first) and
  // returns how many went. Positions are in millimetres along the wall and above its base.
  private static int RemoveMullionsUnderDoors(Autodesk.Revit.DB.Document document,
      Autodesk.Revit.DB.CurtainGrid grid,
      FacadeGrid facade,
      Autodesk.Revit.DB.XYZ origin,
      Autodesk.Revit.DB.XYZ direction,
      double baseHeight,
      double unitsPerMillimetre)
  {
    // The door cells: start and end along the wall, and their bottom height.
    System.Collections.Generic.List<(double, double, double)> doorCells = [];
    // Both offset lists start at 0 and gain one entry per span, so columnOffsets[column + 1] is
    // the right edge of a column. Widths 1200 and 900 give offsets 0, 1200 and 2100.
    System.Collections.Generic.List<double> columnOffsets = [0];
    System.Collections.Generic.List<double> rowOffsets = [0];
    foreach (double width in facade.ColumnWidths)
    {
      columnOffsets.Add(columnOffsets[^1] + width);
    }

    foreach (double rowHeight in facade.RowHeights)
    {
      rowOffsets.Add(rowOffsets[^1] + rowHeight);
    }

    for (int row = 0; row < facade.RowCount(); row++)
    {
      for (int column = 0; column < facade.ColumnCount(); column++)
      {
        if (CurtainFamilyFactory.IsDoorType(facade.GetCell(row, column)))
        {
          doorCells.Add((columnOffsets[column], columnOffsets[column + 1], rowOffsets[row]));
        }
      }
    }

    if (doorCells.Count == 0)
    {
      return 0;
    }

    // Regenerate before reading mullion curves so their locations reflect the grid changes made
    // earlier in the transaction.
    document.Regenerate();
    int deleted = 0;
    // The ids are copied with ToList because deleting mullions changes the grid while the loop is
    // running.
    foreach (Autodesk.Revit.DB.ElementId mullionId in grid.GetMullionIds().ToList())
    {
      Autodesk.Revit.DB.Mullion mullion = document.GetElement(mullionId) as Autodesk.Revit.DB.Mullion;
      Autodesk.Revit.DB.Curve curve =
          (mullion?.Location as Autodesk.Revit.DB.LocationCurve)?.Curve ?? mullion?.LocationCurve;
      if (curve == null)
      {
        continue;
      }

      Autodesk.Revit.DB.XYZ start = curve.GetEndPoint(0);
      Autodesk.Revit.DB.XYZ end = curve.GetEndPoint(1);
      Autodesk.Revit.DB.XYZ middle = (start + end) / 2d;
      // Only lines whose ends differ by no more than 10 mm in height count as horizontal; vertical
      // and sloped mullions are skipped.
      if (System.Math.Abs(start.Z - end.Z) > 10d * unitsPerMillimetre)
      {
        continue;
      }

      // The midpoint's position along the wall and its height above the base, in millimetres.
      double along = (middle - origin).DotProduct(direction) / unitsPerMillimetre;
      double height = (middle.Z - baseHeight) / unitsPerMillimetre;
      // The match is on the midpoint: within 5 mm of a door cell's bottom height and strictly
      // between its left and right edges. A mullion ending exactly on a door edge, with its
      // midpoint outside, is kept.
      if (!doorCells.Any(door => System.Math.Abs(height - door.Item3) < 5.0 && along > door.Item1 && along < door.Item2))
      {
        continue;
      }

      try
      {
        // Pinned mullions are unpinned first so the delete is allowed. A mullion that still fails
        // to delete is logged and kept, and it does not stop the loop.
        if (mullion.Pinned)
        {
          mullion.Pinned = false;
        }

        document.Delete(mullionId);
        deleted++;
      }
      catch (System.Exception exception)
      {
        global::WindowGeometry.Log.Info(
            $"Fast Curtain: mullion {(global::App.Commands.RevitHelpers.GetIdValue(mullionId))} under a door kept ({exception.Message})");
      }
    }

    return deleted;
  }

  // Sets the mullions of one grid line: the line's position (along the wall, or its height)
  // picks the nearest offset, whose label names the mullion type. Returns the mullions added.
  private static int ApplyGridLineMullions(Autodesk.Revit.DB.Document document,
      Autodesk.Revit.DB.ElementId gridLineId,
      bool alongWall,
      Autodesk.Revit.DB.XYZ origin,
      Autodesk.Revit.DB.XYZ direction,
      double baseHeight,
      System.Collections.Generic.List<double> offsets,
      System.Collections.Generic.List<string> labels,
      System.Func<string, Autodesk.Revit.DB.ElementId> mullionTypeFor,
      double unitsPerMillimetre)
  {
    if (document.GetElement(gridLineId) is not Autodesk.Revit.DB.CurtainGridLine gridLine ||
        offsets.Count == 0)
    {
      return 0;
    }

    Autodesk.Revit.DB.XYZ middle = gridLine.FullCurve.Evaluate(0.5, true);
    double target = alongWall
        ? (middle - origin).DotProduct(direction) / unitsPerMillimetre
        : (middle.Z - baseHeight) / unitsPerMillimetre;
    // On a tie the lowest index wins, because OrderBy is stable.
    int nearest = Enumerable.Range(0, offsets.Count).OrderBy(index => System.Math.Abs(offsets[index] - target)).First();

    // The labels list is read one place ahead of offsets, so it must hold at least offsets.Count +
    // 1 entries; otherwise this indexing throws.
    Autodesk.Revit.DB.ElementId typeId = mullionTypeFor(labels[nearest + 1]);
    if (typeId == Autodesk.Revit.DB.ElementId.InvalidElementId)
    {
      return 0;
    }

    // One call on the first segment covers the whole line.
    Autodesk.Revit.DB.MullionType mullionType = (Autodesk.Revit.DB.MullionType)document.GetElement(typeId);
    int added = 0;
    // Only the first segment curve is passed; the add is given it alone.
    foreach (Autodesk.Revit.DB.Curve segment in gridLine.AllSegmentCurves.Cast<Autodesk.Revit.DB.Curve>().Take(1))
    {
      // A null result from AddMullions counts as none added.
      added += gridLine.AddMullions(segment, mullionType, false)?.Size ?? 0;
    }

    return added;
  }

  // The index of the span a position falls in, by the running sum of the spans; past the
  // end, the last span.
  private static int FindSpanIndex(System.Collections.Generic.List<double> spans,
      double position)
  {
    double sum = 0d;
    for (int index = 0; index < spans.Count; index++)
    {
      sum += spans[index];
      // The boundaries are half-open, so a position equal to a running sum falls in the next span.
      // With spans 1000 and 500, position 1000 gives index 1 and 1600 gives index 1. An empty list
      // returns -1.
      if (position < sum)
      {
        return index;
      }
    }

    return spans.Count - 1;
  }

  // Where the line of a curtain scanned from the start point along the direction starts: in
  // the centre of the nearest basic wall of the model whose line lies within its half
  // thickness plus FaceOffset() of the face's middle, else FaceOffset() behind the face, on
  // the side away from the active view (its ViewDirection points towards the viewer).
  public static Autodesk.Revit.DB.XYZ GetCurtainLineStart(Autodesk.Revit.DB.Document document,
      FacadeGrid facade,
      Autodesk.Revit.DB.XYZ start,
      Autodesk.Revit.DB.XYZ direction)
  {
    double unitsPerMillimetre = global::App.Commands.UnitConversion.ToInternalMillimeters(1d);
    double offset = facade.FaceOffset() * unitsPerMillimetre;
    Autodesk.Revit.DB.XYZ along = new Autodesk.Revit.DB.XYZ(direction.X, direction.Y, 0d).Normalize();
    Autodesk.Revit.DB.XYZ middle = start + along * (facade.Width / 2d * unitsPerMillimetre);
    Autodesk.Revit.DB.Wall wall = global::WindowGeometry.WindowHelpers.FindWallAt(document, middle, offset);
    if (wall != null)
    {
      return start + (GetWallCenterPoint(document, wall, middle) - middle);
    }

    Autodesk.Revit.DB.XYZ behind = Autodesk.Revit.DB.XYZ.BasisZ.CrossProduct(along);
    return start + behind * (behind.DotProduct(document.ActiveView?.ViewDirection ?? Autodesk.Revit.DB.XYZ.Zero) > 0d ? -offset : offset);
  }

  // The point midway between the wall's exterior and interior faces, at the given point's
  // height; the point itself when a face is not found.
  private static Autodesk.Revit.DB.XYZ GetWallCenterPoint(Autodesk.Revit.DB.Document document,
      Autodesk.Revit.DB.Wall wall,
      Autodesk.Revit.DB.XYZ point)
  {
    try
    {
      Autodesk.Revit.DB.XYZ exterior =
          ProjectOnSideFace(document, wall, Autodesk.Revit.DB.ShellLayerType.Exterior, point);
      Autodesk.Revit.DB.XYZ interior =
          ProjectOnSideFace(document, wall, Autodesk.Revit.DB.ShellLayerType.Interior, point);
      if (exterior != null && interior != null)
      {
        Autodesk.Revit.DB.XYZ center = (exterior + interior) / 2d;
        return new Autodesk.Revit.DB.XYZ(center.X, center.Y, point.Z);
      }
    }
    catch (System.Exception exception)
    {
      global::WindowGeometry.Log.Info(
          $"Fast Curtain: wall faces: {exception.Message}");
    }

    return point;
  }

  // The projection of the point on the first side face of the wall that takes it.
  private static Autodesk.Revit.DB.XYZ ProjectOnSideFace(Autodesk.Revit.DB.Document document,
      Autodesk.Revit.DB.Wall wall,
      Autodesk.Revit.DB.ShellLayerType side,
      Autodesk.Revit.DB.XYZ point)
  {
    foreach (Autodesk.Revit.DB.Reference faceReference in
        Autodesk.Revit.DB.HostObjectUtils.GetSideFaces(wall, side))
    {
      if (wall.GetGeometryObjectFromReference(faceReference) is
          Autodesk.Revit.DB.Face face &&
          face.Project(point) is { } projection)
      {
        return projection.XYZPoint;
      }
    }

    return null;
  }

  // The curtain wall type for the grid: named for its edge mullions (one label when all
  // four match, else left, right, bottom and top), found by name or duplicated from a type
  // marked TormeTia or else the first curtain wall type; its layouts, mullions, panel and
  // function are then set.
  private static Autodesk.Revit.DB.WallType GetOrCreateCurtainWallType(Autodesk.Revit.DB.Document document,
      FacadeGrid facade,
      System.Func<string, Autodesk.Revit.DB.ElementId> mullionTypeFor,
      Autodesk.Revit.DB.ElementId panelTypeId)
  {
    System.Collections.Generic.List<Autodesk.Revit.DB.WallType> curtainTypes = new Autodesk.Revit.DB.FilteredElementCollector(document)
        .OfClass(typeof(Autodesk.Revit.DB.WallType)).Cast<Autodesk.Revit.DB.WallType>()
        .Where(type => type.Kind == Autodesk.Revit.DB.WallKind.Curtain).ToList();
    if (curtainTypes.Count == 0)
    {
      throw new global::App.Commands.UtilityException(
          "The project has no Curtain Wall type: load or transfer one (e.g. from a Revit template), then Create again.");
    }

    System.Func<string, string> label =
        code => Section.Parse(code) is { } section ? section.Describe() : "none";
    // The edge order is left, right, bottom, top. This order is the same for the type name and the
    // four edge mullion parameters set below. Each mullion list must be non-empty, or the indexing
    // throws.
    string[] edges = new[]
    {
      facade.VerticalMullions[0], facade.VerticalMullions[^1], facade.HorizontalMullions[0], facade.HorizontalMullions[^1]
    };
    // The name depends only on the edge labels, so grids with the same edges share and re-set one
    // wall type.
    string typeName = edges.Distinct().Count() == 1
        ? "Curtain - " + label(edges[0])
        : $"Curtain - L {label(edges[0])}, R {label(edges[1])}, " +
            $"B {label(edges[2])}, T {label(edges[3])}";
    // The duplicate is taken from a type marked TormeTia where one exists, else from the first
    // curtain type. The chosen type is marked TormeTia after this, so later duplicates come from
    // a tool-made type.
    Autodesk.Revit.DB.WallType wallType = curtainTypes.FirstOrDefault(type => type.Name == typeName) ??
        (Autodesk.Revit.DB.WallType)(curtainTypes.FirstOrDefault(
            type => type.get_Parameter((Autodesk.Revit.DB.BuiltInParameter)(-1010105))?.AsString() ==
                "TormeTia") ?? curtainTypes[0]).Duplicate(typeName);
    if (wallType.get_Parameter((Autodesk.Revit.DB.BuiltInParameter)(-1010105)) is { } markParameter &&
        !markParameter.IsReadOnly)
    {
      markParameter.Set("TormeTia");
    }

    // Every setting is re-applied even on a type that already exists, so a type found by name ends
    // up with this grid's mullions and panel.
    SetParameter(wallType, (Autodesk.Revit.DB.BuiltInParameter)(-1013300), 0);
    SetParameter(wallType, (Autodesk.Revit.DB.BuiltInParameter)(-1013301), 0);
    SetParameter(wallType, (Autodesk.Revit.DB.BuiltInParameter)(-1007389),
        Autodesk.Revit.DB.ElementId.InvalidElementId);
    SetParameter(wallType, (Autodesk.Revit.DB.BuiltInParameter)(-1007390),
        Autodesk.Revit.DB.ElementId.InvalidElementId);
    SetParameter(wallType, (Autodesk.Revit.DB.BuiltInParameter)(-1007391), mullionTypeFor(edges[0]));
    SetParameter(wallType, (Autodesk.Revit.DB.BuiltInParameter)(-1007392), mullionTypeFor(edges[1]));
    SetParameter(wallType, (Autodesk.Revit.DB.BuiltInParameter)(-1007393), mullionTypeFor(edges[2]));
    SetParameter(wallType, (Autodesk.Revit.DB.BuiltInParameter)(-1007394), mullionTypeFor(edges[3]));
    SetParameter(wallType, (Autodesk.Revit.DB.BuiltInParameter)(-1007388), panelTypeId);
    SetParameter(wallType, (Autodesk.Revit.DB.BuiltInParameter)(-1001009), 1);
    return wallType;
  }

  // Sets an integer parameter of the element, or logs why it could not.
  private static void SetParameter(Autodesk.Revit.DB.Element element,
      Autodesk.Revit.DB.BuiltInParameter parameterId,
      int value)
  {
    // Set only when the parameter exists, is writable and holds an integer; anything else is
    // logged, not thrown.
    if (element.get_Parameter(parameterId) is { } parameter && !parameter.IsReadOnly &&
        parameter.StorageType == Autodesk.Revit.DB.StorageType.Integer)
    {
      parameter.Set(value);
    }
    else
    {
      global::WindowGeometry.Log.Info(
          $"Fast Curtain: {parameterId} not set on '{element.Name}'" +
          (element.get_Parameter(parameterId) == null
              ? " (no such parameter)"
              : element.get_Parameter(parameterId).IsReadOnly ? " (read-only)" : ""));
    }
  }

  // Sets an element id parameter of the element (a null id as the invalid id), or logs why
  // it could not.
  private static void SetParameter(Autodesk.Revit.DB.Element element,
      Autodesk.Revit.DB.BuiltInParameter parameterId,
      Autodesk.Revit.DB.ElementId value)
  {
    if (element.get_Parameter(parameterId) is { } parameter && !parameter.IsReadOnly &&
        parameter.StorageType == Autodesk.Revit.DB.StorageType.ElementId)
    {
      parameter.Set(value ?? Autodesk.Revit.DB.ElementId.InvalidElementId);
    }
    else
    {
      global::WindowGeometry.Log.Info(
          $"Fast Curtain: {parameterId} not set on '{element.Name}'" +
          (element.get_Parameter(parameterId) == null
              ? " (no such parameter)"
              : element.get_Parameter(parameterId).IsReadOnly ? " (read-only)" : ""));
    }
  }

  // The project's panel types for the Glass, Solid and Empty rules: a missing Solid or Empty
  // type is made from the glazed system panel type where it can be, Glass being the default.
  private sealed class PanelSetup
  {
    public readonly Autodesk.Revit.DB.ElementId GlassPanelTypeId;
    public readonly Autodesk.Revit.DB.ElementId SolidPanelTypeId;
    public readonly Autodesk.Revit.DB.ElementId EmptyPanelTypeId;
    public string WarningSummary = "";
    public readonly System.Collections.Generic.List<string> Notes = [];

    public PanelSetup(
        Autodesk.Revit.DB.Document document,
        System.Collections.Generic.IEnumerable<string> rules)
    {
      System.Collections.Generic.List<Autodesk.Revit.DB.ElementType> candidates =
          new Autodesk.Revit.DB.FilteredElementCollector(document)
              .OfClass(typeof(Autodesk.Revit.DB.PanelType))
              .Cast<Autodesk.Revit.DB.ElementType>()
              .Concat(
                  new Autodesk.Revit.DB.FilteredElementCollector(document)
                      .OfClass(typeof(Autodesk.Revit.DB.FamilySymbol))
                      .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallPanels)
                      .Cast<Autodesk.Revit.DB.ElementType>()).ToList();
      System.Func<string, Autodesk.Revit.DB.ElementType> find =
          fragment => candidates.FirstOrDefault(
              type => (type.FamilyName + " " + type.Name).IndexOf(fragment,
                  System.StringComparison.OrdinalIgnoreCase) >= 0);
      // The glass type is the first name containing "Glaz", then "Glass", then any system panel
      // type. With none of these, creation stops with an error for the user.
      Autodesk.Revit.DB.ElementType
          glass = find("Glaz") ?? find("Glass") ??
              (Autodesk.Revit.DB.ElementType)candidates.OfType<Autodesk.Revit.DB.PanelType>()
              .FirstOrDefault() ??
              throw new global::App.Commands.UtilityException(
                  "The project has no curtain panel type (System Panel: Glazed): load one, then Create again.");
      GlassPanelTypeId = glass.Id;
      SolidPanelTypeId = find("Solid")?.Id;
      EmptyPanelTypeId = find("Empty")?.Id;
      System.Collections.Generic.List<string> wanted = rules.Distinct().ToList();
      System.Collections.Generic.List<string> missing = [];
      if (wanted.Contains("Solid") && SolidPanelTypeId == null)
      {
        // Solid and Empty types can only be made from a system panel type. If glass is a family
        // symbol they stay missing and are reported in WarningSummary.
        if (glass is Autodesk.Revit.DB.PanelType solidBase)
        {
          SolidPanelTypeId = CreatePanelType(document, solidBase, "TormeTia Solid Panel", "TormeTia Panel - Solid",
              new Autodesk.Revit.DB.Color(170, 175, 182), 0, null);
        }
      }

      if (wanted.Contains("Empty") && EmptyPanelTypeId == null)
      {
        if (glass is Autodesk.Revit.DB.PanelType emptyBase)
        {
          EmptyPanelTypeId = CreatePanelType(document, emptyBase, "TormeTia Empty Panel (see-through)", "TormeTia Panel - Empty",
              new Autodesk.Revit.DB.Color(255, 255, 255), 100, 1);
          Notes.Add(
              "the project has no Empty panel: a see-through 1 mm panel stands in");
        }
      }

      if (wanted.Contains("Solid") && SolidPanelTypeId == null)
      {
        missing.Add("no Solid panel type");
      }

      if (wanted.Contains("Empty") && EmptyPanelTypeId == null)
      {
        missing.Add("no Empty panel type");
      }

      WarningSummary = string.Join(", ", missing);
      global::WindowGeometry.Log.Info(
          $"Fast Curtain: panels: glass '{glass.FamilyName + " : " + glass.Name}', solid {
              (SolidPanelTypeId == null ? "none" : $"'{document.GetElement(SolidPanelTypeId).Name}'")}, empty {
                  (EmptyPanelTypeId == null ? "none" : $"'{document.GetElement(EmptyPanelTypeId).Name}'")}");
    }

    // A rule's panel type: Solid and Empty their own, otherwise the glazed one.
    public Autodesk.Revit.DB.ElementId GetPanelTypeId(string rule)
    {
      // Solid or Empty can return null when no such type exists or could be made. Every other
      // rule, doors included, gets the glazed type.
      return rule == "Solid" ? SolidPanelTypeId :
          rule == "Empty" ? EmptyPanelTypeId : GlassPanelTypeId;
    }

    // A panel type of the given name, else one duplicated from the base panel type with a
    // material of the given name (made with the colour and transparency when missing) and,
    // where given, the thickness in millimetres.
    private static Autodesk.Revit.DB.ElementId CreatePanelType(Autodesk.Revit.DB.Document document,
        Autodesk.Revit.DB.PanelType basePanel,
        string typeName,
        string materialName,
        Autodesk.Revit.DB.Color color,
        int transparency,
        double? thickness)
    {
      // A type already named typeName is reused as it is; its material and thickness are not
      // reset.
      if (new Autodesk.Revit.DB.FilteredElementCollector(document)
          .OfClass(typeof(Autodesk.Revit.DB.PanelType))
          .Cast<Autodesk.Revit.DB.PanelType>().FirstOrDefault(type => type.Name == typeName) is { } panelType)
      {
        return panelType.Id;
      }

      panelType = (Autodesk.Revit.DB.PanelType)basePanel.Duplicate(typeName);
      Autodesk.Revit.DB.Material
          material = new Autodesk.Revit.DB.FilteredElementCollector(document)
              .OfClass(typeof(Autodesk.Revit.DB.Material)).Cast<Autodesk.Revit.DB.Material>()
              .FirstOrDefault(existing => existing.Name == materialName);
      // An existing material of that name keeps its own colour and transparency.
      if (material == null)
      {
        material = (Autodesk.Revit.DB.Material)document.GetElement(
            Autodesk.Revit.DB.Material.Create(document, materialName));
        material.Color = color;
        material.Transparency = transparency;
      }

      // The built-in parameter is tried first, then one named "Material". It is set only when
      // writable and holding an element id.
      if ((panelType.get_Parameter((Autodesk.Revit.DB.BuiltInParameter)(-1002107)) ??
          panelType.LookupParameter("Material")) is Autodesk.Revit.DB.Parameter materialParameter &&
          !materialParameter.IsReadOnly &&
          materialParameter.StorageType == Autodesk.Revit.DB.StorageType.ElementId)
      {
        materialParameter.Set(material.Id);
      }
      else
      {
        global::WindowGeometry.Log.Info(
            $"Fast Curtain: '{typeName}': no Material parameter to set");
      }

      if (thickness is { } millimetres)
      {
        panelType.get_Parameter((Autodesk.Revit.DB.BuiltInParameter)(-1010304))?.Set(
            global::App.Commands.UnitConversion.ToInternalMillimeters(millimetres));
      }

      global::WindowGeometry.Log.Info(
          $"Fast Curtain: panel type '{typeName}' made from '{basePanel.Name}' (material '{materialName}')");
      return panelType.Id;
    }
  }

  // Deletes the warnings, logging each; errors are left to surface.
  internal sealed class WarningSuppressor : Autodesk.Revit.DB.IFailuresPreprocessor
  {
    public Autodesk.Revit.DB.FailureProcessingResult PreprocessFailures(
        Autodesk.Revit.DB.FailuresAccessor failuresAccessor)
    {
      foreach (Autodesk.Revit.DB.FailureMessageAccessor failure in
          failuresAccessor.GetFailureMessages())
      {
        // Only warnings are deleted. Errors stay in the accessor, and Continue leaves them to
        // Revit's normal handling.
        if (failure.GetSeverity() ==
            Autodesk.Revit.DB.FailureSeverity.Warning)
        {
          global::WindowGeometry.Log.Info(
              "Fast Curtain: Revit warning: " + failure.GetDescriptionText());
          failuresAccessor.DeleteWarning(failure);
        }
      }

      return Autodesk.Revit.DB.FailureProcessingResult.Continue;
    }
  }
}
