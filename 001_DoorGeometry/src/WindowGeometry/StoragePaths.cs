using System.IO;

namespace WindowGeometry;

/// <summary>Renamed from Point Cloud Fit.</summary>
public static class StoragePaths {
    private static readonly string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>
    /// Checked once per session, so the old settings are copied at most once even if this folder is
    /// asked for often.
    /// </summary>
    private static bool settingsMigrated;

    /// <summary>TormeTia's settings folder, seeded by copying PointCloudFit's settings once if still needed.</summary>
    public static string PanelDataFolder() {
        string folder = Path.Combine(appDataFolder, "TormeTia");
        if (!settingsMigrated) {
            settingsMigrated = true;
            MigrateSettings(Path.Combine(appDataFolder, "PointCloudFit"), folder);
        }
        return folder;
    }

    /// <summary>The log folder, under the settings folder.</summary>
    public static string LogFolder() => Path.Combine(PanelDataFolder(), "logs");

    private static void MigrateSettings(string fromFolder, string toFolder) {
        try {
            string src = Path.Combine(fromFolder, "settings.xml");
            string dst = Path.Combine(toFolder, "settings.xml");
            // An existing settings file in the new folder is never overwritten.
            if (File.Exists(src) && !File.Exists(dst)) {
                Directory.CreateDirectory(toFolder);
                File.Copy(src, dst);
            }
        } catch (Exception) { }
    }
}
