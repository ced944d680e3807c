/*
 * Base for custom fit commands, one per MEP kind. Each subclass supplies its kind through
 * GetMepKind, and the dialog title is built from that kind. RefreshPreviewIfLive pushes the
 * current points, plus offset points when an offset exists, to a preview and redraws it.
 * OffsetHolder carries a fitted axis with its offset, fixed when it is built.
 */
using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using TormeTia.Core.Fitting;

using Accounts;
using App.Commands;
using DoorGeometry;

namespace Commands
{
	public abstract partial class CustomFitCommandBase : RevitCommandBase
	{
		private const int SampleCount = 24;

		protected abstract MepKind GetMepKind();

		private string Title => "Custom " + MepHelpers.GetMepKindLabel(GetMepKind());

		private static void RefreshPreviewIfLive(SurfacePreview preview, UIDocument uidoc, List<XYZ> points, OffsetHolder offset)
		{
			// A null preview means no preview is live, so nothing is drawn.
			if (preview == null)
				return;
			// Offset points are derived only when an offset is given; otherwise the preview gets
			// null for them.
			preview.SetPoints(points, offset != null ? GetOffsetPoints(offset) : null);
			SurfacePreview.Refresh(uidoc);
		}

		private sealed class CustomFitState
		{
			private MepKind mepKind;
			private PipeSelection pipeSelection;
			private FittingType fittingType;
			private Document document;
			private string label;

			public string GetLabel()
			{
				return label;
			}

			private void SetLabel(string value)
			{
				label = value;
			}
		}

		internal sealed class OffsetHolder
		{
			/// <summary>
			/// All three values are set once in the constructor and only read afterwards.
			/// </summary>
			private readonly double offset;
			private readonly XYZ start;
			private readonly XYZ end;

			/// <summary>The fitted axis, and how far it lies from the line between the clicks.</summary>
			public OffsetHolder(double offset, XYZ start, XYZ end)
			{
				this.offset = offset;
				this.start = start;
				this.end = end;
			}

			public XYZ GetStart()
			{
				return start;
			}

			public XYZ GetEnd()
			{
				return end;
			}

			public double GetOffset()
			{
				return offset;
			}
		}
	}
}
