/*
 * Converts selected elements of one group (round MEP, rectangular MEP, or floors, topos and
 * footprint roofs) to the kind or surface type chosen in a dialog. The current selection is
 * classified into MEP kinds and surface kinds so the dialog can show what is selected. The dialog
 * asks through two callbacks for each surface kind's type list and the name to preselect. Elements
 * outside the chosen group are left out. If none fit, the user picks them after the dialog. All
 * conversions run inside one transaction group, which is merged into a single undo step. The
 * results are then logged, the new elements are selected and a summary is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using TormeTia.Core.Fitting;
using TormeTia.Revit.Infrastructure;
using TormeTia.Revit.Services;
using TormeTia.Revit.Views;

using Accounts;
using App.Commands;
using DoorGeometry;
using WindowGeometry;

namespace Commands
{
	/// <summary>Convert: selected pipes, round ducts or conduits, rectangular
	/// ducts or cable trays, or floors, topos and footprint roofs are converted
	/// to the kind or type chosen in the dialog. If nothing of the chosen group
	/// is selected, the elements are picked after the dialog.</summary>
	[TransactionAttribute(TransactionMode.Manual)]
	public partial class ConvertMepCommand : RevitCommandBase
	{
		private const string CommandName = "Convert MEP";

		protected override Result ExecuteCore(UIApplication uiapp)
		{
			UIDocument uidoc = uiapp.ActiveUIDocument;
			Document doc = uidoc.Document;
			// Settings are loaded once; RememberSurfaceType writes the last chosen surface type
			// back into them.
			var fit = FitSettings.Load();

			List<Element> sel = uidoc.Selection.GetElementIds()
				.Select(id => doc.GetElement(id))
				.Where(e => e != null)
				.ToList();
			// Only elements that have a kind appear in these lists; they tell the dialog which
			// groups are present in the selection.
			List<MepKind> selMepKinds = sel.Select(FittingHelper.GetMepKind).Where(k => k.HasValue).Select(k => k.Value).ToList();
			List<SurfaceKind> selSurfaceKinds = sel.Select(SurfaceEditor.GetSurfaceKind).Where(k => k.HasValue).Select(k => k.Value).ToList();

			// Caches each kind's type list so the document is queried once per kind, however often
			// the dialog calls hostsFor.
			Dictionary<SurfaceKind, IList<SymbolReference>> hostCache = new Dictionary<SurfaceKind, IList<SymbolReference>>();
			Func<SurfaceKind, IList<SymbolReference>> hostsFor = kind =>
			{
				IList<SymbolReference> hosts;
				if (!hostCache.TryGetValue(kind, out hosts))
					hostCache[kind] = hosts = SurfaceBuilder.ListSurfaceTypes(doc, kind);
				return hosts;
			};
			// Gives the type name the dialog should preselect for a surface kind, or null if none
			// fits.
			Func<SurfaceKind, string> hostChoice = kind => GetSurfaceTypeName(doc, fit, kind, hostsFor(kind));

			ConversionChoice choice = ConvertDialog.Show(uiapp.MainWindowHandle, selMepKinds, selSurfaceKinds, hostsFor, hostChoice);
			// A null choice means the dialog was closed without converting.
			if (choice == null)
				return Result.Cancelled;

			Func<Element, bool> eligible = GetGroupFilter(choice.GetGroup());
			List<Element> selected = sel.Where(eligible).ToList();
			// Counts selected elements outside the chosen group. For example, with 5 selected, 3
			// of them pipes, and the Round group chosen, leftOut is 2.
			int leftOut = sel.Count - selected.Count;
			if (selected.Count == 0)
			{
				// Picked elements replace the selection, so nothing counts as left out.
				leftOut = 0;
				string what = choice.GetGroup() == ConvertGroup.Round
					? "pipes, round ducts or conduits"
					: choice.GetGroup() == ConvertGroup.Rectangular
						? "rectangular ducts or cable trays"
						: "floors, topos or footprint roofs";
				// The pick filter admits only elements of the chosen group, so every picked
				// element passes the same test as a selected one.
				selected = uidoc.Selection.PickObjects(ObjectType.Element, new ElementSelectionFilter(eligible), "Convert MEP: select " + what + ", then click Finish")
					.Select(r => doc.GetElement(r))
					.Where(e => e != null)
					.ToList();
				if (selected.Count == 0)
					return Result.Cancelled;
			}

			string target = choice.GetGroup() != ConvertGroup.Surface
				? choice.GetKind().ToString()
				: choice.GetSurface().ToString();
			Log.Info(string.Format("Convert: {0} {1} element(s) to {2}{3}{4}",
				selected.Count,
				choice.GetGroup(),
				target,
				choice.GetGroup() == ConvertGroup.Surface ? " '" + choice.GetElementType().Name() + "'" : "",
				leftOut > 0 ? string.Format(" ({0} selected element(s) of other groups left out)", leftOut) : ""));

			var converted = new List<string>();
			var notConverted = new List<string>();
			var newIds = new List<ElementId>();
			int alreadyKind = 0;
			using (TransactionGroup group = new TransactionGroup(doc, "TormeTia: Convert"))
			{
				group.Start();
				// The chosen surface type is remembered and saved before any conversion, so it is
				// kept even if every element fails.
				if (choice.GetGroup() == ConvertGroup.Surface)
				{
					RememberSurfaceType(fit, choice.GetSurface(), choice.GetElementType());
					ConvertSurfaces(uidoc, selected, choice, fit, converted, notConverted, newIds, ref alreadyKind);
				}
				else
				{
					ConvertMepElements(uidoc, selected, choice.GetKind(), fit, converted, notConverted, newIds, ref alreadyKind);
				}
				// Assimilate merges the inner transactions into one undo entry.
				group.Assimilate();
			}

			foreach (string line in converted)
				Log.Info("Converted " + line);
			foreach (string line in notConverted)
				Log.Info("Not converted " + line);

			if (newIds.Count > 0)
				uidoc.Selection.SetElementIds(newIds);

			string status = string.Format("{0} converted{1}{2}{3}.",
				converted.Count,
				alreadyKind > 0 ? string.Format(", {0} already of that kind", alreadyKind) : "",
				notConverted.Count > 0 ? string.Format(", {0} not converted (kept as they were)", notConverted.Count) : "",
				leftOut > 0 ? string.Format(", {0} selected of other groups left out", leftOut) : "");

			TaskDialog td = new TaskDialog(CommandName);
			td.MainInstruction = status;
			// The dialog lists at most 15 converted and 10 failed lines, ending with "..." when
			// there are more; the log keeps them all.
			td.MainContent = string.Join("\n", converted.Take(15)) + (converted.Count > 15 ? "\n..." : "")
				+ (notConverted.Count > 0
					? "\n\nNot converted:\n" + string.Join("\n", notConverted.Take(10)) + (notConverted.Count > 10 ? "\n..." : "")
					: "");
			td.Show();

			// Cancelled is returned when nothing was converted, even if elements were only skipped
			// or failed.
			return converted.Count > 0 ? Result.Succeeded : Result.Cancelled;
		}

		private static Func<Element, bool> GetGroupFilter(ConvertGroup group)
		{
			// Round maps to the basic MEP kinds and Rectangular to the other MEP kinds; any other
			// group falls back to the surface test.
			switch (group)
			{
				case ConvertGroup.Round:
					return IsInPipeKinds;
				case ConvertGroup.Rectangular:
					return IsInDuctKinds;
				default:
					return HasSurfaceKind;
			}
		}

		private static bool IsInPipeKinds(Element element)
		{
			MepKind? kind = FittingHelper.GetMepKind(element);
			return kind.HasValue && FittingHelper.BasicMepKinds.Contains(kind.Value);
		}

		private static bool IsInDuctKinds(Element element)
		{
			MepKind? kind = FittingHelper.GetMepKind(element);
			return kind.HasValue && FittingHelper.OtherMepKinds.Contains(kind.Value);
		}

		private static bool HasSurfaceKind(Element element)
		{
			return SurfaceEditor.GetSurfaceKind(element).HasValue;
		}

		private static void ConvertSurfaces(UIDocument uidoc, List<Element> elements, ConversionChoice choice, FitSettings fit,
			List<string> converted, List<string> notConverted, List<ElementId> newIds, ref int alreadyKind)
		{
			foreach (Element element in elements)
			{
				// The kind always has a value here, since every element passed HasSurfaceKind,
				// either in the selection filter or in the pick filter.
				SurfaceKind kind = SurfaceEditor.GetSurfaceKind(element).Value;
				string label = string.Format("{0} '{1}' {2}", kind, SurfaceEditor.GetTypeName(element), RevitHelpers.GetIdValue(element.Id));
				// Elements already of the target kind are counted, not converted, and add no new
				// id.
				if (kind == choice.GetSurface())
				{
					Log.Info("Convert: skipped " + label + ": already a " + kind.ToString().ToLowerInvariant());
					alreadyKind = alreadyKind + 1;
				}
				else
				{
					try
					{
						ElementId newId;
						// A UtilityException fails only that element and the loop goes on; other
						// exceptions leave the loop.
						string result = SlabConverter.Convert(uidoc, element, choice.GetSurface(), choice.GetElementType(), fit, out newId);
						newIds.Add(newId);
						converted.Add(label + " → " + result);
					}
					catch (UtilityException ex)
					{
						notConverted.Add(label + ": " + ex.Message);
					}
				}
			}
		}

		private static string GetSurfaceTypeName(Document doc, FitSettings fit, SurfaceKind kind, IList<SymbolReference> types)
		{
			string remembered;
			// The default branch covers topos and any other kind.
			switch (kind)
			{
				case SurfaceKind.Roof:
					remembered = fit.LastSurfaceRoofType;
					break;
				case SurfaceKind.Floor:
					remembered = fit.LastSurfaceFloorType;
					break;
				default:
					remembered = fit.LastSurfaceTopoType;
					break;
			}
			// A remembered name is used only while a type of that name still exists in the list.
			if (!string.IsNullOrEmpty(remembered) && types.Any(t => t.Name() == remembered))
				return remembered;

			ElementId defaultId = SurfaceBuilder.GetDefaultTypeId(doc, kind);
			// Otherwise the project's default type for the kind is looked up by id; the result is
			// null when there is no default or it is not in the list.
			SymbolReference match = defaultId != null ? types.FirstOrDefault(t => t.Id().Equals(defaultId)) : null;
			return match?.Name();
		}

		private static void RememberSurfaceType(FitSettings fit, SurfaceKind kind, SymbolReference type)
		{
			if (kind == SurfaceKind.Floor)
				fit.LastSurfaceFloorType = type.Name();
			else if (kind == SurfaceKind.Roof)
				fit.LastSurfaceRoofType = type.Name();
			else
				fit.LastSurfaceTopoType = type.Name();
			fit.Save();
		}

		/// <summary>
		/// Passes whole elements through the given predicate and rejects every sub-element
		/// reference.
		/// </summary>
		private sealed class ElementSelectionFilter : ISelectionFilter
		{
			private readonly Func<Element, bool> allow;

			public ElementSelectionFilter(Func<Element, bool> allow)
			{
				this.allow = allow;
			}

			public bool AllowElement(Element element)
			{
				return allow(element);
			}

			public bool AllowReference(Reference reference, XYZ position)
			{
				return false;
			}
		}
	}
}
