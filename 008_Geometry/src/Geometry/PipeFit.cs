/*
 * Holds one fitted MEP segment in metres, built either from explicit values or from a round or
 * rectangular fit result. Round constructors set Width to the diameter and mark the segment
 * accepted; rectangular ones fill Height, Depth and the two offset vectors instead and mark it not
 * accepted. Scale carries 1.0 for manual segments, RadiusB for round fits and Confidence for
 * rectangular ones.
 */
using TormeTia.Core.Fitting;
using Measurements;
using System;

namespace Geometry
{
	public sealed class PipeFit
	{
		public MepKind Kind { get; private set; }

		public double Width { get; private set; }

		public double Height { get; private set; }

		public double Depth { get; private set; }

		public Vector3D Start { get; private set; }

		public Vector3D End { get; private set; }

		public bool IsAccepted { get; private set; }

		public Vector3D StartOffset { get; private set; }

		public Vector3D EndOffset { get; private set; }

		public double Scale { get; private set; }

		public double Length
		{
			get { return (this.End - this.Start).Length(); }
		}

		public Vector3D Direction
		{
			get { return (this.End - this.Start).Normalized(); }
		}
	
		public static PipeFit CreateSegment(MepKind kind, Vector3D start,
			Vector3D end, double diameter)
		{
			// Only Width is set here, so Height, Depth and both offsets keep their default values.
			var segment = new PipeFit();
			segment.Kind = kind;
			segment.IsAccepted = true;
			segment.Start = start;
			segment.End = end;
			segment.Width = diameter;
			segment.Scale = 1.0;
			return segment;
		}

		public static PipeFit CreateSpan(MepKind kind, Vector3D start,
			Vector3D end, double width, double height, Vector3D axis,
			Vector3D normalHint)
		{
			var segment = new PipeFit();
			segment.Kind = kind;
			segment.IsAccepted = false;
			segment.Start = start;
			segment.End = end;
			// Uses the same slots as FromAttempt: width into Height, height into Depth, axis into
			// StartOffset and normalHint into EndOffset.
			segment.Height = width;
			segment.Depth = height;
			segment.StartOffset = axis;
			segment.EndOffset = normalHint;
			segment.Scale = 1.0;
			return segment;
		}

		public PipeFit WithKind(MepKind kind)
		{
			// MemberwiseClone copies every property value as it stands, then only Kind is changed.
			var copy = (PipeFit)this.MemberwiseClone();
			copy.Kind = kind;
			return copy;
		}

		public static PipeFit FromCandidate(MepKind kind, WitnessFit fit, double toMetres)
		{
			// Throws rather than returning null, so callers must check acceptance before
			// converting.
			if (fit == null || !fit.Accepted || fit.Circle == null)
				throw new InvalidOperationException("A rejected fit has nothing to convert.");
			var segment = new PipeFit();
			segment.Kind = kind;
			segment.IsAccepted = true;
			segment.Start = UnitConverter.ToVector3(fit.Circle.Start, toMetres);
			segment.End = UnitConverter.ToVector3(fit.Circle.End, toMetres);
			// Radius is doubled to a diameter and scaled, e.g. radius 50 with toMetres 0.001 gives
			// 0.1.
			segment.Width = 2.0 * fit.Circle.Radius * toMetres;
			segment.Scale = fit.Circle.RadiusB;
			return segment;
		}

		public static PipeFit FromAttempt(MepKind kind, RectFitResult fit, double toMetres)
		{
			if (fit == null || !fit.IsOk || fit.Profile == null)
				throw new InvalidOperationException("A rejected fit has nothing to convert.");

			RectProfile section = fit.Profile;
			var segment = new PipeFit();
			segment.Kind = kind;
			segment.IsAccepted = false;
			segment.Start = UnitConverter.ToVector3(section.Start, toMetres);
			segment.End = UnitConverter.ToVector3(section.End, toMetres);
			segment.Height = section.Width * toMetres;
			segment.Depth = section.Height * toMetres;
			// Direction vectors are converted with factor 1.0 so they are not rescaled like the
			// positions and sizes.
			segment.StartOffset = UnitConverter.ToVector3(section.WidthDirection, 1.0);
			segment.EndOffset = UnitConverter.ToVector3(section.HeightDirection, 1.0);
			segment.Scale = section.Confidence;
			return segment;
		}

	}	
}
