/*
 * Keeps a per-model folder under My Documents that holds a JSON-lines journal and HTML reports.
 * GetLogFolder derives the folder from the document title and creates it. AppendLogEntry and
 * HandleJournal write and read log.jsonl in that folder. WriteReport turns a markdown subset into
 * HTML through Markdown and Inline, embeds pictures from ModelViewPicture.RenderModelView as
 * base64 data URIs, and saves the page beside the journal. Replies are JSON text built with
 * JsonWriter and wrapped by ToolDispatcher.TextResponse.
 */
using Autodesk.Revit.DB;
using QuateRix.Protocol;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Bridge
{
    /// <summary>Project journal and reports, kept in a per-model folder under My Documents.</summary>
    static class JournalHelper
    {
        /// <summary>
        /// Builds the folder path from the title, or "model" when the title is null, by splitting
        /// on invalid file name characters and joining the pieces, which drops them. On Windows
        /// "A/B:C" becomes "ABC". CreateDirectory does nothing when the folder exists, so every
        /// call can run it.
        /// </summary>
        internal static string GetLogFolder(Document d)
        {
            string n = string.Concat((d.Title ?? "model").Split(System.IO.Path.GetInvalidFileNameChars()));
            string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "TormeTia", "AI", n);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Appends one entry (who / what / which elements) to log.jsonl, one line per entry.</summary>
        internal static void AppendLogEntry(Document d, string stage, string role, string status,
            string text, string ids)
        {
            // Null arguments fall back to defaults: an empty stage, text and ids, role "lead" and
            // status "done". The time is local, to the minute, with an invariant format.
            string line = new JsonWriter().BeginObject(null)
                .WriteValue("time", DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
                .WriteValue("stage", stage ?? "").WriteValue("role", role ?? "lead")
                .WriteValue("status", status ?? "done").WriteValue("text", text ?? "").WriteValue("ids", ids ?? "")
                .EndObject().ToString();
            // The trailing "\n" keeps each entry on its own line, and HandleJournal reads the file
            // back line by line.
            System.IO.File.AppendAllText(System.IO.Path.Combine(GetLogFolder(d), "log.jsonl"),
                line + "\n", Encoding.UTF8);
        }

        /// <summary>Adds an entry to the log, or reads the latest entries, optionally filtered by status.</summary>
        public static PipeResponse HandleJournal(Document d, PipeRequest r)
        {
            string path = System.IO.Path.Combine(GetLogFolder(d), "log.jsonl");
            // With no action the call reads. The action is matched without regard to case.
            string action = (r.Get("action") ?? "read").ToLowerInvariant();

            if (action == "add")
            {
                // "add" needs text. Status is lowercased so that it matches the lowercased filter
                // in the read path.
                string text = r.Get("text") ?? throw new ArgumentException("'text' is required");
                AppendLogEntry(d, r.Get("stage") ?? "", r.Get("role") ?? "lead",
                    (r.Get("status") ?? "done").ToLowerInvariant(), text, r.Get("ids") ?? "");
                return ToolDispatcher.TextResponse(new JsonWriter().BeginObject(null).WriteValue("added", true).WriteValue("file", path).EndObject().ToString());
            }
            // Any action other than add or read is rejected.
            if (action != "read") throw new ArgumentException("action: add or read");

            // Blank lines are dropped. When the file is missing the list is empty, so a read
            // before any add reports zero entries.
            var raw = System.IO.File.Exists(path)
                ? System.IO.File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Trim().Length > 0).ToList()
                : new System.Collections.Generic.List<string>();
            string status = r.Get("status")?.ToLowerInvariant();
            // The filter is a plain substring test on each raw line, so it matches only lines
            // holding exactly "status":"value" with no whitespace around the colon.
            if (status != null) raw = raw.Where(l => l.Contains("\"status\":\"" + status + "\"")).ToList();
            // The count is clamped to 1..500 with a default of 60: last=0 gives 1, and last=1000
            // gives 500.
            int last = (int)Math.Max(1, Math.Min(500, r.Num("last", 60)));

            // The JSON is written by hand because each stored line is already a JSON object and is
            // spliced into the array unchanged. "entries" counts every line left after the filter,
            // not only the ones returned.
            var sb = new StringBuilder("{\"file\":").Append(Quote(path))
                .Append(",\"entries\":").Append(raw.Count).Append(",\"last\":[");
            // Keeps the tail of the list: with 100 entries and last=60, the first 40 are skipped.
            sb.Append(string.Join(",", raw.Skip(Math.Max(0, raw.Count - last))));
            sb.Append("]}");
            return ToolDispatcher.TextResponse(sb.ToString());
        }

        /// <summary>
        /// A null name makes JsonWriter emit a bare quoted string, which is used for the file path
        /// above.
        /// </summary>
        private static string Quote(string s) => new JsonWriter().WriteValue(null, s).ToString();

        // --- write_report --------------------------------------------------------

        /// <summary>Writes an HTML report: title, markdown-ish body (#/##/###, **bold**,
        /// `code`, - bullets, 1. numbers, | table |), then pictures — each one
        /// "caption | x y z [size azimuth elevation] [noscan] [top=...]", rendered through the same path as
        /// model_view. The model writes the text; code only renders images and layout.</summary>
        public static PipeResponse WriteReport(Document d, PipeRequest r)
        {
            string title = r.Get("title") ?? "QuateRix report";
            string body = r.Get("body") ?? "";
            StringBuilder h = new StringBuilder();
            h.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>").Append(Enc(title))
                .Append("</title><style>")
                .Append("body{font:15px/1.5 'Segoe UI',Arial,sans-serif;max-width:1100px;margin:24px auto;padding:0 16px;color:#1d2330}")
                .Append("h1{font-size:26px;border-bottom:3px solid #2f6fde;padding-bottom:6px}h2{font-size:20px;margin-top:28px}h3{font-size:16px}")
                .Append("table{border-collapse:collapse;margin:10px 0}td,th{border:1px solid #c9cfda;padding:4px 10px;text-align:left}th{background:#eef2f8}")
                .Append("figure{margin:16px 0}figure img{max-width:100%;border:1px solid #c9cfda}figcaption{color:#5a6475;font-size:13px}")
                .Append(".meta{color:#5a6475;font-size:13px}code{background:#eef2f8;padding:0 4px}</style></head><body>");
            // The report title and the model title are both HTML-encoded.
            h.Append("<h1>").Append(Enc(title)).Append("</h1><p class=\"meta\">")
                .Append(Enc(d.Title)).Append(" · ")
                .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
                .Append(" · QuateRix</p>");
            h.Append(Markdown(body));

            int made = 0;
            // Picture specs are separated by newlines or semicolons, and empty items are ignored.
            foreach (string line in (r.Get("pictures") ?? "").Split(new[] { '\n', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = line.Split('|');
                // With no '|' the whole line is the camera spec and the caption is empty. Segments
                // after the second '|' are ignored.
                string caption = p.Length > 1 ? p[0].Trim() : "";
                string[] cam = (p.Length > 1 ? p[1] : p[0]).Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // At least three tokens are needed for x, y and z.
                if (cam.Length < 3)
                    throw new ArgumentException("picture '" + line.Trim()
                        + "': use 'caption | x y z [size azimuth elevation] [noscan]'");
                var sub = new PipeRequest { Tool = "model_view" };
                var names = new[] { "x", "y", "z", "size", "azimuth", "elevation" };
                // Flag tokens are removed, and the rest map by position to the six names. Tokens
                // past the sixth are ignored. "0 0 3 20 45 30 noscan" gives x=0, y=0, z=3,
                // size=20, azimuth=45, elevation=30 and scan=false.
                var nums = cam.Where(t => t != "noscan" && !t.StartsWith("top=")).ToList();
                for (int i = 0; i < Math.Min(6, nums.Count); i++) sub.Args[names[i]] = nums[i];
                if (cam.Contains("noscan")) sub.Args["scan"] = "false";
                string top = cam.FirstOrDefault(t => t.StartsWith("top="));
                if (top != null) sub.Args["top"] = top.Substring(4);
                sub.Args["pixels"] = "1400";
                // A picture that returns no image is skipped silently and not counted in "made".
                var pic = ModelViewPicture.RenderModelView(d, sub).Images?.FirstOrDefault();
                if (pic == null) continue;
                // The image is embedded as a data URI, so the HTML file needs no side files.
                h.Append("<figure><img src=\"data:").Append(pic.Mime).Append(";base64,").Append(pic.Base64)
                    .Append("\"><figcaption>").Append(Enc(caption)).Append("</figcaption></figure>");
                made++;
            }
            h.Append("</body></html>");

            // The name is a timestamp to the minute plus the sanitized title, so two reports with
            // the same title in the same minute overwrite each other.
            string path = System.IO.Path.Combine(GetLogFolder(d),
                DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + " "
                + string.Concat((title).Split(System.IO.Path.GetInvalidFileNameChars())) + ".html");
            System.IO.File.WriteAllText(path, h.ToString(), Encoding.UTF8);
            Log.Write($"write_report: {path}, {made} picture(s)");
            return ToolDispatcher.TextResponse(new JsonWriter().BeginObject(null).WriteValue("file", path)
                .WriteValue("pictures", made).WriteValue("note", "tell the user where the report is").EndObject().ToString());
        }

        /// <summary>
        /// Null becomes an empty string before HTML encoding.
        /// </summary>
        private static string Enc(string s) => WebUtility.HtmlEncode(s ?? "");

        /// <summary>Small markdown subset → HTML: headings, bullets, numbers, tables,
        /// **bold**, `code`, paragraphs. The model's own writing, layout only added here.</summary>
        private static string Markdown(string md)
        {
            // Line-by-line state: list holds the name of the open list tag or null, table marks an
            // open table, and head marks that the next row is the header.
            var sb = new StringBuilder();
            string list = null; bool table = false; bool head = false;
            void CloseBlocks()
            {
                if (list != null) { sb.Append("</").Append(list).Append('>'); list = null; }
                if (table) { sb.Append("</table>"); table = false; }
            }
            foreach (string raw in md.Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                // A blank line ends any open list or table, so two tables separated by a blank
                // line come out as two tables.
                if (line.Length == 0) { CloseBlocks(); continue; }
                var m = Regex.Match(line, @"^(#{1,3})\s+(.*)$");
                if (m.Success)
                {
                    CloseBlocks();
                    int lvl = m.Groups[1].Length + 1; // # → h2: the document title owns h1
                    sb.Append("<h").Append(lvl).Append('>').Append(Inline(m.Groups[2].Value))
                      .Append("</h").Append(lvl).Append('>');
                    continue;
                }
                if (line.StartsWith("|"))
                {
                    // Outer pipes are trimmed before the split, so "| a | b |" gives the cells "a"
                    // and "b".
                    var cells = line.Trim('|').Split('|').Select(c => c.Trim()).ToList();
                    if (cells.All(c => Regex.IsMatch(c, @"^:?-{2,}:?$"))) continue; // separator row
                    if (!table)
                    {
                        CloseBlocks();
                        sb.Append("<table>");
                        table = true;
                        head = true;
                    }
                    // Only the first row of each table becomes a header row, and every later row
                    // uses td.
                    string td = head ? "th" : "td";
                    sb.Append("<tr>").Append(string.Concat(cells.Select(c => $"<{td}>{Inline(c)}</{td}>"))).Append("</tr>");
                    head = false;
                    continue;
                }
                m = Regex.Match(line, @"^([-*]|\d+\.)\s+(.*)$");
                if (m.Success)
                {
                    // Switching between bullets and numbers closes the old list and opens a new
                    // one. A list line also closes an open table.
                    string l = char.IsDigit(m.Groups[1].Value[0]) ? "ol" : "ul";
                    if (list != l) { CloseBlocks(); sb.Append('<').Append(l).Append('>'); list = l; }
                    sb.Append("<li>").Append(Inline(m.Groups[2].Value)).Append("</li>");
                    continue;
                }
                // Each remaining line becomes its own paragraph, and consecutive lines are not
                // merged.
                CloseBlocks();
                sb.Append("<p>").Append(Inline(line)).Append("</p>");
            }
            // Closes a list or table still open at the end of the text.
            CloseBlocks();
            return sb.ToString();
        }

        private static string Inline(string s)
        {
            // The text is encoded first so the writing cannot add markup. Asterisks and backticks
            // survive encoding, and the non-greedy patterns then pair them up, so "**a** and
            // **b**" gives two bold spans. Bold is applied before code, so ** inside backticks is
            // also bolded.
            s = Enc(s);
            s = Regex.Replace(s, @"\*\*(.+?)\*\*", "<b>$1</b>");
            return Regex.Replace(s, @"`(.+?)`", "<code>$1</code>");
        }
    }
}
