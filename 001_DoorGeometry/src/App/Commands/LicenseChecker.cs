/*
 * Polls a lock endpoint on a thread-pool timer and publishes the result in IsLocked and Message
 * for other code to read. Start stores the url and key, runs the first check at once and then
 * repeats it every CheckIntervalMs. Check scans the response text with regular expressions instead
 * of a JSON parser. It reports locked when "locked" is true or when the "blocked" array names the
 * current Windows user. A failed check leaves both properties as they were.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace App.Commands
{
    /// <summary>Asks a server every half hour whether the test build is
    /// locked, for everyone or for the current user.</summary>
    public static class LicenseChecker
    {
        /// <summary>
        /// 1,800,000 ms is 30 minutes.
        /// </summary>
        private const int CheckIntervalMs = 1800000;
        private const string DefaultMessage = "This internal test has ended. Thank you for testing. Please uninstall TormeTia (Pipe test).";

        private static readonly Regex LockedRegex = new Regex("\"locked\"\\s*:\\s*(true|false)", RegexOptions.Compiled);
        private static readonly Regex MessageRegex = new Regex("\"message\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Compiled);
        /// <summary>
        /// Lazy and single-line, so it captures everything up to the first closing bracket, across
        /// line breaks.
        /// </summary>
        private static readonly Regex BlockedRegex = new Regex("\"blocked\"\\s*:\\s*\\[(.*?)\\]", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Captures each quoted string, escapes included, inside the blocked array.
        /// </summary>
        private static readonly Regex QuotedRegex = new Regex("\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Compiled);

        private static string checkUrl;
        private static string licenseKey;
        private static HttpClient client;
        private static Timer timer;

        public static bool IsLocked { get; private set; }

        public static string Message { get; private set; } = DefaultMessage;

        public static void Start(string url, string key)
        {
            // An empty url starts nothing, so IsLocked stays false.
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            try
            {
                checkUrl = url;
                licenseKey = key;
                // Each request gives up after 8 seconds, and Check swallows the resulting
                // exception.
                client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                timer = new Timer(state => Check(), null, 0, CheckIntervalMs);
            }
            catch
            {
            }
        }

        private static void Check()
        {
            try
            {
                // The key is added as a query parameter, joined with & when the url already has a
                // query, e.g. a url ending in ?a=1 gets &key=... appended.
                string separator = checkUrl.Contains("?") ? "&" : "?";
                string requestUrl = checkUrl + separator + "key=" + Uri.EscapeDataString(licenseKey ?? "");
                string json = client.GetStringAsync(requestUrl).GetAwaiter().GetResult();
                Match lockedMatch = LockedRegex.Match(json);
                bool locked = lockedMatch != null && lockedMatch.Success && lockedMatch.Groups[1].Value == "true";
                Match blockedMatch = BlockedRegex.Match(json);
                if (!locked && blockedMatch.Success)
                {
                    // User names are unescaped and then compared to the current user without
                    // regard to case.
                    locked = QuotedRegex.Matches(blockedMatch.Groups[1].Value)
                        .Cast<Match>()
                        .Any(m => string.Equals(UnescapeJson(m.Groups[1].Value), Environment.UserName, StringComparison.OrdinalIgnoreCase));
                }
                Match messageMatch = MessageRegex.Match(json);
                string message = messageMatch.Success ? UnescapeJson(messageMatch.Groups[1].Value) : null;
                IsLocked = locked;
                // A missing or empty message falls back to DefaultMessage.
                Message = string.IsNullOrEmpty(message) ? DefaultMessage : message;
            }
            catch
            {
            }
        }

        internal static string UnescapeJson(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    i++;
                    switch (text[i])
                    {
                        case 'n':
                            sb.Append('\n');
                            continue;
                        case 'r':
                            sb.Append('\r');
                            continue;
                        case 't':
                            sb.Append('\t');
                            continue;
                        case '"':
                            sb.Append('"');
                            continue;
                        case '\\':
                            sb.Append('\\');
                            continue;
                        case 'u':
                            // Needs four characters after the u, otherwise the u itself is kept. A
                            // non-hex digit throws, which Check catches.
                            if (i + 4 < text.Length)
                            {
                                sb.Append((char)int.Parse(text.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                                i += 4;
                                continue;
                            }
                            break;
                    }
                    sb.Append(text[i]);
                }
                else
                {
                    sb.Append(text[i]);
                }
            }
            return sb.ToString();
        }
    }
}
