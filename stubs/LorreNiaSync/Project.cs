// Stand-in for the LorreNia sync server: one project. Every change gets the project's next change
// number (seq), is saved, answered with ack (or error) to its sender and relayed to every client
// of the project; a client that says hello gets welcome and the changes after its "since".
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace LorreNiaSync;

public sealed class Project
{
    public const string StateFile = "project.json";
    // The client sends at most 900 KB of JSON in one message; the server's limit is one MB.
    public const int Limit = 1024 * 1024;

    // What is kept: rows (merged cells), tables, comments and pictures, each with the number of
    // its last change. A removed one stays as a tombstone so that a client catching up hears of it.
    public sealed class Item
    {
        public long Seq { get; set; }
        public bool Deleted { get; set; }
        public string? Row { get; set; }
        public string? Id { get; set; }
        public string? Body { get; set; }
        public string? Etag { get; set; }
        public string? By { get; set; }
        public Dictionary<string, string?>? Fields { get; set; }
    }

    public sealed class Saved
    {
        public string Name { get; set; } = "";
        public long Seq { get; set; }
        public Dictionary<string, Item> Rows { get; set; } = new();
        public Dictionary<string, Item> Tables { get; set; } = new();
        public Dictionary<string, Item> Comments { get; set; } = new();
        public Dictionary<string, Item> Files { get; set; } = new();
    }

    sealed class Peer
    {
        public readonly string Id = Guid.NewGuid().ToString("N");
        public readonly Channel<string> Out = Channel.CreateUnbounded<string>();
        public string? User, Name, Row;
        public bool Editing, Hello;
    }

    readonly string folder;
    readonly object gate = new();
    readonly List<Peer> peers = new();
    public readonly Saved State;
    public string Code => Path.GetFileName(folder);

    public Project(string folder, string? name = null)
    {
        this.folder = folder;
        Directory.CreateDirectory(folder);
        State = name == null
            ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(Path.Combine(folder, StateFile)))!
            : new Saved { Name = name };
        if (name != null) Save();
    }

    void Save()
    {
        string file = Path.Combine(folder, StateFile);
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(State));
        File.Move(file + ".tmp", file, true);
    }

    // ---- pictures ----

    // Row and file name become a path under files/: no rooted path, no "." or ".." part.
    string? FilePath(string row, string file)
    {
        var parts = (row + "/" + file).Split('/');
        if (parts.Any(s => s.Length == 0 || s == "." || s == ".." || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            return null;
        return Path.Combine([folder, "files", .. parts]);
    }

    public bool PutFile(string row, string file, byte[] bytes)
    {
        var path = FilePath(row, file);
        if (path == null) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return true;
    }

    public byte[]? GetFile(string row, string file)
    {
        var path = FilePath(row, file);
        return path != null && File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    // ---- the change stream ----

    public async Task Serve(WebSocket socket, CancellationToken stop)
    {
        var peer = new Peer();
        lock (gate) peers.Add(peer);
        var writer = Task.Run(async () =>
        {
            await foreach (var text in peer.Out.Reader.ReadAllAsync())
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        });
        try
        {
            var buf = new byte[65536];
            var ms = new MemoryStream();
            while (socket.State == WebSocketState.Open && !stop.IsCancellationRequested)
            {
                var r = await socket.ReceiveAsync(buf, stop);
                if (r.MessageType == WebSocketMessageType.Close) break;
                // Past the limit the rest of the message is read and dropped.
                if (ms.Length <= Limit) ms.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                bool over = ms.Length > Limit;
                string text = over ? "" : Encoding.UTF8.GetString(ms.ToArray());
                ms.SetLength(0);
                if (over) { Send(peer, new Msg { T = "error", Error = "message over the server's limit of 1 MB" }); continue; }
                Msg m;
                try { m = Msg.Parse(text); }
                catch (Exception e) { Send(peer, new Msg { T = "error", Error = "message not read: " + e.Message }); continue; }
                Handle(peer, m);
            }
        }
        catch (Exception) when (stop.IsCancellationRequested || socket.State != WebSocketState.Open) { }
        finally
        {
            lock (gate)
            {
                peers.Remove(peer);
                peer.Out.Writer.TryComplete();
                Presence();
            }
            // What was queued for this client goes out before the close.
            try { await writer; } catch { }
            if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); } catch { }
        }
    }

    static void Send(Peer peer, Msg m) => peer.Out.Writer.TryWrite(m.ToJson());

    // To every client that has said hello but the one the change came from (it has the change).
    void Relay(Msg m, Peer? from = null)
    {
        string text = m.ToJson();
        foreach (var p in peers.Where(p => p.Hello && p != from)) p.Out.Writer.TryWrite(text);
    }

    void Presence() => Relay(new Msg
    {
        T = "presence",
        Rows = peers.Where(p => p.Hello).Select(p => new Msg { Id = p.Id, User = p.User, Name = p.Name, Row = p.Row, Editing = p.Editing }).ToList(),
    });

    void Handle(Peer peer, Msg m)
    {
        lock (gate)
        {
            string? refused = m.T switch
            {
                "hello" => Hello(peer, m),
                "ping" => null,
                "presence" => Presence(peer, m),
                "patch" => Patch(peer, m),
                "delete" => Delete(peer, m),
                "comment" => Comment(peer, m),
                "table" => Table(peer, m),
                "file" => FileChanged(peer, m),
                _ => "unknown message type '" + m.T + "'",
            };
            if (refused != null) Send(peer, new Msg { T = "error", Req = m.Req, Error = refused });
            else if (m.Req != null) Send(peer, new Msg { T = "ack", Req = m.Req, Seq = State.Seq });
        }
    }

    string? Hello(Peer peer, Msg m)
    {
        peer.User = m.User;
        peer.Name = m.Name;
        peer.Hello = true;
        Send(peer, new Msg { T = "welcome", Id = peer.Id, Seq = State.Seq });
        Send(peer, new Msg
        {
            T = "batch", Last = true,
            Rows = State.Rows.Where(kv => kv.Value.Seq > m.Since).Select(kv => RowMsg(kv.Key, kv.Value)).ToList(),
            Tables = State.Tables.Where(kv => kv.Value.Seq > m.Since).Select(kv => TableMsg(kv.Key, kv.Value)).ToList(),
            Comments = State.Comments.Values.Where(c => c.Seq > m.Since).Select(CommentMsg).ToList(),
            Files = State.Files.Values.Where(f => f.Seq > m.Since).Select(FileMsg).ToList(),
        });
        Presence();
        return null;
    }

    string? Presence(Peer peer, Msg m)
    {
        peer.Row = m.Row;
        peer.Editing = m.Editing;
        Presence();
        return null;
    }

    // A patch sets the cells it carries (a null clears one) on the row; "create" makes the row.
    string? Patch(Peer peer, Msg m)
    {
        if (string.IsNullOrEmpty(m.Id)) return "patch without a row id";
        if (!State.Rows.TryGetValue(m.Id, out var row) || row.Deleted)
        {
            if (!m.Create) return "no row " + m.Id;
            State.Rows[m.Id] = row = new Item { Fields = new() };
        }
        foreach (var (k, v) in m.Fields ?? new())
            if (v == null) row.Fields!.Remove(k); else row.Fields![k] = v;
        Changed(row, peer);
        Relay(RowMsg(m.Id, row), peer);
        return null;
    }

    string? Delete(Peer peer, Msg m)
    {
        if (m.Id == null || !State.Rows.TryGetValue(m.Id, out var row)) return "no row " + m.Id;
        row.Deleted = true;
        row.Fields = new();
        Changed(row, peer);
        Relay(RowMsg(m.Id, row), peer);
        return null;
    }

    // Comments never change once written: a repeat of one already kept is only confirmed.
    string? Comment(Peer peer, Msg m)
    {
        if (string.IsNullOrEmpty(m.Id) || string.IsNullOrEmpty(m.Row)) return "comment without id or row";
        string key = m.Row + "/" + m.Id;
        if (State.Comments.ContainsKey(key)) return null;
        var c = State.Comments[key] = new Item { Row = m.Row, Id = m.Id, Body = m.Body };
        Changed(c, peer);
        Relay(CommentMsg(c), peer);
        return null;
    }

    string? Table(Peer peer, Msg m)
    {
        if (string.IsNullOrEmpty(m.Id)) return "table without id";
        var t = State.Tables[m.Id] = new Item { Body = m.Deleted ? null : m.Body, Deleted = m.Deleted };
        Changed(t, peer);
        Relay(TableMsg(m.Id, t), peer);
        return null;
    }

    // A picture is announced after its upload; its etag is the SHA-1 of the bytes kept here.
    string? FileChanged(Peer peer, Msg m)
    {
        var path = m.Row == null || m.Name == null ? null : FilePath(m.Row, m.Name);
        if (path == null) return "bad file name: " + m.Row + "/" + m.Name;
        var f = new Item { Row = m.Row, Id = m.Name, Deleted = m.Deleted };
        if (m.Deleted) File.Delete(path);
        else if (!File.Exists(path)) return "picture " + m.Row + "/" + m.Name + " not uploaded";
        else f.Etag = Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
        State.Files[m.Row + "/" + m.Name] = f;
        Changed(f, peer);
        Relay(FileMsg(f), peer);
        return null;
    }

    void Changed(Item item, Peer peer)
    {
        item.Seq = ++State.Seq;
        item.By = peer.User;
        Save();
    }

    static Msg RowMsg(string id, Item r) => new() { T = "row", Id = id, Fields = r.Deleted ? null : r.Fields, Deleted = r.Deleted, Seq = r.Seq, By = r.By };
    static Msg TableMsg(string id, Item t) => new() { T = "table", Id = id, Body = t.Body, Deleted = t.Deleted, Seq = t.Seq, By = t.By };
    static Msg CommentMsg(Item c) => new() { T = "comment", Id = c.Id, Row = c.Row, Body = c.Body, Seq = c.Seq, By = c.By };
    static Msg FileMsg(Item f) => new() { T = "file", Row = f.Row, Name = f.Id, Etag = f.Etag, Deleted = f.Deleted, Seq = f.Seq, By = f.By };
}
