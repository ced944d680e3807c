/*
 * Draws a scaled schematic of a pipe or duct support: a hatched ceiling or floor bar, one or more
 * runs, the fitting or channel that holds them, rods or posts with plates and, when dimensions are
 * supplied, text captions and a section-symbol panel. Callers set the hanger and options through
 * Configure, which stores them in public fields and requests a redraw, and OnRender then reads
 * those fields. Inside OnRender a RenderState value carries the drawing context, bar rectangle,
 * clamp bottom, channel depth and recorded rod positions to the private drawing helpers, so those
 * values must be filled before the helpers run. GetKind and GetLabel choose the section kind and
 * its text, and SymbolIcon draws the matching symbol.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using WindowGeometry;

namespace Framing
{
    /// <summary>
    /// The element has no children and paints everything in OnRender into a fixed 230 by 250 design
    /// space, so all layout numbers below are in those units.
    /// </summary>
    internal sealed class SupportDiagram : FrameworkElement
    {
        /// <summary>
        /// Shared pens and brushes are created once and frozen through FreezeResource; OutlinePen
        /// and GrayBrush are internal because SymbolIcon reuses them.
        /// </summary>
        internal static readonly Pen OutlinePen = FreezeResource(new Pen(new SolidColorBrush(Color.FromRgb(70, 78, 90)), 1.2));
        internal static readonly Brush GrayBrush = FreezeResource(new SolidColorBrush(Color.FromRgb(150, 160, 172)));
        private static readonly Brush CeilingBrush = FreezeResource(new SolidColorBrush(Color.FromRgb(205, 208, 212)));
        private static readonly Pen HatchPen = FreezeResource(new Pen(new SolidColorBrush(Color.FromRgb(150, 154, 160)), 0.8));
        private static readonly Brush RunBrush = FreezeResource(new SolidColorBrush(Color.FromRgb(120, 180, 235)));
        private static readonly Pen RunPen = FreezeResource(new Pen(new SolidColorBrush(Color.FromRgb(30, 100, 180)), 1.4));
        /// <summary>
        /// Orange pen with round caps used for U-bolt straps around round runs; PlateBrush uses the
        /// same colour.
        /// </summary>
        private static readonly Pen StrapPen = FreezeResource(new Pen(new SolidColorBrush(Color.FromRgb(220, 120, 20)), 3)
            {
            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
            });

        private static readonly Brush PlateBrush = FreezeResource(new SolidColorBrush(Color.FromRgb(220, 120, 20)));
        private static readonly Brush TextBrush = FreezeResource(new SolidColorBrush(Color.FromRgb(40, 48, 60)));
        private static readonly Brush PanelBrush = FreezeResource(new SolidColorBrush(Color.FromRgb(244, 246, 249)));
        private static readonly Pen PanelPen = FreezeResource(new Pen(new SolidColorBrush(Color.FromRgb(200, 205, 212)), 0.8));
        /// <summary>
        /// These fields are read only during OnRender, and setting them directly does not trigger a
        /// redraw the way Configure does.
        /// </summary>
        public HangerType Hanger;
        public bool ShowHinges;
        public bool ShowPlates;
        public bool UseFrameLayout;
        public SupportDimensions Sizing;

        /// <summary>
        /// Sets every option at once and then calls InvalidateVisual so WPF renders again. Omitted
        /// arguments turn plates and frame layout off and set sizing to null, which hides all
        /// captions and the symbol panel.
        /// </summary>
        public void Configure(
            HangerType hanger,
            bool showHinges,
            bool showPlates = false,
            bool useFrameLayout = false,
            SupportDimensions sizing = null)
        {
            Hanger = hanger;
            ShowHinges = showHinges;
            ShowPlates = showPlates;
            UseFrameLayout = useFrameLayout;
            Sizing = sizing;
            InvalidateVisual();
        }

        /// <summary>
        /// Section kind: with no sizing or a ChannelKind that is not positive, a rect-trapeze in
        /// single-run layout gives 2 and all else gives 1. Otherwise the thickness is truncated to
        /// int, so 3.7 gives kind 3.
        /// </summary>
        internal static int GetKind(HangerType hanger, SupportDimensions sizing, bool frameLayout)
        {
            // Because the comparison is negated, a NaN ChannelKind also takes this default branch.
            if (sizing == null || !(sizing.ChannelKind > 0)) {
                return hanger.Key == "rect-trapeze" && !frameLayout ? 2 : 1;
            }

            // A value between 0 and 1, such as 0.5, truncates to kind 0. GetLabel treats kind 0
            // like any kind other than 2 or 3, and SymbolIcon draws it muted.
            return (int)sizing.ChannelKind;
        }

        /// <summary>
        /// Builds the section text from sizing, which must not be null; OnRender only calls this
        /// when Sizing is set. Kind 2 repeats ClearHeight, so ClearHeight 50 with BoltCount 5 gives
        /// L50x50x5. Kinds other than 2 and 3 get the strut text, so ChannelHeight 41 gives Strut
        /// 41x41.
        /// </summary>
        internal static string GetLabel(int kind, SupportDimensions sizing)
        {
            switch (kind) {
                case 3:
                    return sizing.FormatCode();
                case 2:
                    return string.Format("L{0:0}x{0:0}x{1:0}",
                        sizing.ClearHeight, sizing.BoltCount());
                default:
                    return "Strut 41x" + sizing.ChannelHeight.ToString("0");
            }
        }

        /// <summary>
        /// Paints in a fixed order (background, bar, runs, fittings, plates, then captions and
        /// panel), so later items overlap earlier ones, and each early return skips everything
        /// after it.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            var state = new RenderState();
            state.Context = drawingContext;
            state.Owner = this;
            // The background is filled before the null check, so a missing Hanger leaves a blank
            // white area.
            state.Context.DrawRectangle(Brushes.White, null, new Rect(0, 0,
                ActualWidth, ActualHeight));
            if (Hanger == null) {
                return;
            }

            var width = 230;
            var height = 250;
            // The scale is uniform, fitted to the smaller ratio, and the drawing is centred. For
            // example, a 460 by 250 element gives scale 1 and a horizontal shift of 115.
            var scale = Math.Min(ActualWidth / width, ActualHeight / height);
            state.Context.PushTransform(new TranslateTransform(
                (ActualWidth - width * scale) / 2,
                (ActualHeight - height * scale) / 2));
            // The translate is pushed before the scale, so the offset is in element units while
            // every later coordinate is in design units.
            state.Context.PushTransform(new ScaleTransform(scale, scale));
            state.CenterX = width / 2.0;
            // Runs are centred vertically at 58 percent of the height, which is 145 units down.
            var runY = height * 0.58;
            var radius = 30d;
            var hanging = Hanger.Style == BundleKind.Hanging;
            var roundFitting = Hanger.Key == "round-clevis" || Hanger.Key == "round-ring";
            // Several runs appear only in frame layout and only for keys ending in trapeze or
            // hframe. This flag, not UseFrameLayout, is what GetKind receives.
            var multiple = UseFrameLayout && (
                Hanger.Key.EndsWith("trapeze") || Hanger.Key.EndsWith("hframe"));
            // Spec falls back to a new SupportDimensions so plate and post sizes can be read
            // without Sizing, while GetKind still receives the possibly null Sizing.
            state.Spec = Sizing ?? new SupportDimensions();
            state.Kind = GetKind(Hanger, Sizing, multiple);
            // Hanging supports put the structure bar at the top as a ceiling; all others put it at
            // the bottom as a floor.
            state.BarRect = hanging
                ? new Rect(8, 8, width - 16, 18)
                : new Rect(8, height - 26, width - 16, 18);
            state.Context.DrawRectangle(CeilingBrush, null, state.BarRect);
            // Draws a hatch line every 9 units, starting one bar height left of the bar so lines
            // can enter from its left edge. Each line rises at 45 degrees, and both ends are
            // clamped to the bar: with height 18, x equal to Left minus 9 draws from (Left, Bottom
            // - 9) to (Left + 9, Top).
            for (var x = state.BarRect.Left - state.BarRect.Height; x < state.BarRect.Right; x += 9) {
                state.Context.DrawLine(HatchPen,
                    new Point(Math.Max(state.BarRect.Left, x),
                        state.BarRect.Bottom - Math.Max(0, state.BarRect.Left - x)),
                    new Point(Math.Min(state.BarRect.Right, x + state.BarRect.Height),
                        state.BarRect.Top + Math.Max(0,
                                x + state.BarRect.Height - state.BarRect.Right)));
            }

            var runs = new List<Rect>();
            var round = Hanger.Shape == ClampStyle.Round;
            // A single run is either a circle of radius 30 or a 96 by 52 rectangle, centred on the
            // run line.
            if (!multiple) {
                runs.Add(round
                    ? new Rect(state.CenterX - radius,
                        runY - radius, 2 * radius, 2 * radius)
                    : new Rect(state.CenterX - 48, runY - 26, 96, 52));
            } else if (round) {
                // Three 38-unit circles spaced 46 apart, all with their bottoms at runY + 30.
                foreach (var shift in new[] { -46, 0, 46 }) {
                    runs.Add(
                        new Rect(state.CenterX + shift - 19, runY + 30 - 38, 38, 38));
                }
            } else {
                // Two 56 by 44 rectangles placed 32 either side of centre, with bottoms aligned at
                // runY + 26.
                foreach (var shift in new[] { -32, 32 }) {
                    runs.Add(
                        new Rect(state.CenterX + shift - 28, runY + 26 - 44, 56, 44));
                }
            }

            foreach (var run in runs) {
                if (round) {
                    state.Context.DrawEllipse(RunBrush, RunPen,
                        new Point(run.X + run.Width / 2,
                            run.Y + run.Height / 2), run.Width / 2,
                        run.Height / 2);
                } else {
                    state.Context.DrawRectangle(RunBrush, RunPen, run);
                }
            }

            // Finds the bounding box of all runs. ClampBottom becomes the top edge of the channel
            // and the lower end of the straps. The runs list always holds at least one entry here,
            // so the MaxValue and MinValue seeds are always replaced.
            var left = double.MaxValue;
            var right = double.MinValue;
            var top = double.MaxValue;
            state.ClampBottom = double.MinValue;
            foreach (var run in runs) {
                left = Math.Min(left, run.Left);
                right = Math.Max(right, run.Right);
                top = Math.Min(top, run.Top);
                state.ClampBottom = Math.Max(state.ClampBottom, run.Bottom);
            }

            var halfSpan = (right - left) / 2;
            // CaptionOffset serves as the channel depth: 15 for kind 3, 11 for kind 2 and 9
            // otherwise. Rods, posts and straps are measured from ClampBottom plus this value.
            state.CaptionOffset = state.Kind == 3 ? 15 : (state.Kind == 2 ? 11 : 9);
            // Rods and posts stand 16 units outside the runs. A single 96-wide rectangle gives
            // halfSpan 48 and offset 64, which puts the rods at 51 and 179 and the channel from 41
            // to 189.
            var offset = halfSpan + 16;
            state.RodMarks = new List<double>();
            // The key string picks the fitting; any key not listed gets a channel with two rods or
            // two posts.
            switch (Hanger.Key) {
                case "round-clevis":
                    // Clevis: two legs run from 14 units above the runs down to the run centre and
                    // are joined by a half-circle around the run, 3 units outside it, drawn with a
                    // 4-unit pen.
                    state.Context.DrawGeometry(null,
                        new Pen(OutlinePen.Brush, 4),
                        new PathGeometry(new[] {
                            new PathFigure(
                                new Point(state.CenterX - radius - 3, top - 14),
                                new PathSegment[] {
                                    new LineSegment(
                                        new Point(state.CenterX - radius - 3, runY), true),
                                    new ArcSegment(
                                        new Point(state.CenterX + radius + 3, runY),
                                        new Size(radius + 3, radius + 3), 0, false,
                                        SweepDirection.Counterclockwise, true),
                                    new LineSegment(
                                        new Point(state.CenterX + radius + 3,
                                            top - 14), true)
                                }, false)
                        }));
                    // A cross bar caps the clevis legs, and a single rod rises from it to the
                    // structure bar.
                    DrawBar(state.Context, state.CenterX - radius - 8, top - 20, state.CenterX + radius + 8, top - 14);
                    DrawRod(state.CenterX, top - 20, ref state);
                    break;
                case "round-ring":
                    // A ring 3 units outside the pipe, with a small block above it that holds the
                    // rod.
                    state.Context.DrawEllipse(null,
                        new Pen(OutlinePen.Brush, 3.5),
                        new Point(state.CenterX, runY), radius + 3, radius + 3);
                    DrawBar(state.Context, state.CenterX - 6, top - 12, state.CenterX + 6, top - 3);
                    DrawRod(state.CenterX, top - 12, ref state);
                    break;
                case "round-stand":
                    // Stand: a channel extending 10 units beyond the pipe on each side, one
                    // central post to the floor and a strap over the single run.
                    DrawChannel(radius + 10, ref state);
                    DrawPost(state.CenterX, ref state);
                    DrawStrap(runs[0], ref state);
                    break;
                default:
                    DrawChannel(offset + 10, ref state);
                    if (hanging) {
                        // Rods end 4 units below the channel's lower edge, so they pass through
                        // it.
                        DrawRod(state.CenterX - offset, state.ClampBottom + state.CaptionOffset + 4, ref state);
                        DrawRod(state.CenterX + offset, state.ClampBottom + state.CaptionOffset + 4, ref state);
                    } else {
                        DrawPost(state.CenterX - offset, ref state);
                        DrawPost(state.CenterX + offset, ref state);
                    }

                    // Straps are drawn only when hinges are enabled and the runs are round;
                    // round-stand draws its own strap in its branch.
                    if (ShowHinges && round) {
                        foreach (var run in runs) {
                            DrawStrap(run, ref state);
                        }
                    }

                    break;
            }

            // Draws one ceiling plate per recorded rod, centred on it. With BarLength 100 the half
            // width is 11, so each plate is 22 wide and 3.5 tall, just under the bar. Posts draw
            // their own base plates in DrawPost.
            if (hanging && ShowPlates) {
                foreach (var mark in state.RodMarks) {
                    var halfPlate = 7 + state.Spec.BarLength / 25;
                    state.Context.DrawRectangle(PlateBrush, OutlinePen, new Rect(mark - halfPlate,
                        state.BarRect.Bottom, 2 * halfPlate, 3.5));
                }
            }

            // Without Sizing, no captions and no symbol panel are drawn.
            if (Sizing == null) {
                return;
            }

            // The DPI value must be read before the first DrawCaption call, which passes it to
            // FormattedText.
            state.DpiScale = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            if (hanging && state.RodMarks.Count > 0) {
                // The rod caption sits to the right of the last recorded rod; a BaseOffset of 12
                // gives M12.
                DrawCaption(state.Spec.BaseOffset > 0 ? "M" + state.Spec.BaseOffset.ToString("0") : "Rod by size",
                    state.RodMarks[state.RodMarks.Count - 1] + 4, state.BarRect.Bottom + 8,
                    false, false, ref state);
            }

            if (hanging && ShowPlates && state.RodMarks.Count > 0) {
                // The plate caption is right-aligned to end 4 units left of the first rod, so the
                // rod and plate captions flank the rods.
                DrawCaption("Plate " + state.Spec.BarLength.ToString("0"), state.RodMarks[0] - 4,
                    state.BarRect.Bottom + 8, true, false, ref state);
            }

            if (!hanging) {
                // In the floor case the caption is centred just inside the top of the floor bar.
                DrawCaption(state.Spec.StrutSpacing > 0
                    ? "Base plate " + state.Spec.StrutSpacing.ToString("0")
                    : "Base plate by type", state.CenterX, state.BarRect.Top + 4,
                    false, true, ref state);
            }

            if ((ShowHinges && round) || Hanger.Key == "round-stand") {
                DrawCaption("U-bolt Ø" + state.Spec.PostWidth.ToString("0"), state.CenterX,
                    top - 14, false, true, ref state);
            }

            // Clevis and ring fittings show no section, so the panel is skipped.
            if (roundFitting) {
                return;
            }

            // The panel goes in the left corner away from the structure bar: bottom-left when
            // hanging, top-left otherwise.
            var panel = hanging
                ? new Rect(8, height - 48, 60, 44)
                : new Rect(8, 32, 60, 44);
            state.Context.DrawRoundedRectangle(PanelBrush, PanelPen, panel, 4, 4);
            // Uses the same symbol drawing as SymbolIcon, drawn larger and with a thicker stroke.
            SymbolIcon.Draw(state.Context, state.Kind,
                new Rect(panel.X + 18, panel.Y + 4, 24, 24), 2);
            DrawCaption(GetLabel(state.Kind, state.Spec), panel.X + 2, panel.Bottom - 14,
                false, false, ref state);
        }

        /// <summary>
        /// The Rect is built from two corners, so callers may pass them in either order.
        /// </summary>
        private static void DrawBar(DrawingContext context, double x1, double y1, double x2,
            double y2)
        {
            context.DrawRectangle(GrayBrush, OutlinePen,
                new Rect(new Point(x1, y1), new Point(x2, y2)));
        }

        /// <summary>
        /// Draws a rod 3.2 units wide from the structure bar's lower edge to the given bottom. It
        /// records x so that plates and captions can later be placed at each rod, which means rods
        /// must be drawn before those steps.
        /// </summary>
        private void DrawRod(double x, double bottom, ref RenderState state)
        {
            DrawBar(state.Context, x - 1.6, state.BarRect.Bottom, x + 1.6, bottom);
            state.RodMarks.Add(x);
        }

        private void DrawChannel(double halfLength, ref RenderState state)
        {
            // Kind 2 is drawn as an L: a 3-unit horizontal flange across the top plus a 3-unit leg
            // down the left end to full depth. Every other kind is a solid bar whose depth is
            // CaptionOffset.
            if (state.Kind == 2) {
                DrawBar(state.Context, state.CenterX - halfLength, state.ClampBottom, state.CenterX + halfLength, state.ClampBottom + 3);
                DrawBar(state.Context, state.CenterX - halfLength, state.ClampBottom, state.CenterX - halfLength + 3, state.ClampBottom + state.CaptionOffset);
            } else {
                DrawBar(state.Context, state.CenterX - halfLength, state.ClampBottom, state.CenterX + halfLength, state.ClampBottom + state.CaptionOffset);
            }
        }

        /// <summary>
        /// Draws a U-bolt over a round run: legs 3 units outside the run rise from the channel's
        /// lower edge to the run centre, and a clockwise half-circle joins them over the top.
        /// </summary>
        private void DrawStrap(Rect run, ref RenderState state)
        {
            var centerX = run.X + run.Width / 2;
            var halfWidth = run.Width / 2;
            var centerY = run.Y + run.Height / 2;
            state.Context.DrawGeometry(null, StrapPen,
                new PathGeometry(new[] {
                    new PathFigure(new Point(centerX - halfWidth - 3, state.ClampBottom + state.CaptionOffset),
                        new PathSegment[] {
                        new LineSegment(new Point(centerX - halfWidth - 3, centerY), true),
                        new ArcSegment(new Point(centerX + halfWidth + 3, centerY),
                            new Size(halfWidth + 3, halfWidth + 3), 0, false,
                            SweepDirection.Clockwise, true),
                        new LineSegment(
                            new Point(centerX + halfWidth + 3, state.ClampBottom + state.CaptionOffset), true)
                    }, false)
                }));
        }

        /// <summary>
        /// Draws a post from the channel's lower edge to 3 units above the floor bar, standing on a
        /// 3-unit base plate. StrutSpacing 250 gives a half width of 18; with no spacing the
        /// default is 26 for round-stand and 18 otherwise.
        /// </summary>
        private void DrawPost(double x, ref RenderState state)
        {
            DrawBar(state.Context, x - 4.5, state.ClampBottom + state.CaptionOffset, x + 4.5, state.BarRect.Top - 3);
            var halfPlate = state.Spec.StrutSpacing > 0
                ? 8 + state.Spec.StrutSpacing / 25
                : (Hanger.Key == "round-stand" ? 26 : 18);
            state.Context.DrawRectangle(PlateBrush, OutlinePen,
                new Rect(x - halfPlate, state.BarRect.Top - 3, 2 * halfPlate, 3));
        }

        /// <summary>
        /// Uses 8.5-unit Segoe UI text with invariant culture. If both flags are set, center takes
        /// precedence over alignRight, and y is the top of the text.
        /// </summary>
        private void DrawCaption(string text, double x, double y,
            bool alignRight, bool center, ref RenderState state)
        {
            var formatted = new FormattedText(text,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 8.5,
                TextBrush, state.DpiScale);
            state.Context.DrawText(formatted, new Point(
                center ? x - formatted.Width / 2
                : (alignRight ? x - formatted.Width : x), y));
        }

        /// <summary>
        /// Freezes the object and returns it, so the call can be used directly in field
        /// initialisers; once frozen, a brush or pen can no longer be changed.
        /// </summary>
        internal static T FreezeResource<T>(T resource) where T : Freezable
        {
            resource.Freeze();
            return resource;
        }

        /// <summary>
        /// Holds the per-render values and is passed by ref, so all helpers work on one instance
        /// rather than on copies.
        /// </summary>
        private struct RenderState
        {
            public DrawingContext Context;
            public Rect BarRect;
            public List<double> RodMarks;
            public int Kind;
            public double CenterX;
            public double ClampBottom;
            public double CaptionOffset;
            public SupportDimensions Spec;
            public SupportDiagram Owner;
            public double DpiScale;
        }
    }
}
