using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RevitBoard.Viewpoints.Sync;

// The connection to the relay server. `server` is the remote URL, `code` the project number;
// `since` gives the change number this copy was last brought up to date.
// Messages with a number of their own (Req) are remembered until the server confirms they were
// saved: the number of a change is reused when it connects again after a break, and a change that
// was not confirmed shows up as "not sent". Only messages with a number are confirmed.
public sealed class SyncClient : IDisposable
{
    // Up to this many bytes of JSON are sent in one message. A larger change is not sent, so that
    // no message passes the server's limit of one MB.
    private const int Piece = 900 * 1024;

    private readonly Uri uri;
    private readonly string user, name;
    private readonly Func<long> since;

    private ClientWebSocket? socket;
    private Task? loop;
    private long lastReq; // the last number given to one of our own changes

    private readonly ConcurrentQueue<Msg> outbox = new();  // waiting to be sent
    private readonly ConcurrentDictionary<string, Msg> pending = new(); // sent, confirmation not yet received
    private readonly SemaphoreSlim sendGate = new(1, 1);     // one sender at a time - the ordering of changes must be preserved
    private readonly object queueLock = new(); // guards the queue while a reconnect puts the unconfirmed changes back in order
    private readonly CancellationTokenSource cts = new();

    public event Action<Msg>? Received;
    public event Action<bool>? ConnectionChanged; // connected: yes/no
    public bool Connected { get; private set; }
    public int Waiting => pending.Count + outbox.Count; // sent but not yet confirmed + unsent

    public SyncClient(string server, string code, string user, string name, Func<long> since)
    {
        UriBuilder b = new(server.TrimEnd('/') + "/v1/projects/" + Uri.EscapeDataString(code) + "/ws");
        // http maps to ws and https to wss; the default port is then cleared, so the address ends
        // up without ":443" or ":80".
        b.Scheme = b.Scheme == "https" ? "wss" : b.Scheme == "http" ? "ws" : b.Scheme;
        if (b.Port == 443 && b.Scheme == "wss" || b.Port == 80 && b.Scheme == "ws")
            b.Port = -1;
        uri = b.Uri;
        this.user = user;
        this.name = name;
        this.since = since;
    }

    // Starts keeping the connection up. Returns immediately; it reports connecting and breaks.
    public void Start() => loop = Task.Run(RunAsync);

    // The messages that were sent but not yet confirmed, plus the ones still waiting - each number
    // once, in the order in which the numbers were given out.
    public List<Msg> NotConfirmed() => pending.Values.Concat(outbox.ToArray())
        .Where(m => m.Req != null).GroupBy(m => m.Req!).Select(d => d.First())
        .OrderBy(m => ReqOrder(m.Req!)).ToList();

    // The sort key of a change number; a number that does not parse goes after the others.
    private static long ReqOrder(string req) =>
        long.TryParse(req, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n : long.MaxValue;

    // The changes of the old session (the ones that were sent but not confirmed, plus the ones
    // still waiting) come back as they were - in their old order, under their own numbers; new
    // numbers continue after the highest of them.
    public void Restore(IEnumerable<Msg> left)
    {
        foreach (Msg m in left)
        {
            outbox.Enqueue(m);
            // Numbers that do not parse are queued but leave the counter alone, so new numbers
            // only go past the restored ones that parse. Restore has to run before Start and
            // before any Send, or new numbers could repeat old ones.
            if (long.TryParse(m.Req, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) && n > lastReq)
                lastReq = n;
        }
    }

    public event Action<string>? Confirmed; // the message with this number is settled: confirmed by the server, or dropped
    public Uri Server => new Uri(uri.GetLeftPart(UriPartial.Authority).Replace("wss://", "https://").Replace("ws://", "http://"));

    // You can send right away; a message sent while the server cannot be reached is saved and sent when the connection comes back.
    public void Send(Msg m)
    {
        // A presence message gets no number, so it is never confirmed and never kept for a resend.
        if (m.T == "presence")
        {
            if (!Connected)
                return; // presence only counts while the connection is there - a saved one would go out when it comes along, long after showing "has left"
        }
        else if (m.Req == null && m.T != "hello" && m.T != "ping")
            m.Req = Interlocked.Increment(ref lastReq).ToString(CultureInfo.InvariantCulture); // to be confirmed by the server

        lock (queueLock)
            outbox.Enqueue(m);
        ClientWebSocket? s = socket;
        if (Connected && s != null)
            _ = FlushAsync(s);
    }

    // Sends out what is waiting, as long as the server can be reached.
    private async Task FlushAsync(ClientWebSocket s)
    {
        await sendGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A message taken off the queue just as the socket closes is neither sent nor kept.
            while (s.State == WebSocketState.Open && outbox.TryDequeue(out Msg? m))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(m.ToJson());
                if (bytes.Length > Piece)
                {
                    RevitBoard.Ui.Log.Write($"sync: change {m.Req} ({m.T} {m.Id ?? m.Row}) not sent: {bytes.Length / 1024} KB, over the server's limit");
                    if (m.Req != null)
                        Confirmed?.Invoke(m.Req); // dropped - no answer will come for it
                    continue;
                }
                if (m.Req != null)
                    pending[m.Req] = m; // not "sent" until the answer comes - if the connection breaks, the message will be resent
                await s.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cts.Token).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            RevitBoard.Ui.Log.Write("sync: send failed: " + e.Message);
        }
        finally { sendGate.Release(); }
    }

    // Sends one message at once, past the queue, while holding the send gate.
    private async Task SendNowAsync(ClientWebSocket s, Msg m)
    {
        await sendGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await SendRawAsync(s, m).ConfigureAwait(false);
        }
        finally { sendGate.Release(); }
    }

    private Task SendRawAsync(ClientWebSocket s, Msg m)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(m.ToJson());
        return s.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cts.Token);
    }

    private async Task ReceiveAsync(ClientWebSocket s)
    {
        byte[] buf = new byte[65536];
        // Frames are collected until EndOfMessage; one message can span many 64 KB reads.
        MemoryStream ms = new();
        while (s.State == WebSocketState.Open && !cts.IsCancellationRequested)
        {
            WebSocketReceiveResult r = await s.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token).ConfigureAwait(false);
            if (r.MessageType == WebSocketMessageType.Close)
                break;
            ms.Write(buf, 0, r.Count);
            if (!r.EndOfMessage)
                continue;
            string text = Encoding.UTF8.GetString(ms.ToArray());
            ms.SetLength(0);
            Msg m;
            try { m = Msg.Parse(text); }
            catch (Exception e)
            {
                RevitBoard.Ui.Log.Write("sync: message not read: " + e.Message);
                continue;
            }
            // An ack for a number that is not pending, such as a repeat after a resend, raises no
            // Confirmed event but is still passed on as a message.
            if (m.T == "ack" && m.Req != null && pending.TryRemove(m.Req, out _))
                Confirmed?.Invoke(m.Req);
            else if (m.T == "error")
            {
                RevitBoard.Ui.Log.Write("sync: server error (req " + m.Req + "): " + m.Error);
                // A refused change is not retried; Confirmed is raised so that it stops counting
                // as not sent.
                if (m.Req != null && pending.TryRemove(m.Req, out Msg? bad))
                {
                    RevitBoard.Ui.Log.Write($"sync: change {m.Req} ({bad.T} {bad.Id ?? bad.Row}) dropped: the server refused it");
                    Confirmed?.Invoke(m.Req);
                }
            }
            // A handler that throws is logged, so one bad message does not end the receive loop
            // and with it the connection.
            try { Received?.Invoke(m); }
            catch (Exception e) { RevitBoard.Ui.Log.Write("sync: handling a message failed: " + e); }
        }
    }

    private async Task RunAsync()
    {
        // Seconds to wait before the next try; it doubles after each failure up to 30 (1, 2, 4,
        // ... 16, 30) and goes back to 1 once a connection is up.
        int wait = 1;
        while (!cts.IsCancellationRequested)
        {
            ClientWebSocket? s = null;
            try
            {
                s = new ClientWebSocket();
                s.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                await s.ConnectAsync(uri, cts.Token).ConfigureAwait(false);
                socket = s;
                // The hello goes out through the gate but ahead of the queue, so the server learns
                // the user and the change number to resume from before any resent change arrives.
                await SendNowAsync(s, new Msg { T = "hello", Since = since(), User = user, Name = name }).ConfigureAwait(false);
                // The changes that were sent but not confirmed go back before the ones waiting, once each and in the order of their numbers, and only then the connection counts as up.
                await sendGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // The lock keeps Send from slipping a new change in between the emptying and
                    // the refilling of the queue, where it would land ahead of older numbers.
                    lock (queueLock)
                    {
                        // Unconfirmed changes are gathered before the waiting ones; a change can
                        // sit in both places, so grouping by number keeps one copy. Messages
                        // without a number (presence, ping) are dropped here and never sent on the
                        // new connection.
                        List<Msg> left = new(pending.Values);
                        while (outbox.TryDequeue(out Msg? w))
                            left.Add(w);
                        pending.Clear();
                        // Numbers are sorted as longs, not as text, so "10" comes after "9".
                        foreach (Msg w in left.Where(m => m.Req != null).GroupBy(m => m.Req!).Select(d => d.First())
                            .OrderBy(m => ReqOrder(m.Req!)))
                            outbox.Enqueue(w);
                    }
                    // The connection counts as up only once the queue is back in order; before
                    // that, Send only queues and does not flush.
                    Connected = true;
                    wait = 1;
                    ConnectionChanged?.Invoke(true);
                }
                finally { sendGate.Release(); }
                await FlushAsync(s).ConfigureAwait(false);
                await ReceiveAsync(s).ConfigureAwait(false);
            }
            catch (Exception e) when (!cts.IsCancellationRequested)
            {
                RevitBoard.Ui.Log.Write($"sync: connection to {uri.Host} lost: {e.GetType().Name} {e.Message}");
            }
            catch { }
            finally
            {
                // The "lost" event fires only when "up" was reported, so a connect that fails
                // never reports a break.
                if (Connected) { Connected = false; ConnectionChanged?.Invoke(false); }
                socket = null;
                try { s?.Dispose(); } catch { }
            }

            if (cts.IsCancellationRequested)
                break;
            try { await Task.Delay(TimeSpan.FromSeconds(wait), cts.Token).ConfigureAwait(false); }
            catch { break; }
            wait = Math.Min(30, wait * 2);
        }
    }

    public void Dispose()
    {
        cts.Cancel();
        // Abort ends a receive that is still waiting; the loop is given at most two seconds to
        // finish.
        try { socket?.Abort(); } catch { }
        try { loop?.Wait(2000); } catch { }
    }

    // Server address + project name -> (project number, null) or (null, what went wrong).
    public static async Task<(string? Code, string? Error)> CreateProjectAsync(string server, string name)
    {
        try
        {
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
            StringContent body = new(new Msg { Name = name }.ToJson(), Encoding.UTF8, "application/json");
            HttpResponseMessage r = await http.PostAsync(server.TrimEnd('/') + "/v1/projects", body).ConfigureAwait(false);
            string t = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!r.IsSuccessStatusCode)
                return (null, $"{(int)r.StatusCode}: {t}");
            // The code is read from the answer text with a pattern, not a JSON parser; an empty
            // match counts as no code.
            string code = Regex.Match(t, "\"code\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
            return code.Length > 0 ? (code, null) : (null, "no code in the answer");
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }
}
