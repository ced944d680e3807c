using System.Collections.Generic;
using Measurements;

namespace BoxFitting
{
	/// <summary>
	/// Grades a circle fit: a score per aspect, their weighted sum, and the reasons a fit is turned down.
	/// </summary>
	internal static class FitScoring
	{
		/// <summary>
		/// The seven weights add up to 1.0, so the weighted sum stays between 0 and 1 before
		/// clamping.
		/// </summary>
		private const double Inlier_Weight = 0.25;
		private const double Rms_Weight = 0.15;
		private const double Circularity_Weight = 0.15;
		private const double Stability_Weight = 0.15;
		private const double Arc_Weight = 0.1;
		private const double Axis_Weight = 0.1;
		private const double Count_Weight = 0.1;

		/// <summary>
		/// This many times the minimum point count scores full.
		/// </summary>
		private const double Point_Count_Multiple = 5d;

		/// <summary>
		/// The score of an aspect that was not measured.
		/// </summary>
		private const double Neutral_Score = 0.5;

		/// <summary>
		/// 1 at zero, falling to 0 at the maximum.
		/// </summary>
		/// <param name="Value"></param>
		/// <param name="Maximum"></param>
		private static double Falloff(double Value, double Maximum)
		{
			if (Maximum <= 0) { return 0; }	// no limit, no score

			// Falls off quadratically: half the maximum scores 0.75, and at or past the maximum
			// the score is 0.
			double Result = Value / Maximum;

			return Stats.Clamp01(1 - (Result * Result));
		}

		/// <summary>
		/// A score between 0 and 1 for each aspect of the fit.
		/// </summary>
		/// <param name="Result"></param>
		/// <param name="Config"></param>
		/// <returns></returns>
		public static FitScores BuildQualityScores(FitResult Result, FitConfig Config)
		{
			// With MinPoints of 20, a full point-count score needs 100 points.
			double Enough_Points = Point_Count_Multiple * Config.MinPoints;
			double Arc_Range = Config.ArcCoverageSoftMin - Config.ArcCoverageHardMin;
			// Arc coverage scores 0 at the hard minimum and 1 at the soft minimum. When the two
			// are equal or inverted, it becomes a pass or fail step.
			double Arc_Above = Result.ArcCoverage - Config.ArcCoverageHardMin;

			return new FitScores
			{
				InlierRatio = Stats.Clamp01(Result.InlierRatio),
				Rms = Falloff(Result.Rms, Config.MaxRms),
				Circularity = Result.Circularity.HasValue ? Stats.Clamp01(Result.Circularity.Value) : Neutral_Score,
				RadiusStability = Result.RadiusSpread.HasValue ? Falloff(Result.RadiusSpread.Value, Config.MaxRadiusSpread) : Neutral_Score,
				ArcCoverage = Arc_Range > 0 ? Stats.Clamp01(Arc_Above / Arc_Range) : (Arc_Above >= 0 ? 1d : 0d),
				Axis = Falloff(Result.AxisAngle, Config.AxisMaxAngle),
				PointCount = Enough_Points > 0 ? Stats.Clamp01(Result.InlierCount / Enough_Points) : 1d
			};
		}

		/// <summary>
		/// The weighted sum of the scores.
		/// </summary>
		/// <param name="Scores"></param>
		/// <returns></returns>
		public static double ComputeWeightedScore(FitScores Scores)
		{
			// The weights already sum to 1, so dividing by one leaves the sum unchanged.
			double Total_Weight = 1d;

			return Stats.Clamp01((Inlier_Weight * Scores.InlierRatio.Value
				+ Rms_Weight * Scores.Rms.Value
				+ Circularity_Weight * Scores.Circularity.Value
				+ Stability_Weight * Scores.RadiusStability.Value
				+ Arc_Weight * Scores.ArcCoverage.Value
				+ Axis_Weight * Scores.Axis.Value
				+ Count_Weight * Scores.PointCount.Value) / Total_Weight);
		}

		/// <summary>
		/// The reasons a fit's points fail the configuration.
		/// </summary>
		/// <param name="Point_Count"></param>
		/// <param name="Inlier_Ratio"></param>
		/// <param name="Rms"></param>
		/// <param name="Config"></param>
		/// <returns></returns>
		public static List<string> CollectFitFailures(int Point_Count, double Inlier_Ratio, double Rms, FitConfig Config)
		{
			List<string> Result = new List<string>();

			// Each failed check adds its code, so a fit can collect several reasons. An empty list
			// means it passed.
			if (Point_Count < Config.MinPoints) { Result.Add("TOO_FEW_POINTS"); }

			if (Inlier_Ratio < Config.MinInlierRatio) { Result.Add("LOW_INLIER_RATIO"); }

			if (!(Rms <= Config.MaxRms)) { Result.Add("RMS_TOO_HIGH"); }	// the negation also turns NaN down

			return Result;
		}

		/// <summary>
		/// The reasons a fit fails the configuration, its shape included.
		/// </summary>
		/// <param name="Value"></param>
		/// <param name="Confidence"></param>
		/// <param name="Config"></param>
		/// <returns></returns>
		public static List<string> CollectShapeFailures(FitResult Value, double Confidence, FitConfig Config)
		{
			// The count, ratio and RMS are read from the same fields that BuildQualityScores
			// scores.
			List<string> Result = CollectFitFailures(Value.InlierCount, Value.InlierRatio, Value.Rms, Config);

			if (Value.AxisAngle > Config.AxisMaxAngle) { Result.Add("AXIS_MISMATCH"); }

			if (Value.Radius < Config.MinRadius) { Result.Add("RADIUS_TOO_SMALL"); }

			if (Value.Radius > Config.MaxRadius) { Result.Add("RADIUS_TOO_LARGE"); }

			if (Value.Length < Config.MinLength) { Result.Add("PIPE_TOO_SHORT"); }

			if (Value.ArcCoverage < Config.ArcCoverageHardMin) { Result.Add("ARC_COVERAGE_TOO_LOW"); }

			// Aspects that were not measured (null) never fail, just as they score neutral.
			if (Value.RadiusSpread.HasValue && Value.RadiusSpread.Value > Config.MaxRadiusSpread) { Result.Add("RADIUS_UNSTABLE"); }

			if (Value.Circularity.HasValue && Value.Circularity.Value < Config.MinCircularity) { Result.Add("NON_CIRCULAR_PROFILE"); }

			if (Confidence < Config.MinConfidence) { Result.Add("LOW_CONFIDENCE"); }

			return Result;
		}
	}
}
