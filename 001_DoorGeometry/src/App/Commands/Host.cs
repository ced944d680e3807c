/*
 * Collects usage events, each a JSON object in one string, in a list that the caller's thread and
 * a timer thread share under queueLock. Initialize reads a name=value config file beside the
 * assembly. Only with a url and the telemetry setting on does it enable the rest, reload events
 * saved by an earlier session and start a timer that posts one batch per tick. Track builds and
 * enqueues events, and TrySend posts the oldest batch and removes it only after a success
 * response. Shutdown drains what it can within a time limit and writes the rest to disk for
 * LoadQueue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using WindowGeometry;

namespace App.Commands
{
    /// <summary>Usage telemetry: events are queued in memory, sent in
    /// batches, and kept on disk between sessions.</summary>
    public static class Host
    {
        /// <summary>
        /// Cap on queued events; when it is exceeded the oldest are dropped, e.g. 2001 queued
        /// removes the first one.
        /// </summary>
        private const int MaxQueuedEvents = 2000;
        /// <summary>
        /// Most events posted in one request.
        /// </summary>
        private const int BatchSize = 100;
        /// <summary>
        /// Timer delay before the first flush and between flushes, in milliseconds.
        /// </summary>
        private const int FlushIntervalMs = 20000;
        private const int RequestTimeoutSeconds = 60;
        /// <summary>
        /// Longest message or stack text kept by Sanitize, in characters.
        /// </summary>
        private const int MaxTextLength = 1500;

        private static readonly object queueLock = new object();
        private static readonly List<string> queue = new List<string>();
        /// <summary>
        /// First 12 of the 32 hex digits of a new GUID, shared by every event of this process.
        /// </summary>
        private static readonly string sessionId = Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// Matches drive-letter paths such as C:\dir\file, or UNC paths starting with two
        /// backslashes, up to whitespace, a quote, an angle bracket or a pipe, so Sanitize can
        /// replace them.
        /// </summary>
        private static readonly Regex PathRegex = new Regex("[A-Za-z]:\\\\[^\\s\"'<>|]+|\\\\\\\\[^\\s\"'<>|]+", RegexOptions.Compiled);
        /// <summary>
        /// While true, Initialize returns at once, so enabled stays false and Track, TrackError and
        /// Shutdown return without queuing, sending or saving.
        /// </summary>
        private static readonly bool telemetryDisabled = true;

        private static bool enabled;
        private static string endpointUrl;
        private static string apiKey;
        private static string userName;
        private static string machineName;
        private static string addinVersion;
        private static string revitVersion;
        private static Timer flushTimer;
        private static HttpClient client;
        /// <summary>
        /// 1 while a TrySend is running and 0 otherwise; swapped with Interlocked so the timer and
        /// Shutdown never post at the same time.
        /// </summary>
        private static int sending;

        /// <summary>
        /// Holds one event per line, written by SaveQueue and read back by LoadQueue.
        /// </summary>
        private static string QueueFilePath
        {
            get { return Path.Combine(StoragePaths.PanelDataFolder(), "telemetry-queue.jsonl"); }
        }

        public static string EndpointUrl
        {
            // Null until Initialize has fully succeeded, even when the config file set a value;
            // ApiKey follows the same rule.
            get
            {
                if (!enabled)
                {
                    return null;
                }
                return endpointUrl;
            }
        }

        public static string ApiKey
        {
            get
            {
                if (!enabled)
                {
                    return null;
                }
                return apiKey;
            }
        }

        /// <summary>
        /// When set, its value is added as a "view" property to every event except session_start.
        /// </summary>
        public static string CurrentView { get; set; }

        public static void Initialize(string revit)
        {
            if (telemetryDisabled)
            {
                return;
            }
            try
            {
                string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string configPath = Path.Combine(folder, "telemetry.txt");
                if (!File.Exists(configPath))
                {
                    return;
                }
                // Lines are trimmed, and blank lines and lines starting with # are skipped. A line
                // needs a name before its first '='. Names ignore case, and a later line overrides
                // an earlier one, e.g. " URL = a=b " sets the url to "a=b".
                foreach (string rawLine in File.ReadAllLines(configPath))
                {
                    string line = rawLine.Trim();
                    int eq = line.IndexOf('=');
                    if (line.Length != 0 && line[0] != '#' && eq > 0)
                    {
                        string name = line.Substring(0, eq).Trim().ToLowerInvariant();
                        string value = line.Substring(eq + 1).Trim();
                        if (name == "url")
                        {
                            endpointUrl = value;
                        }
                        else if (name == "key")
                        {
                            apiKey = value;
                        }
                    }
                }
                // Without a url, or with telemetry off in the saved settings, nothing below runs
                // and enabled stays false.
                if (string.IsNullOrEmpty(endpointUrl) || !TormeTia.Revit.Infrastructure.FitSettings.Load().TelemetryEnabled)
                {
                    return;
                }
                userName = Environment.UserName;
                machineName = Environment.MachineName;
                addinVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                revitVersion = revit;
                client = new HttpClient { Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds) };
                // Saved events are queued before enabled is set and the timer starts, so the first
                // flush can include them.
                LoadQueue();
                enabled = true;
                // Each tick sends at most one batch, cancelled after 60 seconds.
                flushTimer = new Timer(state => TryFlush(60000), null, FlushIntervalMs, FlushIntervalMs);
                Track("session_start", "revit_dll", HashPrefix(Assembly.GetExecutingAssembly().Location), "core_dll", HashPrefix(Path.Combine(folder, "TormeTia.Core.dll")));
            }
            catch
            {
                // Any exception during setup leaves tracking off.
                enabled = false;
            }
        }

        /// <summary>
        /// Returns the first 8 bytes of the file's SHA-256 as 16 lowercase hex digits, or an empty
        /// string if the file cannot be read.
        /// </summary>
        private static string HashPrefix(string path)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(path))
                {
                    return BitConverter.ToString(sha.ComputeHash(stream), 0, 8).Replace("-", "").ToLowerInvariant();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Properties alternate name and value, and a trailing name without a value is ignored,
        /// e.g. ("a", 1, "b") adds only "a":1. Names are converted with the invariant culture, and
        /// values go through ToJsonValue.
        /// </summary>
        public static void Track(string eventName, params object[] properties)
        {
            string view = CurrentView;
            if (view != null && eventName != "session_start")
            {
                object[] extended = new object[properties.Length + 2];
                properties.CopyTo(extended, 0);
                extended[properties.Length] = "view";
                extended[properties.Length + 1] = view;
                properties = extended;
            }
            // The view pair is added before this check, but nothing is queued while tracking is
            // off.
            if (!enabled)
            {
                return;
            }
            try
            {
                StringBuilder sb = new StringBuilder();
                // The fixed fields come first: a fresh event id, the UTC time in round-trip
                // format, the event name, the session, and the user, machine, add-in and Revit
                // versions captured by Initialize.
                sb.Append("{\"id\":").Append(JsonString(Guid.NewGuid().ToString("N")));
                sb.Append(",\"t\":").Append(JsonString(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)));
                sb.Append(",\"event\":").Append(JsonString(eventName));
                sb.Append(",\"session\":").Append(JsonString(sessionId));
                sb.Append(",\"user\":").Append(JsonString(userName));
                sb.Append(",\"machine\":").Append(JsonString(machineName));
                sb.Append(",\"version\":").Append(JsonString(addinVersion));
                sb.Append(",\"revit\":").Append(JsonString(revitVersion));
                if (properties != null)
                {
                    for (int i = 0; i + 1 < properties.Length; i += 2)
                    {
                        sb.Append(',')
                            .Append(JsonString(Convert.ToString(properties[i], CultureInfo.InvariantCulture)))
                            .Append(':')
                            .Append(ToJsonValue(properties[i + 1]));
                    }
                }
                sb.Append('}');
                lock (queueLock)
                {
                    queue.Add(sb.ToString());
                    // Keeps only the newest MaxQueuedEvents entries.
                    if (queue.Count > MaxQueuedEvents)
                    {
                        queue.RemoveRange(0, queue.Count - MaxQueuedEvents);
                    }
                }
            }
            catch
            {
            }
        }

        public static void TrackError(Exception ex, string context)
        {
            if (!enabled || ex == null)
            {
                return;
            }
            // Message and stack trace have paths replaced and are cut to MaxTextLength; a null
            // context becomes an empty string.
            Track("error", "context", context ?? "", "type", ex.GetType().Name, "message", Sanitize(ex.Message), "stack", Sanitize(ex.StackTrace));
        }

        /// <summary>
        /// Sends until the queue is empty, timeoutMs has elapsed, or a send fails or finds another
        /// send in progress, then saves what remains. The session_end event is queued first so it
        /// can go out in the same drain, and the timer is disposed so it starts no new sends.
        /// </summary>
        public static void Shutdown(int timeoutMs)
        {
            if (!enabled)
            {
                return;
            }
            try
            {
                Track("session_end");
                flushTimer?.Dispose();
                using (CancellationTokenSource cts = new CancellationTokenSource(timeoutMs))
                {
                    while (!cts.IsCancellationRequested && QueuedCount() > 0 && TrySend(cts.Token))
                    {
                    }
                }
                SaveQueue();
            }
            catch
            {
            }
        }

        private static int QueuedCount()
        {
            lock (queueLock)
            {
                return queue.Count;
            }
        }

        private static bool TryFlush(int timeoutMs)
        {
            // Math.Max keeps the timeout at 1 ms or more.
            using (CancellationTokenSource cts = new CancellationTokenSource(Math.Max(1, timeoutMs)))
            {
                return TrySend(cts.Token);
            }
        }

        private static bool TrySend(CancellationToken token)
        {
            // If a send is already running, this call returns false at once instead of waiting.
            if (Interlocked.Exchange(ref sending, 1) == 1)
            {
                return false;
            }
            try
            {
                List<string> batch;
                lock (queueLock)
                {
                    if (queue.Count == 0)
                    {
                        return false;
                    }
                    // Copies the oldest events without removing them, so a failed post leaves the
                    // queue unchanged and the same events are tried again later.
                    batch = queue.GetRange(0, Math.Min(BatchSize, queue.Count));
                }
                // The queued strings are already JSON objects, so they are joined into the events
                // array as they are, next to the key.
                string body = "{\"key\":" + JsonString(apiKey ?? "") + ",\"events\":[" + string.Join(",", batch) + "]}";
                using (StringContent content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = client.PostAsync(endpointUrl, content, token).GetAwaiter().GetResult())
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return false;
                    }
                }
                lock (queueLock)
                {
                    // Removes only as many entries as were sent; events added during the post stay
                    // queued behind them.
                    queue.RemoveRange(0, Math.Min(batch.Count, queue.Count));
                }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Cleared in finally so a failed or cancelled send never leaves sending stuck at
                // 1.
                Interlocked.Exchange(ref sending, 0);
            }
        }

        private static void LoadQueue()
        {
            try
            {
                if (!File.Exists(QueueFilePath))
                {
                    return;
                }
                lock (queueLock)
                {
                    // Saved lines are appended behind anything already queued, and the file is
                    // then deleted so they are not loaded twice.
                    queue.AddRange(File.ReadAllLines(QueueFilePath));
                }
                File.Delete(QueueFilePath);
            }
            catch
            {
            }
        }

        private static void SaveQueue()
        {
            try
            {
                string[] lines;
                lock (queueLock)
                {
                    lines = queue.ToArray();
                }
                // With an empty queue no file is written; LoadQueue has already deleted any
                // earlier one.
                if (lines.Length == 0)
                {
                    return;
                }
                // Creates the folder in case no earlier write made it.
                Directory.CreateDirectory(StoragePaths.PanelDataFolder());
                File.WriteAllLines(QueueFilePath, lines);
            }
            catch
            {
            }
        }

        private static string Sanitize(string text)
        {
            // Null and empty both become an empty string.
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            text = PathRegex.Replace(text, "<path>");
            if (text.Length <= MaxTextLength)
            {
                return text;
            }
            // Paths are replaced before truncation, so the limit applies to the replaced text.
            return text.Substring(0, MaxTextLength);
        }

        /// <summary>
        /// Returns JSON text for one property value. Finite double and float values keep at most
        /// three decimals, e.g. 2.34567 becomes 2.346. NaN and infinities become null because JSON
        /// has no literal for them. Int, long and short are written as they are, and any other
        /// type, decimal included, is sanitized and written as a quoted string.
        /// </summary>
        private static string ToJsonValue(object value)
        {
            if (value == null)
            {
                return "null";
            }
            if (value is bool)
            {
                if (!(bool)value)
                {
                    return "false";
                }
                return "true";
            }
            if (value is double || value is float)
            {
                double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (!double.IsNaN(number) && !double.IsInfinity(number))
                {
                    return number.ToString("0.###", CultureInfo.InvariantCulture);
                }
                return "null";
            }
            if (value is int || value is long || value is short)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return JsonString(Sanitize(Convert.ToString(value, CultureInfo.InvariantCulture)));
        }

        private static string JsonString(string text)
        {
            StringBuilder sb = new StringBuilder("\"");
            string value = text ?? "";
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '"':
                        sb.Append("\\\"");
                        continue;
                    case '\\':
                        sb.Append("\\\\");
                        continue;
                    case '\n':
                        sb.Append("\\n");
                        continue;
                    case '\r':
                        sb.Append("\\r");
                        continue;
                    case '\t':
                        sb.Append("\\t");
                        continue;
                }
                if (c < ' ')
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
