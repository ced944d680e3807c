using System.Windows;
using System.Windows.Media;

namespace Framing
{
    public static partial class PointCloudToggle
    {
        private static readonly Color OffTrack = Color.FromRgb(0x94, 0xA3, 0xB8);
        private static readonly Color OnTrack = Color.FromRgb(0x22, 0xB0, 0x4A);

        /// <summary>
        /// Redraws the button's switch at <paramref name="value"/>: 0 is OFF (grey, knob left),
        /// 1 is ON (green, knob right); values between are the animation's steps.
        /// </summary>
        private static void SetSwitchValue(double value)
        {
            _switchValue = value;
            if (_button is null) return;
            _button.LargeImage = DrawSwitch(32, value);
            _button.Image = DrawSwitch(16, value);
        }

        private static ImageSource DrawSwitch(int size, double value) => RevitBoard.Ui.Icons.Render(size, dc =>
        {
            Color track = Color.FromRgb(
                (byte)(OffTrack.R + (OnTrack.R - OffTrack.R) * value),
                (byte)(OffTrack.G + (OnTrack.G - OffTrack.G) * value),
                (byte)(OffTrack.B + (OnTrack.B - OffTrack.B) * value));
            dc.DrawRoundedRectangle(new SolidColorBrush(track), null, new Rect(3, 10, 26, 12), 6, 6);
            dc.DrawEllipse(Brushes.White, null, new Point(9 + 14 * value, 16), 4.5, 4.5);
        });
    }
}
