/*
 * Minimises a function of several variables without derivatives. It builds a starting simplex
 * around the start point, then on each pass sorts vertices by value and replaces the worst by
 * reflection, expansion or contraction through the centroid of the rest, shrinking the whole
 * simplex toward the best vertex when none of these improves. Function is called once per new
 * trial point, so its cost sets the run time.
 */
using System;

namespace Geometry
{
	/// <summary>
	/// Downhill simplex minimiser that stops once the spread of the simplex
	/// values falls below the tolerance.
	/// </summary>
	public static class NelderMead
	{
		public static double[] Minimize(Func<double[], double> function,
			double[] start, double step, int iterations = 200, double tolerance = 1e-12)
		{
			int dimension = start.Length;
			var simplex = new double[dimension + 1][];
			var value = new double[dimension + 1];
			// Start plus one vertex per axis offset by step, e.g. start (0,0), step 1 gives (0,0),
			// (1,0), (0,1).
			simplex[0] = (double[])start.Clone();
			value[0] = function(simplex[0]);
			for (int i = 0; i < dimension; i++)
			{
				var vertex = (double[])start.Clone();
				vertex[i] += step;
				simplex[i + 1] = vertex;
				value[i + 1] = function(vertex);
			}

			for (int step_index = 0; step_index < iterations; step_index++)
			{
				// Sorts values and reorders the vertex arrays in step, so index 0 is best and
				// index dimension is worst.
				Array.Sort(value, simplex);
				if (Math.Abs(value[dimension] - value[0]) < tolerance)
					break;

				// Centroid of every vertex except the worst one.
				var centroid = new double[dimension];
				for (int vertex = 0; vertex < dimension; vertex++)
					for (int axis = 0; axis < dimension; axis++)
						centroid[axis] += simplex[vertex][axis] / dimension;

				double[] worst = simplex[dimension];
				// Factor -1 mirrors the worst vertex through the centroid; -2 goes twice as far,
				// and -0.5 or 0.5 contract outside or inside.
				double[] reflected = Along(centroid, worst, -1.0);
				double reflectedValue = function(reflected);
				if (reflectedValue < value[0])
				{
					double[] expanded = Along(centroid, worst, -2.0);
					double expandedValue = function(expanded);
					if (expandedValue < reflectedValue)
						Replace(simplex, value, dimension, expanded, expandedValue);
					else
						Replace(simplex, value, dimension, reflected, reflectedValue);
				}
				else if (reflectedValue < value[dimension - 1])
				{
					Replace(simplex, value, dimension, reflected, reflectedValue);
				}
				else
				{
					double[] contracted = reflectedValue < value[dimension]
						? Along(centroid, worst, -0.5) : Along(centroid, worst, 0.5);
					double contractedValue = function(contracted);
					if (contractedValue < Math.Min(reflectedValue, value[dimension]))
					{
						Replace(simplex, value, dimension, contracted, contractedValue);
					}
					else
					{
						// Shrink: every vertex moves halfway toward the best one and is
						// re-evaluated.
						for (int vertex = 1; vertex <= dimension; vertex++)
						{
							for (int axis = 0; axis < dimension; axis++)
								simplex[vertex][axis] = simplex[0][axis]
									+ 0.5 * (simplex[vertex][axis] - simplex[0][axis]);
							value[vertex] = function(simplex[vertex]);
						}
					}
				}
			}
			// A final sort is needed because the last pass may leave a replaced vertex out of
			// order.
			Array.Sort(value, simplex);
			return simplex[0];
		}

		private static double[] Along(double[] from, double[] to, double factor)
		{
			var result = new double[from.Length];
			for (int i = 0; i < result.Length; i++)
				result[i] = from[i] + factor * (to[i] - from[i]);
			return result;
		}

		private static void Replace(double[][] simplex, double[] value, int vertex,
			double[] point, double pointValue)
		{
			simplex[vertex] = point;
			value[vertex] = pointValue;
		}
	}
}
