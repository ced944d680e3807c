/*
 * Part of a WPF element that holds the current section tile and view angle, and recomputes its
 * description text and redraws whenever the view changes or a grab ends.
 */
using System.Windows;
using System.Windows.Input;

namespace Accounts
{
    internal sealed partial class SectionCanvas : FrameworkElement
    {
        private Point? _anchor;
        private double _gunAngle;
        private bool _gunAcross;
        public ArrowRenderer.ImageTile section;
        private string _indentMessage;
        private string _holeMessage;
        private Point? _grab;

        public void SetView(double gunAngle, bool gunAcross)
        {
            _gunAngle = gunAngle;
            _gunAcross = gunAcross;
            _holeMessage = DescribeSection();
            InvalidateVisual();
        }

        private void OnMouseDown(object s, MouseButtonEventArgs e)
        {
            // Only a press during an active grab does anything: it ends the grab, refreshes the
            // text and reports the current selection through Tip.
            if (!_grab.HasValue) return;
            _grab = null;
            ReleaseMouseCapture();
            _holeMessage = DescribeSection();
            InvalidateVisual();
            Tip?.Invoke(_selection);
        }
    }
}
