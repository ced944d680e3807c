// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.ExternalService;

public interface IExternalServer
{
	Guid GetServerId();
	ExternalServiceId GetServiceId();
	string GetName();
	string GetVendorId();
	string GetDescription();
}
