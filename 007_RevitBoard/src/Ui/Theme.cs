using System.Windows;
using Microsoft.Win32;
using Windows = System.Windows;

namespace RevitBoard.Ui;

/// <summary>
/// One look for all the plugins: Dark, Light, or the one your Windows app mode says.
/// <para>
/// Each plugin has its own window colours, but buttons, pickers and menus look the same in all of
/// them: the windows read named brushes from their own resources, and the colours are set here.
/// </para>
/// </summary>
public static class Theme
{
    /// <summary>
    /// The three choices IsDark understands.
    /// </summary>
    public static readonly string[] Names = { "Dark", "Light", "System" };

    /// <summary>Is the given theme a dark one? "System" follows the Windows app mode.</summary>
    public static bool IsDark(string theme)
    {
        // Only "Light" is light. Null and unknown names count as dark.
        if (string.Equals(theme, "Light", System.StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(theme, "System", System.StringComparison.OrdinalIgnoreCase))
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                // A value of 1 means light. A missing key or value, a non-int value, or a read
                // failure all count as dark.
                return !(key?.GetValue("AppsUseLightTheme") is int windows && windows == 1);
            }
            catch { return true; }
        return true;  // Dark
    }

    /// <summary>The canvas colour of the dark or the light look.</summary>
    public static System.Windows.Media.Color CanvasColor(bool dark) =>
        dark ? Color(0x2B, 0x2B, 0x2B) : Color(0xEC, 0xEC, 0xEC);

    /// <summary>
    /// Puts the look into a window's own brushes (BarBrush, TextBrush, DimBrush, CanvasBrush,
    /// LineBrush, HoverBrush, CheckedBrush, SidebarBrush, SelectedBrush, AccentBrush), so the styles
    /// and templates in it pick them up.
    /// </summary>
    public static void Apply(FrameworkElement root, bool dark)
    {
        // Apply sets ten keys. ApplyTool also sets ToolbarBrush, PanelBrush, FieldBrush and
        // ShotBrush, and the settings dialog's fields need FieldBrush.
        Set(root, "BarBrush", dark ? Color(0x1E, 0x1E, 0x1E) : Color(0xF7, 0xF7, 0xF7));
        Set(root, "TextBrush", dark ? Color(0xD6, 0xD6, 0xD6) : Color(0x20, 0x20, 0x20));
        Set(root, "DimBrush", dark ? Color(0x8A, 0x8A, 0x8A) : Color(0x6E, 0x6E, 0x6E));
        Set(root, "CanvasBrush", CanvasColor(dark));
        Set(root, "LineBrush", dark ? Color(0x45, 0x45, 0x45) : Color(0xCC, 0xCC, 0xCC));
        Set(root, "HoverBrush", dark ? Color(0x3A, 0x3A, 0x3A) : Color(0xE2, 0xE2, 0xE2));
        Set(root, "CheckedBrush", dark ? Color(0x2F, 0x5F, 0x8F) : Color(0xBF, 0xD9, 0xF4));
        Set(root, "SidebarBrush", dark ? Color(0x24, 0x24, 0x24) : Color(0xFB, 0xFB, 0xFB));
        Set(root, "SelectedBrush", dark ? Color(0x34, 0x4D, 0x68) : Color(0xD6, 0xE6, 0xF7));
        Set(root, "AccentBrush", Color(0x3D, 0x9B, 0xFF));  // one blue, both themes
    }

    /// <summary>Sets one frozen brush in the element's own resources.</summary>
    private static void Set(FrameworkElement root, string key, System.Windows.Media.Color color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(color);
        // A frozen brush cannot be changed, so a new look always replaces the brush. Replacing the
        // resource entry is what updates the DynamicResource users.
        brush.Freeze();
        root.Resources[key] = brush;
    }

    private static System.Windows.Media.Color Color(byte r, byte g, byte b) =>
        System.Windows.Media.Color.FromRgb(r, g, b);

    // -----------------------------------------------------------------------------------------
    //  The refreshed Revit-plugin look: a Light or Dark choice that the
    //  viewpoint window and the check board apply over their own windows.
    // -----------------------------------------------------------------------------------------

    /// <summary>Raised when the tool theme changes, so the open windows repaint.</summary>
    public static event System.Action ToolThemeChanged;

    /// <summary>Whether the tool's windows should take the dark look, following RevitBoard settings.</summary>
    public static bool ToolIsDark() =>
        string.Equals(RevitBoard.Storage.BoardSettings.Load().ToolTheme, "Dark",
                      System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Saves the tool theme and repaints any open tool windows. The Settings window writes the same
    /// key, so a change anywhere updates the rest.
    /// </summary>
    public static void SetToolTheme(bool dark)
    {
        // The settings are reloaded here so only ToolTheme changes on top of what is saved now.
        var gen = RevitBoard.Storage.BoardSettings.Load();
        gen.ToolTheme = dark ? "Dark" : "Light";
        gen.Save();
        // Raised after the save, so handlers that call ToolIsDark already read the new theme.
        ToolThemeChanged?.Invoke();
    }

    /// <summary>
    /// Puts the refreshed Revit-plugin palette into a tool window's own resource keys, so its styles
    /// and templates pick it up without searching every control for overrides.
    /// </summary>
    public static void ApplyTool(FrameworkElement root, bool dark)
    {
        // ApplyTool is a separate palette from Apply: several keys share names but have different
        // colours.
        Set(root, "BarBrush", dark ? Color(0x1F, 0x20, 0x23) : Color(0xFF, 0xFF, 0xFF));
        Set(root, "ToolbarBrush", dark ? Color(0x26, 0x27, 0x2B) : Color(0xF6, 0xF7, 0xF9));
        Set(root, "TextBrush", dark ? Color(0xE3, 0xE5, 0xE8) : Color(0x1F, 0x23, 0x28));
        Set(root, "DimBrush", dark ? Color(0x9A, 0xA0, 0xA6) : Color(0x65, 0x6D, 0x76));
        Set(root, "CanvasBrush", dark ? Color(0x18, 0x19, 0x1B) : Color(0xEE, 0xF0, 0xF3));
        Set(root, "PanelBrush", dark ? Color(0x22, 0x23, 0x26) : Color(0xFF, 0xFF, 0xFF));
        Set(root, "SidebarBrush", dark ? Color(0x22, 0x23, 0x26) : Color(0xFF, 0xFF, 0xFF));
        Set(root, "FieldBrush", dark ? Color(0x2B, 0x2D, 0x31) : Color(0xFF, 0xFF, 0xFF));
        Set(root, "LineBrush", dark ? Color(0x3A, 0x3C, 0x41) : Color(0xD9, 0xDD, 0xE2));
        Set(root, "HoverBrush", dark ? Color(0x31, 0x33, 0x38) : Color(0xEE, 0xF1, 0xF5));
        Set(root, "CheckedBrush", dark ? Color(0x23, 0x4B, 0x78) : Color(0xDB, 0xE9, 0xFF));
        Set(root, "SelectedBrush", dark ? Color(0x26, 0x3F, 0x5E) : Color(0xE6, 0xF0, 0xFE));
        Set(root, "AccentBrush", dark ? Color(0x4C, 0x9A, 0xFF) : Color(0x1F, 0x6F, 0xEB));
        // The backdrop behind a screenshot.
        Set(root, "ShotBrush", dark ? Color(0x10, 0x10, 0x12) : Color(0xE4, 0xE7, 0xEB));
    }
}
