/*
 * Builds a single-sheet .xlsx package as a zip of hand-written XML parts and writes it to the
 * given path. Write gathers the distinct fill colours and the picture positions first. Both lists
 * are then shared by the styles part, the worksheet part and the drawing part, so their indexes
 * and relationship ids must stay in step. Worksheet and Row turn cells into XML, and Styles
 * defines the cell formats they refer to. X, SheetName and Column are the escaping and naming
 * helpers used along the way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;

namespace RevitBoard.Viewpoints
{
    /// <summary>
    /// Writes one <see cref="XlsxSheet"/> as an Office Open XML workbook (.xlsx): a bold header row,
    /// text cells (inline strings), cell fills, column widths and row heights in pixels, and each
    /// cell's pictures side by side from its top-left corner, 4 pixels apart.
    /// </summary>
    public static class XlsxWriter
    {
        /// <summary>
        /// DrawingML measures offsets and sizes in EMUs, and one pixel is 9525 of them at 96 dpi,
        /// so a 100-pixel-wide picture is 952500 EMUs.
        /// </summary>
        const long EmuPerPixel = 9525;

        public static void Write(string path, XlsxSheet sheet)
        {
            // Fills are kept in first-seen order, and a fill's position in this list decides its
            // style index (2 + position). Matching is by exact string, so "#ff0000" and "#FF0000"
            // become two separate fills.
            var fills = sheet.Rows.SelectMany(r => r).Select(c => c.Fill).Where(f => !string.IsNullOrEmpty(f)).Distinct().ToList();
            // Row is one-based because sheet row 0 is the header. Col is zero-based, as the
            // drawing anchors count from zero.
            var pictures = new List<(int Row, int Col, long X, XlsxPicture Picture)>();
            for (int r = 0; r < sheet.Rows.Count; r++)
                for (int c = 0; c < sheet.Rows[r].Count; c++)
                {
                    // The first picture in a cell starts 3 pixels in, and each later one moves
                    // right by the previous width plus 4. For widths 100 and 50 the offsets are 3
                    // and 107. Pictures with no bytes are skipped and take up no space.
                    long x = 3;
                    foreach (var p in sheet.Rows[r][c].Pictures.Where(p => p.Bytes != null))
                    { pictures.Add((r + 1, c, x, p)); x += p.Width + 4; }
                }

            // The package is built in a side file and copied over the target only after the zip is
            // closed. If building throws, the existing file at path is left unchanged.
            var tmp = path + ".tmp";
            using (var zip = new ZipArchive(File.Create(tmp), ZipArchiveMode.Create))
            {
                // The drawing content type is declared only when a drawing part will actually be
                // written.
                Entry(zip, "[Content_Types].xml",
                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                    "<Default Extension=\"png\" ContentType=\"image/png\"/><Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/>" +
                    "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                    "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
                    "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>" +
                    (pictures.Count > 0 ? "<Override PartName=\"/xl/drawings/drawing1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.drawing+xml\"/>" : "") +
                    "</Types>");
                Entry(zip, "_rels/.rels", Rels(("rId1", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", "xl/workbook.xml")));
                Entry(zip, "xl/workbook.xml",
                    "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                    "<sheets><sheet name=\"" + X(SheetName(sheet.Name)) + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                // rId1 and rId2 here are scoped to the workbook; the sheet's r:id="rId1" in
                // workbook.xml points at the worksheet relationship.
                Entry(zip, "xl/_rels/workbook.xml.rels", Rels(
                    ("rId1", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", "worksheets/sheet1.xml"),
                    ("rId2", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles", "styles.xml")));
                Entry(zip, "xl/styles.xml", Styles(fills));
                // The worksheet is told whether a drawing exists so that it emits the matching
                // drawing reference.
                Entry(zip, "xl/worksheets/sheet1.xml", Worksheet(sheet, fills, pictures.Count > 0));
                if (pictures.Count > 0)
                {
                    // This rId1 is the sheet-level id that Worksheet writes as <drawing
                    // r:id="rId1"/>.
                    Entry(zip, "xl/worksheets/_rels/sheet1.xml.rels", Rels(("rId1", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing", "../drawings/drawing1.xml")));
                    var drawing = new StringBuilder("<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">");
                    var rels = new List<(string, string, string)>();
                    for (int i = 0; i < pictures.Count; i++)
                    {
                        var (row, col, x, p) = pictures[i];
                        // Media names and relationship ids both come from i + 1, so image3.png is
                        // rId3 and is embedded by the picture whose cNvPr id is also 3.
                        string media = "image" + (i + 1) + (p.Jpeg ? ".jpeg" : ".png");
                        // Image data is stored uncompressed, with its raw bytes written directly.
                        using (var s = zip.CreateEntry("xl/media/" + media, CompressionLevel.NoCompression).Open()) s.Write(p.Bytes, 0, p.Bytes.Length);
                        rels.Add(("rId" + (i + 1), "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image", "../media/" + media));
                        // Placeholders: {0} column, {1} a fixed 3-pixel row offset, {2} row,
                        // {3}/{4} width and height in EMUs, {5} the shared picture id, {6} the
                        // horizontal offset in EMUs. A oneCellAnchor fixes the top-left corner to
                        // the cell and gives the size explicitly.
                        drawing.Append(string.Format(CultureInfo.InvariantCulture,
                            "<xdr:oneCellAnchor><xdr:from><xdr:col>{0}</xdr:col><xdr:colOff>{6}</xdr:colOff><xdr:row>{2}</xdr:row><xdr:rowOff>{1}</xdr:rowOff></xdr:from>" +
                            "<xdr:ext cx=\"{3}\" cy=\"{4}\"/><xdr:pic><xdr:nvPicPr><xdr:cNvPr id=\"{5}\" name=\"Picture {5}\"/><xdr:cNvPicPr/></xdr:nvPicPr>" +
                            "<xdr:blipFill><a:blip r:embed=\"rId{5}\"/><a:stretch><a:fillRect/></a:stretch></xdr:blipFill>" +
                            "<xdr:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{3}\" cy=\"{4}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></xdr:spPr></xdr:pic><xdr:clientData/></xdr:oneCellAnchor>",
                            col, 3 * EmuPerPixel, row, p.Width * EmuPerPixel, p.Height * EmuPerPixel, i + 1, x * EmuPerPixel));
                    }
                    drawing.Append("</xdr:wsDr>");
                    Entry(zip, "xl/drawings/drawing1.xml", drawing.ToString());
                    Entry(zip, "xl/drawings/_rels/drawing1.xml.rels", Rels(rels.ToArray()));
                }
            }
            // This runs after the using block, by which point disposing the archive has written
            // the zip's central directory.
            File.Copy(tmp, path, overwrite: true);
            File.Delete(tmp);
        }

        static string Worksheet(XlsxSheet sheet, List<string> fills, bool drawing)
        {
            var sb = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">");
            // The first row is frozen so the header stays visible while scrolling.
            sb.Append("<sheetViews><sheetView workbookViewId=\"0\"><pane ySplit=\"1\" topLeftCell=\"A2\" activePane=\"bottomLeft\" state=\"frozen\"/></sheetView></sheetViews>");
            if (sheet.Widths.Count > 0)
            {
                sb.Append("<cols>");
                // For example, 75 pixels becomes (75 − 5) / 7 = 10 characters. Very narrow widths
                // are clamped to 1.
                for (int i = 0; i < sheet.Widths.Count; i++)
                    // Excel's width is in characters of the default font: about 7 pixels each plus 5 of padding.
                    sb.Append(string.Format(CultureInfo.InvariantCulture, "<col min=\"{0}\" max=\"{0}\" width=\"{1:0.##}\" customWidth=\"1\"/>", i + 1, Math.Max(1, (sheet.Widths[i] - 5) / 7.0)));
                sb.Append("</cols>");
            }
            sb.Append("<sheetData>");
            // The header row gets style 1, the bold font, for every cell, and no custom height.
            Row(sb, 1, sheet.Headers.Select(h => new XlsxCell { Text = h }).ToList(), null, _ => 1);
            // Data rows start at sheet row 2. Heights is matched to rows by index, and rows past
            // its end keep the default height.
            for (int r = 0; r < sheet.Rows.Count; r++)
                Row(sb, r + 2, sheet.Rows[r], r < sheet.Heights.Count ? sheet.Heights[r] : (double?)null,
                    c => string.IsNullOrEmpty(c.Fill) ? 0 : 2 + fills.IndexOf(c.Fill));
            sb.Append("</sheetData>");
            // The schema fixes the child order of a worksheet, so the drawing reference has to
            // follow sheetData.
            if (drawing) sb.Append("<drawing r:id=\"rId1\"/>");
            sb.Append("</worksheet>");
            return sb.ToString();
        }

        static void Row(StringBuilder sb, int number, List<XlsxCell> cells, double? heightPx, Func<XlsxCell, int> style)
        {
            sb.Append("<row r=\"").Append(number).Append('"');
            // Row heights are in points: 0.75 of a pixel at 96 dpi.
            if (heightPx.HasValue) sb.Append(string.Format(CultureInfo.InvariantCulture, " ht=\"{0:0.##}\" customHeight=\"1\"", heightPx.Value * 0.75));
            sb.Append('>');
            for (int c = 0; c < cells.Count; c++)
            {
                int s = style(cells[c]);
                // Cell references pair the column letters with the one-based row number, for
                // example B3.
                sb.Append("<c r=\"").Append(Column(c)).Append(number).Append('"');
                if (s > 0) sb.Append(" s=\"").Append(s).Append('"');
                // A cell with no text is still written so that its style, such as a fill, shows on
                // the empty cell.
                if (string.IsNullOrEmpty(cells[c].Text)) { sb.Append("/>"); continue; }
                // Text goes inline rather than into a shared-strings table, which is why the
                // package has no sharedStrings part.
                sb.Append(" t=\"inlineStr\"><is><t xml:space=\"preserve\">").Append(X(cells[c].Text)).Append("</t></is></c>");
            }
            sb.Append("</row>");
        }

        // Style 0 plain, 1 the bold header, 2.. one per fill colour; every cell wraps and sits at the top.
        static string Styles(List<string> fills)
        {
            var sb = new StringBuilder("<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
            sb.Append("<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>");
            // Fill slots 0 and 1 are the reserved none and gray125 patterns, so custom fills start
            // at index 2. That matches both the xf positions below and the style numbers in
            // Worksheet.
            sb.Append("<fills count=\"").Append(2 + fills.Count).Append("\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>");
            // A leading # is removed and a fully opaque alpha is added in front, so "#FF0000"
            // becomes rgb="FFFF0000".
            foreach (var f in fills) sb.Append("<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FF").Append(X(f.TrimStart('#'))).Append("\"/><bgColor indexed=\"64\"/></patternFill></fill>");
            sb.Append("</fills><borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>");
            sb.Append("<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>");
            sb.Append("<cellXfs count=\"").Append(2 + fills.Count).Append("\">");
            const string align = "<alignment vertical=\"top\" wrapText=\"1\"/></xf>";
            // Xf 0 is the plain style and xf 1 the bold header. Both wrap text and align to the
            // top, like the fill styles.
            sb.Append("<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyAlignment=\"1\">").Append(align);
            sb.Append("<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\" applyAlignment=\"1\">").Append(align);
            for (int i = 0; i < fills.Count; i++)
                sb.Append("<xf numFmtId=\"0\" fontId=\"0\" fillId=\"").Append(2 + i).Append("\" borderId=\"0\" xfId=\"0\" applyFill=\"1\" applyAlignment=\"1\">").Append(align);
            sb.Append("</cellXfs><cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>");
            return sb.ToString();
        }

        /// <summary>
        /// Builds a relationships part from id, type and target triples. The values are inserted
        /// without escaping.
        /// </summary>
        static string Rels(params (string Id, string Type, string Target)[] rels) =>
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            string.Concat(rels.Select(r => $"<Relationship Id=\"{r.Id}\" Type=\"{r.Type}\" Target=\"{r.Target}\"/>")) + "</Relationships>";

        static void Entry(ZipArchive zip, string name, string xml)
        {
            using var s = zip.CreateEntry(name).Open();
            // The encoding is UTF-8 without a byte-order mark, and each part is given the XML
            // declaration in front of its content.
            var bytes = new UTF8Encoding(false).GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" + xml);
            s.Write(bytes, 0, bytes.Length);
        }

        /// <summary>A, B, … Z, AA, AB … for a zero-based column.</summary>
        internal static string Column(int index)
        {
            string name = "";
            // This is bijective base 26, with no zero digit. For index 27, index becomes 28: (28 −
            // 1) % 26 = 1 gives 'B', then (28 − 1) / 26 = 1 gives 'A', so the result is "AB".
            for (index++; index > 0; index = (index - 1) / 26) name = (char)('A' + (index - 1) % 26) + name;
            return name;
        }

        // Excel refuses sheet names over 31 characters or with : \ / ? * [ ].
        static string SheetName(string name)
        {
            // Null or blank names fall back to Sheet1, and forbidden characters become spaces, so
            // "A/B" becomes "A B".
            var clean = new string((string.IsNullOrWhiteSpace(name) ? "Sheet1" : name).Select(ch => ":\\/?*[]".IndexOf(ch) >= 0 ? ' ' : ch).ToArray()).Trim();
            // Cutting happens after trimming. A name that was made only of forbidden characters
            // trims to empty and also falls back to Sheet1.
            return clean.Length > 31 ? clean.Substring(0, 31) : clean.Length == 0 ? "Sheet1" : clean;
        }

        // Escapes text for XML, dropping the control characters XML 1.0 cannot hold.
        static string X(string s) => SecurityElement.Escape(new string(s.Where(ch => ch >= ' ' || ch == '\t' || ch == '\n' || ch == '\r').ToArray()));
    }
}
