/*
 * Turns the beam panel's edited size into a new beam type. It copies the closest existing type
 * from the named family, applies it, and reports the outcome on the panel. The class also holds
 * candidate position data and a pick filter for beams. CreateSizedType reads the document field,
 * so that field must be assigned before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using App.Commands;
using TormeTia.Revit.Infrastructure;
using Autodesk.Revit.DB.Electrical;

namespace RevitCommands
{
[Transaction(TransactionMode.Manual)]
public partial class FastBeamCommand : RevitCommandBase
{
    private const string CommandName = "Fast Beam";

public Accounts.BeamPanelCommand BeamOptions;

    private UIDocument uiDocument;
    private Document document;
    private FitSettings settings;
    private List<PointCloudInstance> pointClouds;

    private Autodesk.Revit.UI.Result CreateSizedType()
    {
      var spec = Framing.BeamPanelController.GetPanel?.GetEditedType;
      if (spec == null) { return Result.Cancelled; }

      // Keeps only candidates whose family name equals spec.Label. It scores each one by comparing
      // PositionX×1000 with spec.Y and PositionY×1000 with spec.X, then takes the lowest score.
      // For example, PositionX 0.3 and PositionY 0.15 against Y 300 and X 160 scores 0 + 10 = 10.
      // If there is no candidate, it throws.
      var template = CollectCandidates(document).Where(candidate => candidate.Template.Key.FamilyName == spec.Label).OrderBy(candidate => Math.Abs(candidate.PositionX * 1000d - spec.Y) + Math.Abs(candidate.PositionY * 1000d - spec.X)).FirstOrDefault()
          ?? throw new UtilityException("The family '" + spec.Label + "' has no I / H, channel or rectangular type to copy.");
      var format = "{0}: new size '{1}' of '{2}' (base '{3}'): depth {4:0.#}, width {5:0.#}, web {6:0.#}, flange {7:0.#} mm";
      WindowGeometry.Log.Info(string.Format(format, "Fast Beam", spec.Description,
          spec.Label, template.Template.Key.Name, spec.X, spec.Y, spec.Width, spec.Height));
      // The panel values are millimetres and are converted to internal units. A null result means
      // the type was not made, and message explains why.
      var newType = Framing.FramingHelpers.CreateBeamType(document, template.Template.Key, template.Template.Value,
          spec.Description, UnitConversion.ToInternalMillimeters(spec.X), UnitConversion.ToInternalMillimeters(spec.Y), UnitConversion.ToInternalMillimeters(spec.Width), UnitConversion.ToInternalMillimeters(spec.Height), out var message);
      if (newType == null)
      {
        Framing.BeamPanelController.GetPanel?.ShowStatus(message);
        WindowGeometry.Log.Info("Message to the user: " + message);
        return Result.Cancelled;
      }

      Framing.BeamPanelController.ApplyType(document, newType);
      // On success the message may be null, so it is shown as empty text to clear the status.
      Framing.BeamPanelController.GetPanel?.ShowStatus(message ?? "");
      Framing.BeamPanelController.ShowMessage("✓ Type " + newType.Name + " made", true);
      return Result.Succeeded;
    }

    internal sealed partial class BeamCandidate
    {
      public double PositionX;
      public double PositionY;
      public double Start;
      public double Length;
      public int Group;
      public bool IsFixed;
    }

    private sealed class BeamSelectionFilter : ISelectionFilter
    {
      public bool AllowElement(Element element)
      {
        var instance = element as FamilyInstance;
        // Accepts only family instances marked as structural beams that are placed along a curve,
        // since point-placed instances have no beam line.
        return instance != null && instance.StructuralType == StructuralType.Beam && instance.Location is LocationCurve;
      }

      public bool AllowReference(Reference reference, XYZ position)
      {
        // Rejecting every reference means only whole elements can be picked, never faces or edges.
        return false;
      }
    }
}
}
