using Autodesk.Revit.UI;
using TormeTia.Core.Fitting;
using TormeTia.Revit.Infrastructure;
using App.Commands;
using DoorGeometry;

namespace Commands
{
	public abstract class FittingCommandBase : RevitCommandBase
	{
		/// <summary>
		/// Each subclass returns the one fitting kind its command selects.
		/// </summary>
		protected abstract MepKind GetFittingKind();

		/// <summary>
		/// Fast: one click on the scan; the run is followed both ways and created at once with the
		/// default type (or the run options panel's choice). Keeps clicking until Esc.
		/// </summary>
		protected override Result ExecuteCore(UIApplication app)
		{
			MepKind kind = GetFittingKind();
			FitSettings settings = FitSettings.Load();
			string title = "Fast " + MepHelpers.GetMepKindLabel(kind);
			if (settings.ChooseMepOptions)
				RunPanelState.OpenPanel(app, kind, title, settings);
			return MepHelpers.RunClicks(app.ActiveUIDocument, kind, settings, title, true);
		}
	}
}
