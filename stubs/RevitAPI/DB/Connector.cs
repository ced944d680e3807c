// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>
/// An end of an MEP element. Its place follows its owner: an instance's connector is placed by the
/// instance's transform, a curve's by the curve's end. Connecting links the two both ways.
/// </summary>
public class Connector
{
	readonly Func<XYZ> origin;
	readonly Func<XYZ> direction;
	readonly List<Connector> refs = new();

	public Connector(Element owner, Func<XYZ> origin, Func<XYZ> direction, Domain domain, ConnectorProfileType shape, double radius)
	{
		Owner = owner; this.origin = origin; this.direction = direction; Domain = domain; Shape = shape; Radius = radius;
	}

	public Element Owner { get; }
	public XYZ Origin => origin();
	public Domain Domain { get; }
	public ConnectorProfileType Shape { get; }
	public double Radius { get; set; }
	public double Width { get; set; }
	public double Height { get; set; }
	public int Id { get; set; }
	public ConnectorType ConnectorType => Owner is MEPCurve ? ConnectorType.End : ConnectorType.Curve;

	/// <summary>Z along the connector's outward direction, at its origin.</summary>
	public Transform CoordinateSystem
	{
		get
		{
			XYZ z = direction().Normalize();
			XYZ x = (Math.Abs(z.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).CrossProduct(z).Normalize();
			Transform t = Transform.Identity;
			t.Origin = Origin; t.BasisX = x; t.BasisY = z.CrossProduct(x); t.BasisZ = z;
			return t;
		}
	}

	public ConnectorSet AllRefs => new ConnectorSet(refs);
	public bool IsConnected => refs.Count > 0;
	public bool IsConnectedTo(Connector other) => refs.Contains(other);

	public void ConnectTo(Connector other)
	{
		if (other == this || refs.Contains(other)) return;
		refs.Add(other);
		other.refs.Add(this);
	}

	public void DisconnectFrom(Connector other)
	{
		refs.Remove(other);
		other.refs.Remove(this);
	}
}
