// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB;

/// <summary>Which elements have their geometry joined: kept per document.</summary>
public static class JoinGeometryUtils
{
	static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, HashSet<(long, long)>> joins = new();

	static (long, long) Key(Element a, Element b) => (Math.Min(a.Id.Value, b.Id.Value), Math.Max(a.Id.Value, b.Id.Value));

	public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
		joins.TryGetValue(document, out var set) && set.Contains(Key(firstElement, secondElement));

	/// <summary>
	/// Joins are kept by id alone, with no check that the two can be joined, which Revit makes.
	/// </summary>
	public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
	{
		if (AreElementsJoined(document, firstElement, secondElement)) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
		joins.GetOrCreateValue(document).Add(Key(firstElement, secondElement));
		cutters.GetOrCreateValue(document)[Key(firstElement, secondElement)] = firstElement.Id.Value;
	}

	public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
	{
		if (!AreElementsJoined(document, firstElement, secondElement)) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
		joins.GetOrCreateValue(document).Remove(Key(firstElement, secondElement));
	}

	static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, Dictionary<(long, long), long>> cutters = new();

	/// <summary>The element joined first cuts the other, until the order is switched.</summary>
	public static bool IsCuttingElementInJoin(Document document, Element cuttingElement, Element cutElement)
	{
		if (!AreElementsJoined(document, cuttingElement, cutElement)) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
		return cutters.GetOrCreateValue(document).GetValueOrDefault(Key(cuttingElement, cutElement)) == cuttingElement.Id.Value;
	}

	public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement)
	{
		if (!AreElementsJoined(document, firstElement, secondElement)) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
		Dictionary<(long, long), long> cut = cutters.GetOrCreateValue(document);
		(long, long) key = Key(firstElement, secondElement);
		cut[key] = cut.GetValueOrDefault(key) == key.Item1 ? key.Item2 : key.Item1;
	}

	public static ICollection<ElementId> GetJoinedElements(Document document, Element element) =>
		joins.TryGetValue(document, out var set)
			? set.Where(k => k.Item1 == element.Id.Value || k.Item2 == element.Id.Value).Select(k => new ElementId(k.Item1 == element.Id.Value ? k.Item2 : k.Item1)).ToList()
			: new List<ElementId>();
}
