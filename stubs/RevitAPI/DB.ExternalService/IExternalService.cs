// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.ExternalService;

public interface IExternalService
{
	ExternalServiceId GetServiceId();
}
