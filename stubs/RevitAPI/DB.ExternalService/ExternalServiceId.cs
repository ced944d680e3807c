// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.ExternalService;

public class ExternalServiceId : IEquatable<ExternalServiceId>
{
	public ExternalServiceId(Guid guid) { Guid = guid; }

	public Guid Guid { get; }
	public bool Equals(ExternalServiceId other) => other is not null && other.Guid == Guid;
	public override bool Equals(object obj) => Equals(obj as ExternalServiceId);
	public override int GetHashCode() => Guid.GetHashCode();
}
