using System;
using System.Collections.Generic;
using System.Linq;
using Accounts;
using App.Commands;
using Autodesk.Revit.DB;
using WindowGeometry;

namespace DoorGeometry;
/// <summary>
/// Finds or creates the family type of a requested size by the family's own
/// size parameters. No transaction is opened here.
/// </summary>
public static class FamilySymbolPlacer {
  /// <summary>
  /// Half a millimetre in internal units; values closer than this count as equal, which absorbs
  /// unit-conversion rounding.
  /// </summary>
  static readonly double SizeTolerance = UnitConversion.ToInternalMillimeters(0.5);

  /// <summary>
  /// Returns the family's type whose size parameters already hold the requested
  /// values, or duplicates the first type under a unique name and writes the
  /// sizes into it. Requested names the family does not have are returned in
  /// <paramref name="skipped"/>. The FamilySymbol is left active.
  /// </summary>
  public static FamilySymbol GetOrCreateSymbol(Document doc, Family fam, string bare,
      IDictionary<string, double> sizes, out Dictionary<string, double> skipped) {
    License.RequireLicense();
    var types = fam.GetFamilySymbolIds().Select(i => (FamilySymbol)doc.GetElement(i)).ToList();
    if (types.Count == 0) throw new UtilityException("Family '" + fam.Name + "' has no type.");

    // The family parameters the dialog understands; anything else is left alone.
    var applied = new Dictionary<string, double>();
    skipped = new Dictionary<string, double>();
    // Only the first type is probed; a parameter missing there is skipped even if other types have
    // it.
    foreach (var p in sizes)
      if (types[0].LookupParameter(p.Key) != null) applied[p.Key] = p.Value;
      else skipped[p.Key] = p.Value;

    // With no usable sizes, the first type is returned unchanged instead of creating a copy.
    var symbol = applied.Count == 0
      ? types[0]
      : types.FirstOrDefault(t => applied.All(p => t.LookupParameter(p.Key) is { StorageType: StorageType.Double } v
                                                 && Math.Abs(v.AsDouble() - p.Value) < SizeTolerance));

    if (symbol == null) {
      var name = bare;
      var n = 2;
      // For example, with "D" and "D (2)" taken, the new name becomes "D (3)".
      while (types.Any(t => t.Name == name)) { name = $"{bare} ({n})"; n++; }
      symbol = (FamilySymbol)types[0].Duplicate(name);
      // Write the family's own size parameters, then let it recompute.
      foreach (var p in applied) SetParameter(symbol, p.Key, p.Value);
      // Formulas and limits only act on regenerate, so the check below must follow it to see the
      // family's final values.
      doc.Regenerate();
      // Read back, verifying after the regen.
      SetParameters(symbol, applied);
    }

    // Placing needs an active type, and Activate takes effect only after a regenerate.
    if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }
    return symbol;
  }

  /// <summary>
  /// Writes a family size parameter and fails if the parameter is missing,
  /// read-only, not a length, or not accepted by Revit.
  /// </summary>
  public static void SetParameter(Element e, string name, double mm) {
    var p = e.LookupParameter(name)
      ?? throw new UtilityException(
        "The family has no parameter '" + name + "'. Correct the size parameter name in the dialog.");
    if (p.IsReadOnly || p.StorageType != StorageType.Double)
      throw new UtilityException("Parameter '" + name + "' cannot be changed (read-only or driven by a formula).");
    // Set returns false rather than throwing when Revit refuses the value.
    if (!p.Set(mm)) throw new UtilityException("Revit did not accept the value of parameter '" + name + "'.");
  }

  /// <summary>
  /// After a Regenerate, any size parameter that does not read back what was
  /// written is a failure: the family changed it by a formula or a limit.
  /// </summary>
  public static void SetParameters(Element e, IDictionary<string, double> sizes) {
    foreach (var p in sizes) {
      var v = e.LookupParameter(p.Key);
      // Missing or non-length parameters are not checked; SetParameter has already failed on
      // those.
      if (v == null || v.StorageType != StorageType.Double) continue;
      var got = v.AsDouble();
      if (Math.Abs(got - p.Value) >= SizeTolerance) {
        Log.Info($"Size check: '{e.Name}' parameter '{p.Key}' is {UnitConversion.FromInternalMillimeters(got):0.#} mm after Regenerate, {UnitConversion.FromInternalMillimeters(p.Value):0.#} mm was set");
        throw new UtilityException($"The family changed parameter '{p.Key}' to {LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(got), "0.#")} ({LengthUnits.FormatMillimetres(UnitConversion.FromInternalMillimeters(p.Value), "0.#")} was set; a formula or a limit in the family): not created.");
      }
    }
  }
}
