/*
 * Polls an update endpoint in the background and, once a newer version is known, offers the user a
 * download or skip dialog. Start must run first: it creates the HttpClient and a timer that calls
 * Check after 5 seconds and then every 12 hours, but only when licensing is enabled and settings
 * allow update checks. Check writes the newer version string to a volatile field, and
 * ShowNoticeOnce reads that field on the caller's thread. ShowNoticeOnce skips any version the
 * user chose to skip, and a flag limits it to one dialog per process.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.Revit.UI;
using TormeTia.Revit.Infrastructure;
using WindowGeometry;

namespace App.Commands;

public static class UpdateNotice
{
    /// <summary>
    /// 12 × 3600 × 1000 = 43,200,000 ms, which fits in an int.
    /// </summary>
    private const int CheckEveryMs = 12 * 3600 * 1000;
    /// <summary>
    /// Reads the version with a regex rather than a JSON parser, capturing 2 to 4 dot-separated
    /// numbers, e.g. "version": "2.3.1" gives 2.3.1.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"""version""\s*:\s*""(\d+(?:\.\d+){1,3})""", RegexOptions.Compiled);

    private static HttpClient? _http;
    private static Timer? _timer;
    private static volatile string? _available;
    private static bool _shown;

    public static string? LatestVersion => _available;
    public static string DownloadUrl => "https://updates.example/download";

    public static void Start()
    {
        try
        {
            if (!License.Enabled || !FitSettings.Load().CheckForUpdates) return;
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            _timer = new Timer(_ => Check(), null, 5000, CheckEveryMs);
        }
        catch (Exception ex) { Log.LogError(ex, "UpdateNotice.Start"); }
    }

    public static bool IsNewer(string candidate, Version? current)
    {
        return Version.TryParse(candidate, out var c) && Normal(c) > Normal(current!);
    }

    /// <summary>
    /// Unset Build or Revision parts are -1, so clamping them to 0 makes 2.3 compare equal to
    /// 2.3.0.0.
    /// </summary>
    private static Version Normal(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    private static void Check()
    {
        try
        {
            // Runs on the timer's thread-pool thread, so this blocking wait does not stall Revit's
            // UI.
            var json = _http!.GetStringAsync("https://updates.example/api/latest").GetAwaiter().GetResult();
            var m = VersionPattern.Match(json);
            if (!m.Success) return;
            var running = Assembly.GetExecutingAssembly().GetName().Version;
            // Resets to null when the latest version is not newer, which withdraws an earlier
            // notice.
            _available = IsNewer(m.Groups[1].Value, running) ? m.Groups[1].Value : null;
            Log.Info($"Update check: latest {m.Groups[1].Value}, running {running}: {(_available != null ? "update available" : "up to date")}");
        }
        catch (Exception ex)
        {
            // Failures are logged only as info, and _available keeps whatever the last successful
            // check set.
            Log.Info("Update check: no answer (" + ex.GetType().Name + ")");
        }
    }

    public static void ShowNoticeOnce()
    {
        var version = _available;
        if (version == null || _shown) return;
        try
        {
            var s = FitSettings.Load();
            // Settings are reloaded here so that a skip saved earlier, or update checks turned off
            // later, suppress the dialog.
            if (!s.CheckForUpdates || string.Equals(s.SkippedUpdateVersion, version, StringComparison.Ordinal)) return;
            // Set before the dialog is shown, so a failure while showing it does not cause another
            // attempt.
            _shown = true;
            var dialog = new TaskDialog("TormeTia")
            {
                MainInstruction = $"TormeTia {version} is available",
                MainContent = $"You are using {Assembly.GetExecutingAssembly().GetName().Version}. Close Revit before installing the new version."
            };
            dialog.CommonButtons = TaskDialogCommonButtons.Close;
            dialog.DefaultButton = TaskDialogResult.Close;
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Download the new version");
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Skip this version");
            var result = dialog.Show();
            Log.Info($"Update notice for {version}: {result}");
            if (result == TaskDialogResult.CommandLink1)
                Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true });
            else if (result == TaskDialogResult.CommandLink2)
            {
                // Only this exact version string is skipped, so a later release still triggers the
                // notice.
                s.SkippedUpdateVersion = version;
                s.Save();
            }
        }
        catch (Exception ex) { Log.LogError(ex, "UpdateNotice.NoticeOnce"); }
    }
}
