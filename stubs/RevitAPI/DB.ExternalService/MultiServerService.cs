// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.ExternalService;

/// <summary>A service several servers can register with; the active ones are the ones Revit calls.</summary>
public class MultiServerService : IExternalService
{
	readonly ExternalServiceId id;
	readonly Dictionary<Guid, IExternalServer> servers = new();
	List<Guid> active = new();

	internal MultiServerService(ExternalServiceId id) { this.id = id; }

	public ExternalServiceId GetServiceId() => id;

	public void AddServer(IExternalServer server)
	{
		if (!server.GetServiceId().Equals(id)) throw new Autodesk.Revit.Exceptions.ArgumentException("The server is not for this service.");
		servers.Add(server.GetServerId(), server);
	}

	public void RemoveServer(Guid serverId) { servers.Remove(serverId); active.Remove(serverId); }
	public IExternalServer GetServer(Guid serverId) => servers.TryGetValue(serverId, out IExternalServer server) ? server : null;
	public IList<Guid> GetRegisteredServerIds() => servers.Keys.ToList();
	public IList<Guid> GetActiveServerIds() => active.ToList();

	public void SetActiveServers(IList<Guid> serverIds)
	{
		if (serverIds.Any(s => !servers.ContainsKey(s))) throw new Autodesk.Revit.Exceptions.ArgumentException("A server to activate is not registered.");
		active = serverIds.Distinct().ToList();
	}
}
