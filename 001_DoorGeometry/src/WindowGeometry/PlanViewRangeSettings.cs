/*
 * Reads a Revit plan view's View Range into an editable form, checks it, and writes it back to a
 * chosen set of plan views. FromViewPlan takes a snapshot of the model's levels, the source view's
 * four planes and the candidate views of the same type. Each plane is held as a level reference
 * plus a millimetre offset; GetRangeValue turns these into absolute elevations for ValidateOrder,
 * and DescribeRange turns the reference into a label. ApplyToViews maps each reference back to
 * Revit's special level ids or a real level id and writes it to each view, or to the template that
 * controls its View Range.
 */
namespace WindowGeometry
{
  ///<summary>The View Range of a plan view: four planes [Top, Cut plane, Bottom, View depth], each stored as the level it is measured from ("current", "above", "unlimited" or a level id) plus an offset in millimetres.</summary>
  internal sealed class PlanViewRangeSettings
  {
    /// <summary>
    /// FromViewPlan sorts this list by ascending elevation, in millimetres. The lookups below
    /// search it, so it must be filled before they are called.
    /// </summary>
    public System.Collections.Generic.List<LevelInfo> Levels=new System.Collections.Generic.List<LevelInfo>();
    ///<summary>The four planes, in the order of PlaneNames.</summary>
    public PlaneRangeSetting[] Ranges=new PlaneRangeSetting[4];
    /// <summary>
    /// Candidate target views built by FromViewPlan. The source view itself is included and flagged
    /// with IsSource.
    /// </summary>
    public System.Collections.Generic.List<ViewEntry> Views=new System.Collections.Generic.List<ViewEntry>();
    /// <summary>
    /// These three values are the LevelKind choices besides a level id. Some methods compare
    /// against these constants and others against the same literal text, so the two must stay
    /// equal.
    /// </summary>
    public const string CurrentMarker="current";
    public const string AboveMarker="above";
    public const string UnlimitedMarker="unlimited";
    public static readonly string[] PlaneNames=new string[4]
    {
      "Top",
      "Cut plane",
      "Bottom",
      "View depth"
    };
    /// <summary>
    /// This array is parallel to PlaneNames and Ranges: index i of each refers to the same plane.
    /// Index 0 (Top) is the only plane that GetRangeValue treats as +∞ when it is Unlimited.
    /// </summary>
    public static readonly global::Autodesk.Revit.DB.PlanViewPlane[] PlaneOrder=new global::Autodesk.Revit.DB.PlanViewPlane[4]
    {
      global::Autodesk.Revit.DB.PlanViewPlane.TopClipPlane,
      global::Autodesk.Revit.DB.PlanViewPlane.CutPlane,
      global::Autodesk.Revit.DB.PlanViewPlane.BottomClipPlane,
      global::Autodesk.Revit.DB.PlanViewPlane.ViewDepthPlane
    };
    public string ViewName;
    public bool IsCeilingPlanView;
    public long GenLevelId;

    ///<summary>The view's associated level.</summary>
    public LevelInfo GetCurrentLevel()
    {
      // This is a first match over Levels, so it returns null when no level has GenLevelId.
      return global::System.Linq.Enumerable.FirstOrDefault(Levels, MatchesGenLevel);
    }

    ///<summary>The lowest level more than half a millimetre above the associated level.</summary>
    public LevelInfo GetAboveLevel()
    {
      LevelInfo current=GetCurrentLevel();
      if (current!=null)
      {
        // The 0.5 mm margin skips levels at almost the same height. Example: with the current
        // level at 3000 and other levels at 3000.4 and 6000, the result is 6000. When the
        // associated level is the highest one, the result is null.
        return global::System.Linq.Enumerable.FirstOrDefault(global::System.Linq.Enumerable.OrderBy(global::System.Linq.Enumerable.Where(Levels, level => level.Elevation>current.Elevation+0.5), level => level.Elevation));
      }
      return null;
    }

    ///<summary>The absolute elevation of a plane: the elevation of the level it is measured from (else the associated level) plus its offset; Unlimited is +∞ for Top and −∞ otherwise.</summary>
    public double GetRangeValue(int index)
    {
      PlaneRangeSetting range=Ranges[index];
      if (range.LevelKind=="unlimited")
      {
        if (index==0)
        {
          return double.PositiveInfinity;
        }
        return double.NegativeInfinity;
      }
      // The level can be null: "above" with no higher level, or a level id that is not in Levels.
      LevelInfo level=((range.LevelKind=="current") ? GetCurrentLevel() : ((range.LevelKind=="above") ? GetAboveLevel() : global::System.Linq.Enumerable.FirstOrDefault(Levels, l => l.Id.ToString()==range.LevelKind)));
      // A missing level falls back to the associated level's elevation, or to 0 when that is
      // missing too. Example: associated level at 3000 with offset 2300 gives 5300.
      double baseElevation=((level!=null) ? level.Elevation : (GetCurrentLevel()?.Elevation ?? 0.0));
      return baseElevation+range.Offset;
    }

    ///<summary>The level a plane is measured from, as shown to the user.</summary>
    public string DescribeRange(PlaneRangeSetting edge)
    {
      if (!(edge.LevelKind=="current"))
      {
        if (!(edge.LevelKind=="above"))
        {
          if (!(edge.LevelKind=="unlimited"))
          {
            // An id not found in Levels is shown as "?".
            return global::System.Linq.Enumerable.FirstOrDefault(Levels, l => l.Id.ToString()==edge.LevelKind)?.Name ?? "?";
          }
          return "Unlimited";
        }
        // GetAboveLevel is evaluated twice here, once for the test and once for the name. When no
        // level is above, the label is just "Level above".
        return "Level above" + ((GetAboveLevel() != null) ? (" (" + GetAboveLevel().Name + ")") : "");
      }
      // When the associated level is not found, the null-conditional yields null, and the
      // concatenation gives "Associated level ()".
      return "Associated level (" + GetCurrentLevel()?.Name + ")";
    }

    ///<summary>Null when the planes are in order (Top ≥ Cut plane ≥ Bottom ≥ View depth) and only Top or View depth is Unlimited; otherwise the reason.</summary>
    public string ValidateOrder()
    {
      double[] values=global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Select(global::System.Linq.Enumerable.Range(0, 4), GetRangeValue));
      for (int i=0; i<3; i++)
      {
        double upper=values[i];
        double lower=values[i+1];
        // Planes closer than 0.5 mm in the wrong direction still pass. An Unlimited Cut plane or
        // Bottom counts as −∞, so unless every lower plane is also −∞, this loop reports it as out
        // of order before the Unlimited check below is reached.
        if (!(upper<lower-0.5))
        {
          continue;
        }
        return PlaneNames[i] + " is below " + PlaneNames[i+1] + ": Revit needs Top ≥ Cut plane ≥ Bottom ≥ View depth.";
      }
      if (!(Ranges[1].LevelKind==UnlimitedMarker) && !(Ranges[2].LevelKind==UnlimitedMarker))
      {
        return null;
      }
      return "Only Top and View depth can be Unlimited.";
    }

    ///<summary>Every level in the model, lowest first, the view's four planes, and every non-template plan view of the same type that has a level, ordered by level elevation and name.</summary>
    public static PlanViewRangeSettings FromViewPlan(global::Autodesk.Revit.DB.Document document, global::Autodesk.Revit.DB.ViewPlan sourceView)
    {
      // Level elevations are converted to millimetres here, so Levels, offsets and GetRangeValue
      // all use the same unit.
      global::System.Func<double, double> elevationConverter=global::App.Commands.UnitConversion.FromInternalMillimeters;
      PlanViewRangeSettings settings=new PlanViewRangeSettings{
        ViewName=sourceView.Name,
        IsCeilingPlanView=sourceView.ViewType==global::Autodesk.Revit.DB.ViewType.CeilingPlan,
        GenLevelId=global::App.Commands.RevitHelpers.GetIdValue(sourceView.GenLevel?.Id ?? global::Autodesk.Revit.DB.ElementId.InvalidElementId)
      };
      // OrderBy is stable, so levels with equal elevation keep the order in which the collector
      // returned them.
      settings.Levels=global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.OrderBy(global::System.Linq.Enumerable.Select(global::System.Linq.Enumerable.Cast<global::Autodesk.Revit.DB.Level>(new global::Autodesk.Revit.DB.FilteredElementCollector(document).OfClass(typeof(global::Autodesk.Revit.DB.Level))), level => new LevelInfo
      {
        Id=global::App.Commands.RevitHelpers.GetIdValue(level.Id),
        Name=level.Name,
        Elevation=elevationConverter(level.ProjectElevation)
      }), level => level.Elevation));
      global::Autodesk.Revit.DB.PlanViewRange viewRange=sourceView.GetViewRange();
      for (int i=0; i<4; i++)
      {
        settings.Ranges[i]=ReadPlane(viewRange, PlaneOrder[i], sourceView);
      }
      // Templates and views without an associated level are dropped. The rest are sorted by level
      // elevation, and then by name within the same level.
      foreach (global::Autodesk.Revit.DB.ViewPlan item in global::System.Linq.Enumerable.ThenBy(global::System.Linq.Enumerable.OrderBy(global::System.Linq.Enumerable.Where(global::System.Linq.Enumerable.Cast<global::Autodesk.Revit.DB.ViewPlan>(new global::Autodesk.Revit.DB.FilteredElementCollector(document).OfClass(typeof(global::Autodesk.Revit.DB.ViewPlan))), plan => !plan.IsTemplate && plan.ViewType==sourceView.ViewType && plan.GenLevel!=null), plan => plan.GenLevel.ProjectElevation), plan => plan.Name))
      {
        settings.Views.Add(new ViewEntry{
          ElementId=global::App.Commands.RevitHelpers.GetIdValue(item.Id),
          Name=item.Name,
          LevelName=item.GenLevel.Name,
          TemplateName=GetEffectiveTemplate(document, item)?.Name,
          IsSource=item.Id==sourceView.Id
        });
      }
      return settings;
    }

    ///<summary>One plane as Revit holds it: Unlimited, Level Above, the associated level (also when no level is set) or another level's id, with its offset in millimetres (0 when Unlimited).</summary>
    private static PlaneRangeSetting ReadPlane(global::Autodesk.Revit.DB.PlanViewRange viewRange, global::Autodesk.Revit.DB.PlanViewPlane plane, global::Autodesk.Revit.DB.ViewPlan view)
    {
      global::Autodesk.Revit.DB.ElementId levelId=viewRange.GetLevelId(plane);
      string levelKind;
      // The Unlimited and Level Above ids are tested first; every other id is either the current
      // level or a specific level.
      if (levelId==global::Autodesk.Revit.DB.PlanViewRange.Unlimited)
      {
        levelKind="unlimited";
      }
      else if (levelId==global::Autodesk.Revit.DB.PlanViewRange.LevelAbove)
      {
        levelKind="above";
      }
      else if (levelId==global::Autodesk.Revit.DB.PlanViewRange.Current || ((object)view.GenLevel!=null && levelId==view.GenLevel.Id) || levelId==global::Autodesk.Revit.DB.ElementId.InvalidElementId)
      {
        levelKind="current";
      }
      else
      {
        // Any other level is stored as its id value in text form. ApplyToViews parses that text
        // back with long.Parse.
        levelKind=global::App.Commands.RevitHelpers.GetIdValue(levelId).ToString();
      }
      return new PlaneRangeSetting
      {
        LevelKind=levelKind,
        Offset=((levelKind=="unlimited") ? 0.0 : global::App.Commands.UnitConversion.FromInternalMillimeters(viewRange.GetOffset(plane)))
      };
    }

    ///<summary>The view's template when that template controls the View Range parameter, otherwise null.</summary>
    public static global::Autodesk.Revit.DB.View GetEffectiveTemplate(global::Autodesk.Revit.DB.Document document, global::Autodesk.Revit.DB.View view)
    {
      // The as-cast yields null when the template id resolves to no View, and the view is then
      // treated as having no template.
      global::Autodesk.Revit.DB.View template=document.GetElement(view.ViewTemplateId) as global::Autodesk.Revit.DB.View;
      if ((object)template==null)
      {
        return null;
      }
      global::Autodesk.Revit.DB.ElementId viewRangeParameterId=new global::Autodesk.Revit.DB.ElementId(global::Autodesk.Revit.DB.BuiltInParameter.PLAN_VIEW_RANGE);
      // A template controls View Range when the parameter is absent from its non-controlled list.
      // In that case, writing to the view itself would not be the place where the setting lives.
      if (!template.GetNonControlledTemplateParameterIds().Contains(viewRangeParameterId))
      {
        return template;
      }
      return null;
    }

    ///<summary>Writes the four planes to each plan view, or to its controlling template (each template once). Returns a summary; refusals are counted and logged.</summary>
    public string ApplyToViews(global::Autodesk.Revit.DB.Document document, global::System.Collections.Generic.IEnumerable<long> viewIds)
    {
      global::System.Collections.Generic.List<string> written=new global::System.Collections.Generic.List<string>();
      global::System.Collections.Generic.HashSet<long> writtenTemplateIds=new global::System.Collections.Generic.HashSet<long>();
      int refusedCount=0;
      foreach (long viewId in viewIds)
      {
        // Ids that do not resolve to a ViewPlan are skipped without being counted as written or
        // refused.
        if (!(document.GetElement(global::App.Commands.RevitHelpers.ToElementId(viewId)) is global::Autodesk.Revit.DB.ViewPlan viewPlan))
        {
          continue;
        }
        global::Autodesk.Revit.DB.View template=GetEffectiveTemplate(document, viewPlan);
        // When the controlling template is not a ViewPlan, the view itself becomes the target,
        // though the template is still recorded and named below.
        global::Autodesk.Revit.DB.ViewPlan target=(template as global::Autodesk.Revit.DB.ViewPlan) ?? viewPlan;
        // Only the first view sharing a template writes to it. Later views with that template are
        // skipped uncounted, even if the first attempt was refused.
        if ((object)template!=null && !writtenTemplateIds.Add(global::App.Commands.RevitHelpers.GetIdValue(template.Id)))
        {
          continue;
        }
        try
        {
          global::Autodesk.Revit.DB.PlanViewRange viewRange=target.GetViewRange();
          for (int i=0; i<4; i++)
          {
            PlaneRangeSetting range=Ranges[i];
            // Markers map back to Revit's special ids. Any other LevelKind is parsed as a numeric
            // level id.
            global::Autodesk.Revit.DB.ElementId elementId = ((range.LevelKind=="current") ? global::Autodesk.Revit.DB.PlanViewRange.Current : ((range.LevelKind=="above") ? global::Autodesk.Revit.DB.PlanViewRange.LevelAbove : ((range.LevelKind==UnlimitedMarker) ? global::Autodesk.Revit.DB.PlanViewRange.Unlimited : global::App.Commands.RevitHelpers.ToElementId(long.Parse(range.LevelKind)))));
            viewRange.SetLevelId(PlaneOrder[i], elementId);
            // Unlimited planes get only a level id. Their stored offset of 0 is not written.
            if (range.LevelKind!=UnlimitedMarker)
            {
              viewRange.SetOffset(PlaneOrder[i], global::App.Commands.UnitConversion.ToInternalMillimeters(range.Offset));
            }
          }
          // All four planes are set on the range object before a single SetViewRange call. A
          // refusal in any setter or here skips this target and counts it once.
          target.SetViewRange(viewRange);
          written.Add((template!=null) ? ("template '" + template.Name + "'") : ("'" + viewPlan.Name + "'"));
        }
        catch (global::System.Exception ex) when (ex is global::Autodesk.Revit.Exceptions.ApplicationException || ex is global::Autodesk.Revit.Exceptions.ArgumentException)
        {
          refusedCount++;
          global::WindowGeometry.Log.Info("View Range: '" + target.Name + "' refused: " + ex.Message);
        }
      }
      global::WindowGeometry.Log.Info("View Range: set on " + written.Count + " (" + global::System.String.Join(", ", written) + ")" + ((refusedCount>0) ? (", " + refusedCount + " refused") : ""));
      // Example result: "View Range set on 3 view(s) / template(s); Revit refused 1 (see the
      // log)."
      return "View Range set on " + written.Count + " view(s) / template(s)" + ((refusedCount>0) ? ("; Revit refused " + refusedCount + " (see the log).") : ".");
    }

    private bool MatchesGenLevel(LevelInfo level)
    {
      return level.Id==GenLevelId;
    }

    public sealed class LevelInfo
    {
      public long Id;
      public string Name;
      public double Elevation;
    }

    public sealed class PlaneRangeSetting
    {
      public string LevelKind;
      public double Offset;

      /// <summary>
      /// Both fields are value-like (string and double), so the copy can be edited without changing
      /// the original.
      /// </summary>
      public PlaneRangeSetting Clone()
      {
        PlaneRangeSetting copy=new PlaneRangeSetting();
        copy.LevelKind=LevelKind;
        copy.Offset=Offset;
        return copy;
      }
    }

    public sealed class ViewEntry
    {
      public long ElementId;
      public string Name;
      public string LevelName;
      public string TemplateName;
      public bool IsSource;

      /// <summary>
      /// Only the name is returned, so wherever an entry is turned into text it shows as the view
      /// name.
      /// </summary>
      public override string ToString()
      {
        return Name;
      }
    }
  }
}
