/*
 * Runs viewpoint stores that each sync through a ServerMirror against a separately launched sync
 * server, and checks what reaches the other copies. xUnit makes a new instance per test, so every
 * test gets its own server process, port, data folder and store folder. Each test creates a
 * project code, joins its copies to it, and polls with Wait because delivery is asynchronous; a
 * store must Scan before Get shows rows it received. Later tests stop and restart the server, or
 * dispose a mirror, to check that outbox changes survive.
 */
using RevitBoard.Viewpoints;
using RevitBoard.Viewpoints.Sync;
using Xunit;

namespace Program.Tests.Sync;

/// <summary>The Tracker's team sync (007 ServerMirror / SyncClient) through the sync stand-in.</summary>
public class SyncServerTests : IDisposable
{
    /// <summary>
    /// The server starts during construction; Dispose stops the mirrors before the server and
    /// deletes the folder last.
    /// </summary>
    readonly SyncServer server = new();
    readonly string folder = Path.Combine(Path.GetTempPath(), "lns-stores-" + Guid.NewGuid().ToString("N"));
    readonly List<IDisposable> mirrors = new();

    public void Dispose()
    {
        foreach (var m in mirrors) m.Dispose();
        server.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Polls every 30 ms, then evaluates once more after the deadline, so a condition met at the
    /// last moment still counts; the callbacks call Scan, so they run repeatedly.
    /// </summary>
    static bool Wait(Func<bool> until, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end && !until()) Thread.Sleep(30);
        return until();
    }

    (ViewpointStore Store, ServerMirror Mirror) Copy(string name, string code)
    {
        // Each copy gets a subfolder of its name; the mirror gets the lower-cased name and then
        // the name itself.
        var store = new ViewpointStore(Path.Combine(folder, name));
        var mirror = new ServerMirror(store, server.Url, code, name.ToLowerInvariant(), name);
        mirrors.Add(mirror);
        // A copy is only handed out once its mirror is caught up with the server.
        Assert.True(Wait(() => mirror.CaughtUp));
        return (store, mirror);
    }

    string Project()
    {
        // Result blocks on the task; a null error means the project exists.
        var (code, error) = SyncClient.CreateProjectAsync(server.Url, "Tracker test").Result;
        Assert.Null(error);
        return code;
    }

    /// <summary>
    /// Every viewpoint gets the same number, author and status; tests tell them apart by name and
    /// id.
    /// </summary>
    static Viewpoint Vp(string name) => new() { Name = name, Author = "A", AuthorId = "a", CreatedUtc = DateTime.UtcNow, Number = 1, Status = "Open" };

    [Fact]
    public void Two_copies_see_each_others_viewpoint_change_comment_and_picture_and_a_late_one_catches_up()
    {
        var code = Project();
        var (a, _) = Copy("A", code);
        var (b, _) = Copy("B", code);
        byte[] shot = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

        var made = a.Create(Vp("Door 12"), shot);
        Assert.True(Wait(() => { b.Scan(); return b.Get(made.Id) != null; }));
        // The picture must arrive byte for byte, not just as a file.
        Assert.True(Wait(() => File.Exists(b.FilePath(made.Id, "shot.png")) && File.ReadAllBytes(b.FilePath(made.Id, "shot.png")).SequenceEqual(shot)));
        // B sends only the cell it changed; the row A gets back keeps the others.
        b.Update(b.Get(made.Id), v => v.Status = "Resolved", "B");
        Assert.True(Wait(() => { a.Scan(); return a.Get(made.Id)?.Data.Status == "Resolved"; }));
        Assert.Equal("Door 12", a.Get(made.Id).Data.Name);
        b.AddComment(b.Get(made.Id), "Frame 20 mm off", "B", "b");
        Assert.True(Wait(() => { a.Scan(); return a.Get(made.Id).Comments.Any(c => c.Text == "Frame 20 mm off"); }));

        // A copy that joins later gets all of it in the batch after hello.
        var (c, _) = Copy("C", code);
        // The late copy must get both the changed status and the single comment.
        Assert.True(Wait(() => { c.Scan(); return c.Get(made.Id)?.Data.Status == "Resolved" && c.Get(made.Id).Comments.Count == 1; }));
        Assert.True(Wait(() => File.Exists(c.FilePath(made.Id, "shot.png"))));
    }

    [Fact]
    public void A_row_over_the_900_KB_cap_is_dropped_and_the_next_change_goes_through()
    {
        var code = Project();
        var (a, ma) = Copy("A", code);
        var (b, _) = Copy("B", code);
        // A 1,000,000-character name puts this row over the cap.
        var big = a.Create(Vp(new string('x', 1_000_000)), null);
        var small = a.Create(Vp("small"), null);
        Assert.True(Wait(() => { b.Scan(); return b.Get(small.Id) != null; }));
        Assert.Null(b.Get(big.Id));
        // No waiting change is left behind for the oversized row.
        Assert.True(Wait(() => ma.Waiting == 0));
    }

    [Fact]
    public void A_change_made_while_the_server_is_down_is_kept_and_arrives_when_it_is_back()
    {
        var code = Project();
        var (a, ma) = Copy("A", code);
        var (b, _) = Copy("B", code);
        server.Stop();
        // Waiting for the disconnect makes the next change go to the outbox rather than to the
        // server.
        Assert.True(Wait(() => !ma.Connected));
        var made = a.Create(Vp("Made offline"), null);
        Assert.Equal(1, ma.Waiting);
        Assert.True(File.Exists(Path.Combine(a.Root, ServerMirror.OutboxFile)));
        server.Start();
        // A longer wait covers the mirror reconnecting after the restart.
        Assert.True(Wait(() => { b.Scan(); return b.Get(made.Id) != null; }, 40));
        // The outbox file is removed once nothing is waiting.
        Assert.True(Wait(() => ma.Waiting == 0 && !File.Exists(Path.Combine(a.Root, ServerMirror.OutboxFile))));
    }

    [Fact]
    public void A_row_deleted_while_the_server_is_down_stays_deleted_when_it_is_back()
    {
        var code = Project();
        var (a, ma) = Copy("A", code);
        var made = a.Create(Vp("Gone"), null);
        Assert.True(Wait(() => ma.Waiting == 0));
        server.Stop();
        Assert.True(Wait(() => !ma.Connected));
        a.Delete(a.Get(made.Id), "A");
        server.Start();
        Assert.True(Wait(() => ma.Connected && ma.Waiting == 0, 40));
        // After catch-up, a fresh Scan must still lack the row: the server's copy did not restore
        // it.
        a.Scan();
        Assert.Null(a.Get(made.Id));
    }

    [Fact]
    public void An_edit_in_the_outbox_at_a_restart_while_the_server_is_down_is_kept_over_the_catch_up()
    {
        var code = Project();
        var (a, ma) = Copy("A", code);
        var made = a.Create(Vp("Door 12"), null);
        Assert.True(Wait(() => ma.Waiting == 0));
        server.Stop();
        Assert.True(Wait(() => !ma.Connected));
        a.Update(a.Get(made.Id), v => v.Status = "Resolved", "A");
        // The program closes with the edit in the outbox and starts again before the server is back.
        ma.Dispose();
        mirrors.Remove(ma);
        // A new mirror on the same store starts from the outbox file left by the disposed one.
        var again = new ServerMirror(a, server.Url, code, "a", "A");
        mirrors.Add(again);
        server.Start();
        Assert.True(Wait(() => again.CaughtUp && again.Waiting == 0, 40));
        a.Scan();
        Assert.Equal("Resolved", a.Get(made.Id).Data.Status);
    }

    [Fact]
    public void An_edit_in_the_outbox_of_a_row_deleted_meanwhile_by_another_copy_does_not_bring_it_back()
    {
        var code = Project();
        var (a, ma) = Copy("A", code);
        var (b, mb) = Copy("B", code);
        var made = a.Create(Vp("Door 12"), null);
        Assert.True(Wait(() => { b.Scan(); return b.Get(made.Id) != null; }));
        server.Stop();
        Assert.True(Wait(() => !ma.Connected));
        a.Update(a.Get(made.Id), v => v.Status = "Resolved", "A");
        ma.Dispose();
        mirrors.Remove(ma);
        server.Start();
        // B, still connected, deletes the row while A's edit sits unsent in A's outbox.
        Assert.True(Wait(() => mb.Connected && mb.CaughtUp, 40));
        b.Delete(b.Get(made.Id), "B");
        Assert.True(Wait(() => mb.Waiting == 0));
        var again = new ServerMirror(a, server.Url, code, "a", "A");
        mirrors.Add(again);
        Assert.True(Wait(() => again.CaughtUp && again.Waiting == 0, 40));
        // A row made after it reaches B after anything the edit brought.
        var after = a.Create(Vp("After"), null);
        Assert.True(Wait(() => { b.Scan(); return b.Get(after.Id) != null; }));
        // Neither copy may get back the row that B deleted.
        Assert.Null(b.Get(made.Id));
        a.Scan();
        Assert.Null(a.Get(made.Id));
    }

    [Fact]
    public void Changes_in_the_outbox_whose_number_does_not_parse_arrive_when_the_copy_connects()
    {
        var code = Project();
        // The store is built only for its Root path; the folder must exist before the outbox is
        // written by hand.
        var root = Directory.CreateDirectory(new ViewpointStore(Path.Combine(folder, "A")).Root).FullName;
        // Both lines are patch messages that create a row; the request "old" is not a number and
        // "1" is.
        string Line(string req) => new Msg { T = "patch", Req = req, Id = req + "-row", Create = true, Fields = RowCodec.Encode(Vp("Door " + req)) }.ToJson();
        File.WriteAllLines(Path.Combine(root, ServerMirror.OutboxFile), [Line("old"), Line("1")]);
        Copy("A", code);
        var (b, _) = Copy("B", code);
        Assert.True(Wait(() => { b.Scan(); return b.Get("old-row") != null && b.Get("1-row") != null; }));
    }
}
