// Stand-in for the Revit API, for building and testing off Revit.
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB;

/// <summary>Cuts of an element by a void of the same family (off Revit the cut is recorded, the geometry stays).</summary>
public static class SolidSolidCutUtils
{
	static readonly ConditionalWeakTable<Element, List<Element>> cuts = new();

	public static bool CanElementCutElement(Element cuttingElement, Element cutElement, out CutFailureReason reason)
	{
		reason = cuttingElement is not Extrusion { IsSolid: false } ? CutFailureReason.CutSolidIsNotVoid
			: cuttingElement.Document != cutElement.Document ? CutFailureReason.CutElementNotInSameDocument : CutFailureReason.CutAllowed;
		return reason == CutFailureReason.CutAllowed;
	}

	public static bool CutExistsBetweenElements(Element first, Element second, out bool firstCutsSecond)
	{
		firstCutsSecond = cuts.TryGetValue(second, out List<Element> a) && a.Contains(first);
		return firstCutsSecond || (cuts.TryGetValue(first, out List<Element> b) && b.Contains(second));
	}

	public static void AddCutBetweenSolids(Document document, Element solidToBeCut, Element cuttingSolid)
	{
		if (!CanElementCutElement(cuttingSolid, solidToBeCut, out CutFailureReason reason)) throw new Autodesk.Revit.Exceptions.ArgumentException("The cut is not possible: " + reason + ".");
		cuts.GetOrCreateValue(solidToBeCut).Add(cuttingSolid);
	}
}
