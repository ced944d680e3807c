// Stand-in for the Revit API, for building and testing off Revit.
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB;

/// <summary>
/// A placed family type: its geometry and connectors are the type's, moved by the instance's
/// transform (kept with its location point).
/// </summary>
public class FamilyInstance : Element
{
	Transform placement = Transform.Identity;
	MEPModel mep;

	public FamilyInstance() { }

	public FamilySymbol Symbol
	{
		get => Document?.GetElement(GetTypeId()) as FamilySymbol;
		set { ChangeTypeId(value.Id); Category = value.Category; mep = null; }
	}

	public Element Host { get; set; }
	public Element SuperComponent { get; set; }
	public StructuralType StructuralType { get; set; }
	public XYZ FacingOrientation => placement.BasisY;
	public XYZ HandOrientation => placement.BasisX;

	/// <summary>A hosted instance (a door, a window) can be turned to face the host's other side, and mirrored left to right.</summary>
	public bool CanFlipFacing => Host != null;
	public bool CanFlipHand => Host != null;
	public bool FacingFlipped { get; private set; }
	public bool HandFlipped { get; private set; }

	public bool flipFacing()
	{
		if (!CanFlipFacing) return false;
		placement.BasisY = placement.BasisY.Negate();
		FacingFlipped = !FacingFlipped;
		return true;
	}

	public bool flipHand()
	{
		if (!CanFlipHand) return false;
		placement.BasisX = placement.BasisX.Negate();
		HandFlipped = !HandFlipped;
		return true;
	}

	public Transform GetTransform() => new Transform(placement);

	/// <summary>The type's geometry in the family's own coordinates, without the instance's placement.</summary>
	public GeometryElement GetOriginalGeometry(Options options) => Symbol == null ? null : new GeometryElement(Symbol.Geometry);

	/// <summary>Off Revit: puts the instance where the transform says (its location point follows).</summary>
	public void SetTransform(Transform t)
	{
		placement = t;
		Location = new LocationPoint(t.Origin) { Rotation = Math.Atan2(t.BasisX.Y, t.BasisX.X) };
	}

	public MEPModel MEPModel
	{
		get
		{
			FamilySymbol s = Symbol;
			if (mep == null && s != null && s.ConnectorDefinitions.Count > 0)
			{
				int n = 0;
				mep = new MEPModel(new ConnectorManager(this, s.ConnectorDefinitions.Select(d =>
					new Connector(this, () => placement.OfPoint(d.Origin), () => placement.OfVector(d.Direction), d.Domain, ConnectorProfileType.Round, d.Radius) { Id = ++n }).ToList()));
			}
			return mep;
		}
	}

	/// <summary>Off Revit: the MEP side of a fitting made between runs (the Creation fitting methods).</summary>
	internal void SetMEPModel(MEPModel model) => mep = model;

	public override bool DependsOn(ElementId id) => base.DependsOn(id) || Host?.Id == id;

	public override GeometryElement get_Geometry(Options options) =>
		Symbol == null ? null : new GeometryElement(new GeometryObject[] { new GeometryInstance(new GeometryElement(Symbol.Geometry), placement) });

	public override BoundingBoxXYZ get_BoundingBox(View view)
	{
		BoundingBoxXYZ box = get_Geometry(null)?.GetBoundingBox();
		return box ?? (Location is LocationPoint p ? new BoundingBoxXYZ { Min = p.Point, Max = p.Point } : null);
	}
}
