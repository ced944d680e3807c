/*
 * Runs the board's storage, checks, export, scan-file reading and link code against a fresh
 * temporary folder, and asserts on what is written to disk and read back. Each store is read back
 * through a second instance on the same folder, so every check goes through the files rather than
 * through memory. The export tests open the written workbook as a zip and match its raw XML parts.
 * The scan-file test builds an SQLite database, puts it behind an ASCII marker and reads the
 * setups back. The remaining tests cover message framing, changed-cell diffing and how remote
 * teammates come and go.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;
using RevitBoard.Checks;
using RevitBoard.Viewpoints;
using RevitBoard.Viewpoints.Sync;
using RevitBoard.Workspace;
using Xunit;

namespace Program.Tests.Board;

// RevitBoard below its windows: storage, checks, export, the Leica reader and the links.
// (Board items use WindowsBase's Rect/Point, which cannot load here, so .rboard and BoardMerge are not run.)
public sealed class BoardCoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder. Dispose
    /// removes the folder and swallows any failure, so cleanup can never fail a test.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("board-").FullName;
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    [Fact]
    public void ViewpointStore_lists_what_it_stored_with_its_history()
    {
        var store = new ViewpointStore(dir);
        var made = store.Create(new Viewpoint { Name = "Duct clash", Author = "Ann", CreatedUtc = DateTime.UtcNow,
            Camera = new Camera { Eye = new Vec(1, 2, 3), Forward = new Vec(0, 1, 0), SectionBoxActive = true } }, new byte[] { 1, 2 });
        store.Update(made, v => v.Status = "Done", "Bob");

        // A second store on the same folder proves that the viewpoint, its update and its camera
        // all reached disk. Scan returns true here because it loaded something new.
        var other = new ViewpointStore(dir);
        Assert.True(other.Scan());
        var e = Assert.Single(other.Entries);
        Assert.Equal(("Duct clash", "Done", 3.0), (e.Data.Name, e.Data.Status, e.Data.Camera.Eye.Z));
        var log = File.ReadAllLines(Path.Combine(e.Folder, ChangeHistory.FileName));
        Assert.Contains(log, l => l.Contains("\tcreated\t"));
        // History lines are tab-separated: after the editor come the field, the old value and the
        // new value. The old value is empty because Status was never set.
        Assert.Contains(log, l => l.Contains("\tBob\tStatus\t\tDone"));
        Assert.False(other.Scan());              // nothing changed since
    }

    [Fact]
    public void GapFinder_finds_a_gap_beside_one_wall_and_an_overlap_into_another()
    {
        var ceiling = new CeilingShape { UniqueId = "c", Loops = { Square(0, 0, 10, 10) } };
        var gapWall = new Obstacle { UniqueId = "east", Outlines = { Square(10.1, -1, 10.6, 11) } };       // 0.1 ft off the east edge
        var overlapWall = new Obstacle { UniqueId = "west", Outlines = { Square(-0.5, 1, 0.2, 9) } };     // 0.2 ft over the west edge
        // The ceiling is the square 0..10. The east wall starts at x = 10.1, which leaves 0.1
        // clear, so it is a gap. The west wall runs to x = 0.2, which reaches 0.2 inside the
        // ceiling, so it is an overlap. MeanGap holds both distances as positive numbers, and Kind
        // tells them apart.
        var found = GapFinder.Find(ceiling, new[] { gapWall, overlapWall }, 0.01, 1.0, 0.5, overlaps: true);

        var gap = Assert.Single(found, f => f.Obstacle == gapWall);
        Assert.Equal(FindingKind.Gap, gap.Kind);
        Assert.Equal(0.1, gap.MeanGap, 6);
        var overlap = Assert.Single(found, f => f.Obstacle == overlapWall);
        Assert.Equal(FindingKind.Overlap, overlap.Kind);
        Assert.Equal(0.2, overlap.MeanGap, 6);
        // With overlaps off, the overlapping wall yields no finding at all, not even a gap.
        Assert.DoesNotContain(GapFinder.Find(ceiling, new[] { overlapWall }, 0.01, 1.0, 0.5, overlaps: false), f => true);
    }

    static List<P2> Square(double x0, double y0, double x1, double y1) =>
        new() { new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1) };

    [Fact]
    public void ClashStore_reads_back_a_stored_clash_with_its_view()
    {
        var found = new ClashFound { A = new ClashElement { UniqueId = "a" }, B = new ClashElement { UniqueId = "b" },
            Center = new Vec(5, 5, 2), Min = new Vec(4.9, 4.9, 1.9), Max = new Vec(5.1, 5.1, 2.1) };
        var store = new ClashStore(dir);
        // NextNumber gives 1 on an empty store. CameraFor and MarkerFor derive the saved view from
        // the clash's centre and box.
        store.Add(new ClashIssue { Number = store.NextNumber(), Camera = ClashViews.CameraFor(found), Marker = ClashViews.MarkerFor(found) }, null);

        var again = new ClashStore(dir);
        again.Load();
        var c = Assert.Single(again.Issues);
        // The stored camera selects both clashing elements and has its section box on, and the
        // marker sits at the clash centre, x = 5.
        Assert.Equal(new[] { "a", "b" }, c.Camera.Selection);
        Assert.True(c.Camera.SectionBoxActive);
        Assert.Equal(5, c.Marker.Origin.X);
        // After one stored issue, the new store reads from disk that the next number is 2.
        Assert.Equal(2, again.NextNumber());
    }

    [Fact]
    public void DeviationFile_round_trips_points_and_what_they_carry()
    {
        var path = Path.Combine(dir, "map.fcdev");
        // This writes two points (six floats), with one colour, one deviation and one element per
        // point, and passes null for the kinds array.
        DeviationFile.Write(path, 100, 200, 3, new float[] { 0, 0, 0, 1, 2, 3 }, new[] { 0xFF0000, 0x00FF00 },
            new float[] { -4.5f, 12 }, null, new[] { 0, -1 });
        Assert.True(DeviationFile.Read(path, out var ox, out _, out _, out var xyz, out var colours, out var dev, out var kinds, out var elements));
        Assert.Equal(100, ox);
        Assert.Equal(2, colours.Length);
        Assert.Contains(0x00FF00, colours);
        Assert.Equal(6, xyz.Length);
        // A null kinds array reads back as null, not as an empty array.
        Assert.Null(kinds);
        // The arrays are compared after sorting, so the test does not depend on points keeping
        // their order.
        Assert.Equal(new[] { -4.5f, 12f }.OrderBy(x => x), dev.OrderBy(x => x));
        Assert.Equal(new[] { -1, 0 }, elements.OrderBy(x => x));
        File.WriteAllText(path, "not a map");
        // A file that is not a map makes Read return false instead of throwing.
        Assert.False(DeviationFile.Read(path, out _, out _, out _, out _, out _));
    }

    [Fact]
    public void XlsxWriter_writes_a_workbook_with_its_cells_fills_and_pictures()
    {
        var sheet = new XlsxSheet { Name = "Gaps: level 1" };
        sheet.Headers.AddRange(new[] { "#", "Picture", "Severity" });
        sheet.Widths.AddRange(new double[] { 50, 250, 80 });
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0, 0 };
        var shot = new XlsxCell();
        shot.Pictures.Add(new XlsxPicture { Bytes = png, Width = 240, Height = 160 });
        // The third cell's text needs XML escaping, and its Fill becomes a style of its own.
        sheet.Rows.Add(new List<XlsxCell> { new() { Text = "001" }, shot, new() { Text = "High & <wide>", Fill = "FDE2E2" } });
        sheet.Heights.Add(168);
        var path = Path.Combine(dir, "gaps.xlsx");
        XlsxWriter.Write(path, sheet);

        using var zip = ZipFile.OpenRead(path);
        string Text(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
        var ws = Text("xl/worksheets/sheet1.xml");
        // Header cells get style 1 and the filled cell gets style 2. Text is written inline, with
        // the ampersand and angle brackets escaped.
        Assert.Contains("<c r=\"C2\" s=\"2\" t=\"inlineStr\"><is><t xml:space=\"preserve\">High &amp; &lt;wide&gt;</t>", ws);
        Assert.Contains("<c r=\"A1\" s=\"1\" t=\"inlineStr\"><is><t xml:space=\"preserve\">#</t>", ws);
        // The row height of 168 px is written in points: 168 × 0.75 = 126.
        Assert.Contains("ht=\"126\"", ws);
        // The fill colour is stored as ARGB, with FF as the alpha prefix.
        Assert.Contains("FFFDE2E2", Text("xl/styles.xml"));
        // The colon in the sheet name comes out as a space.
        Assert.Contains("name=\"Gaps  level 1\"", Text("xl/workbook.xml"));
        // The picture is anchored at zero-based column 1, which is the Picture column.
        Assert.Contains("<xdr:col>1</xdr:col>", Text("xl/drawings/drawing1.xml"));
        // The image part holds the given bytes unchanged. ReadBytes(10) on the six-byte part
        // returns just those six.
        Assert.Equal(png, new BinaryReader(zip.GetEntry("xl/media/image1.png")!.Open()).ReadBytes(10));
    }

    [Fact]
    public void XlsxWriter_lays_a_cells_pictures_side_by_side()
    {
        var sheet = new XlsxSheet();                             // the Tracker's Images cell: up to four, widened to hold them
        var cell = new XlsxCell();
        cell.Pictures.Add(new XlsxPicture { Bytes = new byte[] { 1 }, Width = 100, Height = 50 });
        cell.Pictures.Add(new XlsxPicture { Bytes = new byte[] { 2 }, Width = 100, Height = 50 });
        sheet.Rows.Add(new List<XlsxCell> { cell });
        var path = Path.Combine(dir, "images.xlsx");
        XlsxWriter.Write(path, sheet);

        using var zip = ZipFile.OpenRead(path);
        var drawing = new StreamReader(zip.GetEntry("xl/drawings/drawing1.xml")!.Open()).ReadToEnd();
        // Offsets are in EMUs at 9525 per pixel: 3 × 9525 = 28575, and the second picture at 107
        // px gives 107 × 9525 = 1019175.
        Assert.Contains("<xdr:colOff>28575</xdr:colOff>", drawing);        // 3 px in
        Assert.Contains("<xdr:colOff>1019175</xdr:colOff>", drawing);      // 3 + 100 + 4 px in
    }

    [Fact]
    public void LgsxFile_reads_setups_from_the_database_inside_the_file()
    {
        var db = Path.Combine(dir, "setup.sqlite");
        // Pooling is off, so disposing the connection releases the file and its bytes can be
        // copied below.
        using (var c = new SqliteConnection("Data Source=" + db + ";Pooling=False"))
        {
            c.Open();
            var cmd = c.CreateCommand();
            // Station 1 is live, while the second setup is flagged deleted and must not come back.
            // The workspace's active coordinate system is id 5.
            cmd.CommandText =
                "CREATE TABLE Hds_OdbSetup(mId INTEGER, mName TEXT, mPosition0 REAL, mPosition1 REAL, mPosition2 REAL, mRotation0 REAL, mRotation1 REAL, mRotation2 REAL, mRotation3 REAL, mIsDeleted INTEGER, mIsPhantom INTEGER);" +
                "INSERT INTO Hds_OdbSetup VALUES (1, 'Station 1', 12.0, 7.0, 1.5, 0, 0, 0, 1, 0, 0), (2, 'Gone', 0, 0, 0, 0, 0, 0, 1, 1, 0);" +
                "CREATE TABLE Hds_OdbCoordSystem(mId INTEGER, mName TEXT, mPosition0 REAL, mPosition1 REAL, mPosition2 REAL, mRotation0 REAL, mRotation1 REAL, mRotation2 REAL, mRotation3 REAL);" +
                "INSERT INTO Hds_OdbCoordSystem VALUES (5, 'Site grid', 10.0, 5.0, 0.0, 0, 0, 0, 1);" +
                "CREATE TABLE Hds_OdbWorkspace(mActiveCoordSystem INTEGER); INSERT INTO Hds_OdbWorkspace VALUES (5);";
            cmd.ExecuteNonQuery();
        }
        var lgsx = Path.Combine(dir, "site.lgsx");
        using (var f = File.Create(lgsx))
        {
            // The 37 zero bytes between the marker and the database show that the reader finds the
            // database somewhere after the marker, not only right behind it.
            f.Write(Encoding.ASCII.GetBytes("wild::geosystems"));
            f.Write(new byte[37]);                                 // anything between
            f.Write(File.ReadAllBytes(db));
        }

        var setup = Assert.Single(LgsxFile.Read(lgsx, out string note));
        // The setup is given relative to the active system: (12, 7, 1.5) − (10, 5, 0) = (2, 2,
        // 1.5). Both rotations are the quaternion with w = 1 last, so nothing turns.
        Assert.Equal(("Station 1", 2.0, 2.0, 1.5), (setup.Name, setup.X, setup.Y, setup.Z));
        // The note names the active coordinate system in quotes.
        Assert.Contains("\"Site grid\"", note);
        // The bare database, without the marker in front, is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => LgsxFile.Read(db, out _));
    }

    [Fact]
    public void WsChannel_frames_messages_and_stops_at_a_bogus_length()
    {
        var pipe = new MemoryStream();
        // Two messages and then a stray negative length go into one stream, which is rewound and
        // read back in order.
        var ch = new WsChannel(pipe);
        ch.Send(new WsMessage { Type = "hello", Model = "Tower" });
        ch.Send(new WsMessage { Type = "selection", Ids = new long[] { 7, 9 } });
        pipe.Write(BitConverter.GetBytes(-5));
        pipe.Position = 0;
        Assert.Equal("Tower", ch.Receive().Model);
        Assert.Equal(new long[] { 7, 9 }, ch.Receive().Ids);
        // The length of −5 ends reading with null instead of an exception.
        Assert.Null(ch.Receive());
    }

    [Fact]
    public void Msg_and_RowCodec_round_trip_a_row_and_send_only_what_changed()
    {
        // The message goes through JSON and back, nested Tables included.
        var m = Msg.Parse(new Msg { T = "row", Id = "r1", Editing = true, Tables = new List<Msg> { new() { Id = "t", Body = "<x/>" } } }.ToJson());
        Assert.Equal(("row", "r1", true, "<x/>"), (m.T, m.Id, m.Editing, m.Tables[0].Body));

        var vp = new Viewpoint { Id = "r1", Name = "Riser", Number = 4, DueDate = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc),
            Camera = new Camera { Eye = new Vec(1, 2, 3) } };
        vp.SetCustom("Cost", "120");
        // Encode turns the viewpoint into cells, and Decode rebuilds it from them, custom fields,
        // camera and due date included.
        var cells = RowCodec.Encode(vp);
        var back = RowCodec.Decode(cells);
        Assert.Equal(("Riser", 4, "120", 3.0), (back.Name, back.Number, back.GetCustom("Cost"), back.Camera.Eye.Z));
        Assert.Equal(vp.DueDate, back.DueDate);
        vp.Status = "Open";
        // Changed compares old and new cells and keeps only those that differ. Only Status moved,
        // so one cell holding "Open" comes back.
        var changed = RowCodec.Changed(cells, RowCodec.Encode(vp));
        Assert.Equal("Open", Assert.Single(changed).Value);
    }

    [Fact]
    public void TeamPresence_shows_teammates_from_the_server_until_they_go()
    {
        string seen = null;
        Action<string, string, bool> written = (folder, row, editing) => seen = folder + "|" + row + "|" + editing;
        TeamPresence.Written += written;
        // Written is a static event, so the handler is removed in finally to keep it from firing
        // during other tests.
        try { TeamPresence.Write(dir, "Me", "row-1", true); } finally { TeamPresence.Written -= written; }
        Assert.Equal(dir + "|row-1|True", seen);
        Assert.Empty(TeamPresence.Others(dir));                      // not ourselves

        // WriteRemote records a teammate sent by the server under its own id. Others lists that
        // teammate with name, row and editing flag.
        TeamPresence.WriteRemote(dir, "u-2", "Kim", "kim", "row-1", false);
        var kim = Assert.Single(TeamPresence.Others(dir));
        Assert.Equal(("Kim", "row-1", false), (kim.Name, kim.Row, kim.Editing));
        // KeepRemote keeps only the remote ids it is given, so an empty list drops every teammate.
        TeamPresence.KeepRemote(dir, new string[0]);
        Assert.Empty(TeamPresence.Others(dir));
    }
}
