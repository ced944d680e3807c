/*
 * Searches point lists for the nearest point to a target, or for the first dense run of points
 * along a line. Both return false and leave the out value at the input point when nothing
 * qualifies.
 */
using System;
using System.Collections.Generic;

namespace Geometry
{
	public static class SearchHelpers
	{
		public static bool FindNearest(IReadOnlyList<Vector3D> points, Vector3D target,
			double maxDistance, out Vector3D nearest)
		{
			nearest = target;
			double best = maxDistance;
			bool found = false;
			foreach (Vector3D point in points)
			{
				double distance = (point - target).Length();
				// The negated test accepts a point at exactly maxDistance and lets later points
				// win ties.
				if (!(distance > best))
				{
					best = distance;
					nearest = point;
					found = true;
				}
			}
			return found;
		}

		public static bool FindClusterPoint(IReadOnlyList<Vector3D> points, Vector3D origin,
			Vector3D direction, double radius, double window, int minCount, out Vector3D result)
		{
			result = origin;
			Vector3D axis = direction.Normalized();
			var candidates = new List<KeyValuePair<double, Vector3D>>();
			foreach (Vector3D point in points)
			{
				Vector3D offset = point - origin;
				double along = offset.Dot(axis);
				// Distance from the infinite line, so points behind origin count too.
				if ((offset - axis * along).Length() <= radius)
					candidates.Add(new KeyValuePair<double, Vector3D>(along, point));
			}

			candidates.Sort((x, y) => x.Key.CompareTo(y.Key));
			for (int i = 0; i < candidates.Count; i++)
			{
				int count = 0;
				int j = i;
				while (j < candidates.Count && candidates[j].Key <= candidates[i].Key + window)
				{
					count++;
					j++;
				}
				// A minCount below 1 is treated as 1; for keys 0, 5, 5.2, 5.3 with window 0.5 and
				// minCount 3, the point at 5 is returned.
				if (count >= Math.Max(1, minCount))
				{
					result = candidates[i].Value;
					return true;
				}
			}
			return false;
		}
	}
}
