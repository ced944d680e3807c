// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.UI;

/// <summary>
/// Off Revit, Raise runs the handler at once on the caller's thread with the UIApplication of the
/// thread that created the event (Revit's thread: the last UIApplication made there); one handler
/// runs at a time, as on Revit's thread.
/// </summary>
public class ExternalEvent : IDisposable
{
	static readonly object revitThread = new();
	readonly IExternalEventHandler handler;
	readonly UIApplication app = Host;
	bool disposed;

	ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

	[ThreadStatic] static UIApplication host;
	internal static UIApplication Host { get => host; set => host = value; }

	public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));

	public ExternalEventRequest Raise()
	{
		if (disposed || app == null) return ExternalEventRequest.Denied;
		lock (revitThread) handler.Execute(app);
		return ExternalEventRequest.Accepted;
	}

	public void Dispose() => disposed = true;
}
