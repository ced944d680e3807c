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
		/// of the project's first type of that kind and of the same size (the kinds of a group serve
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
						if (FittingHelper.BasicMepKinds.Contains(target))
							made.Diameter = source.Diameter;
						else
						{
							made.Width = source.Width;
							made.Height = source.Height;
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

		/// <summary>A run of the kind along the line, of the project's first type of that kind (and
		/// first system type for pipes and ducts).</summary>
		private static MEPCurve CreateRun(Document doc, MepKind kind, ElementId levelId, Line line)
		{
			Func<Type, Func<Element, bool>, ElementId> first = (type, accept) => new FilteredElementCollector(doc).OfClass(type).Where(accept).Select(e => e.Id).FirstOrDefault()
				?? throw new UtilityException("The project has no " + FittingHelper.GetMepKindName(kind).ToLowerInvariant() + " type.");
			XYZ start = line.GetEndPoint(0), end = line.GetEndPoint(1);
			switch (kind)
			{
				case MepKind.Pipe:
					return Pipe.Create(doc, first(typeof(PipingSystemType), e => true), first(typeof(PipeType), e => true), levelId, start, end);
				case MepKind.RoundDuct:
				case MepKind.RectangularDuct:
					ConnectorProfileType shape = kind == MepKind.RoundDuct ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular;
					return Duct.Create(doc, first(typeof(MechanicalSystemType), e => true), first(typeof(DuctType), e => ((DuctType)e).Shape == shape), levelId, start, end);
				case MepKind.Conduit:
					return Conduit.Create(doc, first(typeof(ConduitType), e => true), start, end, levelId);
				default:
					return CableTray.Create(doc, first(typeof(CableTrayType), e => true), start, end, levelId);
			}
		}
	}
}
