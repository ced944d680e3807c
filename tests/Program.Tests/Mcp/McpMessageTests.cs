/*
 * Feeds single JSON-RPC messages and batches straight to Program.Handle and checks the JSON it
 * returns, or null when no answer is owed. The tests cover initialize, the tool and prompt lists,
 * and batches that mix requests with notifications. They also cover parse and method errors, and
 * tool calls whose failures come back as tool results rather than protocol errors.
 */
using System.Text.Json;
using QuateRix.Mcp;
using QuateRix.Protocol;
using Xunit;

namespace Program.Tests.Mcp;

/// <summary>One JSON-RPC message in, its answer out, as the stdio loop and the HTTP mode call it.</summary>
[Collection("QuateRix pipe")]
public class McpMessageTests
{
    static JsonElement Answer(string message) => JsonDocument.Parse(QuateRix.Mcp.Program.Handle(message)).RootElement;

    /// <summary>
    /// Builds a request with the given id and method, adding params only when they are given.
    /// </summary>
    static JsonElement Call(string method, string paramsJson = null, int id = 1) =>
        Answer($"{{\"jsonrpc\":\"2.0\",\"id\":{id},\"method\":\"{method}\"" + (paramsJson == null ? "}" : $",\"params\":{paramsJson}}}"));

    [Theory]
    [InlineData("{\"protocolVersion\":\"2024-11-05\"}", "2024-11-05")]
    [InlineData(null, "2025-06-18")]
    public void Initialize_echoes_the_clients_protocol_version(string p, string expected)
    {
        // Initialize echoes the client's protocolVersion when one is sent, and gives its own
        // otherwise.
        var r = Call("initialize", p).GetProperty("result");
        Assert.Equal(expected, r.GetProperty("protocolVersion").GetString());
        Assert.Equal("quaterix", r.GetProperty("serverInfo").GetProperty("name").GetString());
        Assert.True(r.GetProperty("capabilities").TryGetProperty("tools", out _));
    }

    [Fact]
    public void Tools_list_gives_the_36_tools_with_their_schemas()
    {
        var tools = Call("tools/list").GetProperty("result").GetProperty("tools");
        // Every one of the tools carries an object inputSchema.
        Assert.Equal(36, tools.GetArrayLength());
        Assert.All(tools.EnumerateArray(), t => Assert.Equal(JsonValueKind.Object, t.GetProperty("inputSchema").ValueKind));
    }

    [Fact]
    public void Prompts_list_and_get_give_each_roles_playbook()
    {
        var names = Call("prompts/list").GetProperty("result").GetProperty("prompts").EnumerateArray()
            .Select(p => p.GetProperty("name").GetString()).ToList();
        // Prompt names are the playbook roles with a team- prefix, in the same order.
        Assert.Equal(Playbook.Roles.Select(r => "team-" + r), names);
        var msg = Call("prompts/get", "{\"name\":\"team-bim\"}").GetProperty("result").GetProperty("messages")[0];
        Assert.Equal(Playbook.Get("bim"), msg.GetProperty("content").GetProperty("text").GetString());
        // Without a name the request fails as an internal error, not a crash.
        Assert.Equal(-32603, Call("prompts/get", "{}").GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public void Batches_answer_what_is_owed_and_notifications_nothing()
    {
        // The batch answer is an array that holds only the ping's reply, since the notification
        // owes nothing.
        var batch = Answer("[{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"ping\"},{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}]");
        Assert.Equal(JsonValueKind.Array, batch.ValueKind);
        Assert.Equal(7, Assert.Single(batch.EnumerateArray()).GetProperty("id").GetInt32());
        // A lone notification, or a batch made only of notifications, gives null, so nothing is
        // written back.
        Assert.Null(QuateRix.Mcp.Program.Handle("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}"));
        Assert.Null(QuateRix.Mcp.Program.Handle("[{\"jsonrpc\":\"2.0\",\"method\":\"a\"},{\"jsonrpc\":\"2.0\",\"method\":\"b\"}]"));
    }

    [Fact]
    public void Bad_json_throws_and_an_unknown_method_is_refused()
    {
        // Malformed JSON throws to the caller. An unknown method gets JSON-RPC code -32601, method
        // not found.
        Assert.ThrowsAny<JsonException>(() => QuateRix.Mcp.Program.Handle("{not json"));
        var e = Call("resources/list").GetProperty("error");
        Assert.Equal(-32601, e.GetProperty("code").GetInt32());
    }

    /// <summary>
    /// A known tool with a known role succeeds. An unknown role, an unknown tool, or status with
    /// nothing to connect to each come back as a result with isError set and text starting as
    /// given.
    /// </summary>
    [Theory]
    [InlineData("{\"name\":\"playbook\",\"arguments\":{\"role\":\"mep\"}}", false, "ROLE: MEP")]
    [InlineData("{\"name\":\"playbook\",\"arguments\":{\"role\":\"chef\"}}", true, "role: lead")]
    [InlineData("{\"name\":\"no_such_tool\"}", true, "Unknown tool: no_such_tool")]
    [InlineData("{\"name\":\"status\"}", true, "No Revit with QuateRix is running")]
    public void Tool_calls_answer_as_tool_results(string p, bool isError, string text)
    {
        var r = Call("tools/call", p).GetProperty("result");
        Assert.Equal(isError, r.GetProperty("isError").GetBoolean());
        Assert.StartsWith(text, r.GetProperty("content")[0].GetProperty("text").GetString());
    }
}
