using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using QuateRix.Protocol;

namespace QuateRix.Mcp
{
    /// <summary>
    /// MCP over HTTP for an always-on background instance. The AI connects to a
    /// URL that carries an unguessable key (.../&lt;key&gt;/mcp, or .../mcp with the
    /// key in an Authorization bearer header). Tools that stay on this computer
    /// are refused over the link, and each picture asks the user first. After two
    /// hours without a call the link stops.
    /// </summary>
    internal static class Remote
    {
        public static bool On;
        private static DateTime _last = DateTime.UtcNow;
        private static readonly TimeSpan Idle = TimeSpan.FromHours(2);
        private static bool _allowAll;

        /// <summary>
        /// The largest accepted request body is 10 MiB, which is 10,485,760 bytes.
        /// </summary>
        private const long MaxBody = 10L * 1024 * 1024;

        private const uint MB_YESNOCANCEL = 0x00000003;
        private const uint MB_YESNO = 0x00000004;
        private const uint MB_ICONQUESTION = 0x00000020;
        private const uint MB_SETFOREGROUND = 0x00010000;
        private const uint MB_TOPMOST = 0x00040000;
        private const int IDCANCEL = 2;
        private const int IDYES = 6;

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);

        // Tools whose answer is a picture of the model or the scan.
        private static readonly string[] PictureTools = { "scan_section", "model_view", "photo_view" };

        // Tools that work on this computer's files and project and stay off the link.
        private static readonly string[] LocalTools = { "export_points", "project_log", "write_report", "project_plan", "next_step", "qa_check", "reference_model", "import_photo_stations" };

        // Local tools, and every tool whose description says it changes the model.
        private static bool LocalOnly(string tool)
        {
            // The description is searched for "changes the model", so a tool becomes local-only
            // when its description text contains that phrase.
            return LocalTools.Contains(tool) ||
                   ToolCatalog.All.Any(t => t.Name == tool &&
                       t.Description.IndexOf("changes the model", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Null when the tool may run; otherwise the reason it may not. Over the
        /// link, a picture is sent only when the user says yes at a Windows prompt
        /// (Cancel, once confirmed, sends every picture until the link stops).
        /// </summary>
        public static string AllowPicture(string tool)
        {
            // This local-only check covers every tool and not just pictures, even though the
            // method is named AllowPicture.
            if (On && LocalOnly(tool))
                return tool + " (test) only works for an AI on this computer, not over the internet link.";
            if (!On || _allowAll || !PictureTools.Contains(tool))
                return null;
            var answer = MessageBoxW(IntPtr.Zero,
                "An AI on the internet asks for a picture of your model or scan (" + tool + ").\n\n" +
                "Yes: send this picture.\nNo: refuse it.\nCancel: send every picture until the internet link stops.",
                "QuateRix: picture asked",
                MB_YESNOCANCEL | MB_ICONQUESTION | MB_SETFOREGROUND | MB_TOPMOST);
            if (answer == IDCANCEL && MessageBoxW(IntPtr.Zero,
                    "Send every picture until the internet link stops?",
                    "QuateRix: picture asked",
                    MB_YESNO | MB_ICONQUESTION | MB_SETFOREGROUND | MB_TOPMOST) == IDYES)
            {
                // Cancel lasts for the life of this process, because _allowAll is never reset.
                _allowAll = true;
                return null;
            }
            if (answer == IDYES)
                return null;
            Program.Note("picture refused by the user: " + tool);
            return "The user refused this picture. Ask them, or use the numbers of scan_section without a picture.";
        }

        public static int Serve(int port, string key)
        {
            // A key shorter than 16 characters ends the server with exit code 2 before it listens.
            if (string.IsNullOrEmpty(key) || key.Length < 16)
            {
                Program.Note("a key of 16 characters or more is needed");
                return 2;
            }
            On = true;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Program.Note("HTTP on port " + port);
            new Thread(() =>
            {
                while (true)
                {
                    // The idle check runs once a minute, so the link stops between 2 hours and 2
                    // hours 1 minute after the last keyed request.
                    Thread.Sleep(60000);
                    if (DateTime.UtcNow - _last > Idle)
                    {
                        Program.Note("2 hours without a call: the internet link stops");
                        Environment.Exit(0);
                    }
                }
            })
            { IsBackground = true }.Start();
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (HttpListenerException) { break; }
                try { Answer(ctx, key); }
                catch (Exception e)
                {
                    Program.Note("http: " + e.Message);
                    // Abort drops the connection instead of sending a partial answer; any error
                    // from the abort itself is ignored.
                    try { ctx.Response.Abort(); } catch { }
                }
            }
            return 0;
        }

        private static void Answer(HttpListenerContext ctx, string key)
        {
            var req = ctx.Request;
            var resp = ctx.Response;
            var path = req.Url.AbsolutePath.TrimEnd('/');
            // The two ways to carry the key: "/<key>/mcp" in the URL itself (for a
            // client that only takes a URL) or ".../mcp" with a bearer Authorization header.
            var keyed = path == "/" + key + "/mcp" || path == "/" + key ||
                        (path == "/mcp" && string.Equals(req.Headers["Authorization"],
                            "Bearer " + key, StringComparison.Ordinal));
            if (!keyed)
            {
                // Requests without the key get 404 and not 401, so nothing shows that an endpoint
                // is there.
                resp.StatusCode = 404;
                resp.Close();
                return;
            }
            // Only keyed requests reset the idle timer, including the GET and DELETE requests that
            // are refused below.
            _last = DateTime.UtcNow;
            if (req.HttpMethod == "GET")
            {
                // This server streams nothing, so a GET for an event stream is refused with 405.
                resp.StatusCode = 405;
                resp.AddHeader("Allow", "POST, DELETE");
                resp.Close();
                return;
            }
            if (req.HttpMethod == "DELETE")
            {
                // DELETE ends a session in Streamable HTTP; no session state is kept here, so it
                // is simply acknowledged.
                resp.StatusCode = 200;
                resp.Close();
                return;
            }
            if (req.HttpMethod != "POST")
            {
                resp.StatusCode = 405;
                resp.Close();
                return;
            }
            // A declared length over the limit is refused at once; the read loop below also
            // catches bodies with no declared length or a wrong one.
            if (req.ContentLength64 > MaxBody)
            {
                resp.StatusCode = 413;
                resp.Close();
                return;
            }
            var received = new MemoryStream();
            var buffer = new byte[65536];
            int n;
            while ((n = req.InputStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                received.Write(buffer, 0, n);
                if (received.Length > MaxBody)
                {
                    resp.StatusCode = 413;
                    resp.Close();
                    return;
                }
            }
            // A body that is not valid JSON makes Handle throw; Serve then logs the error and
            // aborts the connection.
            var message = Encoding.UTF8.GetString(received.ToArray());
            var answer = Program.Handle(message);
            if (answer == null)
            {
                // 202 with no body answers a message made only of notifications.
                resp.StatusCode = 202;
                resp.Close();
                return;
            }
            var body = Encoding.UTF8.GetBytes(answer);
            resp.StatusCode = 200;
            resp.ContentType = "application/json";
            // A new session id is issued whenever the body contains "initialize" as a quoted
            // string, even inside other text.
            if (message.Contains("\"initialize\""))
                resp.AddHeader("Mcp-Session-Id", Guid.NewGuid().ToString("N"));
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body, 0, body.Length);
            resp.Close();
        }
    }
}
