/*
 * Keeps this Windows user's sign-in and signed license. Each entry point posts flat JSON to the
 * licensing server through Post. CompleteSignIn and ApplyLicense turn the reply into a device id
 * and a verified LicenseToken. SaveState writes these to license.txt, with the device, token and
 * seen clock encrypted by DPAPI for the current user. Start must run first, because it creates the
 * HttpClient and loads the saved state; once a device is known, a timer calls CheckNow every six
 * hours. All shared fields are read and written under StateLock, and CurrentLicense moves a seen
 * clock forward so that setting the system clock back by more than an hour voids the token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Commands;
using Microsoft.Win32;

namespace WindowGeometry
{
    /// <summary>Account sign-in, access keys and the signed license of this Windows user.</summary>
    public static class License
    {
        /// <summary>Licensing server.</summary>
        public const string SiteUrl = "https://licensing.example";
        /// <summary>
        /// Each server action is appended to this base, so "login" is posted to this URL followed
        /// by login.
        /// </summary>
        private const string LicenseApi = "https://licensing.example/api/license/";

        /// <summary>Public key - Q = X || Y, 32 bytes each, base64url, no padding.</summary>
        private const string PublicKeyX = "_Zz7FK1h1QUd50oLSn81pLW1QFTOWOyPS9qTf7EAq84";
        private const string PublicKeyY = "yHeT7R9eYpqu_DziwzOCAF18uJxBE9ZDDUkD73H14QE";

        /// <summary>Background status re-check: every 6 hours.</summary>
        private const int CheckPeriodMs = 6 * 60 * 60 * 1000;

        /// <summary>How to reach us. Every lock-out message ends here.</summary>
        public const string SupportEmail = "support@licensing.example";

        /// <summary>
        /// When false, HasValidLicense, IsFeatureAllowed, HasPlanAccess and RequireLicense let
        /// everything through, LicenseMissing is false and no timer is started.
        /// </summary>
        public static readonly bool Enabled = true;
        /// <summary>
        /// Guards the device, token, message, email and clock fields, which the timer thread and
        /// callers' threads both touch.
        /// </summary>
        private static readonly object StateLock = new object();
        /// <summary>
        /// Post counts a reply as successful only when the status is 2xx and the body contains
        /// "ok": true anywhere, with any whitespace around the colon.
        /// </summary>
        private static readonly Regex OkTrue = new Regex("\"ok\"\\s*:\\s*true", RegexOptions.Compiled);

        /// <summary>Signed token: payload_b64.signature_b64, verified with ECDSA P-256.</summary>
        public sealed class LicenseToken
        {
            public string Key;
            public string Email;
            public string Plan;
            /// <summary>
            /// Compared with MachineId, so a token only works on the computer it was issued for.
            /// </summary>
            public string Machine;
            /// <summary>
            /// Unix seconds; IsValidAt still accepts a clock up to one day earlier than this.
            /// </summary>
            public long IssuedAt;
            /// <summary>
            /// Unix seconds; the token is unusable from this second on.
            /// </summary>
            public long ExpiresAt;
            /// <summary>
            /// Unix seconds; zero when the payload has no license_exp, which TrialDaysLeft treats
            /// as no known end.
            /// </summary>
            public long LicenseExpiresAt;

            /// <summary>Usable now: this machine, in the validity window, and the clock not turned back.</summary>
            internal bool IsValidNow()
            {
                return IsValidAt(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), true);
            }

            /// <summary>
            /// With checkClock false, only the machine and the validity window are tested;
            /// ApplyLicense uses this for a freshly received token and then resets _seenAt itself.
            /// </summary>
            internal bool IsValidAt(long now, bool checkClock)
            {
                // Example: IssuedAt 1,000,000 and ExpiresAt 1,086,400 accept any now from 913,601
                // to 1,086,399; with checkClock set, now must also exceed _seenAt minus 3600.
                return Machine == MachineId
                    && now < ExpiresAt
                    && now > IssuedAt - 86400
                    && (!checkClock || now > _seenAt - ClockToleranceSeconds);
            }

            public static string FormatUnixDate(long at)
            {
                // Day, English month abbreviation and year in local time, whatever the UI culture
                // is.
                return DateTimeOffset.FromUnixTimeSeconds(at).LocalDateTime.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Every sign-in call (the server answers plainly).</summary>
        public sealed class LicenseReply
        {
            public bool Ok;
            /// <summary>
            /// The server's "error" field, or one of "network", "server_error", "bad_reply" or
            /// "signed_out" set by this class.
            /// </summary>
            public string ErrorCode;
            public string ErrorMessage;
            /// <summary>
            /// Set only by ClaimKey, when the server says the email must be verified before sign-in
            /// completes.
            /// </summary>
            public string NextStep;
            /// <summary>
            /// Full response body; the entry points read extra fields from it with JsonGet.
            /// </summary>
            internal string RawBody;

            /// <summary>
            /// The same instance is returned for every success, so callers must not modify it.
            /// </summary>
            public static readonly LicenseReply Succeeded = new LicenseReply { Ok = true };
        }

        /// <summary>What the server knows about an access key before the
        /// customer creates their account.</summary>
        public sealed class KeyInfo
        {
            public string Key;
            public string EmailHint;
            public string Needs;
            /// <summary>
            /// JsonLong gives 0 when the server sends no days field.
            /// </summary>
            public long Days;
        }

        #region Inputs
        private static string _revitVersion;
        /// <summary>
        /// Cached by MachineId after the first computation.
        /// </summary>
        private static string _machineId;
        #endregion

        #region State
        /// <summary>
        /// Device id issued by the server at sign-in; non-null means signed in, and it is sent with
        /// activate, validate and logout.
        /// </summary>
        private static string _device;
        /// <summary>
        /// The raw token string as received, kept so SaveState can write it back unchanged.
        /// </summary>
        private static string _licenseData;
        private static HttpClient _http;
        private static Timer _timer;
        /// <summary>
        /// Parsed form of _licenseData; the two are always set or cleared together.
        /// </summary>
        private static LicenseToken _licenseToken;
        /// <summary>
        /// Seconds the clock may run behind _seenAt before the token is refused.
        /// </summary>
        private const long ClockToleranceSeconds = 3600;
        /// <summary>
        /// Minimum seconds between state writes requested by CurrentLicense.
        /// </summary>
        private const long RecheckSeconds = 600;
        /// <summary>
        /// Highest Unix time seen so far. It is saved as "seen", so turning the clock back past it,
        /// minus the tolerance, voids the token even after a restart.
        /// </summary>
        private static long _seenAt;
        /// <summary>
        /// Time of the last write that AdvanceSeenClock asked for.
        /// </summary>
        private static long _lastRecheckAt;
        private static string _email;
        private static string _message;
        /// <summary>
        /// Throttles CheckBeforeTool to one server round trip every 30 seconds.
        /// </summary>
        private static DateTime _lastToolCheck = DateTime.MinValue;

        /// <summary>Account on this computer. Null when nobody has signed in yet.</summary>
        public static string Email
        {
            get { return _email; }
            private set { _email = value; }
        }

        public static bool IsSignedIn => _device != null;

        /// <summary>
        /// Last server message explaining why there is no license, or null.
        /// </summary>
        public static string Message
        {
            get { return _message; }
            private set { _message = value; }
        }

        public static LicenseToken CurrentLicense
        {
            get
            {
                bool save;
                LicenseToken token;
                lock (StateLock)
                {
                    // Validity is tested before the clock is advanced, so this call's time is
                    // compared with the previous high mark.
                    token = _licenseToken != null && _licenseToken.IsValidNow() ? _licenseToken : null;
                    save = AdvanceSeenClock();
                }

                // Called outside the lock, because SaveState takes the lock itself and then does
                // file I/O.
                if (save) SaveState();
                return token;
            }
        }

        /// <summary>Moves the seen clock forward; true when the saved state is due for a write.</summary>
        private static bool AdvanceSeenClock()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // An equal or earlier time leaves the mark alone, so a clock set back never lowers it.
            if (now <= _seenAt) return false;
            _seenAt = now;
            // Example: with the last write at 1,000, a call at 1,500 moves the mark without
            // writing, and a call at 1,600 asks for a write.
            if (now - _lastRecheckAt < RecheckSeconds) return false;
            _lastRecheckAt = now;
            return true;
        }

        public static bool HasValidLicense => !Enabled || CurrentLicense != null;

        /// <summary>
        /// True when signed in but no usable token is held, for instance after expiry or a server
        /// refusal.
        /// </summary>
        public static bool LicenseMissing => Enabled && IsSignedIn && CurrentLicense == null;

        /// <summary>
        /// Checks in order. Upgrade-gate commands always pass. Commands LicenseGate counts as pro
        /// need a token whose plan IsTrialTier accepts. Any other command passes with any token, or
        /// when signed in and it is not a trial-type command.
        /// </summary>
        public static bool IsFeatureAllowed(Type commandType)
        {
            if (!Enabled || LicenseGate.IsUpgradeGateType(commandType)) return true;
            LicenseToken token = CurrentLicense;
            if (LicenseGate.IsProType(commandType)) return token != null && LicenseGate.IsTrialTier(token.Plan);
            return token != null || IsSignedIn && !LicenseGate.IsTrialType(commandType);
        }

        public static bool HasPlanAccess
        {
            get
            {
                LicenseToken token = CurrentLicense;
                // && binds tighter than ||, so the token test applies only when Enabled is true.
                return !Enabled || token != null && LicenseGate.IsTrialTier(token.Plan);
            }
        }

        public static int? TrialDaysLeft
        {
            get
            {
                LicenseToken token = CurrentLicense;
                // Only a trial plan with a known end gives a count; every other case returns null.
                if (token == null || !string.Equals(token.Plan, "trial", StringComparison.OrdinalIgnoreCase) || token.LicenseExpiresAt <= 0) return null;
                // Rounds up, so 1.2 days left shows 2; an end already passed gives zero or a
                // negative number.
                return (int)Math.Ceiling((token.LicenseExpiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 86400d);
            }
        }

        /// <summary>
        /// Parses the stored token text again instead of using _licenseToken, and throws only when
        /// no device is signed in.
        /// </summary>
        internal static void RequireLicense()
        {
            if (!Enabled) return;
            string data;
            lock (StateLock) data = _licenseData;
            LicenseToken token = ParseToken(data);
            if (token != null && token.IsValidNow()) return;
            bool signedIn;
            lock (StateLock) signedIn = _device != null;
            if (!signedIn) throw new UtilityException("TormeTia is not signed in on this computer: open TormeTia > Account.");
        }

        private static string LicenseFilePath => Path.Combine(StoragePaths.PanelDataFolder(), "license.txt");

        public static string MachineId
        {
            get
            {
                // Computed once per process and then served from the cache.
                if (_machineId != null) return _machineId;
                string guid = null;
                try
                {
                    // The 64-bit registry view is opened so a 32-bit process reads the same
                    // MachineGuid as a 64-bit one.
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey key = root.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                    {
                        guid = key?.GetValue("MachineGuid") as string;
                    }
                }
                catch { /* the machine name is used instead */ }

                if (string.IsNullOrEmpty(guid)) guid = Environment.MachineName;
                using (SHA256 sha = SHA256.Create())
                {
                    // Trimming and lower-casing make the hash independent of case and surrounding
                    // spaces; the result is always 64 lowercase hex characters.
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("tormetia:" + guid.Trim().ToLowerInvariant()));
                    var hex = new StringBuilder(64);
                    foreach (byte h in hash) hex.Append(h.ToString("x2", CultureInfo.InvariantCulture));
                    _machineId = hex.ToString();
                }

                return _machineId;
            }
        }
        #endregion

        #region Entry points (start, registration, activation, tool gate)
        /// <summary>
        /// Must run before any other entry point, since Post uses the HttpClient created here;
        /// errors are logged, not thrown.
        /// </summary>
        public static void Start(string revitVersion)
        {
            try
            {
                _revitVersion = revitVersion;
                // The 15-second timeout bounds every blocking Post.
                _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                LoadState();
                // The timer starts here only when a saved device exists; CompleteSignIn starts it
                // later otherwise.
                if (Enabled && _device != null) StartTimer();
            }
            catch (Exception ex) { Log.LogError(ex, "License.Start"); }
        }

        /// <summary>Background status check. Never opens a window.</summary>
        private static void StartTimer()
        {
            // A due time of 0 runs the first check at once on a pool thread; the null test keeps a
            // second sign-in from creating another timer.
            if (_timer == null) _timer = new Timer(_ => CheckNow(), null, 0, CheckPeriodMs);
        }

        public static LicenseReply Register(string name, string email, string password, string company, string role)
        {
            // Null company or role is sent as an empty string; JsonPairs turns any other null
            // value into "" too.
            return Post("register", JsonPairs("name", name, "email", email, "password", password, "company", company ?? "", "role", role ?? ""));
        }

        public static LicenseReply VerifyEmail(string email, string code)
        {
            return Post("verify", JsonPairs("email", email, "code", code));
        }

        public static LicenseReply ResendCode(string email, string purpose)
        {
            return Post("resend", JsonPairs("email", email, "purpose", purpose));
        }

        public static LicenseReply ForgotPassword(string email)
        {
            return Post("forgot", JsonPairs("email", email));
        }

        public static LicenseReply ResetPassword(string email, string code, string password)
        {
            return Post("reset", JsonPairs("email", email, "code", code, "password", password));
        }

        /// <summary>
        /// info is filled from the reply body only on success and stays null otherwise.
        /// </summary>
        public static LicenseReply GetKeyInfo(string key, out KeyInfo info)
        {
            info = null;
            LicenseReply reply = Post("key-info", JsonPairs("key", key));
            if (reply.Ok)
            {
                info = new KeyInfo
                {
                    Key = JsonGet(reply.RawBody, "key"),
                    EmailHint = JsonGet(reply.RawBody, "email_hint"),
                    Needs = JsonGet(reply.RawBody, "needs"),
                    Days = JsonLong(reply.RawBody, "days")
                };
            }

            return reply;
        }

        public static LicenseReply ClaimKey(string key, string email, string password)
        {
            LicenseReply reply = Post("claim", JsonPairs("key", key, "email", email ?? "", "password", password, "machine_id", MachineId, "machine_name", Environment.MachineName, "app_version", AppVersion, "revit", _revitVersion));
            // "next":"verify" means the email must be confirmed first; nothing is stored and the
            // caller gets NextStep "verify".
            if (reply.Ok && JsonGet(reply.RawBody, "next") == "verify") return new LicenseReply { Ok = true, NextStep = "verify" };
            return CompleteSignIn(reply, email);
        }

        public static LicenseReply SignIn(string email, string password)
        {
            return CompleteSignIn(Post("login", JsonPairs("email", email, "password", password, "machine_id", MachineId, "machine_name", Environment.MachineName, "app_version", AppVersion, "revit", _revitVersion)), email);
        }

        /// <summary>
        /// Shared ending of SignIn and ClaimKey. A successful reply without "device" counts as
        /// unverifiable. Otherwise the device is stored, the server's email is preferred over the
        /// typed one, any old token is cleared and the license from the same reply is applied.
        /// </summary>
        private static LicenseReply CompleteSignIn(LicenseReply reply, string email)
        {
            if (!reply.Ok) return reply;
            string device = JsonGet(reply.RawBody, "device");
            if (device == null) return BadReply();
            lock (StateLock)
            {
                _device = device;
                Email = JsonGet(reply.RawBody, "email") ?? email;
                _licenseData = null;
                _licenseToken = null;
                Message = null;
            }

            LicenseReply result = ApplyLicense(reply.RawBody);
            SaveState();
            Log.Info("Signed in as " + Email + (CurrentLicense != null ? " (" + CurrentLicense.Plan + ")." : ", no license yet."));
            if (Enabled) StartTimer();
            // ApplyLicense returns null on success or when no license was sent, and bad_reply for
            // an unverifiable token; the device stays stored in every one of these cases.
            return result ?? LicenseReply.Succeeded;
        }

        public static LicenseReply ActivateKey(string key)
        {
            if (_device == null) return new LicenseReply { ErrorCode = "signed_out", ErrorMessage = "Sign in first." };
            LicenseReply reply = Post("activate", JsonPairs("device", _device, "machine_id", MachineId, "key", key));
            if (!reply.Ok)
            {
                // The server no longer knows this device, so the local sign-in is dropped as well.
                if (reply.ErrorCode == "signed_out") ClearSignIn(reply.ErrorMessage);
                return reply;
            }

            LicenseReply result = ApplyLicense(reply.RawBody);
            SaveState();
            if (result == null) Log.Info("Access key activated for " + Email + ".");
            return result ?? LicenseReply.Succeeded;
        }

        public static LicenseReply SignOut()
        {
            if (_device != null)
            {
                LicenseReply reply = Post("logout", JsonPairs("device", _device));
                // Only a network failure keeps the local sign-in; any other server error still
                // signs out locally.
                if (!reply.Ok && reply.ErrorCode == "network") return reply;
            }

            ClearSignIn(null);
            Log.Info("Signed out on this computer.");
            return LicenseReply.Succeeded;
        }

        /// <summary>
        /// Email is kept, so the account name stays shown and is saved for the next sign-in.
        /// </summary>
        private static void ClearSignIn(string message)
        {
            lock (StateLock)
            {
                _device = null;
                _licenseData = null;
                _licenseToken = null;
                Message = message;
            }

            SaveState();
        }

        /// <summary>Bounded pre-run check for pro tools, at most every 30 seconds.</summary>
        public static void CheckBeforeTool()
        {
            try
            {
                if (!Enabled || _device == null) return;
                LicenseToken token = CurrentLicense;
                // Only pro-tier plans are rechecked here, and at most once every 30 seconds.
                if (token == null || !LicenseGate.IsProTier(token.Plan) || DateTime.UtcNow - _lastToolCheck < TimeSpan.FromSeconds(30)) return;
                _lastToolCheck = DateTime.UtcNow;
                // Waits at most 3 seconds; on timeout the check keeps running in the background
                // and the cached token stays in use.
                if (!Task.Run(() => CheckNow()).Wait(3000))
                {
                    Log.Info("License check before the tool: no answer in 3 s, the stored license is used.");
                }
            }
            catch (Exception ex) { Log.LogError(ex, "License.CheckBeforeTool"); }
        }

        private static void CheckNow()
        {
            try
            {
                // Reads the device once, so a sign-out during the call does not change what is
                // posted.
                string device = _device;
                if (device == null) return;
                LicenseReply reply = Post("validate", JsonPairs("device", device, "machine_id", MachineId, "app_version", AppVersion, "revit", _revitVersion));
                if (reply.Ok)
                {
                    ApplyLicense(reply.RawBody);
                    SaveState();
                }
                else if (reply.ErrorCode == "signed_out")
                {
                    Log.Warn("Signed out by the server.");
                    ClearSignIn(reply.ErrorMessage);
                }
                else if (reply.ErrorCode != "network" && reply.ErrorCode != "server_error" && reply.ErrorCode != "not_configured" && reply.ErrorCode != "rate_limited")
                {
                    Log.Warn("License refused: " + reply.ErrorCode);
                    lock (StateLock)
                    {
                        _licenseData = null;
                        _licenseToken = null;
                        Message = reply.ErrorMessage;
                    }

                    SaveState();
                }
            }
            catch (Exception ex) { Log.LogError(ex, "License.Check"); }
        }
        #endregion

        #region Server access
        /// <summary>
        /// Blocks on the async calls and never throws: any exception, timeouts included, becomes a
        /// reply with ErrorCode "network".
        /// </summary>
        private static LicenseReply Post(string action, string json)
        {
            try
            {
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = _http.PostAsync(LicenseApi + action, content).GetAwaiter().GetResult())
                {
                    string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // A 2xx status without "ok": true in the body still counts as a failure.
                    bool ok = response.IsSuccessStatusCode && OkTrue.IsMatch(body);
                    return new LicenseReply
                    {
                        Ok = ok,
                        RawBody = body,
                        ErrorCode = ok ? null : JsonGet(body, "error") ?? "server_error",
                        ErrorMessage = ok ? null : JsonGet(body, "message") ?? "The server answered " + ((int)response.StatusCode).ToString() + ". Try again later, or write to support@licensing.example."
                    };
                }
            }
            catch (Exception ex)
            {
                Log.Warn("License server not reached (" + action + "): " + ex.Message);
                return new LicenseReply { ErrorCode = "network", ErrorMessage = "Could not reach the TormeTia server. Check the internet connection (or the firewall / proxy) and try again." };
            }
        }
        #endregion

        #region The answers (token, key)
        /// <summary>
        /// Returns null both on success and when the reply carries no license, so callers tell
        /// these apart through CurrentLicense; a missing license clears the token and keeps the
        /// server's message.
        /// </summary>
        private static LicenseReply ApplyLicense(string body)
        {
            string data = JsonGet(body, "license");
            if (data == null)
            {
                lock (StateLock)
                {
                    _licenseData = null;
                    _licenseToken = null;
                    Message = JsonGet(body, "message");
                }

                return null;
            }

            LicenseToken token = ParseToken(data);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A token that fails the signature, version, machine or window test leaves the
            // previous token in place and returns bad_reply.
            if (token == null || !token.IsValidAt(now, false)) return BadReply();
            lock (StateLock)
            {
                _licenseData = data;
                _licenseToken = token;
                Message = null;
                // Resets both clock marks to now, so the new token passes the clock test and
                // CurrentLicense requests no write for the next 600 seconds.
                _seenAt = now;
                _lastRecheckAt = now;
            }

            return null;
        }

        private static LicenseReply BadReply()
        {
            return new LicenseReply { ErrorCode = "bad_reply", ErrorMessage = "The server's answer could not be verified. Update TormeTia, or write to support@licensing.example." };
        }

        /// <summary>
        /// Expects a base64url payload, a dot and a base64url signature. The signature is checked
        /// over the ASCII payload text itself, in the r||s form VerifyData takes by default, before
        /// the payload is decoded. Any exception gives null.
        /// </summary>
        private static LicenseToken ParseToken(string data)
        {
            try
            {
                string[] parts = (data ?? "").Split('.');
                if (parts.Length != 2) return null;
                var parameters = new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = Base64UrlDecode(PublicKeyX), Y = Base64UrlDecode(PublicKeyY) }
                };
                using (ECDsa ecdsa = ECDsa.Create(parameters))
                {
                    if (!ecdsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), Base64UrlDecode(parts[1]), HashAlgorithmName.SHA256)) return null;
                }

                string payload = Encoding.UTF8.GetString(Base64UrlDecode(parts[0]));
                // Any other version, or a missing "v" (which JsonLong reads as 0), is rejected.
                if (JsonLong(payload, "v") != 2) return null;
                return new LicenseToken
                {
                    Key = JsonGet(payload, "key"),
                    Email = JsonGet(payload, "email") ?? "",
                    Plan = JsonGet(payload, "plan") ?? "",
                    Machine = JsonGet(payload, "machine"),
                    IssuedAt = JsonLong(payload, "iat"),
                    ExpiresAt = JsonLong(payload, "exp"),
                    LicenseExpiresAt = JsonLong(payload, "license_exp")
                };
            }
            catch (Exception ex)
            {
                Log.Warn("License token not readable: " + ex.Message);
                return null;
            }
        }
        #endregion

        #region Saved state
        /// <summary>
        /// Reads key=value lines, then lets the decrypted "data" blob's lines override them. When
        /// the blob cannot be decrypted, device and license are dropped so the user must sign in
        /// again, but the email stays.
        /// </summary>
        private static void LoadState()
        {
            try
            {
                if (!File.Exists(LicenseFilePath)) return;
                var values = new Dictionary<string, string>();
                foreach (var line in File.ReadAllLines(LicenseFilePath))
                {
                    var i = line.IndexOf('=');
                    // Lines starting with # are skipped, and each line is split at its first '='.
                    if (i > 0 && !line.StartsWith("#")) values[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
                string blob;
                if (values.TryGetValue("data", out blob) && blob.Length > 0)
                {
                    var inner = Unprotect(blob);
                    if (inner == null) Log.Warn("license.txt was written for another Windows user or computer: sign in again.");
                    foreach (var line in (inner ?? "").Split('\n'))
                    {
                        var i = line.IndexOf('=');
                        if (i > 0) values[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                    }

                    if (inner == null)
                    {
                        values.Remove("device");
                        values.Remove("license");
                    }
                }
                Email = (values.TryGetValue("email", out blob) && blob.Length > 0) ? blob : null;
                // A value that does not parse sets _seenAt to 0, because TryParse writes its out
                // argument either way.
                if (values.TryGetValue("seen", out blob)) long.TryParse(blob, NumberStyles.Integer, CultureInfo.InvariantCulture, out _seenAt);
                // Matching the two marks means no write is requested until 600 seconds after the
                // saved time.
                _lastRecheckAt = _seenAt;
                _device = (values.TryGetValue("device", out blob) && blob.Length > 0) ? blob : null;
                if (_device != null && values.TryGetValue("license", out blob) && blob.Length > 0)
                {
                    LicenseToken token = ParseToken(blob);
                    // The token is kept only when its email matches the stored account, ignoring
                    // case; its validity is tested later by CurrentLicense.
                    if (token != null && string.Equals(token.Email, Email, StringComparison.OrdinalIgnoreCase))
                    {
                        _licenseData = blob;
                        _licenseToken = token;
                    }
                }
            }
            catch (Exception ex) { Log.LogError(ex, "License.Load"); }
        }

        /// <summary>license.txt keeps the account at the top level; device, token
        /// and seen clock are protected with DPAPI CurrentUser.</summary>
        private static void SaveState()
        {
            try
            {
                string email, device, license;
                long seen;
                // Values are copied under the lock and written outside it.
                lock (StateLock)
                {
                    email = Email;
                    device = _device;
                    license = _licenseData;
                    seen = _seenAt;
                }
                Directory.CreateDirectory(StoragePaths.PanelDataFolder());
                // A null device or license is written as an empty value, which LoadState reads
                // back as absent.
                var inner = "device=" + device + "\nlicense=" + license + "\nseen=" + seen.ToString(CultureInfo.InvariantCulture);
                // The whole file is rewritten each time, and the email stays readable as plain
                // text.
                File.WriteAllText(LicenseFilePath, "# TormeTia sign-in on this computer (encrypted for this Windows user). Use Account > Sign out in TormeTia to move to another computer.\r\nemail=" + email + "\r\ndata=" + Protect(inner) + "\r\n");
            }
            catch (Exception ex) { Log.LogError(ex, "License.Save"); }
        }
        #endregion

        #region DPAPI CurrentUser
        private static string Protect(string text)
        {
            byte[] p = Dpapi(Encoding.UTF8.GetBytes(text), true);
            // A failed encryption yields "", so the data line is empty and LoadState skips it.
            return p == null ? "" : Convert.ToBase64String(p);
        }

        private static string Unprotect(string b64)
        {
            // Bad base64 and failed decryption both give null, which LoadState reports as a file
            // from another user or computer.
            try { var p = Dpapi(Convert.FromBase64String(b64), false); return p == null ? null : Encoding.UTF8.GetString(p); }
            catch (FormatException) { return null; }
        }

        /// <summary>CryptProtectData/CryptUnprotectData, CurrentUser.</summary>
        private static byte[] Dpapi(byte[] data, bool protect)
        {
            // The entropy ties each blob to MachineId as well as to the Windows user.
            var entropy = Encoding.UTF8.GetBytes("tormetia-license:" + MachineId);
            // Pinned so the garbage collector cannot move the arrays while native code reads them.
            var hData = GCHandle.Alloc(data, GCHandleType.Pinned);
            var hEntropy = GCHandle.Alloc(entropy, GCHandleType.Pinned);
            try
            {
                var din = new DataBlob { Size = data.Length, Data = hData.AddrOfPinnedObject() };
                var ein = new DataBlob { Size = entropy.Length, Data = hEntropy.AddrOfPinnedObject() };
                var dout = new DataBlob();
                bool ok = protect
                    ? CryptProtectData(ref din, "TormeTia", ref ein, IntPtr.Zero, IntPtr.Zero, 1, ref dout)
                    : CryptUnprotectData(ref din, IntPtr.Zero, ref ein, IntPtr.Zero, IntPtr.Zero, 1, ref dout);
                if (!ok || dout.Data == IntPtr.Zero) return null;
                // The output buffer is allocated by Windows and must be freed with LocalFree after
                // it is copied.
                try { var r = new byte[dout.Size]; Marshal.Copy(dout.Data, r, 0, dout.Size); return r; }
                finally { LocalFree(dout.Data); }
            }
            finally { hData.Free(); hEntropy.Free(); }
        }

        /// <summary>
        /// Mirrors the Windows DATA_BLOB layout: a byte count followed by a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DataBlob
        {
            public int Size;
            public IntPtr Data;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(ref DataBlob pDataIn, string szDataDescr, ref DataBlob pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DataBlob pDataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(ref DataBlob pDataIn, IntPtr ppszDataDescr, ref DataBlob pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DataBlob pDataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);
        #endregion

        #region JSON and cryptography
        /// <summary>
        /// Sent with sign-in and validation; empty when the assembly has no version.
        /// </summary>
        private static string AppVersion => typeof(License).Assembly.GetName().Version?.ToString() ?? "";

        /// <summary>Reads a single flat field of the server's JSON.</summary>
        private static string JsonGet(string json, string field)
        {
            if (json == null) return null;
            Match m = Regex.Match(json, "\"" + field + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? LicenseChecker.UnescapeJson(m.Groups[1].Value) : null;
        }

        private static long JsonLong(string json, string field)
        {
            // Only unsigned digit runs match, and a missing field gives 0.
            Match m = Regex.Match(json, "\"" + field + "\"\\s*:\\s*(\\d+)");
            return m.Success ? long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>
        /// Arguments alternate name and value, and a trailing odd name is ignored; for example,
        /// ("email","x","code",null) gives {"email":"x","code":""}.
        /// </summary>
        private static string JsonPairs(params string[] pairs)
        {
            var b = new StringBuilder("{");
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                if (i > 0) b.Append(',');
                b.Append(JsonString(pairs[i])).Append(':').Append(JsonString(pairs[i + 1] ?? ""));
            }

            return b.Append('}').ToString();
        }

        private static string JsonString(string value)
        {
            var b = new StringBuilder("\"");
            foreach (var c in value)
            {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else b.Append(c);
            }

            return b.Append('"').ToString();
        }

        /// <summary>
        /// Converts base64url to standard base64 and pads to a multiple of four; for example, a
        /// 43-character key gets one "=".
        /// </summary>
        private static byte[] Base64UrlDecode(string value)
        {
            var s = value.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + ((4 - s.Length % 4) % 4), '='));
        }
        #endregion
    }
}
