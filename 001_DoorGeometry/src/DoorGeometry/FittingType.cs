/*
 * Resolves the element type and system type used to create an MEP element of a given kind.
 * CreateForKind first builds project defaults through CreateDefault, which throws a
 * UtilityException when the project lacks the needed types. It then lets the current run from
 * RunPanelState replace the type and, where allowed, the system. Instances are immutable, and
 * WithOverrides returns a copy with selected parts replaced.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Accounts;
using TormeTia.Core.Fitting;

namespace DoorGeometry;

public sealed partial class FittingType
{
	private readonly ElementType elementType;

	private readonly NamedTypeId systemType;

	private FittingType(ElementType elementType, NamedTypeId systemType)
	{
		this.elementType = elementType;
		this.systemType = systemType;
	}

	public ElementType ElementType
	{
		get
		{
			return elementType;
		}
	}

	public NamedTypeId SystemType
	{
		get
		{
			return systemType;
		}
	}

	public static FittingType CreateForKind(Document doc, MepKind kind)
	{
		FittingType defaults = CreateDefault(doc, kind);
		// Defaults are computed before the run is read, so a project missing default types throws
		// even when the run would supply both values.
		PipeEndMove run = RunPanelState.GetCurrentRun;
		if (run == null)
		{
			return defaults;
		}
		// The run's Start id replaces the type only if it resolves to an ElementType in this
		// document; otherwise the default type is kept below.
		ElementType overrideType = ((run.Start != null) ? (doc.GetElement(run.Start.TypeId) as ElementType) : null);
		// The run's Finish replaces the system only when the kind has a default system and Finish
		// resolves to a MechanicalSystemType, so conduit and tray keep a null system.
		NamedTypeId overrideSystem = ((defaults.SystemType != null && run.Finish != null && doc.GetElement(run.Finish.TypeId) is MechanicalSystemType) ? run.Finish : defaults.SystemType);
		if ((object)overrideType == null)
		{
			overrideType = defaults.ElementType;
		}
		return new FittingType(overrideType, overrideSystem);
	}

	public FittingType WithOverrides(ElementType newType, NamedTypeId newSystem)
	{
		// A null argument keeps the current type or system.
		return new FittingType(newType ?? ElementType, newSystem ?? SystemType);
	}

	private static FittingType CreateDefault(Document doc, MepKind kind)
	{
		switch (kind)
		{
		case MepKind.Pipe:
		{
			// Pipes take the default pipe type and the system of the newest pipe.
			PipeSelection selection = PipeSelection.CreateDefault(doc) ?? throw new global::App.Commands.UtilityException("The project has no Pipe Type or Piping System. Use a template with MEP (e.g. Plumbing) or Transfer Project Standards.");
			return new FittingType((ElementType)doc.GetElement(selection.PipeType().Id()), selection.PipingSystem());
		}
		case MepKind.RoundDuct:
		case MepKind.RectangularDuct:
			return CreateDuctDefault(doc, (kind == MepKind.RoundDuct) ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular);
		case MepKind.Conduit:
		{
			List<ConduitType> conduitTypes = CollectTypes<ConduitType>(doc);
			if (conduitTypes.Count == 0)
			{
				throw new global::App.Commands.UtilityException("The project has no Conduit Type. Use a template with electrical content or Transfer Project Standards.");
			}
			// Uses the document's default conduit type if it is among the collected types, else
			// the first collected type; conduit carries no system.
			return new FittingType(FindDefaultType<ConduitType>(doc, ElementTypeGroup.ConduitType, conduitTypes) ?? conduitTypes[0], null);
		}
		default:
		{
			List<CableTrayType> trayTypes = CollectTypes<CableTrayType>(doc);
			if (trayTypes.Count == 0)
			{
				throw new global::App.Commands.UtilityException("The project has no Cable Tray Type. Use a template with electrical content or Transfer Project Standards.");
			}
			CableTrayType trayType = FindDefaultType<CableTrayType>(doc, ElementTypeGroup.CableTrayType, trayTypes);
			// When the default is missing or not rectangular, the fallback order is the first
			// rectangular type with fittings, then any rectangular type, then the non-rectangular
			// default, then the first type.
			if ((object)trayType == null || trayType.ShapeType != CableTrayShape.Rectangular)
			{
				CableTrayType candidate = trayTypes.FirstOrDefault((CableTrayType type) => type.ShapeType == CableTrayShape.Rectangular && type.IsWithFitting);
				if ((object)candidate == null)
				{
					candidate = trayTypes.FirstOrDefault((CableTrayType type) => type.ShapeType == CableTrayShape.Rectangular) ?? trayType ?? trayTypes[0];
				}
				trayType = candidate;
			}
			return new FittingType(trayType, null);
		}
		}
	}

	private static FittingType CreateDuctDefault(Document doc, ConnectorProfileType profile)
	{
		string shapeName = ((profile == ConnectorProfileType.Round) ? "round" : "rectangular");
		List<DuctType> ductTypes = (from type in CollectTypes<DuctType>(doc)
			where type.Shape == profile
			select type).ToList();
		List<NamedTypeId> systems = (from system in (from element in new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType))
			select new NamedTypeId(element.Name, element.Id))
			orderby system.Name
			select system).ToList();
		// Types are filtered to the requested shape, so a project with only round duct types still
		// throws for rectangular.
		if (ductTypes.Count == 0 || systems.Count == 0)
		{
			throw new global::App.Commands.UtilityException(string.Format("The project has no {0} Duct Type or no Duct System. Use a template with mechanical content (e.g. Mechanical) or Transfer Project Standards.", shapeName));
		}
		// Sorting by descending id value puts the duct with the highest id at index 0.
		List<Duct> ducts = (from duct in new FilteredElementCollector(doc).OfClass(typeof(Duct)).Cast<Duct>()
			orderby global::App.Commands.RevitHelpers.GetIdValue(duct.Id) descending
			select duct).ToList();
		DuctType ductType = FindDefaultType(doc, ElementTypeGroup.DuctType, ductTypes);
		NamedTypeId systemType;
		if ((object)ductType == null)
		{
			// With no usable document default, this borrows the type of the highest-id duct of the
			// same shape, provided that type is in the filtered list.
			Duct sample = ducts.FirstOrDefault((Duct duct) => (object)duct.DuctType != null && duct.DuctType.Shape == profile);
			ductType = (((object)sample != null) ? ductTypes.FirstOrDefault((DuctType type) => type.Id == sample.DuctType.Id) : null);
		}
		systemType = null;
		if (ducts.Count > 0)
		{
			// The system is read from the highest-id duct of any shape; if that duct has no system
			// parameter or its system is not listed, the alphabetically first system is used.
			Parameter systemParameter = ducts[0].get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM);
			ElementId systemId = ((object)systemParameter != null) ? systemParameter.AsElementId() : ElementId.InvalidElementId;
			systemType = systems.FirstOrDefault((NamedTypeId system) => system.TypeId == systemId);
		}
		return new FittingType(ductType ?? ductTypes[0], systemType ?? systems[0]);
	}

	private static T FindDefaultType<T>(Document doc, ElementTypeGroup group, List<T> candidates) where T : ElementType
	{
		ElementId defaultId = doc.GetDefaultElementTypeId(group);
		// Returns null when the document default for the group is not one of the candidates.
		return candidates.FirstOrDefault((T candidate) => candidate.Id == defaultId);
	}
}
