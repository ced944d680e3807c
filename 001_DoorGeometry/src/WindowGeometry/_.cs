using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Commands;
using Framing;

namespace WindowGeometry;

internal static class ValveLibraryLauncher
{
  private static ValveDialog? panel;
  private static ExternalEvent? externalEvent;
  private static bool placePending;
  private static bool placing;
  private static bool resumePending;

  public static void OpenPanel(UIApplication uiApp)
  {
    if (uiApp.ActiveUIDocument?.Document is null) throw new UtilityException("Open a project first.");
    // The handler is created once and shared by every panel opened in this session.
    externalEvent ??= ExternalEvent.Create(new ValveRequestHandler());
    // Only one panel exists at a time. A second open brings the existing one forward.
    if (panel is not null) { panel.Activate(); return; }
    ValveDialog dialog = panel = ValveDialog.Open(uiApp.MainWindowHandle, LengthUnits.IsImperial(uiApp.ActiveUIDocument.Document) ? LabelStyle.Imperial : LabelStyle.Metric);
    dialog.PlaceRequested += (() =>
    {
      // A Place click during an active placement is ignored rather than queued.
      if (placing) return;
      Log.Info("Fast Valve: Place (" + dialog.SelectedValve!.Name + ", " + dialog.EndConnection.ToString() + ", " + dialog.Operator.ToString() + ")");
      placePending = true;
      externalEvent.Raise();
    });
    dialog.ValveChanged += (() =>
    {
      // Only an active placement is interrupted. A valve change while idle just updates the
      // selection.
      if (!placing) return;
      resumePending = true;
      dialog.SendEscape();
    });
    dialog.StopRequested += (delegate
    {
      placePending = false;
      resumePending = false;
      if (placing) dialog.SendEscape();
    });
    dialog.Closed += delegate (object? sender, EventArgs e)
    {
      // A late Closed event from an earlier dialog must not clear the state of a newer panel.
      if (panel != dialog) return;
      panel = null;
      // Pending requests are dropped, so an event already raised finds nothing to do.
      placePending = resumePending = false;
      if (placing) dialog.SendEscape();
    };
    Log.Info("Fast Valve: library opened");
  }

  public static ValveDialog? Panel => panel;

  /// <summary>
  /// Tracks whether a placement command is running and mirrors that state on the panel.
  /// </summary>
  public static void SetPreviewing(bool value)
  {
    placing = value;
    panel?.SetPlacing(value);
  }

  public static void ShowMessage(string message, bool isError = true) => panel?.ShowStatus(message, isError);

  private sealed class ValveRequestHandler : IExternalEventHandler
  {
    public void Execute(UIApplication uiApp)
    {
      // The event may fire after Stop or Close has cleared placePending, or after the panel is
      // gone. In either case the run is skipped.
      if (!placePending || panel is null) return;
      // Cleared before the command runs, so a Place click during the run queues exactly one more
      // run.
      placePending = false;
      panel.FocusOwner();
      try
      {
        new FastValveCommand().RunCommand(uiApp);
      }
      catch (Exception ex)
      {
        Log.Info("Fast Valve panel: " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
        TaskDialog.Show("Fast Valve", "That could not be done: " + ex.Message);
      }
      finally
      {
        // The finally block always clears the placing flag, even after a failure, so the panel's
        // placing state cannot stay stuck on.
        SetPreviewing(false);
        // A valve change during placement sets resumePending and sends Escape. Once the cancelled
        // command unwinds, placement is requeued so it restarts with the new selection.
        if (resumePending && panel is not null)
        {
          resumePending = false;
          placePending = true;
          externalEvent.Raise();
        }
        // Cleared again so a resume request from a closed panel cannot carry over into the next
        // run.
        resumePending = false;
      }
    }

    public string GetName() => "TormeTia: valve library";
  }
}
/// <summary>
/// <para>valve: one overridable graphic component.</para>
/// </summary>
public sealed class LayerOverride
{
  /// <summary>
  /// <para>valve: whether this component is overridden.</para>
  /// </summary>
  public bool Enabled;

  /// <summary>
  /// <para>valve: 0x00RRGGBB.</para>
  /// </summary>
  public int Color;

  /// <summary>
  /// <para>valve: line weight (projection/cut lines only).</para>
  /// </summary>
  public int Weight;

  /// <summary>
  /// A shallow copy is enough because every field is a value or a string.
  /// </summary>
  public LayerOverride Clone() => (LayerOverride)MemberwiseClone();

  /// <summary>
  /// <para>valve: fill pattern name for surface/cut fill slots.</para>
  /// </summary>
  public string PatternName = "";
}
/// <summary>
/// <para>valve: one style of graphic overrides.</para>
/// </summary>
public sealed class GraphicOverride
{
  public const string SolidFillName = "<Solid fill>";

  /// <summary>
  /// <para>valve: transparency override on.</para>
  /// </summary>
  public bool HasTransparency;

  /// <summary>
  /// <para>valve: 0-100.</para>
  /// </summary>
  public int Transparency;

  /// <summary>
  /// <para>valve: halftone override on.</para>
  /// </summary>
  public bool Halftone;

  /// <summary>
  /// <para>valve: projection lines, cut lines, surface fg, surface bg, cut fg, cut bg.</para>
  /// </summary>
  public IEnumerable<LayerOverride> Layers
  {
    // Built anew on each get, in a fixed order that Serialize and ToString pair with their own
    // arrays by index.
    get { return new LayerOverride[] { ProjectionLines, CutLines, SurfaceForeground, SurfaceBackground, CutForeground, CutBackground }; }
  }

  /// <summary>
  /// <para>valve: new style preset: projection and cut lines plus surface and cut
  /// foreground on, every fill set to solid fill, and every component's color
  /// set to color.</para>
  /// </summary>
  public static GraphicOverride CreateWithColor(int color)
  {
    GraphicOverride preset = new();
    preset.ProjectionLines.Enabled = preset.CutLines.Enabled = true;
    preset.SurfaceForeground.Enabled = preset.CutForeground.Enabled = true;
    // The background fills get the solid pattern name but stay disabled, so enabling them later
    // shows solid fill.
    preset.SurfaceForeground.PatternName = preset.CutForeground.PatternName = preset.SurfaceBackground.PatternName = preset.CutBackground.PatternName = SolidFillName;
    foreach (LayerOverride layer in preset.Layers) layer.Color = color;
    return preset;
  }

  public GraphicOverride Clone()
  {
    // MemberwiseClone copies the references to the layer objects, so each layer is cloned here to
    // keep the copies independent.
    GraphicOverride clone = (GraphicOverride)MemberwiseClone();
    clone.ProjectionLines = ProjectionLines.Clone();
    clone.CutLines = CutLines.Clone();
    clone.SurfaceForeground = SurfaceForeground.Clone();
    clone.SurfaceBackground = SurfaceBackground.Clone();
    clone.CutForeground = CutForeground.Clone();
    clone.CutBackground = CutBackground.Clone();
    return clone;
  }

  /// <summary>
  /// <para>valve: Clone with every component's color set to color.</para>
  /// </summary>
  public GraphicOverride WithColor(int color) { GraphicOverride copy = this.Clone(); foreach (LayerOverride layer in copy.Layers) layer.Color = color; return copy; }

  /// <summary>
  /// <para>valve: Gets this style's display color: the surface foreground color when
  /// enabled, else the cut foreground color when enabled, else the projection
  /// line color.</para>
  /// </summary>
  public int PrimaryColor => SurfaceForeground.Enabled ? SurfaceForeground.Color : CutForeground.Enabled ? CutForeground.Color : ProjectionLines.Color;

  /// <summary>
  /// <para>valve: True when no component is enabled and neither transparency nor
  /// halftone is on.</para>
  /// </summary>
  public bool IsDefault => !Layers.Any(layer => layer.Enabled) && !HasTransparency && !Halftone;

  /// <summary>
  /// <para>valve: Builds the Revit OverrideGraphicSettings for this style.</para>
  /// </summary>
  public Autodesk.Revit.DB.OverrideGraphicSettings ToOverrideSettings(Autodesk.Revit.DB.Document doc, List<string>? warnings)
  {
    Autodesk.Revit.DB.OverrideGraphicSettings settings = new();
    // A weight of 0 or less leaves the line weight unchanged and overrides only the colour.
    if (ProjectionLines.Enabled) { settings.SetProjectionLineColor(ToRevitColor(ProjectionLines.Color)); if (ProjectionLines.Weight > 0) settings.SetProjectionLineWeight(ProjectionLines.Weight); }
    if (CutLines.Enabled) { settings.SetCutLineColor(ToRevitColor(CutLines.Color)); if (CutLines.Weight > 0) settings.SetCutLineWeight(CutLines.Weight); }
    Autodesk.Revit.DB.ElementId patternId;
    if (TryResolvePattern(doc, SurfaceForeground, warnings, out patternId)) { settings.SetSurfaceForegroundPatternId(patternId); settings.SetSurfaceForegroundPatternColor(ToRevitColor(SurfaceForeground.Color)); settings.SetSurfaceForegroundPatternVisible(true); }
    if (TryResolvePattern(doc, SurfaceBackground, warnings, out patternId)) { settings.SetSurfaceBackgroundPatternId(patternId); settings.SetSurfaceBackgroundPatternColor(ToRevitColor(SurfaceBackground.Color)); settings.SetSurfaceBackgroundPatternVisible(true); }
    if (TryResolvePattern(doc, CutForeground, warnings, out patternId)) { settings.SetCutForegroundPatternId(patternId); settings.SetCutForegroundPatternColor(ToRevitColor(CutForeground.Color)); settings.SetCutForegroundPatternVisible(true); }
    if (TryResolvePattern(doc, CutBackground, warnings, out patternId)) { settings.SetCutBackgroundPatternId(patternId); settings.SetCutBackgroundPatternColor(ToRevitColor(CutBackground.Color)); settings.SetCutBackgroundPatternVisible(true); }
    // Values outside 0-100 are clamped. For example, 150 becomes 100 and -5 becomes 0.
    if (HasTransparency) settings.SetSurfaceTransparency(Math.Max(0, Math.Min(100, Transparency)));
    if (Halftone) settings.SetHalftone(true);
    return settings;
  }

  private static bool TryResolvePattern(Autodesk.Revit.DB.Document doc, LayerOverride layer, List<string>? warnings, out Autodesk.Revit.DB.ElementId patternId)
  {
    patternId = Autodesk.Revit.DB.ElementId.InvalidElementId;
    // A disabled slot never resolves, so its fill settings are left untouched.
    if (!layer.Enabled) return false;
    patternId = FindFillPatternId(doc, layer.PatternName);
    // Each missing pattern name is reported once, however many slots use it.
    if (patternId == Autodesk.Revit.DB.ElementId.InvalidElementId && warnings is not null && !warnings.Contains("fill pattern '" + layer.PatternName + "' not found")) warnings.Add("fill pattern '" + layer.PatternName + "' not found");
    // False when the name matches no pattern, so that slot is skipped rather than set to an
    // invalid id.
    return patternId != Autodesk.Revit.DB.ElementId.InvalidElementId;
  }

  /// <summary>
  /// <para>valve: Looks the fill pattern named name up, drafting patterns before model
  /// patterns; an empty name or &lt;Solid fill&gt; resolves to the first solid fill
  /// pattern.</para>
  /// </summary>
  public static Autodesk.Revit.DB.ElementId FindFillPatternId(Autodesk.Revit.DB.Document doc, string name)
  {
    // Returns the first solid fill pattern found, or InvalidElementId when the document has none.
    if (string.IsNullOrEmpty(name) || name == SolidFillName) return new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.FillPatternElement)).Cast<Autodesk.Revit.DB.FillPatternElement>().FirstOrDefault((Autodesk.Revit.DB.FillPatternElement pattern) => pattern.GetFillPattern().IsSolidFill)?.Id ?? Autodesk.Revit.DB.ElementId.InvalidElementId;
    // When a drafting and a model pattern share a name, the drafting pattern wins.
    return FillPatternElement.GetFillPatternElementByName(doc, Autodesk.Revit.DB.FillPatternTarget.Drafting, name)?.Id ?? FillPatternElement.GetFillPatternElementByName(doc, Autodesk.Revit.DB.FillPatternTarget.Model, name)?.Id ?? Autodesk.Revit.DB.ElementId.InvalidElementId;
  }

  /// <summary>
  /// <para>valve: Distinct fill pattern names for the picker, solid fill first.</para>
  /// </summary>
  public static List<string> GetFillPatternNames(Autodesk.Revit.DB.Document doc)
  {
    // Solid fills are excluded here because the single SolidFillName entry inserted first stands
    // for them.
    List<string> names = [.. new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.FillPatternElement)).Cast<Autodesk.Revit.DB.FillPatternElement>().Where((Autodesk.Revit.DB.FillPatternElement pattern) => !pattern.GetFillPattern().IsSolidFill).Select((Autodesk.Revit.DB.FillPatternElement pattern) => pattern.Name).Distinct().OrderBy((string name) => name, StringComparer.CurrentCultureIgnoreCase)];
    names.Insert(0, SolidFillName);
    return names;
  }

  /// <summary>
  /// Splits 0x00RRGGBB into bytes. For example, 0xFF8000 gives red 255, green 128 and blue 0. Bits
  /// above 24 are ignored.
  /// </summary>
  public static Autodesk.Revit.DB.Color ToRevitColor(int value) => new((byte)((value >> 16) & 0xFF), (byte)((value >> 8) & 0xFF), (byte)(value & 0xFF));

  /// <summary>
  /// The inverse of ToRevitColor, packing each channel into its byte position.
  /// </summary>
  public static int ToColorValue(Autodesk.Revit.DB.Color color) => (color.Red << 16) | (color.Green << 8) | color.Blue;

  /// <summary>
  /// <para>valve: Serializes as "PL=1,FF0000,,0;CL=...;T=1,50;H=0", each component as
  /// enabled, color, fill pattern name and line weight. Fill pattern names
  /// drop ';' and ','.</para>
  /// </summary>
  public string Serialize()
  {
    // The order of the codes must match the order of Layers, because the two are paired by index.
    string[] codes = new[] { "PL", "CL", "SF", "SB", "CF", "CB" };
    LayerOverride[] comps = Layers.ToArray();
    List<string> parts = [];
    for (int i = 0; i < codes.Length; i++)
    {
      // Colours are written as six hex digits. Pattern names lose ';' and ',' so they cannot break
      // the separators Parse splits on.
      parts.Add(string.Format(CultureInfo.InvariantCulture, "{0}={1},{2:X6},{3},{4}", codes[i], comps[i].Enabled ? 1 : 0, comps[i].Color, comps[i].PatternName.Replace(";", "").Replace(",", ""), comps[i].Weight));
    }
    parts.Add(string.Format(CultureInfo.InvariantCulture, "T={0},{1}", HasTransparency ? 1 : 0, Transparency));
    parts.Add("H=" + (Halftone ? 1 : 0));
    return string.Join(";", parts);
  }

  /// <summary>
  /// <para>valve: Parses the stored form text; fallback on error or when text is empty.</para>
  /// </summary>
  public static GraphicOverride Parse(string? text, GraphicOverride fallback)
  {
    // Blank or null text returns the fallback instance itself, not a copy.
    if (string.IsNullOrWhiteSpace(text)) return fallback;
    try
    {
      GraphicOverride result = new();
      Dictionary<string, LayerOverride> layersByCode = new() { { "PL", result.ProjectionLines }, { "CL", result.CutLines }, { "SF", result.SurfaceForeground }, { "SB", result.SurfaceBackground }, { "CF", result.CutForeground }, { "CB", result.CutBackground } };
      foreach (string part in text.Split(';'))
      {
        int separator = part.IndexOf('=');
        // A part with no '=' is skipped.
        if (separator < 0) continue;
        string code = part[..separator];
        string[] values = part[(separator + 1)..].Split(',');
        // A layer part with fewer than four values is ignored and that layer keeps its defaults.
        // Unknown codes are ignored too.
        if (layersByCode.ContainsKey(code) && values.Length >= 4)
        {
          LayerOverride layer = layersByCode[code]; layer.Enabled = values[0] == "1"; layer.Color = int.Parse(values[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture); layer.PatternName = values[2]; layer.Weight = int.Parse(values[3], CultureInfo.InvariantCulture);
        }
        else if (code == "T" && values.Length >= 2) { result.HasTransparency = values[0] == "1"; result.Transparency = int.Parse(values[1], CultureInfo.InvariantCulture); }
        else if (code == "H") result.Halftone = values[0] == "1";
      }
      // Codes missing from the text keep the values of a new GraphicOverride.
      return result;
    }
    catch (FormatException) { return fallback; }
  }

  /// <summary>
  /// <para>valve: Compact description for a tooltip.</para>
  /// </summary>
  public override string ToString()
  {
    List<string> items = [];
    string[] labels = new[] { "projection lines", "cut lines", "surface fg", "surface bg", "cut fg", "cut bg" };
    LayerOverride[] layers = Layers.ToArray();
    for (int i = 0; i < layers.Length; i++)
    {
      if (layers[i].Enabled)
      {
        // Only the fill slots, index 2 and up, show a pattern name.
        items.Add($"{labels[i]} #{layers[i].Color:X6}" + (layers[i].Weight > 0 ? " w" + layers[i].Weight.ToString() : "") + (i >= 2 ? $" '{layers[i].PatternName}'" : ""));
      }
    }
    if (HasTransparency) items.Add("transparency " + Transparency.ToString());
    if (Halftone) items.Add("halftone");
    return items.Count > 0 ? string.Join(", ", items) : "(nothing)";
  }

  public LayerOverride ProjectionLines = new();
  public LayerOverride CutLines = new();
  public LayerOverride SurfaceForeground = new();
  public LayerOverride SurfaceBackground = new();
  public LayerOverride CutForeground = new();
  public LayerOverride CutBackground = new();
}
public static class PaletteColors
{
  /// <summary>
  /// <para>valve: Palette color for index, wrapping around the 16 entries (negative
  /// indices too).</para>
  /// </summary>
  public static int GetColor(int index) => colors[(index % colors.Length + colors.Length) % colors.Length];

  private static readonly int[] colors = [0xE53935, 0x1E88E5, 0x43A047, 0xFB8C00, 0x8E24AA, 0x00ACC1, 0xFDD835, 0x6D4C41, 0xD81B60, 0x3949AB, 0x7CB342, 0x546E7A, 0xF4511E, 0x00897B, 0xC0CA33, 0x5E35B1];
}
/// <summary>
/// <para>valve: One named entry with its graphic overrides.</para>
/// </summary>
public sealed class OverrideEntry
{
  /// <summary>
  /// <para>valve: overrides applied for this entry; null if it has none.</para>
  /// </summary>
  public GraphicOverride? Overrides;

  public string Label;

  /// <summary>
  /// <para>valve: Name - Subtitle, or Name alone when Subtitle is empty.</para>
  /// </summary>
  public string DisplayName => Subtitle == "" ? Name : Name + " - " + Subtitle;

  public string Description = "";

  public string Name = "";
  public string Subtitle = "";
  public string Comment = "";

  public ElementId PatternId = ElementId.InvalidElementId;

  public List<ElementId> ElementIds = [];

  public string Notes = "";
}
