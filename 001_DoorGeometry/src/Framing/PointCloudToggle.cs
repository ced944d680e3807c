using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Commands;
using System;
using System.Windows.Threading;
using WindowGeometry;

namespace Framing
{
    /// <summary>
    /// Keeps the point cloud hide/show ribbon button in step with the
    /// active view.
    /// </summary>
    public static partial class PointCloudToggle
    {
        public const string PointsOnLabel = "Points ON";
        public const string PointsOffLabel = "Points OFF";
        
        // Animation timing
        private const int ANIM_TOGGLES = 6; // Number of animation steps
        private const int ANIM_INTERVAL = 30; // Animation step interval in milliseconds

        private static PushButton _button;
        private static bool? _lastSwitchState;

        // Animation
        private static DispatcherTimer _timer;
        private static double _switchValue = 0;

        private static View _lastView;

        public static void Register(UIControlledApplication application, PushButton button)
        {
            _button = button;
            application.ViewActivated += OnViewActivated;
            application.ControlledApplication.DocumentChanged += OnDocumentChanged;
        }

        /// <summary>Refreshes the button label and tooltip for the given view.
        /// Safe to call for any view (or none).</summary>
        public static void ApplyVisibility(View view)
        {
            if (_button is null) return;
            try
            {
                bool show = view is not null && !view.IsTemplate
                    && view.AreGraphicsOverridesAllowed()
                    && PointCloudHideShowCommand.AreCloudsHidden(view);
                // Repeated calls with the same state do nothing, so view switches and document
                // edits that leave the state unchanged cause no label churn and no animation
                // restart.
                if (_lastSwitchState == show)
                    return;
                // The first refresh after registration has no prior state, so the switch jumps to
                // its position instead of animating from zero.
                var firstLaunch = !_lastSwitchState.HasValue;
                _lastSwitchState = show;

                //Update label
                _button.ItemText = show ? PointsOffLabel : PointsOnLabel;
                _button.ToolTip = show
                    ? "Point clouds are OFF (hidden) in this view. Click to turn them on."
                    : "Point clouds are ON in this view. Click to turn them off (hide them).";

                //Animate switch
                ToggleSwitchAnimation(show ? 0 : 1, firstLaunch);
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Hide / Show Points button");
            }
        }

        /// <summary>
        /// Animates the switch from its current position to
        /// <paramref name="show"/> in a few steps, or jumps there directly
        /// when <paramref name="skip"/> is set.
        /// </summary>
        private static void ToggleSwitchAnimation(double show, bool skip)
        {
            var target = show;
            // Stopping the running timer first keeps two animations from writing the switch value
            // at once when the state flips again mid-animation.
            _timer?.Stop();

            if (skip) 
            {
                SetSwitchValue(target);
                return;
            }

            // Animates from the current, possibly half-way, value, so a reversal continues
            // smoothly. From 0 to 1 the six ticks give 1/6, 2/6 and so on up to 1, about 180 ms in
            // all.
            var from = _switchValue;
            var step = 0;
            _timer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(ANIM_INTERVAL),
            };
            _timer.Tick += (s, ev) =>
            {
                step++;
                try
                {
                    SetSwitchValue(from + (target - from) * step / (double)ANIM_TOGGLES);
                }
                catch (Exception ex)
                {
                    // Forcing the last step stops the timer below, so a failing setter is logged
                    // once instead of every 30 ms.
                    step = ANIM_TOGGLES; // Exit on failure.
                    Log.LogError(ex, "Hide / Show Points switch animation");
                }
                if (step >= ANIM_TOGGLES)
                    _timer.Stop();
            };
            _timer.Start();
        }

        // Events

        private static void OnViewActivated(object _, Autodesk.Revit.UI.Events.ViewActivatedEventArgs args)
        {
            _lastView = args.CurrentActiveView;
            ApplyVisibility(args.CurrentActiveView);
        }

        /// <summary>
        /// Re-checks the last activated view when its document changes.
        /// </summary>
        private static void OnDocumentChanged(object _, DocumentChangedEventArgs args)
        {
            var view = _lastView;
            // The stored view may belong to a closed document or may have been deleted, and
            // touching it then would throw.
            if (view is null || !view.IsValidObject) return;

            var document = args.GetDocument();
            // Edits in other open documents cannot change this view, so they are ignored.
            if (!Equals(document, view.Document)) return;

            ApplyVisibility(view);
        }
    }
}
