/*
 * Builds an ordered set of duct, conduit or cable tray runs in one transaction group. It resolves
 * the kind, the type and the duct system, then creates each run with its optional comment and
 * joins the requested pairs with elbows and tees. Last, it walks the connected network to add
 * insulation. The outcome's id list is indexed like the order's runs and holds null for each
 * failure; the joins and the insulation pass read it back by index.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using QuateRix.Revit;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Infrastructure;

namespace DoorGeometry
{
  /// <summary>
  /// The duct half of the agent's orders: the service kind a run names, the
  /// project's matching duct, conduit and tray types, plain-language comments,
  /// and insulation on the created ducts and their fittings.
  /// </summary>
  internal static class DuctWorkflow
  {
    /// <summary>
    /// Prefix of the undo names of the group and its inner transactions, and of each log line
    /// written here.
    /// </summary>
    private const string Mark = "QuateRix ducts";

    /// <summary>
    /// QuateRix make_duct: creates the ordered runs of the named kind with the named type and (for
    /// ducts) system, else the project's defaults, sized as given when Exact and as Settings say
    /// otherwise, the sides turned so the height runs along Up; then the elbows and tees, the
    /// comments and the insulation. One Undo.
    /// </summary>
    public static PipeOutcome BuildRuns(UIDocument uidoc, RunOrder order)
    {
      Document doc = uidoc.Document;
      MepKind kind = Kind(order.Kind);
      FittingType defaults = FittingType.CreateForKind(doc, kind);
      // With no named type, the kind's default type is used. Otherwise the first type of that kind
      // whose name matches, ignoring case, is taken; no match aborts the order before the group
      // starts.
      ElementType type = order.Type == null
        ? defaults.ElementType
        : Types(doc, kind).FirstOrDefault(delegate (ElementType t) { return string.Equals(t.Name, order.Type, System.StringComparison.OrdinalIgnoreCase); })
          ?? throw new global::App.Commands.UtilityException("the project has no " + MepHelpers.GetMepKindLabel(kind) + " type '" + order.Type + "'");
      // The system changes only when the order names one and the defaults carry a system at all.
      // The name is matched among mechanical system types, ignoring case.
      NamedTypeId system = defaults.SystemType;
      if (order.System != null && system != null)
      {
        Element named = new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType))
          .FirstOrDefault(delegate (Element e) { return string.Equals(e.Name, order.System, System.StringComparison.OrdinalIgnoreCase); })
          ?? throw new global::App.Commands.UtilityException("the project has no duct system '" + order.System + "'");
        system = new NamedTypeId(named.Name, named.Id);
      }
      FittingType fittingType = defaults.WithOverrides(type, system);
      FitSettings settings = FitSettings.Load();
      PipeOutcome outcome = new PipeOutcome { PipeType = type.Name, System = system?.Name };
      // Each run, comment and insulation step opens its own transaction inside this group, and
      // Assimilate merges them into one undo step.
      using (TransactionGroup group = new TransactionGroup(doc, "TormeTia: " + Mark))
      {
        group.Start();
        for (int k = 0; k < order.Runs.Count; k++)
        {
          RunLine line = order.Runs[k];
          try
          {
            XYZ axis = (line.B - line.A).Normalize();
            MepHelpers.MeasuredRun run = new MepHelpers.MeasuredRun { Start = line.A, End = line.B, Diameter = line.Diameter, Width = line.Width, Height = line.Height };
            // For kinds that are not round, the width lies along Up crossed with the axis, which
            // leaves the height along Up. For a run along X with Up along Z, Z × X = Y, so the
            // width lies across Y.
            if (line.Up != null && !MepHelpers.IsRound(kind))
              run.WidthDirection = line.Up.CrossProduct(axis).Normalize();
            ElementId id = MepHelpers.CreateRun(doc, kind, fittingType, run, settings, Mark, line.Exact).Id;
            outcome.Ids.Add(id);
            if (!string.IsNullOrEmpty(line.Comment))
              Note(doc, id, line.Comment);
          }
          catch (System.Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException or System.ArgumentException or global::App.Commands.UtilityException)
          {
            // Keeps the id list aligned with the runs. A null placeholder is added only if the
            // failure came before the id was stored, so a failure in Note after the Add leaves the
            // real id in place.
            if (outcome.Ids.Count == k)
              outcome.Ids.Add(null);
            outcome.Lines.Add(string.Format("run {0}: not made ({1})", k + 1, ex.Message));
          }
        }
        // Pair entries are zero-based run indices, reported one-based. A pair that touches a
        // failed run is refused without calling JoinRuns, and a non-null JoinRuns result is also
        // counted as refused by Step.
        foreach (int[] pair in order.Elbows)
        {
          MEPCurve a = At(doc, outcome.Ids, pair[0]);
          MEPCurve b = At(doc, outcome.Ids, pair[1]);
          Step(outcome, a == null || b == null ? "a run was not made" : MepHelpers.JoinRuns(doc, a, b, Mid(b), Mid(a), null),
            ref outcome.Elbows, string.Format("elbow {0}-{1}", pair[0] + 1, pair[1] + 1));
        }
        // Tees pass no midpoints; instead they pass a point on the main run's line near the
        // branch, taken from Near.
        foreach (int[] pair in order.Tees)
        {
          MEPCurve main = At(doc, outcome.Ids, pair[0]);
          MEPCurve branch = At(doc, outcome.Ids, pair[1]);
          Step(outcome, main == null || branch == null ? "a run was not made" : MepHelpers.JoinRuns(doc, main, branch, null, null, Near(main, branch)),
            ref outcome.Tees, string.Format("tee {0}-{1}", pair[0] + 1, pair[1] + 1));
        }
        // Insulation comes last so that its walk also reaches whatever the joins connected.
        Plan(doc, order, outcome);
        group.Assimilate();
      }
      return outcome;
    }
    /// <summary>
    /// Trims and lower-cases the text, so " Duct " gives a rectangular duct. "pipe" and any other
    /// text throw with the accepted names.
    /// </summary>
    private static MepKind Kind(string name)
    {
      switch ((name ?? "").Trim().ToLowerInvariant())
      {
        case "rect duct":
        case "duct":
        case "rectangular duct":
          return MepKind.RectDuct;
        case "round duct":
          return MepKind.RoundDuct;
        case "tray":
        case "cable tray":
          return MepKind.CableTray;
        case "conduit":
          return MepKind.Conduit;
        default:
          throw new global::App.Commands.UtilityException(
            "kind: 'rect duct', 'round duct', 'cable tray' or 'conduit'");
      }
    }

    /// <summary>
    /// Candidate types for the name lookup. Duct types are filtered by profile so round and
    /// rectangular names don't mix; any kind other than the ducts and conduit gets cable tray
    /// types.
    /// </summary>
    private static IEnumerable<ElementType> Types(Document doc, MepKind kind)
    {
      switch (kind)
      {
        case MepKind.RoundDuct:
        case MepKind.RectDuct:
          ConnectorProfileType shape = kind == MepKind.RoundDuct
            ? ConnectorProfileType.Round
            : ConnectorProfileType.Rectangular;
          return new FilteredElementCollector(doc)
            .OfClass(typeof(DuctType)).Cast<DuctType>()
            .Where(delegate(DuctType type) { return type.Shape == shape; });
        case MepKind.Conduit:
          return new FilteredElementCollector(doc)
            .OfClass(typeof(ConduitType)).Cast<ElementType>();
        default:
          return new FilteredElementCollector(doc)
            .OfClass(typeof(CableTrayType)).Cast<ElementType>();
      }
    }

    /// <summary>
    /// Adds the plain-language Comments text after a duct or fitting exists.
    /// </summary>
    private static void Note(Document doc, ElementId id, string text)
    {
      // Setting a parameter needs an open transaction. A missing element, or one without a
      // Comments parameter, is skipped, and the empty transaction still commits.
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
    /// Adds the ordered insulation to each created duct and the ducts and fittings joined to it.
    /// </summary>
    private static void Plan(Document doc, RunOrder order, PipeOutcome outcome)
    {
      // Insulation is the run's thickness in feet per order, wired to the
      // project's duct insulation type. Skipped wholesale when the plan asks
      // for none; counted and reported otherwise.
      if (order.Runs.Any(delegate (RunLine r) { return r.Insulation > 0; }))
      {
        // Only the first duct insulation type is used. FirstElementId gives InvalidElementId when
        // the project has none.
        ElementId insulationType = new FilteredElementCollector(doc).OfClass(typeof (DuctInsulationType)).FirstElementId();
        if (insulationType == null || insulationType == ElementId.InvalidElementId)
        {
          outcome.Lines.Add("no insulation: the project has no duct insulation type");
        }
        else
        {
          int withInsulation = 0;
          // Shared by all runs, so each piece is visited once and the first walk to reach it
          // decides its thickness. With runs 1 and 2 joined and ordered at 0.1 and 0.2 ft, run 1's
          // walk gives both the joining fitting and run 2 a thickness of 0.1 ft.
          HashSet<ElementId> touched = new HashSet<ElementId>();
          using (Transaction tx = new Transaction(doc, "TormeTia: " + Mark + " insulation"))
          {
            tx.Start();
            for (int k = 0; k < outcome.Ids.Count; k++)
            {
              double thickness = order.Runs[k].Insulation;
              // Uses k on both lists, which relies on the alignment kept above. Failed or
              // uninsulated runs start no walk.
              if (outcome.Ids[k] == null || thickness <= 0)
                continue;
              // Breadth-first over joined ducts and mechanical fittings, including ones this order
              // did not create.
              Queue<Element> queue = new Queue<Element>();
              queue.Enqueue(doc.GetElement(outcome.Ids[k]));
              while (queue.Count > 0)
              {
                Element piece = queue.Dequeue();
                if (piece == null || !touched.Add(piece.Id))
                  continue;
                // Pieces that are already insulated are not counted but are still walked through.
                if (InsulationLiningBase.GetInsulationIds(doc, piece.Id).Count == 0)
                {
                  DuctInsulation.Create(doc, piece.Id, insulationType, thickness);
                  withInsulation++;
                }
                MEPCurve item = piece as MEPCurve;
                ConnectorSet connectors = item != null ? item.ConnectorManager.Connectors
                  : (piece as FamilyInstance)?.MEPModel is MechanicalFitting fitting
                    ? fitting.ConnectorManager.Connectors
                    : null;
                if (connectors == null)
                  continue;
                // AllRefs gives the connectors joined to each connector; the touched set stops the
                // walk from looping.
                foreach (object raw in connectors)
                  foreach (Connector reference in ((Connector) raw).AllRefs)
                    if (reference.Owner is Duct || (reference.Owner as FamilyInstance)?
                          .MEPModel is MechanicalFitting)
                      queue.Enqueue(reference.Owner);
              }
            }
            tx.Commit();
          }
          global::WindowGeometry.Log.Info(string.Format("{0}: insulation on {1} duct(s) / fitting(s)",
            Mark, withInsulation));
          outcome.Lines.Add(string.Format("insulation added to {0} ducts and fittings", withInsulation));
        }
      }
    }

    /// <summary>
    /// A null error adds to the given counter, Elbows or Tees; any text adds to Refused.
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
    /// Null for an index past the list, a failed run's placeholder, or an element that is not an
    /// MEP curve.
    /// </summary>
    private static MEPCurve At(Document doc, List<ElementId> created, int index)
    {
      return index < created.Count && created[index] != null ? doc.GetElement(created[index]) as MEPCurve : null;
    }

    private static XYZ Mid(MEPCurve pipe)
    {
      Curve c = (pipe.Location as LocationCurve).Curve;
      return (c.GetEndPoint(0) + c.GetEndPoint(1)) / 2;
    }

    /// <summary>
    /// Picks the anchor end nearer the source's unbounded line and projects it onto that line. For
    /// a source along X through the origin and an anchor from (5,3,0) to (5,1,0), the distances are
    /// 3 and 1, so (5,1,0) gives (5,0,0).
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
