// Stand-in for the Revit API, for building and testing off Revit.
using System.Runtime.InteropServices;
using Autodesk.Revit.DB.PointClouds;

namespace Autodesk.Revit.DB;

/// <summary>
/// A point cloud file as the model knows it: served by the engine registered for its engine
/// identifier, which the type asks for a reader of the file when it is made.
/// </summary>
public class PointCloudType : ElementType
{
	PointCloudType(Document document) : base(document)
	{
		Category = Category.GetCategory(document, BuiltInCategory.OST_PointClouds);
	}

	public string EngineIdentifier { get; private set; }
	public PointCloudColorEncoding ColorEncoding => Access.GetColorEncoding();
	internal IPointCloudAccess Access { get; private set; }
	string path;

	public string GetPath() => path;
	/// <summary>The scan file's offset and its units in feet, as the engine gives them.</summary>
	public XYZ Offset => Access.GetOffset();
	public double Scale => Access.GetUnitsToFeetConversionFactor();

	public static PointCloudType Create(Document document, string engineIdentifier, string typeIdentifier)
	{
		IPointCloudEngine engine = PointCloudEngineRegistry.Find(engineIdentifier)
			?? throw new Autodesk.Revit.Exceptions.ArgumentException("No point cloud engine is registered as " + engineIdentifier + ".");
		IPointCloudAccess access = engine.CreatePointCloudAccess(typeIdentifier)
			?? throw new Autodesk.Revit.Exceptions.ArgumentException("The engine " + engineIdentifier + " could not read " + typeIdentifier + ".");
		PointCloudType type = new PointCloudType(document) { EngineIdentifier = engineIdentifier, Access = access, path = typeIdentifier };
		type.Name = access.GetName();
		return type;
	}

	/// <summary>The points the engine hands out through the filter, in feet from the cloud's origin.</summary>
	internal unsafe List<CloudPoint> Read(PointCloudFilter filter)
	{
		List<CloudPoint> points = new();
		IPointSetIterator iterator = Access.CreatePointSetIterator(filter, ElementId.InvalidElementId);
		const int size = 4096;
		IntPtr buffer = Marshal.AllocHGlobal(sizeof(CloudPoint) * size);
		try
		{
			double scale = Access.GetUnitsToFeetConversionFactor();
			XYZ offset = Access.GetOffset();
			for (int read; (read = iterator.ReadPoints(buffer, size)) > 0;)
				for (int i = 0; i < read; i++)
				{
					CloudPoint p = ((CloudPoint*)buffer)[i];
					points.Add(new CloudPoint((float)(p.X * scale + offset.X), (float)(p.Y * scale + offset.Y), (float)(p.Z * scale + offset.Z), p.Color));
				}
		}
		finally
		{
			Marshal.FreeHGlobal(buffer);
			iterator.Free();
		}
		return points;
	}
}
