using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using QuateRix.Revit;

namespace DoorGeometry
{
  /// <summary>
  /// The pipe half of the agent's orders: piping system types copied from the
  /// project's own, plain-language comments, and insulation on the created
  /// pipes and their fittings.
  /// </summary>
  internal static class PipeWorkflow
  {
    private const string Mark = "QuateRix pipes";

    /// <summary>
    /// Copies a piping system type under the given name. The source is the first type whose
    /// classification matches the wanted text with spaces dropped and case ignored ("domestic hot
    /// water" parses as DomesticHotWater), else the first DomesticColdWater type, else the first
    /// type of any kind. Returns null when the project has no piping system types.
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
      // Duplicate changes the document, so it needs its own open transaction. The copy is
      // committed before the id is handed back.
      using (Transaction tx = new Transaction(doc, "TormeTia: " + Mark + " system"))
      {
        tx.Start();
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
      // Insulation is the pipe's thickness in metres per order, wired to the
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
          HashSet<ElementId> touched = new HashSet<ElementId>();
          using (Transaction tx = new Transaction(doc, "TormeTia: " + Mark + " insulation"))
          {
            tx.Start();
            // outcome.Ids and order.Pipes are read with the same index, so they must stay
            // parallel, with order.Pipes at least as long as outcome.Ids. A null id marks a pipe
            // that was not created and is skipped.
            for (int k = 0; k < outcome.Ids.Count; k++)
            {
              double thickness = order.Pipes[k].Insulation;
              if (outcome.Ids[k] == null || thickness <= 0)
                continue;
              // A breadth-first walk over everything joined to the created pipe, reached through
              // connector references. It follows pipes and mechanical fittings only, so insulation
              // spreads along the run and stops at equipment and other elements.
              Queue<Element> queue = new Queue<Element>();
              queue.Enqueue(doc.GetElement(outcome.Ids[k]));
              while (queue.Count > 0)
              {
                Element piece = queue.Dequeue();
                // touched is shared by all orders in this pass. A piece reached from an earlier
                // pipe keeps that pipe's thickness, and the shared set also stops the walk from
                // looping around closed circuits.
                if (piece == null || !touched.Add(piece.Id))
                  continue;
                // Elements that already carry insulation are left as they are and not counted, so
                // a second pass adds nothing twice.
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
    /// Records one step's result as a log entry and a report line. A null error counts as made,
    /// anything else counts as refused.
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
    /// Returns null for an index past the end, a null id, or an element that is not an MEPCurve.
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
    /// Takes the end of anchor that lies closer to source's infinite line, then projects it onto
    /// that line. Source must have a straight line location, or the Direction read fails.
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
