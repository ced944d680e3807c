using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using RevitBoard.Checks;
using RevitBoard.Storage;

namespace RevitBoard.Ui;

/// <summary>
/// The shared shell behind the tool's two windows (the check board and the TormeTia viewpoints).
/// <para>
/// Provides the common title-bar handlers (theme toggle, settings, pin, minimise/maximise/close) with
/// the <see cref="WindowFit"/> maximise, and the tool-theme wiring. Each XAML subclass supplies
/// its own title text, content and footer; this class restores and saves the window's place.
/// </para>
/// </summary>
public class ToolWindow : Window
{
    private WindowFit _fit;
    private GapPrefs _prefs;
    private string _placeName;
    private bool _persistPlace;

    /// <summary>
    /// Hooks up a tool window once its content is built. <paramref name="placeName"/> keys the saved
    /// place; <paramref name="persist"/> is false for short-lived pickers that should not store one,
    /// which then opens at the default size every time.
    /// </summary>
    protected void SetUpWindow(string placeName, double width, double height, bool persist)
    {
        _placeName = placeName;
        _persistPlace = persist;
        ApplyTheme();
        // The event is static, so the handler added here is removed again on Closed. Otherwise the
        // closed window would stay referenced and keep repainting. Calling SetUpWindow twice adds
        // the handlers twice.
        Theme.ToolThemeChanged += ApplyTheme;

        _prefs = persist ? BoundarySettings.Load(placeName, width) : new GapPrefs { Width = width, Height = height };
        _fit = new WindowFit(this);
        // A saved width of 400 or less, or a height of 300 or less, falls back to the given size.
        // A saved height is used only when the place persists.
        _fit.Restore(_prefs.Left, _prefs.Top,
                     _prefs.Width > 400 ? _prefs.Width : width,
                     _prefs.Height > 300 && persist ? _prefs.Height : height,
                     _prefs.Maximized);
        Topmost = _prefs.Topmost;
        // PinButton is optional; a window without one still restores Topmost.
        if (FindName("PinButton") is ToggleButton pin) pin.IsChecked = Topmost;

        Closing += OnClosing;
        OwnerFocus.Attach(this);  // on closing, the focus goes back to the owner
        Closed += (_, _) => Theme.ToolThemeChanged -= ApplyTheme;
    }

    private void OnClosing(object? s, CancelEventArgs e)
    {
        if (!_persistPlace || _prefs == null) return;
        // The normal bounds are stored even while the window is maximised, so un-maximising later
        // returns to the last normal size.
        var normal = _fit.NormalBounds;
        _prefs.Left = normal.Left;
        _prefs.Top = normal.Top;
        _prefs.Width = normal.Width;
        _prefs.Height = normal.Height;
        _prefs.Maximized = _fit.IsFilled;
        _prefs.Topmost = Topmost;
        BoundarySettings.Save(_placeName, _prefs);
    }

    /// <summary>The tool-wide theme drives the window's own look.</summary>
    protected virtual void ApplyTheme()
    {
        bool dark = Theme.ToolIsDark();
        // SetToolTheme repaints the open windows, so the two always show the same theme.
        Theme.ApplyTool(this, dark);
        if (FindName("ThemeButton") is Button theme)
        {
            theme.Content = dark ? "☀" : "☾";   // what clicking turns it into
            theme.ToolTip = dark ? "Light look" : "Dark look";
        }
    }

    /// <summary>
    /// Flips the saved theme rather than the window's current look, and all open tool windows then
    /// repaint.
    /// </summary>
    protected void Theme_Click(object sender, RoutedEventArgs e) => Theme.SetToolTheme(!Theme.ToolIsDark());
    protected void Settings_Click(object sender, RoutedEventArgs e) => SettingsWindow.Open(this, "General");

    protected void Pin_Click(object sender, RoutedEventArgs e) =>
        Topmost = sender is ToggleButton t && t.IsChecked == true;

    protected void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    protected void Maximize_Click(object sender, RoutedEventArgs e) => _fit.Toggle();
    protected void Close_Click(object sender, RoutedEventArgs e) => Close();
}
