/*
 * Starts the server executable in HTTP mode on a free loopback port, once for the whole class, and
 * sends it raw requests through the fixture's shared client. Send fills in the key and a default
 * body. The tests check which paths, methods and keys get an answer, and that initialize returns a
 * session header while notifications get 202. They also check that local-only tools are refused
 * over HTTP and that the process exits early on a short key.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Program.Tests.Mcp;

/// <summary>QuateRix.Mcp --http on a loopback port, started once for the class.</summary>
public sealed class HttpServer : IDisposable
{
    public const string Key = "k3y-0123456789abcdef";
    public readonly HttpClient Client;
    readonly Process _process;

    public HttpServer()
    {
        // Binding port 0 lets the operating system pick a free port. The listener is stopped again
        // so the server can take that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        _process = McpProcess.Start(["--http", port.ToString(), Key]);
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        // Polls up to 100 times, 100 ms apart, until the server accepts a connection. Any HTTP
        // answer counts as ready; a refused connection surfaces as AggregateException from Result.
        for (var i = 0; i < 100; i++)
        {
            try { Client.GetAsync("/").Result.Dispose(); return; }
            catch (AggregateException) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// The server runs until it is killed, so the fixture ends it when the class is done.
    /// </summary>
    public void Dispose() { _process.Kill(); _process.Dispose(); Client.Dispose(); }
}

public class McpHttpTests(HttpServer server) : IClassFixture<HttpServer>
{
    /// <summary>
    /// The default body is a JSON-RPC ping. KEY in the path or in the header is replaced with the
    /// real key.
    /// </summary>
    HttpResponseMessage Send(string method, string path, string body = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}", string auth = null)
    {
        var m = new HttpRequestMessage(new HttpMethod(method), path.Replace("KEY", HttpServer.Key));
        // Only POST and PUT carry a body.
        if (method is "POST" or "PUT") m.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (auth != null) m.Headers.TryAddWithoutValidation("Authorization", auth.Replace("KEY", HttpServer.Key));
        return server.Client.SendAsync(m).Result;
    }

    /// <summary>
    /// The key opens a path either as its first segment or as a bearer token. A missing or wrong
    /// key gets 404, the same as an unknown path. On a keyed path, POST and DELETE answer 200,
    /// while GET and PUT get 405.
    /// </summary>
    [Theory]
    [InlineData("POST", "/KEY/mcp", null, 200)]
    [InlineData("POST", "/KEY/", null, 200)]
    [InlineData("POST", "/mcp", "Bearer KEY", 200)]
    [InlineData("POST", "/mcp", null, 404)]
    [InlineData("POST", "/mcp", "Bearer wrong-key-0123456789", 404)]
    [InlineData("POST", "/KEY/other", null, 404)]
    [InlineData("GET", "/KEY/mcp", null, 405)]
    [InlineData("DELETE", "/KEY/mcp", null, 200)]
    [InlineData("PUT", "/KEY/mcp", null, 405)]
    public void Only_the_keyed_paths_answer_and_only_post_carries_messages(string method, string path, string auth, int status)
    {
        using var r = Send(method, path, auth: auth);
        Assert.Equal(status, (int)r.StatusCode);
    }

    [Fact]
    public void Initialize_opens_a_session_and_notifications_get_202()
    {
        using var init = Send("POST", "/KEY/mcp", "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\"}");
        // Initialize hands out a session id in the Mcp-Session-Id header.
        Assert.True(init.Headers.Contains("Mcp-Session-Id"));
        Assert.Equal("quaterix", JsonDocument.Parse(init.Content.ReadAsStringAsync().Result).RootElement
            .GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());
        using var note = Send("POST", "/KEY/mcp", "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
        // A notification has no id, so it gets 202 and no JSON-RPC answer.
        Assert.Equal(202, (int)note.StatusCode);
    }

    [Fact]
    public void Local_tools_are_refused_over_the_link()
    {
        // The tool is refused as a tool result with isError set, not as a JSON-RPC error.
        using var r = Send("POST", "/KEY/mcp", "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"project_log\"}}");
        var result = JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement.GetProperty("result");
        Assert.True(result.GetProperty("isError").GetBoolean());
        Assert.Contains("not over the internet link", result.GetProperty("content")[0].GetProperty("text").GetString());
    }

    [Fact]
    public void A_short_key_is_refused_before_listening()
    {
        // A key shorter than 16 characters stops the process with exit code 2 and a message on
        // stderr.
        var (code, _, err) = McpProcess.Run(["--http", "1", "short"]);
        Assert.Equal(2, code);
        Assert.Contains("16 characters", err);
    }
}
