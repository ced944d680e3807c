/*
 * Runs the MCP server. Main picks a mode from its arguments: self-test, version, HTTP, or
 * setup/config. With none of these it reads JSON-RPC messages from stdin one line at a time and
 * writes each answer as one line to stdout. Handle parses a message, splits batches, and answers
 * initialize, ping, tools/list, prompts/list, prompts/get and tools/call, returning null for
 * notifications. CallTool turns the MCP arguments into a PipeRequest and answers "playbook"
 * locally. It asks Remote.AllowPicture before relaying any other tool through Bridge.Call. Every
 * answer is built by Result, Error or ToolResult on top of Write, and diagnostics go to stderr
 * through Note so stdout carries only protocol messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using QuateRix.Protocol;

namespace QuateRix.Mcp
{
    /// <summary>
    /// AI plugin for Revit: the model's MCP server. It answers over stdio and
    /// relays every Revit command to the QuateRix add-in inside Revit over a local
    /// pipe. Run with "--selftest" to check the link by itself.
    /// </summary>
    public static class Program
    {
        public static readonly string Version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "?";
        // Sent once, when the AI client connects. The tool list already teaches
        // tool names and one-line descriptions; this carries what those cannot:
        // the actual workflows and the conventions, written once rather than
        // repeated in every description.
        private const string Instructions =
@"QuateRix links an AI to Autodesk Revit (point clouds, 360 photos, the model). Start with 'status'. Lengths are millimetres in the model's internal frame. Reading: scan_section for exact positions and sizes, measure for fitted numbers (circle, profile, extent), model_view for the 3D context, photo_view to see what an object is. Pictures cost time: look only where the numbers do not decide. Say when something is hidden or a guess. Making (make_object, test; only when the user asks for an object): 1) Area: 'in this view' = inside the active 3D view's section box (status). 2) What it is: photo_view (project 360 photos) and any picture the user gives: name the object and list its parts; photos never give sizes. 3) Sizes: every size and position from measure / scan_section on the point cloud. 4) Unseen parts (top, back, behind clutter): estimate them from the photos and the measured parts, add 'est', and tell the user. 5) Detail by the LOD the user asks (200, 300 default, 350 with connectors, 400 with small parts and materials) and the materials they name. Shapes: Revit forms only (box, cyl, rev, ext, side, blend, sweep, arcs with @), no mesh; curved shapes as several forms with arcs. 6) Pipes: make_pipe (real Revit pipes, insulation, elbows / tees); walls: make_wall; floors: make_floor; roofs, columns, beams, ducts, trays, doors, windows: not make_object; tell the user which TormeTia tool makes them; carved / moulded details (cornices, balusters, rosettes, reliefs): analyze_ornament, then make_ornament. 7) After make_object read its fitCheck, fix parts that are off, and report what fits and what is estimated. 8) No holes: everything you make is a closed volume; close unseen faces flat at their measured planes ('est'); a make_mesh answer with openEdges > 0 must be closed and made again. Whole rooms, storeys or buildings ('model this', 'do the project'): work as QuateRix's team, run by QuateRix itself: call next_step first and always do what it says. It keeps the plan (project_plan), gives each stage to its role with that role's playbook, and closes a stage only when its tasks are reported done (project_plan action=update with numbers), qa_check passes (the BIM gate: problems become issues for their roles) and, at the stops, the user said go on. Never skip a stage or a stop.";

        /// <summary>
        /// When not null, Bridge.Call sends every request straight to this pipe name.
        /// </summary>
        internal static string PipeOverride;

        [STAThread]
        public static int Main(string[] args)
        {
            // Health-check mode: verify Revit answers.
            if (args.Length >= 1 && args[0] == "--selftest")
                return SelfTest.Run(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "QuateRix-selftest"));
            if (args.Length >= 1 && (args[0] == "--version" || args[0] == "-v"))
            {
                Console.WriteLine("QuateRix.Mcp " + Version);
                return 0;
            }
            // Internet link: MCP over HTTP for an always-on background instance.
            if (args.Length >= 3 && args[0] == "--http" && int.TryParse(args[1], out var port))
                return Remote.Serve(port, args[2]);
            // Both flags go to Setup.Run with the second argument; the boolean says which flag was
            // given.
            if (args.Length >= 2 && (args[0] == "--setup" || args[0] == "--config"))
                return Setup.Run(args[1], args[0] == "--config");

            var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            // UTF8Encoding(false) writes no byte-order mark ahead of the first message. AutoFlush
            // sends each answer at once, and "\n" ends every message with a single line feed on
            // any platform.
            var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
                { AutoFlush = true, NewLine = "\n" };
            Note("QuateRix.Mcp " + Version + " started");
            string line;
            // The loop ends only when stdin closes; the process then exits with 0.
            while ((line = stdin.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                string response;
                // An exception that escapes Handle, for example invalid JSON thrown by
                // JsonDocument.Parse, is logged and no answer is written; the next line is still
                // read.
                try { response = Handle(line); }
                catch (Exception e) { Note("error: " + e); response = null; }
                // Null means nothing is owed: a notification, or a batch made only of
                // notifications.
                if (response != null) stdout.WriteLine(response);
            }
            return 0;
        }

        /// <summary>
        /// A message may be one JSON request (answered as an object) or a batch
        /// (an array of requests, answered with an array of the answers that are
        /// owed).
        /// </summary>
        public static string Handle(string line)
        {
            using var doc = JsonDocument.Parse(line);
            var msg = doc.RootElement;
            if (msg.ValueKind == JsonValueKind.Array)
            {
                // Each element is turned back into text and handled recursively, and null answers
                // are dropped. A batch of one request and one notification therefore yields an
                // array with one answer.
                var answers = msg.EnumerateArray().Select(e => Handle(e.GetRawText()))
                    .Where(a => a != null).ToList();
                // A batch that owes no answer produces no output at all, not an empty array.
                return answers.Count == 0 ? null : "[" + string.Join(",", answers) + "]";
            }
            // A message with an id but no method reaches the default case and gets "Method not
            // found".
            var method = msg.TryGetProperty("method", out var m) ? m.GetString() : null;
            // Notifications (no id) get no answer.
            if (!msg.TryGetProperty("id", out var id)) return null;
            // Missing params leave an undefined element. initialize checks ValueKind before
            // reading it, but GetProperty in prompts/get and tools/call then throws, and the catch
            // below turns that into a -32603 error.
            var p = msg.TryGetProperty("params", out var pr) ? pr : default;

            try
            {
                switch (method)
                {
                    case "initialize":
                        // The client's protocolVersion is echoed back; only when it is absent is
                        // the fixed default sent.
                        var version = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("protocolVersion", out var v)
                            ? v.GetString() : "2025-06-18";
                        return Result(id, w =>
                        {
                            w.WriteString("protocolVersion", version);
                            // Empty "tools" and "prompts" objects declare those capabilities
                            // without options.
                            w.WriteStartObject("capabilities");
                            w.WriteStartObject("tools"); w.WriteEndObject();
                            w.WriteStartObject("prompts"); w.WriteEndObject();
                            w.WriteEndObject();
                            w.WriteStartObject("serverInfo");
                            w.WriteString("name", "quaterix"); w.WriteString("version", Version);
                            w.WriteEndObject();
                            // The workflow instructions travel once, here, not with each tool.
                            w.WriteString("instructions", Instructions);
                        });
                    case "ping":
                        return Result(id, _ => { });
                    case "tools/list":
                        return Result(id, w =>
                        {
                            w.WriteStartArray("tools");
                            foreach (var t in ToolCatalog.All)
                            {
                                w.WriteStartObject();
                                w.WriteString("name", t.Name);
                                w.WriteString("description", t.Description);
                                w.WritePropertyName("inputSchema");
                                // Written raw, so each catalog schema must already be valid JSON
                                // text.
                                w.WriteRawValue(t.Schema);
                                w.WriteEndObject();
                            }
                            w.WriteEndArray();
                        });
                    case "prompts/list":
                        return Result(id, w =>
                        {
                            w.WriteStartArray("prompts");
                            foreach (var role in Playbook.Roles)
                            {
                                w.WriteStartObject();
                                // Prompt names are the role with a "team-" prefix; prompts/get
                                // strips it, and a name without the prefix is taken as the role
                                // itself.
                                w.WriteString("name", "team-" + role);
                                w.WriteString("description", Playbook.Title(role));
                                w.WriteEndObject();
                            }
                            w.WriteEndArray();
                        });
                    case "prompts/get":
                        var pname = p.GetProperty("name").GetString() ?? "";
                        var role = pname.StartsWith("team-") ? pname.Substring(5) : pname;
                        // Any exception from here on is answered as a -32603 error, not as a tool
                        // error.
                        var body = Playbook.Get(role);
                        return Result(id, w =>
                        {
                            w.WriteString("description", Playbook.Title(role));
                            w.WriteStartArray("messages");
                            w.WriteStartObject();
                            w.WriteString("role", "user");
                            w.WriteStartObject("content");
                            w.WriteString("type", "text");
                            w.WriteString("text", body);
                            w.WriteEndObject();
                            w.WriteEndObject();
                            w.WriteEndArray();
                        });
                    case "tools/call":
                        return CallTool(id, p);
                    default:
                        // -32601 and -32603 are JSON-RPC's codes for "method not found" and
                        // "internal error".
                        return Error(id, -32601, "Method not found: " + method);
                }
            }
            catch (Exception e)
            {
                return Error(id, -32603, e.Message);
            }
        }

        private static string CallTool(JsonElement id, JsonElement p)
        {
            // A missing "name" throws here, and Handle answers that with -32603.
            var name = p.GetProperty("name").GetString();
            var req = new PipeRequest { Tool = name };
            // Arguments are flattened to strings through AsText; "arguments" that is not an object
            // is ignored.
            if (p.TryGetProperty("arguments", out var args) && args.ValueKind == JsonValueKind.Object)
                foreach (var prop in args.EnumerateObject())
                    req.Args[prop.Name] = AsText(prop.Value);
            // An unknown tool is answered as a tool result with isError true, not as a JSON-RPC
            // error, so the model reads the message.
            if (!ToolCatalog.All.Any(t => t.Name == name))
                return ToolResult(id, null, "Unknown tool: " + name);
            // 'playbook' is answered here, not in Revit: the instructions never
            // touch the model, so reading them reopens nothing.
            if (name == "playbook")
            {
                // An ArgumentException from Playbook.Get becomes tool error text.
                try { return ToolResult(id, new PipeResponse { Ok = true, Text = Playbook.Get(req.Get("role")) }, null); }
                catch (ArgumentException e) { return ToolResult(id, null, e.Message); }
            }
            // Over the internet link, local-only tools are refused and pictures
            // need the user's consent.
            var refusal = Remote.AllowPicture(name);
            // A non-null refusal comes back as tool error text; over the HTTP link this call may
            // first wait on a prompt to the user.
            if (refusal != null) return ToolResult(id, null, refusal);
            PipeResponse response;
            // Failures in finding or calling Revit, such as no session or a timeout, reach the
            // model as error text.
            try { response = Bridge.Call(req); }
            catch (Exception e) { return ToolResult(id, null, e.Message); }
            // A failed response still passes its text and images to ToolResult; a missing Error is
            // replaced by a fixed message.
            return ToolResult(id, response, response.Ok ? null : response.Error ?? "The add-in gave no answer.");
        }

        /// <summary>
        /// Uses stderr so that stdout holds only JSON-RPC lines.
        /// </summary>
        internal static void Note(string s) => Console.Error.WriteLine("[QuateRix] " + s);

        /// <summary>MCP arguments are usually strings; numbers, lists and points are flattened to text the add-in parses.</summary>
        private static string AsText(JsonElement v)
        {
            // Numbers and objects keep their raw JSON text, so 2.50 stays "2.50". Arrays join with
            // commas, recursively: [1200, 300, 0] becomes "1200,300,0" and [[1,2],[3,4]] becomes
            // "1,2,3,4". JSON null stores null in Args.
            switch (v.ValueKind)
            {
                case JsonValueKind.String: return v.GetString();
                case JsonValueKind.True: return "true";
                case JsonValueKind.False: return "false";
                case JsonValueKind.Null: return null;
                case JsonValueKind.Array: return string.Join(",", v.EnumerateArray().Select(AsText));
                default: return v.GetRawText();
            }
        }

        /// <summary>
        /// The content lists error text first, then the response text, then images; isError is true
        /// only when error is non-null.
        /// </summary>
        private static string ToolResult(JsonElement id, PipeResponse r, string error) => Result(id, w =>
        {
            w.WriteStartArray("content");
            if (error != null) Text(w, error);
            if (r?.Text != null) Text(w, r.Text);
            // A null response, or one without Images, adds no image entries.
            foreach (var img in r?.Images ?? new List<PipeImage>())
            {
                w.WriteStartObject();
                w.WriteString("type", "image");
                w.WriteString("data", img.Base64);
                w.WriteString("mimeType", img.Mime);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteBoolean("isError", error != null);
        });

        private static void Text(Utf8JsonWriter w, string text)
        {
            w.WriteStartObject();
            w.WriteString("type", "text");
            w.WriteString("text", text);
            w.WriteEndObject();
        }

        private static string Result(JsonElement id, Action<Utf8JsonWriter> body) => Write(w =>
        {
            w.WriteString("jsonrpc", "2.0");
            w.WritePropertyName("id");
            // The id is copied back exactly as received, number or string.
            id.WriteTo(w);
            w.WriteStartObject("result");
            body(w);
            w.WriteEndObject();
        });

        private static string Error(JsonElement id, int code, string message) => Write(w =>
        {
            w.WriteString("jsonrpc", "2.0");
            w.WritePropertyName("id");
            id.WriteTo(w);
            w.WriteStartObject("error");
            w.WriteNumber("code", code);
            w.WriteString("message", message);
            w.WriteEndObject();
        });

        private static string Write(Action<Utf8JsonWriter> body)
        {
            using var ms = new MemoryStream();
            // Relaxed escaping leaves non-ASCII letters and characters such as < and & unescaped,
            // so text stays readable while the output remains valid JSON.
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                w.WriteStartObject();
                body(w);
                w.WriteEndObject();
            }
            // ToArray runs after the writer's using block has disposed it, which flushes the
            // writer; reading any earlier could miss the end of the JSON.
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }
}
