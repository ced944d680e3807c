// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.ExternalService;

/// <summary>Revit's services; off Revit the DirectContext3D one is there for servers to register with.</summary>
public static class ExternalServiceRegistry
{
	static readonly Dictionary<ExternalServiceId, IExternalService> services = new()
	{
		[ExternalServices.BuiltInExternalServices.DirectContext3DService] = new MultiServerService(ExternalServices.BuiltInExternalServices.DirectContext3DService)
	};

	public static IExternalService GetService(ExternalServiceId serviceId) => services.TryGetValue(serviceId, out IExternalService service) ? service : null;
}
