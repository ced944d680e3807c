// Stand-in for the Revit API, for building and testing off Revit.
namespace Autodesk.Revit.DB.PointClouds;

/// <summary>The point cloud engines of the session, by their identifier.</summary>
public static class PointCloudEngineRegistry
{
	static readonly Dictionary<string, IPointCloudEngine> engines = new(StringComparer.OrdinalIgnoreCase);

	public static void RegisterPointCloudEngine(string identifier, IPointCloudEngine engine, bool isFileBased)
	{
		if (!engines.TryAdd(identifier, engine)) throw new Autodesk.Revit.Exceptions.ArgumentException("An engine is already registered as " + identifier + ".");
	}

	public static void UnregisterPointCloudEngine(string identifier) => engines.Remove(identifier);
	public static IList<string> GetSupportedEngines() => engines.Keys.ToList();

	internal static IPointCloudEngine Find(string identifier) => engines.TryGetValue(identifier, out var engine) ? engine : null;
}
