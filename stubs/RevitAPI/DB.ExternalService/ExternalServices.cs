// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.ExternalService;

public static class ExternalServices
{
	public static class BuiltInExternalServices
	{
		public static ExternalServiceId DirectContext3DService { get; } = new ExternalServiceId(new Guid("9d5bd4ac-3c2c-4b35-9bbf-5a2f9f5e8d31"));
	}
}
