using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

using RevitBoard.Ui;

namespace Cancellation
{
    // Cooperative stop for long batches. The batch polls Requested. The flag is raised by
    // pressing Esc while a Revit window has the focus, by the Stop button of the floating
    // stop window, or by closing that window.
    internal static class StopGuard
    {
        /// <summary>
        /// Volatile because the stop window's thread writes the flag while the batch thread reads
        /// it.
        /// </summary>
        private static volatile bool _requested;

        internal static bool Requested
        {
            get
            {
                // Esc counts only while held down (high bit 0x8000 of the key state) and only when
                // the foreground window belongs to this process, so Esc pressed in another
                // application is ignored. Checking the flag first skips both native calls once a
                // stop is raised. Off Windows (the tests) there is no key state to read.
                if (!_requested && OperatingSystem.IsWindows() && (GetAsyncKeyState(27 /*VK_ESCAPE*/) & 0x8000) != 0 && RevitHasFocus())
                {
                    _requested = true;
                }
                return _requested;
            }
        }

        private static readonly uint _pid = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        private static bool RevitHasFocus()
        {
            IntPtr fg = GetForegroundWindow();
            uint pid;
            // A zero thread id means the foreground window could not be resolved, which counts as
            // no focus.
            return fg != IntPtr.Zero && GetWindowThreadProcessId(fg, out pid) != 0 && pid == _pid;
        }

        // Resets the flag and shows the stop window on its own STA thread; disposing the
        // result shuts that window's dispatcher down.
        internal static IDisposable Begin(string commandName)
        {
            // Cleared here so a stop raised during an earlier batch does not halt the next one.
            _requested = false;
            return new StopWindowScope(commandName);
        }

        private sealed class StopWindowScope : IDisposable
        {
            private Dispatcher _dispatcher;
            private readonly ManualResetEventSlim _ready;

            internal StopWindowScope(string commandName)
            {
                _ready = new ManualResetEventSlim();
                Thread th = new Thread(delegate()
                {
                    try
                    {
                        System.Windows.Controls.Button btn = new System.Windows.Controls.Button();
                        btn.Content = "■  Stop";
                        btn.Padding = new System.Windows.Thickness(18, 6, 18, 6);
                        btn.Margin = new System.Windows.Thickness(0, 10, 0, 0);
                        btn.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                        btn.FontWeight = System.Windows.FontWeights.SemiBold;

                        System.Windows.Controls.TextBlock label = new System.Windows.Controls.TextBlock();
                        label.Text = commandName + " is running…\nStop it here (or press Esc): nothing is changed, the last results stay.";
                        label.TextWrapping = System.Windows.TextWrapping.Wrap;
                        label.MaxWidth = 320;

                        System.Windows.Controls.StackPanel panel = new System.Windows.Controls.StackPanel();
                        panel.Margin = new System.Windows.Thickness(16);
                        panel.Children.Add(label);
                        panel.Children.Add(btn);

                        System.Windows.Window w = new System.Windows.Window();
                        w.Title = "TormeTia · " + commandName;
                        w.Content = panel;
                        w.SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
                        w.ResizeMode = System.Windows.ResizeMode.NoResize;
                        w.WindowStyle = System.Windows.WindowStyle.ToolWindow;
                        w.Topmost = true;
                        w.ShowInTaskbar = false;
                        w.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                        btn.Click += delegate { _requested = true; btn.IsEnabled = false; btn.Content = "Stopping…"; };
                        // Closing the window by any means also counts as a stop request.
                        w.Closing += delegate { _requested = true; };

                        // Captured before the ready signal so Dispose can see the dispatcher once
                        // the constructor returns.
                        _dispatcher = Dispatcher.CurrentDispatcher;
                        w.Show();
                        // Signalled only after Show, so the constructor returns with the window
                        // already visible.
                        _ready.Set();
                        Dispatcher.Run();
                    }
                    catch (Exception ex)
                    {
                        Log.Write("stop window: " + ex.Message);
                        // Also signalled on failure, so the constructor does not sit out the full
                        // wait.
                        _ready.Set();
                    }
                });
                // WPF windows need an STA thread.
                th.SetApartmentState(ApartmentState.STA);
                // A background thread does not keep the process alive if the window is never shut
                // down.
                th.IsBackground = true;
                th.Start();
                // Waits at most two seconds. If the window is not ready by then, the batch runs on
                // and _dispatcher may still be null.
                _ready.Wait(2000);
            }

            public void Dispose()
            {
                if (_dispatcher == null) return;
                _dispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
            }
        }
    }
}
