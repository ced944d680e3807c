// Stand-in for the Revit API, for building and testing off Revit.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices;

/// <summary>The Revit session: its open documents and its events.</summary>
public class Application
{
	public List<Document> Documents { get; } = new();
	public string VersionNumber { get; set; } = "2025";
	public string VersionBuild { get; set; } = "";
	public string Username { get; set; } = Environment.UserName;

	public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;
	public event EventHandler<DocumentOpeningEventArgs> DocumentOpening;
	public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
	public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
	public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral;
	public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
	public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;

	/// <summary>Off Revit: raises ApplicationInitialized, as Revit does once its start-up ends.</summary>
	public void RaiseApplicationInitialized() => ApplicationInitialized?.Invoke(this, new ApplicationInitializedEventArgs());

	/// <summary>The folder of Revit's family templates (.rft); empty when none are installed.</summary>
	public string FamilyTemplatePath { get; set; } = "";

	/// <summary>A new family document from a template file; the template must exist. Revit's profile templates (Profile, Profile-Mullion, …)
	/// make a family of the Profiles category, with the Ref. Level plan its curves are drawn in.</summary>
	public Document NewFamilyDocument(string templateFileName)
	{
		if (string.IsNullOrEmpty(templateFileName) || !File.Exists(templateFileName))
			throw new Autodesk.Revit.Exceptions.ArgumentException("The family template " + templateFileName + " does not exist.");
		Document family = new Document(this) { IsFamilyDocument = true, Title = Path.GetFileNameWithoutExtension(templateFileName) };
		if (System.Text.RegularExpressions.Regex.IsMatch(family.Title, @"^(Metric )?Profile\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
		{
			family.OwnerFamily.FamilyCategory = Category.GetCategory(family, BuiltInCategory.OST_ProfileFamilies);
			family.AddElement(new ViewPlan { Name = "Ref. Level" });
		}
		return family;
	}

	/// <summary>Off Revit: raises the document events as Revit does when a model opens, closes, syncs or changes.</summary>
	public void RaiseDocumentOpening(string pathName) => DocumentOpening?.Invoke(this, new DocumentOpeningEventArgs(pathName));
	public void RaiseDocumentOpened(Document document) => DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document));
	public void RaiseDocumentClosing(Document document) => DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(document));
	public void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);

	/// <summary>Off Revit: raises DocumentSynchronizingWithCentral; true when a handler cancelled the sync.</summary>
	public bool RaiseDocumentSynchronizingWithCentral(Document document, bool cancellable)
	{
		DocumentSynchronizingWithCentralEventArgs args = new DocumentSynchronizingWithCentralEventArgs(document, cancellable);
		DocumentSynchronizingWithCentral?.Invoke(this, args);
		return args.IsCancelled();
	}

	/// <summary>Off Revit: raises FailuresProcessing for the failures of a change, as Revit does before a commit ends.</summary>
	public FailureProcessingResult RaiseFailuresProcessing(FailuresAccessor failures)
	{
		FailuresProcessingEventArgs args = new FailuresProcessingEventArgs(failures);
		FailuresProcessing?.Invoke(this, args);
		return args.GetProcessingResult();
	}

	/// <summary>Opens a file saved by Document.SaveAs: a family document for an .rfa, else a project, titled after the file.</summary>
	public Document OpenDocumentFile(string fileName)
	{
		if (!File.Exists(fileName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The file " + fileName + " does not exist.");
		return new Document(this) { IsFamilyDocument = string.Equals(Path.GetExtension(fileName), ".rfa", StringComparison.OrdinalIgnoreCase), Title = Path.GetFileNameWithoutExtension(fileName), PathName = fileName };
	}

	/// <summary>Reading an .rvt file needs Revit itself; off Revit only models made in memory exist.</summary>
	public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions) =>
		throw new Autodesk.Revit.Exceptions.InvalidOperationException("Opening " + ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath) + " needs Revit; the stand-in only has models made in memory.");
}
