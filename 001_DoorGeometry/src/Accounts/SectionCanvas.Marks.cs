using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Accounts
{
    /// <summary>
    /// The section preview's overlay: measuring lines drawn with two clicks on the section (Undo,
    /// Clear), over the section turned and mirrored as the panel shows it.
    /// </summary>
    internal sealed partial class SectionCanvas
    {
        private readonly List<Tuple<Point, Point>> _marks = new List<Tuple<Point, Point>>();
        private string _selection;

        /// <summary>Raised with the last measure when a line is finished.</summary>
        public event Action<string> Tip;

        public SectionCanvas()
        {
            MouseLeftButtonDown += OnLeftButtonDown;
            MouseMove += (s, e) => { if (_grab.HasValue) { _grab = e.GetPosition(this); InvalidateVisual(); } };
        }

        // The first click anchors a line, the second ends it.
        private void OnLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(this);
            if (_grab.HasValue && _anchor.HasValue)
            {
                _marks.Add(Tuple.Create(_anchor.Value, p));
                _selection = Measure(_anchor.Value, p);
                _anchor = null;
                OnMouseDown(sender, e);
                return;
            }
            _anchor = p;
            _grab = p;
            CaptureMouse();
            InvalidateVisual();
        }

        public void Undo()
        {
            if (_marks.Count > 0) _marks.RemoveAt(_marks.Count - 1);
            _selection = null;
            _holeMessage = DescribeSection();
            InvalidateVisual();
        }

        public void Clear()
        {
            _marks.Clear();
            _anchor = null;
            _grab = null;
            _selection = null;
            _holeMessage = DescribeSection();
            InvalidateVisual();
        }

        // A length on the section, in the section's own units (the tile's scale turns pixels into them).
        private string Measure(Point a, Point b)
        {
            double scale = section != null && section.Scale > 0 ? section.Scale : 1;
            return ArrowRenderer.FormatLength((b - a).Length / scale);
        }

        private string DescribeSection()
        {
            _indentMessage = string.Format(CultureInfo.InvariantCulture, "turned {0:0}°{1}", _gunAngle, _gunAcross ? ", mirrored" : "");
            return _marks.Count == 0 ? _indentMessage : _indentMessage + ", " + _marks.Count + " measure(s)";
        }

        protected override void OnRender(DrawingContext dc)
        {
            // A transparent backing keeps the clicks on the canvas between the lines.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            foreach (Tuple<Point, Point> mark in _marks)
                ArrowRenderer.DrawArrow(dc, mark.Item1, mark.Item2, 0, Measure(mark.Item1, mark.Item2), ArrowRenderer.MagentaBrush);
            if (_anchor.HasValue && _grab.HasValue)
                ArrowRenderer.DrawArrow(dc, _anchor.Value, _grab.Value, 0, Measure(_anchor.Value, _grab.Value), ArrowRenderer.OrangeBrush);
            if (!string.IsNullOrEmpty(_holeMessage))
                dc.DrawText(new FormattedText(_holeMessage, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, Brushes.DimGray, 1.0), new Point(4, 4));
        }
    }
}
