/*
 * Builds ordered pipes in one transaction group. It resolves the pipe type and then a piping
 * system, which may be copied into the project. It creates each pipe with its optional comment,
 * joins the requested pairs with elbows and tees, and insulates the connected network. The
 * outcome's id list is aligned with the order's pipes and holds null for failures; the joins and
 * the insulation pass read it by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using QuateRix.Revit;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Infrastructure;

namespace DoorGeometry
{
  /// <summary>
  /// The pipe half of the agent's orders: piping system types copied from the
  /// project's own, plain-language comments, and insulation on the created
  /// pipes and their fittings.
  /// </summary>
  internal static class PipeWorkflow
  {
    /// <summary>
    /// Prefix of the undo names and log lines for pipe work.
    /// </summary>
    private const string Mark = "QuateRix pipes";

    /// <summary>
    /// QuateRix make_pipe: creates the ordered pipes with the named pipe type and system (else the
    /// project's defaults; a named system that is missing is copied from the ordered class), sized
    /// from the scanned outside less the insulation (or the nominal size given), then the elbows
    /// and tees, the comments and the insulation. One Undo.
    /// </summary>
    public static PipeOutcome BuildPipes(UIDocument uidoc, PipeOrder order)
    {
      Document doc = uidoc.Document;
      FittingType defaults = FittingType.CreateForKind(doc, MepKind.Pipe);
      // With no named type, the catalog entry whose id matches the default pipe type is used. A
      // named type is matched ignoring case, and no match aborts before the group starts.
      PipeTypeEntry type = order.PipeType == null
        ? PipeTypeCatalog.GetPipeTypes(doc).First(t => t.Id() == defaults.ElementType.Id)
        : PipeTypeCatalog.GetPipeTypes(doc).FirstOrDefault(t => string.Equals(t.Name(), order.PipeType, StringComparison.OrdinalIgnoreCase))
          ?? throw new global::App.Commands.UtilityException("the project has no pipe type '" + order.PipeType + "'");
      FitSettings settings = FitSettings.Load();
      PipeOutcome outcome = new PipeOutcome();
      using (TransactionGroup group = new TransactionGroup(doc, "TormeTia: " + Mark))
      {
        group.Start();
        // Resolved inside the group because copying a missing named system runs its own
        // transaction, which then undoes with the rest. The copy's source class comes from
        // SystemClass, or from the system name when no class is given.
        NamedTypeId system = order.System == null
          ? defaults.SystemType
          : PipeTypeCatalog.GetPipingSystemTypes(doc).FirstOrDefault(delegate (NamedTypeId x) { return string.Equals(x.Name, order.System, StringComparison.OrdinalIgnoreCase); })
            ?? System(doc, order.System, order.SystemClass ?? order.System);
        outcome.PipeType = type.Name();
        outcome.System = system.Name;
        FittingType fittingType = defaults.WithOverrides((ElementType)doc.GetElement(type.Id()), system);
        for (int k = 0; k < order.Pipes.Count; k++)
        {
          PipeLine line = order.Pipes[k];
          try
          {
            // A positive nominal size is used as given and marks the run exact. Otherwise the
            // diameter is the outside size minus both insulation layers: 0.5 ft outside with 0.05
            // ft insulation gives 0.4 ft.
            MepHelpers.MeasuredRun run = new MepHelpers.MeasuredRun { Start = line.A, End = line.B, Diameter = line.Nominal > 0 ? line.Nominal : line.Outside - 2 * line.Insulation };
            ElementId id = MepHelpers.CreateRun(doc, MepKind.Pipe, fittingType, run, settings, Mark, line.Nominal > 0).Id;
            outcome.Ids.Add(id);
            if (!string.IsNullOrEmpty(line.Comment))
              Note(doc, id, line.Comment);
          }
          catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or ArgumentException or global::App.Commands.UtilityException)
          {
            // Adds a null only when the failure came before the Add, so the ids stay aligned with
            // order.Pipes for the joins and Plan.
            if (outcome.Ids.Count == k)
              outcome.Ids.Add(null);
            outcome.Lines.Add(string.Format("pipe {0}: not made ({1})", k + 1, ex.Message));
          }
        }
        // Pair indices are zero-based. A pair that touches a failed pipe is refused without
        // calling JoinRuns.
        foreach (int[] pair in order.Elbows)
        {
          MEPCurve a = At(doc, outcome.Ids, pair[0]);
          MEPCurve b = At(doc, outcome.Ids, pair[1]);
          Step(outcome, a == null || b == null ? "a pipe was not made" : MepHelpers.JoinRuns(doc, a, b, Mid(b), Mid(a), null),
            ref outcome.Elbows, string.Format("elbow {0}-{1}", pair[0] + 1, pair[1] + 1));
        }
        // Tees give JoinRuns a point on the main pipe's line near the branch instead of midpoints.
        foreach (int[] pair in order.Tees)
        {
          MEPCurve main = At(doc, outcome.Ids, pair[0]);
          MEPCurve branch = At(doc, outcome.Ids, pair[1]);
          Step(outcome, main == null || branch == null ? "a pipe was not made" : MepHelpers.JoinRuns(doc, main, branch, null, null, Near(main, branch)),
            ref outcome.Tees, string.Format("tee {0}-{1}", pair[0] + 1, pair[1] + 1));
        }
        // The first pipe insulation type is passed in; FirstElementId gives InvalidElementId when
        // the project has none.
        Plan(doc, order, outcome, new FilteredElementCollector(doc).OfClass(typeof(PipeInsulationType)).FirstElementId());
        group.Assimilate();
      }
      return outcome;
    }

    /// <summary>
    /// Duplicates an existing piping system type under the new name. The wanted class has its
    /// spaces stripped and is parsed ignoring case, so "domestic hot water" selects a
    /// DomesticHotWater type. An unparsed or unmatched class falls back to a domestic cold water
    /// type, then to the first type. Returns null when the project has no piping system types.
    /// </summary>
    private static NamedTypeId System(Document doc, string name, string want)
    {
      List<PipingSystemType> types =
        new FilteredElementCollector(doc).OfClass(typeof (PipingSystemType)).Cast<PipingSystemType>().ToList();
      if (types.Count == 0)
        return null;
      MEPSystemClassification c;
      PipingSystemType t = Enum.TryParse(want.Replace(" ", ""), true, out c)
        ? types.FirstOrDefault(delegate (PipingSystemType x) { return x.SystemClassification == c; })
        : null;
      if (t == null)
        t = types.FirstOrDefault(delegate (PipingSystemType x) {
              return x.SystemClassification == MEPSystemClassification.DomesticColdWater;
            }) ?? types[0];
      PipingSystemType source = t;
      using (Transaction tx = new Transaction(doc, "TormeTia: " + Mark + " system"))
      {
        tx.Start();
        // Duplicate needs an open transaction, which is committed before the new type is used.
        ElementType copy = source.Duplicate(name);
        tx.Commit();
        global::WindowGeometry.Log.Info(string.Format("{0}: new piping system type '{1}' copied from '{2}' ({3})",
          Mark, name, source.Name, source.SystemClassification));
        return new NamedTypeId(copy.Name, copy.Id);
      }
    }

    /// <summary>
    /// Adds the plain-language Comments text after a pipe or fitting exists.
    /// </summary>
    private static void Note(Document doc, ElementId id, string text)
    {
      // One transaction per comment; an element without a Comments parameter is skipped.
      using (Transaction tx = new Transaction(doc, "TormeTia: " + Mark + " comment"))
      {
        tx.Start();
        Element e = doc.GetElement(id);
        Parameter p = e == null ? null : e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        if (p != null)
          p.Set(text);
        tx.Commit();
      }
    }

    /// <summary>
    /// Adds the ordered insulation to each created pipe and the pipes and fittings joined to it.
    /// </summary>
    private static void Plan(Document doc, PipeOrder order, PipeOutcome outcome, ElementId insulationType)
    {
      // Insulation is the pipe's thickness in feet per order, wired to the
      // given pipe insulation type. Skipped wholesale when the plan asks for
      // none; counted and reported otherwise.
      if (order.Pipes.Any(delegate (PipeLine p) { return p.Insulation > 0; }))
      {
        if (insulationType == null || insulationType == ElementId.InvalidElementId)
        {
          outcome.Lines.Add("no insulation: the project has no pipe insulation type");
        }
        else
        {
          int withInsulation = 0;
          // Shared by all pipes, so each piece is visited once. A fitting between two ordered
          // pipes takes the thickness of the pipe whose walk reaches it first, and so does the
          // neighbouring pipe.
          HashSet<ElementId> touched = new HashSet<ElementId>();
          using (Transaction tx = new Transaction(doc, "TormeTia: " + Mark + " insulation"))
          {
            tx.Start();
            for (int k = 0; k < outcome.Ids.Count; k++)
            {
              double thickness = order.Pipes[k].Insulation;
              // Relies on the id list staying aligned with order.Pipes.
              if (outcome.Ids[k] == null || thickness <= 0)
                continue;
              // Breadth-first through joined pipes and mechanical fittings, reaching pipes outside
              // this order as well.
              Queue<Element> queue = new Queue<Element>();
              queue.Enqueue(doc.GetElement(outcome.Ids[k]));
              while (queue.Count > 0)
              {
                Element piece = queue.Dequeue();
                if (piece == null || !touched.Add(piece.Id))
                  continue;
                // Pipes or fittings that are already insulated get no new insulation but are still
                // walked through.
                if (InsulationLiningBase.GetInsulationIds(doc, piece.Id).Count == 0)
                {
                  PipeInsulation.Create(doc, piece.Id, insulationType, thickness);
                  withInsulation++;
                }
                MEPCurve item = piece as MEPCurve;
                ConnectorSet connectors = item != null ? item.ConnectorManager.Connectors
                  : (piece as FamilyInstance)?.MEPModel is MechanicalFitting fitting
                    ? fitting.ConnectorManager.Connectors
                    : null;
                if (connectors == null)
                  continue;
                foreach (object raw in connectors)
                  foreach (Connector reference in ((Connector) raw).AllRefs)
                    if (reference.Owner is Pipe || (reference.Owner as FamilyInstance)?
                          .MEPModel is MechanicalFitting)
                      queue.Enqueue(reference.Owner);
              }
            }
            tx.Commit();
          }
          global::WindowGeometry.Log.Info(string.Format("{0}: insulation on {1} pipe(s) / fitting(s)",
            Mark, withInsulation));
          outcome.Lines.Add(string.Format("insulation added to {0} pipes and fittings", withInsulation));
        }
      }
    }

    /// <summary>
    /// A null error adds to Elbows or Tees through the ref counter; any text adds to Refused.
    /// </summary>
    private static void Step(PipeOutcome outcome, string error, ref int made, string label)
    {
      global::WindowGeometry.Log.Info(string.Format("{0}: {1}: {2}", Mark, label, error ?? "done"));
      outcome.Lines.Add(label + ": " + (error ?? "done"));
      if (error == null)
        made++;
      else
        outcome.Refused++;
    }

    /// <summary>
    /// Null for an out-of-range index, a failed pipe's placeholder, or an element that is not an
    /// MEP curve.
    /// </summary>
    private static MEPCurve At(Document doc, List<ElementId> created, int index)
    {
      return index < created.Count && created[index] != null ? doc.GetElement(created[index]) as MEPCurve : null;
    }

    /// <summary>
    /// Midpoint of the pipe's location curve, averaged from its two ends.
    /// </summary>
    private static XYZ Mid(MEPCurve pipe)
    {
      Curve c = (pipe.Location as LocationCurve).Curve;
      return (c.GetEndPoint(0) + c.GetEndPoint(1)) / 2;
    }

    /// <summary>
    /// Projects the anchor end nearer the source's unbounded line onto that line. With anchor ends
    /// 3 and 1 from a source along X, the end at distance 1 is dropped onto X. The source must be
    /// straight for the Line cast.
    /// </summary>
    private static XYZ Near(MEPCurve source, MEPCurve anchor)
    {
      Line ray = Line.CreateUnbound((source.Location as LocationCurve).Curve.GetEndPoint(0),
        ((source.Location as LocationCurve).Curve as Line).Direction);
      Curve c = (anchor.Location as LocationCurve).Curve;
      XYZ end = ray.Distance(c.GetEndPoint(0)) <= ray.Distance(c.GetEndPoint(1)) ? c.GetEndPoint(0) : c.GetEndPoint(1);
      return ray.Project(end).XYZPoint;
    }
  }
}
