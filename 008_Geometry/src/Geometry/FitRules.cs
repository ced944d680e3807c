/*
 * Maps an MepKind to fitting parameters and per-kind constants. Duct, Pipe and Cable count as
 * round and get a FitConfig, while Tray and Conduit get RectFitOptions from two different factory
 * calls. The size, roughness, limit and name helpers are pure switches on the kind, so every call
 * builds fresh option objects and shares no state.
 */
using BoxFitting;
using TormeTia.Core.Fitting;
using System;

namespace Geometry
{
	public static class FitRules
	{
		public static bool IsRound(MepKind kind)
		{
			return kind == MepKind.Duct || kind == MepKind.Pipe || kind == MepKind.Cable;
		}

		public static FitConfig GetRoundSpec(MepKind kind)
		{
			switch (kind)
			{
				// Duct uses the FitConfig defaults unchanged; Pipe and Cable override only the
				// fields listed, and Cable keeps the default AxisMaxAngle.
				case MepKind.Duct: return new FitConfig();
				case MepKind.Pipe: return new FitConfig
				{
					CorridorRadius = 1.2,
					AxisMaxAngle = 25.0,
					VoxelSize = 0.01,
					NormalRadius = 0.04,
					MinRadius = 0.04,
					MaxRadius = 0.55,
					CylinderTolerance = 0.012,
					MaxRms = 0.008,
					MaxRadiusSpread = 0.01,
				};
				case MepKind.Cable: return new FitConfig
				{
					CorridorRadius = 0.2,
					VoxelSize = 0.003,
					NormalRadius = 0.012,
					MinRadius = 0.006,
					MaxRadius = 0.06,
					CylinderTolerance = 0.005,
					MaxRms = 0.003,
					MaxRadiusSpread = 0.003,
				};
				// IsRound and this switch cover the same three kinds, so callers that check
				// IsRound first never reach this throw.
				default: throw new ArgumentException("Not a round kind: " + kind);
			}

		}

		public static RectFitOptions GetRectangularSpec(MepKind kind)
		{
			switch (kind)
			{
				// Tray and Conduit come from two different factory methods, so their settings can
				// differ even though both are rectangular.
				case MepKind.Tray: return RectFitOptions.Create();
				case MepKind.Conduit: return RectFitOptions.CreateDefault();
				default: throw new ArgumentException("Not a rectangular kind: " + kind);
			}
		}

		public static double ClampSize(MepKind kind, double cloudGap)
		{
			// Pipe, Tray and Conduit get a floor of 1.0: a gap of 0.4 becomes 1.0 while 2.5 stays
			// 2.5; every other kind returns cloudGap unchanged.
			return kind == MepKind.Pipe || kind == MepKind.Tray || kind == MepKind.Conduit
				? Math.Max(cloudGap, 1.0) : cloudGap;
		}

		/// <summary>
		/// Round kinds give CorridorRadius, every other kind gives ReadRadius, which throws for
		/// kinds that are neither.
		/// </summary>
		public static double GetNominalSize(MepKind kind)
		{
			if (!IsRound(kind))
				return GetRectangularSpec(kind).ReadRadius;
			return GetRoundSpec(kind).CorridorRadius;
		}

		public static double GetRoughness(MepKind kind)
		{
			switch (kind)
			{
				// Pipe falls through and shares Tray's value.
				case MepKind.Pipe:
				case MepKind.Tray: return 0.008;
				case MepKind.Conduit: return 0.004;
				default: return 0.003;
			}
		}

		public static int GetLimit(MepKind kind)
		{
			// Cable and Duct are capped at 100000, every other kind at 400000.
			return kind == MepKind.Cable || kind == MepKind.Duct ? 100000 : 400000;
		}

		public static string GetKindName(MepKind kind) 
		{
			switch (kind) 
			{
				case MepKind.Pipe:
				case MepKind.Tray: return "duct";
				case MepKind.Cable: return "conduit";
				case MepKind.Conduit: return "cable tray";
				default: return "pipe";
			}
		}
	}
}
