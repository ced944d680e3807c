/*
 * Lets the user copy view settings from one view of the open Revit project to several others. It
 * gathers the copyable views, sorted by type label and then name, and lists them in a dialog. It
 * then reads the chosen source, the copy options and the checked targets back from that dialog.
 * All copies run inside one transaction, so a single undo reverts them, and a per-view summary is
 * both logged and shown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using App.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Framing;
using WindowGeometry;



namespace Commands
{			
			/// <summary>
			/// Manual mode lets the command open and commit its own transaction below.
			/// </summary>
			[Transaction( TransactionMode.Manual )]
	public class TransferViewCommand : RevitCommandBase
	{
		private const string CommandName = "TransferView" ;
		protected override Result ExecuteCore( UIApplication app )
		 {
			UIDocument uiDoc = app.ActiveUIDocument
			    ?? throw new UtilityException( "Open a project first." ) ;
			Document doc = uiDoc.Document ;

			List<View> views =
				new FilteredElementCollector( doc ).OfClass( typeof( View ) ).Cast<View>()
					.Where( ViewCopier.IsCopyableView )
					.OrderBy( v => GetTypeLabel( v ) ).ThenBy( v => v.Name )
					.ToList() ;
			// Stops before the dialog when fewer than two copyable views exist.
			if ( views.Count < 2 )
				throw new UtilityException(
					"The project needs at least two plans, sections, elevations or 3D views." ) ;

			// TemplateName is null when the view has no template, and also when GetElement finds
			// nothing.
			List<TransferViewDialog.ViewItem> items = views.Select( view =>
			    new TransferViewDialog.ViewItem {
			        Id = RevitHelpers.GetIdValue( view.Id ),
			        Group = GetTypeLabel( view ), Name = view.Name,
			        TemplateName = view.ViewTemplateId
			            != ElementId.InvalidElementId
			                ? doc.GetElement( view.ViewTemplateId )?.Name
			                : null
			    } ).ToList() ;
			View activeView = uiDoc.ActiveView ;
			// The active view is passed for preselection only when it is copyable; otherwise 0 is
			// passed.
			TransferViewDialog dialog = TransferViewDialog.Show(
			    app.MainWindowHandle, items,
			    ViewCopier.IsCopyableView( activeView ) ? RevitHelpers.GetIdValue( activeView.Id ) : 0L ) ;
			// A null dialog ends the command as Cancelled before the document is touched.
			if ( dialog == null )
				return Result.Cancelled ;

			// First throws if no view in the listed set has the selected id.
			View source = views.First( view => RevitHelpers.GetIdValue( view.Id )
			    == dialog.SelectedSourceId() ) ;
			ViewCopier.CopyOptions options = dialog.BuildCopyOptions() ;
			// Targets keep the sorted order of views, so the report follows the dialog's
			// type-then-name order.
			List<View> targets = views.Where( view => dialog.CheckedViewIds().Contains( RevitHelpers.GetIdValue( view.Id ) ) ).ToList() ;

			Log.Info( CommandName + ": from '" + source.Name + "' (" + GetTypeLabel( source ) + ") to "
			    + targets.Count + " view(s); categories " + options.CopyCategories + ", filters " + options.CopyFilters
			    + ", links/worksets " + options.CopyLinksAndWorksets + ", display " + options.CopyDisplayOptions
			    + ", remove templates " + options.RemoveViewTemplates ) ;
			StringBuilder report = new StringBuilder() ; int changedCount = 0 ;
			using ( Transaction transaction = new Transaction( doc, "TormeTia: TransferView" ) )
			{
				transaction.Start() ;
				foreach ( View target in targets )
				{
					ViewCopier.CopyResult result = ViewCopier.CopyViewSettings( doc, source, target, options ) ;
					string line = GetTypeLabel( target ) + " '" + target.Name + "': " + result.CategoriesCopied + " categories, "
					    + result.FiltersCopied + " filters, " + result.ParametersCopied + " settings, " + result.LinksCopied
					    + " links, " + result.WorksetsCopied + " worksets"
					    + ( result.ErrorCount > 0 ? ", " + result.ErrorCount + " not taken" : "" )
					    + ( result.Messages.Count > 0 ? " (" + string.Join( "; ", result.Messages ) + ")" : "" ) ;
					Log.Info( "TransferView: " + line ) ;
					// A view counts as changed only if one of the five copy counts is positive, so
					// errors or messages alone leave it uncounted.
					if ( result.CategoriesCopied + result.FiltersCopied + result.ParametersCopied + result.LinksCopied + result.WorksetsCopied > 0 )
						changedCount++ ;
					report.AppendLine( "• " + line ) ;
				}
				transaction.Commit() ;
			}
			string message = "'" + source.Name + "' copied to " + changedCount + " of " + targets.Count
			    + " view(s). Ctrl+Z undoes it.\n\n" + report ;
			Log.Info( "Message to the user: " + message ) ;
			// The dialog text is cut at 3000 characters, while the full message has already gone
			// to the log.
			TaskDialog.Show( "TransferView", message.Length > 3000
			    ? message.Substring( 0, 3000 ) + "\n…(the rest is in the log)" : message ) ;
			// Returns Cancelled when no target changed, even though the transaction was committed.
			return changedCount > 0 ? Result.Succeeded : Result.Cancelled ;
		}
		/// <summary>
		/// Gives the label used for sorting, the dialog group and report lines; unlisted view types
		/// fall back to the enum name.
		/// </summary>
		private static string GetTypeLabel( View view )
		 => view.ViewType switch
		{
			ViewType.FloorPlan => "Floor plan", ViewType.CeilingPlan => "Ceiling plan",
			ViewType.Detail => "Detail", ViewType.Elevation => "Elevation",
			ViewType.ThreeD => "3D view", ViewType.Section => "Section",
			ViewType.AreaPlan => "Area plan", ViewType.EngineeringPlan => "Structural plan",
			_ => view.ViewType.ToString()
		} ;
	}
}
