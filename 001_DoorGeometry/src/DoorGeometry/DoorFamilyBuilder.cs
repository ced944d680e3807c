/*
 * Turns a set of door sizes into a parametric door family made of axis-aligned boxes. Each box is
 * a placed instance of a loaded part family, and its position and extent are driven by formula
 * parameters. ApplyDoorSizes first fills the shared static Dimension.ParameterValues, because
 * BuildGeometryBoxes reads those values. BuildGeometryBoxes builds every box as a Dimension, which
 * carries both a millimetre value and a formula string; frame, trim, track, stop, leaves, handles
 * and plan symbols are added in that order. WriteParametricFamily then loads the part families,
 * writes the size parameters and places one instance per box. It binds each instance's six
 * placement parameters to deduplicated formula parameters.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using TormeTia.Revit.Services;

using App.Commands;

using WindowGeometry;

namespace DoorGeometry {
internal static class DoorFamilyBuilder {

/// <summary>
/// Reset at the start of every WriteParametricFamily pass, so a Plan2D placement failure is logged
/// at most once per pass rather than once per box.
/// </summary>
public static bool Plan2DWarningShown = false;

public static bool HasVariableSizes(DoorSizes sizes) => !sizes.FixedSizes;

/// <summary>
/// Values are in millimetres and come out in a fixed order. WriteParametricFamily writes them to
/// the family in that order, and ApplyDoorSizes turns them into a dictionary, so names must stay
/// unique.
/// </summary>
public static List<KeyValuePair<string, double>> BuildSizeParameters(DoorSizes sizes, double wallThickness) {
  var parameters = new List<KeyValuePair<string, double>> {
    SizeEntry("Wall_Thickness", wallThickness),
    SizeEntry("Frame_Depth", sizes.FrameDepth > 0 && sizes.FrameDepth < wallThickness ? sizes.FrameDepth : wallThickness),
    SizeEntry("Leaf_Thickness", sizes.LeafThickness),
    SizeEntry("Leaf_Offset", sizes.LeafOffset),
    SizeEntry("Margin_Side", sizes.MarginSide),
    SizeEntry("Margin_Top", sizes.MarginTop),
    SizeEntry("Margin_Bottom", sizes.MarginBottom),
    SizeEntry("Bar_Width", sizes.BarWidth),
    SizeEntry("Stop_Width", sizes.StopWidth),
    SizeEntry("Stop_Thickness", sizes.StopThickness),
    SizeEntry("Architrave_Width", sizes.ArchitraveWidth),
    SizeEntry("Architrave_Thickness", sizes.ArchitraveThickness),
    SizeEntry("Handle_Height", sizes.HandleHeight),
    SizeEntry("Handle_From_Edge", sizes.HandleFromEdge),
    SizeEntry("Small_Leaf", sizes.SmallLeaf)
  };
  // Only SWU doors get the separate margins that AddLeafBoxes reads through the "Small_" prefix
  // for reversed leaves.
  if(sizes.Code == "SWU") {
    parameters.AddRange(new KeyValuePair<string, double>[] {
      SizeEntry("Small_Margin_Side", sizes.SmallMarginSide),
      SizeEntry("Small_Margin_Top", sizes.SmallMarginTop),
      SizeEntry("Small_Margin_Bottom", sizes.SmallMarginBottom)});
  }
  // Track parameters are added only when a track exists. Track_Height is the difference between
  // elements 3 and 2 of the bounds array.
  if(DoorLayout.SlideTrackBounds(sizes) != null) {
    double[] trackBounds = DoorLayout.SlideTrackBounds(sizes)!;
    parameters.AddRange(new KeyValuePair<string, double>[] {
      SizeEntry("Track_Length", DoorLayout.TrackLengthOf(sizes)),
      SizeEntry("Track_Depth", DoorLayout.TrackDepthOf(sizes)),
      SizeEntry("Track_Height", trackBounds[3] - trackBounds[2])});
  }
  return parameters;
}

static KeyValuePair<string, double> SizeEntry(string name, double value) => new KeyValuePair<string, double>(name, value);

/// <summary>
/// Returns false only when WriteParametricFamily cannot load a needed part. Width, Height and the
/// rough sizes are stored only in ParameterValues here, so the two formulas below rely on family
/// parameters with those names.
/// </summary>
public static bool ApplyDoorSizes(Document document, DoorSizes sizes, double wallThickness, Dictionary<string, string> partFiles) {
  // BuildGeometryBoxes evaluates every Dimension against this static dictionary, so it must be
  // filled before the boxes are built. Missing names evaluate to 0.
  Dimension.ParameterValues = BuildSizeParameters(sizes, wallThickness).ToDictionary(p => p.Key, p => p.Value);
  Dimension.ParameterValues["Width"] = sizes.Width;
  Dimension.ParameterValues["Height"] = sizes.Height;
  Dimension.ParameterValues["Rough_Width"] = sizes.RoughWidth;
  Dimension.ParameterValues["Rough_Height"] = sizes.RoughHeight;
  // The frame is one side of the gap between rough and clear width. Rough 1000 and clear 900 give
  // 50; rough height 2100 and height 2000 give a 100 head.
  Dimension.ParameterValues["Frame_Width"] = (sizes.RoughWidth - sizes.Width) / 2;
  Dimension.ParameterValues["Head_Width"] = sizes.RoughHeight - sizes.Height;
  // Plan2D boxes are removed, so this path places no plan symbols and needs no floor plan view.
  List<DoorBox> boxes = BuildGeometryBoxes(sizes).Where(box => box.Kind != "Plan2D").ToList();
  return WriteParametricFamily(document, boxes, BuildSizeParameters(sizes, wallThickness), new KeyValuePair<string, string>[] {
    FormulaEntry("Frame_Width", "(Rough_Width - Width) / 2"),
    FormulaEntry("Head_Width", "Rough_Height - Height")},
    partFiles, "door");
}

static KeyValuePair<string, string> FormulaEntry(string name, string formula) => new KeyValuePair<string, string>(name, formula);

/// <summary>
/// Parts are loaded and size parameters are written before any box is placed. If a part is missing,
/// the method returns false with the document unchanged by it. Every box kind must have an entry in
/// partFiles, because symbols is read with the indexer.
/// </summary>
public static bool WriteParametricFamily(Document document, List<DoorBox> boxes, List<KeyValuePair<string, double>> sizeParameters, IEnumerable<KeyValuePair<string, string>> formulas, Dictionary<string, string> partFiles, string label) {
  var familyManager = document.FamilyManager;
  var stopwatch = Stopwatch.StartNew();
  var kinds = new HashSet<string>(boxes.Select(box => box.Kind));
  var symbols = new Dictionary<string, FamilySymbol>();
  foreach(var part in partFiles) {
    if(kinds.Contains(part.Key)) {
      string prefix = Path.GetFileNameWithoutExtension(part.Value);
      // Cuts a version suffix off the file name. "Frame.v3.rfa" gives "Frame", so a family already
      // in the document whose name starts with "Frame" is reused instead of being loaded again.
      prefix = prefix.Contains(".v") ? prefix.Substring(0, prefix.IndexOf(".v", StringComparison.Ordinal)) : prefix;
      Family? family = new FilteredElementCollector(document).OfClass(typeof(Family))
        .Cast<Family>()
        .FirstOrDefault(f => f.Name.StartsWith(prefix));
      if(family == null && !document.LoadFamily(part.Value, out family)) {
        family = null;
      }
      if(family == null) {
        Log.Warn("Fast Door: part " + part.Key + " not loaded");
        return false;
      }
      var symbol = (FamilySymbol)document.GetElement(family.GetFamilySymbolIds().First());
      // A symbol has to be active before NewFamilyInstance can place it.
      if(!symbol.IsActive) {
        symbol.Activate();
      }
      symbols[part.Key] = symbol;
    }
  }
  // Each size becomes a type length parameter, created when absent and always overwritten with the
  // millimetre value converted to internal units.
  foreach(var sizeParameter in sizeParameters) {
    var parameter = familyManager.get_Parameter(sizeParameter.Key);
    if(parameter == null) {
      parameter = familyManager.AddParameter(sizeParameter.Key, GroupTypeId.Construction, SpecTypeId.Length, false);
    }
    familyManager.Set(parameter, UnitConversion.ToInternalMillimeters(sizeParameter.Value));
  }
  foreach(var formula in formulas) {
    SetLengthFormula(familyManager, formula.Key, formula.Value);
  }
  // Everything up to here counts as load time; the final log reports box placement as the
  // remaining elapsed time.
  var loadTime = stopwatch.ElapsedMilliseconds;
  var formulaParameters = new Dictionary<string, FamilyParameter>();
  Plan2DWarningShown = false;
  // The first non-template floor plan is used as the host view for view-based Plan2D instances.
  var planView = new FilteredElementCollector(document).OfClass(typeof(ViewPlan))
    .Cast<ViewPlan>()
    .FirstOrDefault(view => !view.IsTemplate && view.ViewType == ViewType.FloorPlan);
  int placedCount = 0;
  foreach(var box in boxes) {
    // Placement points snap to a 10 mm grid; the remainder goes into the X0 and Y0 formulas. MinX
    // -473 gives -47.3, which rounds to -47, so x is -470. Math.Round rounds halves to even, so 25
    // becomes 20.
    double x = Math.Round(box.MinX.Value / 10) * 10;
    double y = Math.Round(box.MinY.Value / 10) * 10;
    var location = new XYZ(UnitConversion.ToInternalMillimeters(x), UnitConversion.ToInternalMillimeters(y), 0);
    FamilyInstance instance;
    if(box.Kind == "Plan2D") {
      try {
        if(planView == null) {
          throw new InvalidOperationException("no floor plan view in the family");
        }
        instance = document.FamilyCreate.NewFamilyInstance(location, symbols[box.Kind], planView);
      } catch (Exception error) when (!(error is OutOfMemoryException)) {
        if(!Plan2DWarningShown) {
          Log.Warn(string.Format("Fast Door: Plan2D not placed ({0}: {1}); its family '{2}' placement {3}, view '{4}' {5}: the leaves in plan are drawn at these sizes", error.GetType().Name, error.Message, symbols[box.Kind].Family.Name, symbols[box.Kind].Family.FamilyPlacementType, planView?.Name, planView?.ViewType));
        }
        Plan2DWarningShown = true;
        continue;
      }
    } else {
      instance = document.FamilyCreate.NewFamilyInstance(location, symbols[box.Kind], StructuralType.NonStructural);
    }
    // X0 and Y0 add 1000 minus the snapped point. With MinX -473 and x -470, X0 evaluates to -473
    // + 1470 = 997. The D values are extents, and Z0 is MinZ unchanged.
    var boxFormulas = new string[] { (box.MinX + Dimension.FromNumber(1000 - x)).Formula,
      (box.MaxX - box.MinX).Formula,
      (box.MinY + Dimension.FromNumber(1000 - y)).Formula,
      (box.MaxY - box.MinY).Formula,
      box.MinZ.Formula,
      (box.MaxZ - box.MinZ).Formula};
    var instanceParameterNames = new string[] {"X0", "DX", "Y0", "DY", "Z0", "DZ"};
    for(int index = 0; index < 6; index++) {
      // Formulas are keyed by their exact text, so boxes sharing an expression share one family
      // parameter instead of each creating their own.
      if(!formulaParameters.TryGetValue(boxFormulas[index], out var familyParameter)) {
        // Names run zz_001, zz_002 and so on in creation order; these are type parameters in the
        // Constraints group.
        familyParameter = familyManager.AddParameter(string.Format(CultureInfo.InvariantCulture, "zz_{0:000}", formulaParameters.Count + 1), GroupTypeId.Constraints, SpecTypeId.Length, false);
        familyManager.SetFormula(familyParameter, boxFormulas[index]);
        formulaParameters[boxFormulas[index]] = familyParameter;
      }
      var instanceParameter = instance.LookupParameter(instanceParameterNames[index]);
      // If the part lacks one of the six named parameters, the family parameter still exists but
      // stays unbound for this instance.
      if(instanceParameter != null) {
        familyManager.AssociateElementParameterToFamilyParameter(instanceParameter, familyParameter);
      }
    }
    placedCount++;
  }
  document.Regenerate();
  Log.Info(string.Format("Fast Door: parametric " + label + ": {0} boxes ({1}), {2} formula parameters; parts loaded in {3} ms, boxes in {4} ms",
    placedCount, string.Join(" ", kinds), formulaParameters.Count, loadTime, stopwatch.ElapsedMilliseconds - loadTime));
  return true;
}

/// <summary>
/// An existing instance parameter of that name is left alone with no formula. Otherwise the type
/// parameter is reused or created as a length, and the formula replaces any value it had.
/// </summary>
static void SetLengthFormula(FamilyManager familyManager, string name, string formula) {
  var parameter = familyManager.get_Parameter(name);
  if(parameter != null && parameter.IsInstance) {
    return;
  }
  parameter = parameter ?? familyManager.AddParameter(name, GroupTypeId.Construction, SpecTypeId.Length, false);
  familyManager.SetFormula(parameter, formula);
}

/// <summary>
/// X is centred on the opening, Y runs through the wall with faces at plus and minus half the wall
/// thickness, and Z starts at the floor. Any branch that tests a .Value is decided on the current
/// sizes, so later parameter edits only move boxes and never add or remove them.
/// </summary>
internal static List<DoorBox> BuildGeometryBoxes(DoorSizes sizes) {
  var boxes = new List<DoorBox>();
  var width = Dimension.FromParameter("Width");
  var height = Dimension.FromParameter("Height");
  var roughWidth = Dimension.FromParameter("Rough_Width");
  var roughHeight = Dimension.FromParameter("Rough_Height");
  var frameWidth = Dimension.FromParameter("Frame_Width");
  var wallThickness = Dimension.FromParameter("Wall_Thickness");
  var frameDepth = Dimension.FromParameter("Frame_Depth");
  var leafThickness = Dimension.FromParameter("Leaf_Thickness");
  var leafOffset = Dimension.FromParameter("Leaf_Offset");
  var zero = Dimension.FromNumber(0);
  var halfWidth = width / 2;
  var halfWall = wallThickness / 2;
  // With a 200 mm wall and an 80 mm frame: Back spans -100 to -20, Center spans -40 to 40, and any
  // other value spans 20 to 100.
  var frameStart = sizes.FrameAlign == "Back" ? -halfWall : sizes.FrameAlign == "Center" ? -(frameDepth / 2) : halfWall - frameDepth;
  if(sizes.HasFrame) {
    List<double[]> pockets = DoorLayout.PocketBounds(sizes);
    var leafGap = leafThickness / 2 + Dimension.FromNumber(10);
    foreach(int side in new int[] { -1, 1 }) {
      var minX = side < 0 ? -halfWidth - frameWidth : halfWidth;
      var maxX = side < 0 ? -halfWidth : halfWidth + frameWidth;
      // A side has a pocket when some pocket bound reaches within 1 mm of that edge of the clear
      // opening. Elements 0 and 1 are read as the left and right bounds.
      bool pocketOnSide = pockets.Any(pocket => side >= 0 ? pocket[1] > sizes.Width / 2 - 1 : pocket[0] < -sizes.Width / 2 + 1);
      // The jamb is split only when the slot fits inside the frame with 1 mm to spare. A 40 mm
      // leaf gives a 30 mm half gap; in a frame from -40 to 40 this passes, leaving a 60 mm slot
      // below the head height.
      if(pocketOnSide && -leafGap.Value > frameStart.Value + 1 && leafGap.Value < frameStart.Value + frameDepth.Value - 1) {
        boxes.Add(new DoorBox("Frame", minX, maxX, frameStart, -leafGap, zero, height));
        boxes.Add(new DoorBox("Frame", minX, maxX, leafGap, frameStart + frameDepth, zero, height));
        boxes.Add(new DoorBox("Frame", minX, maxX, frameStart, frameStart + frameDepth, height, roughHeight));
      } else {
        boxes.Add(new DoorBox("Frame", minX, maxX, frameStart, frameStart + frameDepth, zero, roughHeight));
      }
    }
    // The head spans only the clear width; the jambs already cover the corners up to the rough
    // height.
    boxes.Add(new DoorBox("Frame", -halfWidth, halfWidth, frameStart, frameStart + frameDepth, height, roughHeight));
  }
  if(sizes.Code == "RLS") {
    var postCenter = halfWidth + Dimension.FromNumber(50);
    var postHalfWidth = Dimension.FromNumber(40);
    // The posts stand on the front wall face and reach out past the architrave offset, plus 20 mm
    // and the leaf thickness.
    var postDepth = Dimension.FromNumber(DoorLayout.ArchitraveOffset(sizes) + 20) + leafThickness;
    // The head is at least 300 mm deep. This choice is made on the current value, so a depth of
    // 250 locks in a constant 300.
    var headDepth = postDepth.Value > 300 ? postDepth : Dimension.FromNumber(300);
    boxes.Add(new DoorBox("Frame", -postCenter - postHalfWidth, -postCenter + postHalfWidth, halfWall, halfWall + postDepth, zero, height));
    boxes.Add(new DoorBox("Frame", postCenter - postHalfWidth, postCenter + postHalfWidth, halfWall, halfWall + postDepth, zero, height));
    boxes.Add(new DoorBox("Frame", -postCenter - postHalfWidth, postCenter + postHalfWidth, halfWall, halfWall + headDepth, height, height + Dimension.FromNumber(300)));
  }
  var architraveWidth = Dimension.FromParameter("Architrave_Width");
  var architraveThickness = Dimension.FromParameter("Architrave_Thickness");
  // Inside architraves frame the clear opening; otherwise they frame the rough opening. Each one
  // has two legs running from the floor past the top by its own width, and a head between them.
  var architraveX = sizes.ArchitraveInside ? halfWidth : roughWidth / 2;
  var architraveZ = sizes.ArchitraveInside ? height : roughHeight;
  foreach(bool front in new bool[] { true, false }) {
    if(front ? !sizes.ArchitraveFront : !sizes.ArchitraveBack) {
      continue;
    }
    // A front architrave sits on the wall face; a back one sits just behind the back face.
    var minY = front ? halfWall : -halfWall - architraveThickness;
    var maxY = minY + architraveThickness;
    boxes.Add(new DoorBox("Trim", -architraveX - architraveWidth, -architraveX, minY, maxY, zero, architraveZ + architraveWidth));
    boxes.Add(new DoorBox("Trim", architraveX, architraveX + architraveWidth, minY, maxY, zero, architraveZ + architraveWidth));
    boxes.Add(new DoorBox("Trim", -architraveX, architraveX, minY, maxY, architraveZ, architraveZ + architraveWidth));
  }
  // With no leaves, the door is only frame and trim: no track, stop, leaf or handle boxes are
  // made.
  if(sizes.Leaves == 0) {
    return boxes;
  }
  var track = BuildTrackPositions(sizes, width, height, halfWall, leafThickness);
  if(track != null) {
    boxes.Add(new DoorBox("Trim", track[0], track[1], track[2], track[3], track[4], track[5]));
  }
  if(sizes.Stop && DoorSizes.IsSwing(sizes.Code)) {
    var stopFace = halfWall - leafOffset - leafThickness;
    var stopWidth = Dimension.FromParameter("Stop_Width");
    // A flush stop fills from the frame start to the face behind the leaf. Half wall 100, offset
    // 20 and leaf 40 give a face at 40; with a frame start of -100 the stop is 140 thick.
    var stopThickness = sizes.StopFlush ? stopFace - frameStart : Dimension.FromParameter("Stop_Thickness");
    boxes.Add(new DoorBox("Trim", -halfWidth, -halfWidth + stopWidth, stopFace - stopThickness, stopFace, zero, height));
    boxes.Add(new DoorBox("Trim", halfWidth - stopWidth, halfWidth, stopFace - stopThickness, stopFace, zero, height));
    boxes.Add(new DoorBox("Trim", -halfWidth + stopWidth, halfWidth - stopWidth, stopFace - stopThickness, stopFace, height - stopWidth, height));
  }
  int leafIndex = -1;
  // The group is the leaf's position in CreateLeaves. Wing leaves still take an index even though
  // they add no boxes.
  foreach(DoorLayout.LeafSpec leaf in DoorLayout.CreateLeaves(sizes)) {
    leafIndex++;
    int firstBox = boxes.Count;
    try {
      AddLeafBoxes(boxes, sizes, leaf, width, height, halfWall, leafThickness, leafOffset, zero);
    } finally {
      for(int index = firstBox; index < boxes.Count; index++) {
        boxes[index].Group = leafIndex;
      }
    }
  }
  return boxes;
}

/// <summary>
/// One axis-aligned box of a given part kind. Group stays -1 for frame and trim boxes and holds the
/// leaf index for leaf boxes.
/// </summary>
internal sealed class DoorBox {
  public string Kind;
  public Dimension MinX;
  public Dimension MaxX;
  public Dimension MinY;
  public Dimension MaxY;
  public Dimension MinZ;
  public Dimension MaxZ;
  public int Group = -1;
  public DoorBox(string kind, Dimension minX, Dimension maxX, Dimension minY, Dimension maxY, Dimension minZ, Dimension maxZ) {
    Kind = kind;
    MinX = minX;
    MaxX = maxX;
    MinY = minY;
    MaxY = maxY;
    MinZ = minZ;
    MaxZ = maxZ;
  }
}

// a length in millimetres together with the family formula that yields it
internal sealed class Dimension {
  /// <summary>
  /// Formula and Value are built side by side by every factory and operator, so the number always
  /// matches what the formula would give for the current ParameterValues.
  /// </summary>
  public readonly string Formula;
  public readonly double Value;
  Dimension(string formula, double value) {
    Formula = formula;
    Value = value;
  }
  public static Dimension FromParameter(string name) {
    // The formula uses ParameterPrefix plus the name, while the value is looked up by the bare
    // name and is 0 when absent.
    return new Dimension(ParameterPrefix + name, ParameterValues.TryGetValue(name, out double value) ? value : 0);
  }
  /// <summary>
  /// Negative constants are written as a subtraction from zero. For example, -12.5 gives "(0 mm -
  /// 12.5 mm)". The text keeps three decimals while Value keeps full precision.
  /// </summary>
  public static Dimension FromNumber(double value) => value < 0 ? new Dimension("(0 mm - " + (-value).ToString("0.###", CultureInfo.InvariantCulture) + " mm)", value) : new Dimension(value.ToString("0.###", CultureInfo.InvariantCulture) + " mm", value);
  /// <summary>
  /// Every compound result is wrapped in parentheses, so the formula text keeps the same grouping
  /// as the evaluation.
  /// </summary>
  public static Dimension operator +(Dimension left, Dimension right) => new Dimension("(" + left.Formula + " + " + right.Formula + ")", left.Value + right.Value);
  public static Dimension operator -(Dimension left, Dimension right) => new Dimension("(" + left.Formula + " - " + right.Formula + ")", left.Value - right.Value);
  public static Dimension operator *(Dimension left, double factor) => new Dimension("(" + left.Formula + " * " + factor.ToString("0.######", CultureInfo.InvariantCulture) + ")", left.Value * factor);
  public static Dimension operator /(Dimension left, double divisor) => new Dimension("(" + left.Formula + " / " + divisor.ToString("0.######", CultureInfo.InvariantCulture) + ")", left.Value / divisor);
  public static Dimension operator -(Dimension operand) => FromNumber(0) - operand;
  /// <summary>
  /// Shared static state read by every FromParameter call; ApplyDoorSizes replaces it on each run.
  /// </summary>
  public static Dictionary<string, double> ParameterValues = new Dictionary<string, double>();
  public static string ParameterPrefix = "";
}

/// <summary>
/// Combines factors[0] times Width, factors[1] times Small_Leaf and a constant factors[2] in mm.
/// Zero factors are dropped, and a factor of plus or minus 1 adds no multiplication. The factors
/// {0.5, 0, -20} give "((Width * 0.5) + (0 mm - 20 mm))".
/// </summary>
internal static Dimension ComputeLeafWidth(double[] factors) {
  Dimension? total = null;
  var accumulate = new Action<Dimension, double>((term, factor) => {
    if(factor == 0) {
      return;
    }
    var scaled = Math.Abs(factor) == 1 ? term : term * Math.Abs(factor);
    total = total == null ? (factor > 0 ? scaled : -scaled) : (factor > 0 ? total + scaled : total - scaled);
  });
  accumulate(Dimension.FromParameter("Width"), factors[0]);
  accumulate(Dimension.FromParameter("Small_Leaf"), factors[1]);
  // The constant is also added when both factors are zero, so the result is never null; {0, 0, 0}
  // gives "0 mm".
  if(factors[2] != 0 || total == null) {
    total = total == null ? Dimension.FromNumber(factors[2]) : total + Dimension.FromNumber(factors[2]);
  }
  return total;
}

// [x1, x2, y1, y2, z1, z2] of the sliding track; null when the door has no track
internal static Dimension[]? BuildTrackPositions(DoorSizes sizes, Dimension width, Dimension height, Dimension wallFace, Dimension leafThickness) {
  if(DoorLayout.SlideTrackBounds(sizes) == null) {
    return null;
  }
  var trackLength = Dimension.FromParameter("Track_Length");
  var trackStart = sizes.Code == "SO2" ? -(trackLength / 2) : (-(width / 2) - Dimension.FromNumber(50));
  return new[] { trackStart, trackStart + trackLength, wallFace, wallFace + Dimension.FromParameter("Track_Depth"), height, height + Dimension.FromParameter("Track_Height") };
}

/// <summary>
/// Adds a leaf's panel or framed infill, its handle and its flat Plan2D symbol at planLevel. Wing
/// leaves add nothing.
/// </summary>
static void AddLeafBoxes(List<DoorBox> boxes, DoorSizes sizes, DoorLayout.LeafSpec leaf, Dimension width, Dimension height, Dimension wallFace, Dimension leafThickness, Dimension leafOffset, Dimension planLevel) {
  var bottom = Dimension.FromNumber(10);
  if(leaf.OpenMode == "Wing") {
    return;
  }
  // The two pivot coordinates are compared on their current numeric values, so that left is always
  // the smaller X and right the larger.
  bool endBeyondStart = DoorLayout.EvaluateCoordinate(leaf.PivotEnd, sizes) > DoorLayout.EvaluateCoordinate(leaf.PivotStart, sizes);
  Dimension start = ComputeLeafWidth(leaf.PivotStart);
  Dimension end = ComputeLeafWidth(leaf.PivotEnd);
  Dimension left = endBeyondStart ? start : end;
  Dimension right = endBeyondStart ? end : start;
  Dimension outsideClearance = sizes.ArchitraveFront ? Dimension.FromNumber(10) + Dimension.FromParameter("Architrave_Thickness") : Dimension.FromNumber(10);
  // Half wall 100, offset 20 and leaf 40 give a front of 80 for side 0. Side 1 gives 30 and side
  // -1 gives 130, so side leaves stand in separate planes with 10 mm between them.
  Dimension leafFront = leaf.Placement == "Out" ? wallFace + outsideClearance + leafThickness : leaf.Placement == "Middle" ? leafThickness / 2 : leaf.Side == 0 ? wallFace - leafOffset : wallFace - leafOffset - (leafThickness + Dimension.FromNumber(10)) * leaf.Side;
  Dimension leafBack = leafFront - leafThickness;
  if(sizes.Infill == "Solid") {
    boxes.Add(new DoorBox("Panel", left, right, leafBack, leafFront, bottom, height));
  } else {
    // Reversed leaves read the margins with the "Small_" prefix and use the small column and row
    // counts.
    var prefix = leaf.Reversed ? "Small_" : "";
    var columns = leaf.Reversed ? sizes.SmallColumns : sizes.Columns;
    var rows = leaf.Reversed ? sizes.SmallRows : sizes.Rows;
    var sideMargin = Dimension.FromParameter(prefix + "Margin_Side");
    var innerLeft = left + sideMargin;
    var innerRight = right - sideMargin;
    var innerBottom = bottom + Dimension.FromParameter(prefix + "Margin_Bottom");
    var innerTop = height - Dimension.FromParameter(prefix + "Margin_Top");
    boxes.Add(new DoorBox("Panel", left, innerLeft, leafBack, leafFront, bottom, height));
    boxes.Add(new DoorBox("Panel", innerRight, right, leafBack, leafFront, bottom, height));
    boxes.Add(new DoorBox("Panel", innerLeft, innerRight, leafBack, leafFront, bottom, innerBottom));
    boxes.Add(new DoorBox("Panel", innerLeft, innerRight, leafBack, leafFront, innerTop, height));
    Dimension leafMiddle = leafFront - leafThickness / 2;
    if(sizes.Infill == "Louver") {
      boxes.Add(new DoorBox("Louver", innerLeft, innerRight, leafMiddle - Dimension.FromNumber(10), leafMiddle + Dimension.FromNumber(10), innerBottom, innerTop));
    } else {
      boxes.Add(new DoorBox("Glass", innerLeft, innerRight, leafMiddle - Dimension.FromNumber(3), leafMiddle + Dimension.FromNumber(3), innerBottom, innerTop));
      Dimension halfBar = Dimension.FromParameter("Bar_Width") / 2;
      // Bars occupy the middle 60 percent of the leaf thickness, from 20 to 80 percent behind the
      // front face.
      Dimension barBack = leafFront - leafThickness * 0.8;
      Dimension barFront = leafFront - leafThickness * 0.2;
      // Bars go at even fractions of the inner width: 3 columns put bars at 1/3 and 2/3, while 0
      // or 1 columns put none. Rows work the same way vertically.
      for(int column = 1; column < columns; column++) {
        Dimension barX = innerLeft + (innerRight - innerLeft) * ((double)column / columns);
        boxes.Add(new DoorBox("Panel", barX - halfBar, barX + halfBar, barBack, barFront, innerBottom, innerTop));
      }
      for(int row = 1; row < rows; row++) {
        Dimension barZ = innerBottom + (innerTop - innerBottom) * ((double)row / rows);
        boxes.Add(new DoorBox("Panel", innerLeft, innerRight, barBack, barFront, barZ - halfBar, barZ + halfBar));
      }
    }
  }
  // Only terminal leaves get a handle, placed at the end edge; the direction is +1 when that edge
  // is the right one.
  if(leaf.IsTerminal) {
    AddHandleBoxes(boxes, sizes, end, endBeyondStart ? 1 : -1, leafFront, leafBack);
  }
  if(leaf.OpenMode == "Swing") {
    // A swing leaf's plan symbol is a strip one leaf thickness wide at the start edge, running
    // from the front face for the leaf's width.
    boxes.Add(endBeyondStart ? new DoorBox("Plan2D", start, start + leafThickness, leafFront, leafFront + (right - left), planLevel, planLevel) : new DoorBox("Plan2D", start - leafThickness, start, leafFront, leafFront + (right - left), planLevel, planLevel));
  } else if(leaf.OpenMode == "Pivot") {
    // The pivot symbol is centred on the pivot X. It reaches back by the pivot-to-start distance
    // and forward by the pivot-to-end distance.
    Dimension pivot = ComputeLeafWidth(leaf.Pivot);
    Dimension toEnd = endBeyondStart ? end - pivot : pivot - end;
    Dimension toStart = endBeyondStart ? pivot - start : start - pivot;
    boxes.Add(new DoorBox("Plan2D", pivot - leafThickness / 2, pivot + leafThickness / 2, leafFront - toStart, leafFront + toEnd, planLevel, planLevel));
  } else if(leaf.OpenMode == "Slide") {
    boxes.Add(new DoorBox("Plan2D", left, right, leafBack, leafFront, planLevel, planLevel));
  }
}

/// <summary>
/// Hardware is placed on the front face, the back face or both, at Handle_Height, and set back from
/// the leaf edge toward the leaf's interior.
/// </summary>
static void AddHandleBoxes(List<DoorBox> boxes, DoorSizes sizes, Dimension leafEdge, int direction, Dimension leafFront, Dimension leafBack) {
  if(sizes.Handle == "None") {
    return;
  }
  // With direction +1 (edge on the right), the handle moves left of the edge by Handle_From_Edge;
  // with -1 it moves right.
  Dimension handleX = leafEdge - Dimension.FromParameter("Handle_From_Edge") * direction;
  Dimension handleZ = Dimension.FromParameter("Handle_Height");
  foreach(bool isFront in new bool[] { true, false }) {
    if(sizes.HandleSides == "Front" && !isFront) {
      continue;
    }
    if(sizes.HandleSides == "Back" && isFront) {
      continue;
    }
    // Offset and depth are measured outward from the chosen face: in front of leafFront, or
    // mirrored behind leafBack.
    Func<double, double, Dimension[]> depthSpan = (offset, depth) => isFront
      ? new[] { leafFront + Dimension.FromNumber(offset), leafFront + Dimension.FromNumber(offset + depth) }
      : new[] { leafBack - Dimension.FromNumber(offset + depth), leafBack - Dimension.FromNumber(offset) };
    Func<double, double, double, double, double, double, DoorBox> hardwareBox = (x1, x2, z1, z2, offset, depth) => {
      var span = depthSpan(offset, depth);
      return new DoorBox("Hardware", handleX + Dimension.FromNumber(x1), handleX + Dimension.FromNumber(x2), span[0], span[1], handleZ + Dimension.FromNumber(z1), handleZ + Dimension.FromNumber(z2));
    };
    if(sizes.Handle == "Pull") {
      // Pull handle: a 25 by 600 mm bar standing 40 mm off the face, held by two 40 mm standoffs
      // 250 to 270 mm above and below its centre.
      boxes.Add(hardwareBox(-12.5, 12.5, -300, 300, 40, 25));
      boxes.Add(hardwareBox(-10, 10, -270, -250, 0, 40));
      boxes.Add(hardwareBox(-10, 10, 250, 270, 0, 40));
    } else if(sizes.Handle == "Knob") {
      boxes.Add(hardwareBox(-30, 30, -30, 30, 0, 10));
      boxes.Add(hardwareBox(-25, 25, -25, 25, 10, 45));
    } else {
      // Any other value is a lever: an 80 mm tall rose and a 20 mm tall arm from 10 to 60 mm off
      // the face.
      boxes.Add(hardwareBox(-25, 25, -40, 40, 0, 10));
      // The arm runs from 10 mm past the handle point to 120 mm back toward the leaf's interior;
      // Min and Max keep x1 below x2 for either direction.
      double leverStart = 10 * direction;
      double leverEnd = -120 * direction;
      boxes.Add(hardwareBox(Math.Min(leverStart, leverEnd), Math.Max(leverStart, leverEnd), -10, 10, 10, 50));
    }
  }
}

}
}
