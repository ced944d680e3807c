/*
 * Turns a text request into one run order for the add-in's MEP run builder and reports what was
 * built as JSON. MakeDuct parses each run line (two end points and a size in millimetres, then
 * options after '|'), checks it, and shrinks the scanned outside size by the insulation. It then
 * parses the optional joins into elbow and tee index pairs. The whole order goes to App.MakeRuns
 * in one call, and the outcome plus a fit check from CoverageReport are written into the response.
 * Runs, Nums and NonEmpty are the small parsers the request text passes through.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using QuateRix.Protocol;
using QuateRix.Revit;

namespace Bridge;

/// <summary>Builds straight duct, tray and conduit runs (ducts with their insulation) and the
/// elbows and tees between them through the MEP tools of the TormeTia add-in
/// </summary>
static class DuctTools
{
   /// <summary>
   /// Request keys are kind (default rect duct), type, system, insulation in mm, runs (required)
   /// and joins. Every run and join is parsed before App.MakeRuns is called, so a malformed request
   /// throws ArgumentException before anything is built.
   /// </summary>
   public static PipeResponse MakeDuct(UIApplication uiapp, Document doc, PipeRequest x)
   {
      // A null MakeRuns leaves no builder to hand the order to, so the request fails before any
      // parsing.
      if (App.MakeRuns == null)
         throw new InvalidOperationException("make_duct needs the TormeTia add-in (its MEP tools build the runs).");
      var sw = Stopwatch.StartNew();

      var kind = (x.Get("kind") ?? "rect duct").Trim().ToLowerInvariant();
      // Round ducts and conduit are sized by one diameter; every other kind, trays included, by
      // width and height.
      bool round = kind is "round duct" or "conduit";
      // This is the default insulation in mm for every run; a run's own ins= option overrides it.
      double insulation = x.Num("insulation", 0);

      var order = new RunOrder
      {
         Kind = kind,
         Type = NonEmpty(x.Get("type")),
         System = NonEmpty(x.Get("system")),
      };
      string shape = round ? "'x1 y1 z1 x2 y2 z2 diameter'" : "'x1 y1 z1 x2 y2 z2 width height'";

      int nr = 0;
      // Runs are separated by newlines or semicolons; nr counts them from 1 and is the number used
      // in error messages and in joins.
      foreach (var run in Runs(x.Get("runs") ?? throw new ArgumentException("'runs' is required")))
      {
         nr++;
         var parts = run.Split('|');
         // The part before the first '|' holds the numbers. For example '0 0 3000 5000 0 3000 400
         // 300' is a rect run from (0,0,3000) to (5000,0,3000), 400 wide and 300 high, all in mm.
         var nums = Nums(parts[0], nr);
         if (nums.Length != (round ? 7 : 8))
            throw new ArgumentException($"run {nr}: use {shape} [| ins=25] [| up=0,0,1] [| name=...] [| est]");
         var line = new RunLine
         {
            A = Units.ToPoint(nums[0], nums[1], nums[2]),
            B = Units.ToPoint(nums[3], nums[4], nums[5]),
            Insulation = Units.ToFeet(insulation),
         };
         if (round) line.Diameter = Units.ToFeet(nums[6]);
         else { line.Width = Units.ToFeet(nums[6]); line.Height = Units.ToFeet(nums[7]); }

         var names = new List<string>();
         // Each further '|' part is one option; a part without '=' gets an empty value, which is
         // all the flags exact and est need.
         foreach (var o in parts.Skip(1).Select(p => p.Trim()).Where(p => p.Length > 0))
         {
            int eq = o.IndexOf('=');
            string what = (eq < 0 ? o : o[..eq]).Trim().ToLowerInvariant();
            string val = eq < 0 ? "" : o[(eq + 1)..].Trim();
            if (what == "ins")
               line.Insulation = Units.ToFeet(double.Parse(val, CultureInfo.InvariantCulture));
            else if (what == "up")
            {
               var up = Nums(val, nr);
               // up sets the direction the height is measured in; an all-zero vector has no
               // direction, so it is refused before Normalize.
               if (up.Length != 3 || up.All(v => v == 0))
                  throw new ArgumentException($"run {nr}: up=dx,dy,dz (the direction of the height)");
               line.Up = new XYZ(up[0], up[1], up[2]).Normalize();
            }
            else if (what == "exact") line.Exact = true;
            else if (what == "name") names.Add(val);
            else if (what is "est" or "estimated") names.Add("estimated");
            else throw new ArgumentException($"run {nr}: unknown option '{o}' (ins=, up=, exact, name=, est)");
         }
         // The checks run after the options, so a run's own ins= value is the one checked.
         if (line.A.DistanceTo(line.B) < Units.ToFeet(50))
            throw new ArgumentException($"run {nr} is shorter than 50 mm");
         double scanned = round ? line.Diameter : Math.Min(line.Width, line.Height);
         // Worked example: a 400x300 duct with 25 mm insulation keeps 300 - 2*25 = 250 mm inside
         // and passes; 30 mm of insulation on a 60 mm round duct leaves 0 and is refused.
         if (scanned - 2 * line.Insulation < Units.ToFeet(10))
            throw new ArgumentException($"run {nr}: the insulation leaves nothing inside the scanned outside");
         // The kind is compared as typed, so both 'tray' and 'cable tray' are caught here.
         if (line.Insulation > 0 && (kind == "cable tray" || kind == "tray" || kind == "conduit"))
            throw new ArgumentException($"run {nr}: only ducts take insulation");
         // The duct is the scanned outside less the insulation on both sides.
         if (round) line.Diameter -= 2 * line.Insulation;
         else { line.Width -= 2 * line.Insulation; line.Height -= 2 * line.Insulation; }

         // The label keeps the scanned outside size as typed, before the insulation was taken off,
         // rounded to whole mm.
         var sizeLabel = round ? nums[6].ToString("0", CultureInfo.InvariantCulture)
            : nums[6].ToString("0", CultureInfo.InvariantCulture) + "x" + nums[7].ToString("0", CultureInfo.InvariantCulture);
         // The element comment carries the outside size, the insulation when there is any, and the
         // name= and est labels joined by commas.
         line.Comment = "QuateRix LOD 350; scanned outside " + sizeLabel + " mm"
            + (line.Insulation > 0 ? ", insulation " + Units.ToMillimetres(line.Insulation).ToString("0", CultureInfo.InvariantCulture) + " mm" : "")
            + (names.Count > 0 ? "; " + string.Join(", ", names) : "");
         order.Runs.Add(line);
      }
      // Zero runs can only come from text made of separators and spaces alone.
      if (order.Runs.Count == 0) throw new ArgumentException("'runs' has no run");

      foreach (var j in Runs(x.Get("joins") ?? ""))
      {
         // Each join is 'elbow i j' or 'tee main branch' with run numbers from 1; they are stored
         // from 0 so that they index order.Runs.
         var v = j.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
         if (v.Length != 3 || !int.TryParse(v[1], out int p) || !int.TryParse(v[2], out int q)
             || p < 1 || q < 1 || p > nr || q > nr || p == q)
            throw new ArgumentException($"join '{j}': use 'elbow i j' or 'tee main branch' with run numbers 1..{nr}");
         if (v[0].Equals("elbow", StringComparison.OrdinalIgnoreCase)) order.Elbows.Add([p - 1, q - 1]);
         else if (v[0].Equals("tee", StringComparison.OrdinalIgnoreCase)) order.Tees.Add([p - 1, q - 1]);
         else throw new ArgumentException($"join '{j}': 'elbow' or 'tee'");
      }

      // All runs and joins go to the builder in one call; the response counts runs made as the
      // non-null entries of outcome.Ids.
      var outcome = App.MakeRuns(uiapp.ActiveUIDocument, order);

      var made = new JsonWriter().BeginObject(null);
      made.WriteValue("kind", kind).WriteValue("type", outcome.PipeType).WriteValue("system", outcome.System)
         .WriteValue("made", outcome.Lines).WriteValue("runs", outcome.Ids.Count(i => i != null))
         .WriteValue("elbows", outcome.Elbows).WriteValue("tees", outcome.Tees).WriteValue("jointsNotMade", outcome.Refused);
      // A failed fit check does not fail the tool: the runs already exist, so the error is written
      // into the response instead.
      try { CoverageReport.AddFitChecks(doc, outcome.Ids, made); }
      catch (Exception fit) { made.WriteValue("fitCheck", "not done: " + fit.Message); }
      made.WriteValue("undo", "Revit Undo: 'TormeTia: QuateRix ducts'").WriteValue("ms", sw.ElapsedMilliseconds);
      Log.Write($"make_duct ({kind}): {outcome.Ids.Count(i => i != null)}/{order.Runs.Count} runs, {outcome.Elbows} elbows, "
         + $"{outcome.Tees} tees, {outcome.Refused} refused, {sw.ElapsedMilliseconds} ms");
      return ToolDispatcher.TextResponse(made.EndObject().ToString());
   }

   /// <summary>
   /// A blank type or system becomes null.
   /// </summary>
   private static string NonEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
   /// <summary>
   /// Splits list text at newlines and semicolons and drops blank entries; for joins an empty
   /// string gives no joins.
   /// </summary>
   private static IEnumerable<string> Runs(string text)
      => text.Split(['\n', ';'], StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0);
   /// <summary>
   /// Numbers may be separated by spaces, tabs or commas and are parsed with the invariant culture,
   /// so '.' is the decimal point; a bad token becomes an ArgumentException naming the run.
   /// </summary>
   private static double[] Nums(string line, int nr)
   {
      try { return line.Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray(); }
      catch (FormatException) { throw new ArgumentException($"run {nr}: '{line.Trim()}' is not a list of numbers"); }
   }
}
