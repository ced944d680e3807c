using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Commands;
using DoorGeometry;
using TormeTia.Revit.Infrastructure;

namespace RevitCommands
{
public partial class FastBeamCommand
{
    /// <summary>
    /// Runs the panel's request: Apply makes a type of the sizes typed in the panel; the pick modes take
    /// two clicks on a beam's points, again and again until Esc: Place puts a beam of the chosen type along
    /// its points (Place, Publish), the scan (Pick, Preview) puts the type whose section fits the points best.
    /// </summary>
    protected override Result ExecuteCore(UIApplication app)
    {
      uiDocument = app.ActiveUIDocument;
      document = uiDocument.Document;
      settings = FitSettings.Load();
      if (BeamOptions == Accounts.BeamPanelCommand.Apply)
      {
        return CreateSizedType();
      }
      pointClouds = PipeFitPicker.GetPointCloudInstances(document, uiDocument.ActiveView);
      if (pointClouds.Count == 0)
      {
        throw new UtilityException("The current view shows no point cloud. Open a view where the scan is visible.");
      }
      var candidates = CollectCandidates(document);
      if (candidates.Count == 0)
      {
        throw new UtilityException("The project has no structural framing type with a section to read (I / H, channel or rectangular).");
      }
      Framing.BeamPanelController.SetActiveState(BeamOptions);
      using (var session = PipeFitPicker.StartPickSession(uiDocument, pointClouds, settings))
      {
        while (true)
        {
          PlaceBeam(session, candidates);
        }
      }
    }

    private void PlaceBeam(PipeFitPicker.PickSession session, List<BeamCandidate> candidates)
    {
      var start = PipeFitPicker.PickFitPoint(uiDocument, pointClouds, settings, CommandName + "  ·  Click the beam near one end (Esc to stop)", 1, session);
      var end = PipeFitPicker.PickFitPoint(uiDocument, pointClouds, settings, CommandName + "  ·  Click the beam near its other end (Esc to stop)", 2, session);
      var first = PipeFitPicker.ToMetres(start);
      var second = PipeFitPicker.ToMetres(end);
      var sampler = PipeFitPicker.CreateSampler(pointClouds, settings);
      var points = sampler(first, second, 1.0);
      // Place takes the chosen type; the scan tries every type and keeps the one whose outline the
      // points follow best.
      var chosen = Framing.BeamPanelController.GetPanel?.SelectedFamily;
      var tried = BeamOptions is Accounts.BeamPanelCommand.Place or Accounts.BeamPanelCommand.Publish
        ? candidates.Where(candidate => Framing.BeamPanelController.GetTypeLabel(candidate.Template.Key) == chosen).ToList()
        : candidates;
      if (tried.Count == 0)
      {
        throw new UtilityException("Choose the beam type in the panel.");
      }
      var (best, bestFit) = FitBestType(tried, first, second, points);
      var level = LevelFinder.FindLevelByElevation(document, Math.Min(start.Z, end.Z));
      FamilyInstance beam;
      using (var transaction = new Transaction(document, "TormeTia: " + CommandName))
      {
        transaction.Start();
        beam = Framing.FramingHelpers.CreateBeam(document, best.Template.Key, level, PipeFitPicker.ToModel(bestFit.Start), PipeFitPicker.ToModel(bestFit.End),
          bestFit.IsRolled ? Math.PI / 2 : 0, Framing.BeamPanelController.GetDisallowJoin);
        if (transaction.Commit() != TransactionStatus.Committed)
        {
          throw new UtilityException("Revit did not accept the beam.");
        }
      }
      Framing.BeamPanelController.ShowMessage("✓ Beam " + RevitHelpers.GetIdValue(beam.Id) + ": " + Framing.BeamPanelController.GetTypeLabel(best.Template.Key)
        + (bestFit.Mode == BeamPlacement.SectionMode.Estimated ? " (estimated)" : ""), true);
    }

    /// <summary>
    /// Of the types tried, the one whose section the points between the clicks follow best (SectionFitter's
    /// Candidate.Score: higher is better), and its fit; the placer's guess where the section is not seen (score 0) does not count.
    /// </summary>
    internal static (BeamCandidate, BeamPlacement.FitResult) FitBestType(List<BeamCandidate> tried, Vector3D first, Vector3D second, IReadOnlyList<Vector3D> points)
    {
      BeamCandidate best = null;
      BeamPlacement.FitResult bestFit = null;
      foreach (var candidate in tried)
      {
        var fit = BeamPlacement.BeamPlacer.PlaceBeamBetweenClicks(first, second, points, candidate.Outline());
        WindowGeometry.Log.Info(CommandName + ": '" + Framing.BeamPanelController.GetTypeLabel(candidate.Template.Key) + "': " + string.Join(" | ", fit.EstimateLog) + (fit.IsFitted ? "" : " | " + fit.Status));
        if (fit.IsFitted && fit.Placed.Score > 0 && (bestFit == null || fit.Placed.Score > bestFit.Placed.Score))
        {
          best = candidate;
          bestFit = fit;
        }
      }
      if (bestFit == null)
      {
        throw new UtilityException("No beam was found along the clicks: click on the beam's points near each end.");
      }
      return (best, bestFit);
    }

    /// <summary>
    /// The project's framing types whose section can be read: from Revit's structural section, else from
    /// their depth and width parameters; each with the names of its depth, width, web and flange parameters.
    /// </summary>
    internal static List<BeamCandidate> CollectCandidates(Document document)
    {
      var candidates = new List<BeamCandidate>();
      foreach (var symbol in DoorGeometry.BeamSectionHelpers.GetFramingSymbols(document))
      {
        var names = new[] { FindParameter(symbol, "d", "h", "Depth", "Height"), FindParameter(symbol, "bf", "b", "Width"), FindParameter(symbol, "tw", "Web Thickness"), FindParameter(symbol, "tf", "Flange Thickness") };
        var section = DoorGeometry.SectionShapeHelpers.GetSectionSize(symbol);
        double width = section != null ? section[0] / 1000d : names[1] != null ? UnitConversion.FromInternalMeters(symbol.LookupParameter(names[1]).AsDouble()) : 0;
        double depth = section != null ? section[1] / 1000d : names[0] != null ? UnitConversion.FromInternalMeters(symbol.LookupParameter(names[0]).AsDouble()) : 0;
        if (width > 0 && depth > 0)
        {
          candidates.Add(new BeamCandidate { Template = new KeyValuePair<FamilySymbol, string[]>(symbol, names), PositionX = width, PositionY = depth });
        }
      }
      return candidates;
    }

    private static string FindParameter(FamilySymbol symbol, params string[] names)
    {
      return names.FirstOrDefault(name => symbol.LookupParameter(name) is Parameter parameter && parameter.StorageType == StorageType.Double);
    }

    internal sealed partial class BeamCandidate
    {
      /// <summary>The type, and the names of its depth, width, web and flange parameters (null where it has none).</summary>
      public KeyValuePair<FamilySymbol, string[]> Template;

      /// <summary>The section's outline in metres, centred: a rectangle of its width and depth.</summary>
      public BeamPlacement.Outline Outline()
      {
        var corners = new[] { new Geometry.Vector2D(-PositionX / 2, -PositionY / 2), new Geometry.Vector2D(PositionX / 2, -PositionY / 2),
          new Geometry.Vector2D(PositionX / 2, PositionY / 2), new Geometry.Vector2D(-PositionX / 2, PositionY / 2) };
        return BeamPlacement.Outline.Build(Template.Key.Name, Template.Key.FamilyName, Enumerable.Range(0, 4).Select(i => new[] { corners[i], corners[(i + 1) % 4] }).ToList());
      }
    }
}
}
