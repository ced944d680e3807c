using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

using TormeTia.Core.Fitting;
using TormeTia.Revit.Infrastructure;

using App.Commands;
using DoorGeometry;
using WindowGeometry;

namespace Commands
{
	public partial class ConvertMepCommand
	{
		/// <summary>Each run is replaced by a run of the chosen kind along the same line, on its level,
		/// of the default type of that kind and its size nearest the old one (the kinds of a group serve
		/// other systems, so nothing stays joined). Runs already of that kind are counted and skipped;
		/// a run Revit refuses is kept as it was.</summary>
		private static void ConvertMepElements(UIDocument uidoc, List<Element> elements, MepKind target, FitSettings fit,
			List<string> converted, List<string> notConverted, List<ElementId> newIds, ref int alreadyKind)
		{
			Document doc = uidoc.Document;
			foreach (Element element in elements)
			{
				// Every element here passed the group filter, so it is a straight run of a known kind.
				MepKind kind = FittingHelper.GetMepKind(element).Value;
				string label = string.Format("{0} '{1}' {2}", FittingHelper.GetMepKindName(kind), element.Name, RevitHelpers.GetIdValue(element.Id));
				if (kind == target)
				{
					Log.Info("Convert: skipped " + label + ": already a " + FittingHelper.GetMepKindName(kind).ToLowerInvariant());
					alreadyKind = alreadyKind + 1;
					continue;
				}
				MEPCurve source = (MEPCurve)element;
				Line line = (Line)((LocationCurve)source.Location).Curve;
				using (Transaction transaction = new Transaction(doc, "TormeTia: Convert " + label))
				{
					transaction.Start();
					try
					{
						MEPCurve made = CreateRun(doc, target, source.LevelId, line);
						List<KeyValuePair<double, double>> sizes = MepHelpers.GetSizes(doc, target, (ElementType)doc.GetElement(made.GetTypeId()));
						Func<double, double> nearest = size => sizes.Count == 0 ? size : sizes.OrderBy(s => Math.Abs(s.Key - size)).First().Key;
						if (FittingHelper.BasicMepKinds.Contains(target))
							made.Diameter = nearest(source.Diameter);
						else
						{
							made.Width = nearest(source.Width);
							made.Height = nearest(source.Height);
						}
						doc.Delete(source.Id);
						transaction.Commit();
						newIds.Add(made.Id);
						converted.Add(label + " → " + FittingHelper.GetMepKindName(target) + " " + RevitHelpers.GetIdValue(made.Id));
					}
					catch (Exception ex) when (ex is UtilityException
						|| ex is Autodesk.Revit.Exceptions.ArgumentException
						|| ex is Autodesk.Revit.Exceptions.InvalidOperationException)
					{
						if (transaction.HasStarted() && !transaction.HasEnded())
							transaction.RollBack();
						notConverted.Add(label + ": " + ex.Message);
					}
				}
			}
		}

		/// <summary>A run of the kind along the line, of the default type of that kind (and system, for
		/// pipes and ducts), as the tools that draw that kind take them.</summary>
		private static MEPCurve CreateRun(Document doc, MepKind kind, ElementId levelId, Line line)
		{
			FittingType type = FittingType.CreateForKind(doc, kind);
			XYZ start = line.GetEndPoint(0), end = line.GetEndPoint(1);
			switch (kind)
			{
				case MepKind.Pipe:
					return Pipe.Create(doc, type.SystemType.TypeId, type.ElementType.Id, levelId, start, end);
				case MepKind.RoundDuct:
				case MepKind.RectangularDuct:
					return Duct.Create(doc, type.SystemType.TypeId, type.ElementType.Id, levelId, start, end);
				case MepKind.Conduit:
					return Conduit.Create(doc, type.ElementType.Id, start, end, levelId);
				default:
					return CableTray.Create(doc, type.ElementType.Id, start, end, levelId);
			}
		}
	}
}
