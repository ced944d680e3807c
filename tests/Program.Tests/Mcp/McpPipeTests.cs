/*
 * Drives the MCP program's Handle with JSON-RPC tools/call text, and its SelfTest, against a
 * TestPipeServer whose name is put in Program.PipeOverride. Each test then checks both what the
 * server received and what came back. Each test sets PipeOverride before it calls, and Dispose
 * clears it again, so a later test that starts no server looks for the default pipe.
 */
using System.Text.Json;
using QuateRix.Mcp;
using QuateRix.Protocol;
using Xunit;

namespace Program.Tests.Mcp;

/// <summary>
/// Tests in this collection run one after another because they all write the same static
/// PipeOverride. Run side by side, one test's server name would replace another's. LinkTests joins
/// the same collection for that reason.
/// </summary>
[CollectionDefinition("QuateRix pipe", DisableParallelization = true)]
public class QuateRixPipeCollection { }

/// <summary>A tools/call through Bridge to a test-side add-in on a pipe (Program.PipeOverride names it), and SelfTest.</summary>
[Collection("QuateRix pipe")]
public class McpPipeTests : IDisposable
{
    /// <summary>
    /// xUnit disposes the test class instance after each test, so the override is cleared even when
    /// an assertion has thrown.
    /// </summary>
    public void Dispose() => QuateRix.Mcp.Program.PipeOverride = null;

    /// <summary>
    /// Wraps the params JSON in a request with the fixed id 3 and returns only its result member.
    /// An answer without result makes GetProperty throw, which fails the test.
    /// </summary>
    static JsonElement CallTool(string p) => JsonDocument.Parse(QuateRix.Mcp.Program.Handle(
        "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":" + p + "}")).RootElement.GetProperty("result");

    [Fact]
    public void A_tool_call_goes_over_the_pipe_and_comes_back_as_text_and_image()
    {
        using var server = new TestPipeServer(r => new PipeResponse
        {
            Ok = true, Text = "{\"views\":" + r.Args.Count + "}",
            Images = [new PipeImage { Mime = "image/png", Base64 = "iVBORw0KGgo=", SavedAs = "/tmp/v.png" }],
        });
        QuateRix.Mcp.Program.PipeOverride = server.Name;
        var r = CallTool("{\"name\":\"model_view\",\"arguments\":{\"ids\":[12,13],\"size\":800,\"top\":true,\"view\":\"a, b\"}}");

        var req = Assert.Single(server.Seen);
        Assert.Equal("model_view", req.Tool);
        // Arguments of every JSON kind reach the pipe as strings. The array [12,13] becomes
        // "12,13", the number 800 becomes "800" and true becomes "true". A string value is passed
        // as it is.
        Assert.Equal(new Dictionary<string, string> { ["ids"] = "12,13", ["size"] = "800", ["top"] = "true", ["view"] = "a, b" }, req.Args);
        Assert.False(r.GetProperty("isError").GetBoolean());
        var content = r.GetProperty("content");
        // The server writes Args.Count into its text, so the four arguments give {"views":4}. That
        // text comes back unchanged as the first content item.
        Assert.Equal("{\"views\":4}", content[0].GetProperty("text").GetString());
        // The image follows the text as a second content item, carrying the base64 data and MIME
        // type the server returned.
        Assert.Equal("image", content[1].GetProperty("type").GetString());
        Assert.Equal("iVBORw0KGgo=", content[1].GetProperty("data").GetString());
        Assert.Equal("image/png", content[1].GetProperty("mimeType").GetString());
    }

    [Fact]
    public void A_refused_call_puts_the_add_ins_error_first()
    {
        // The response has Ok false with both Error and Text set. The result is flagged isError,
        // and its content holds the error first and the text after it.
        using var server = new TestPipeServer(_ => new PipeResponse { Ok = false, Error = "No model is open in Revit.", Text = "partial" });
        QuateRix.Mcp.Program.PipeOverride = server.Name;
        var r = CallTool("{\"name\":\"list_levels\"}");
        Assert.True(r.GetProperty("isError").GetBoolean());
        Assert.Equal(["No model is open in Revit.", "partial"], r.GetProperty("content").EnumerateArray().Select(c => c.GetProperty("text").GetString()));
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 1)]
    public void SelfTest_asks_the_add_in_for_its_status_and_writes_the_answer(bool ok, int code)
    {
        // The server answers only the status tool. Any other tool name comes back as a failure
        // naming that tool, so a SelfTest that asked for something else would fail both cases.
        using var server = new TestPipeServer(r => r.Tool == "status"
            ? new PipeResponse { Ok = ok, Text = ok ? "{\"revit\":\"2025\"}" : null, Error = ok ? null : "link off" }
            : new PipeResponse { Ok = false, Error = "unexpected " + r.Tool });
        QuateRix.Mcp.Program.PipeOverride = server.Name;
        // A fresh folder under the temp path for each run. The finally deletes it recursively
        // whatever the assertions do.
        var dir = Path.Combine(Path.GetTempPath(), "qx-selftest-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The exit code is 0 when the add-in answers Ok and 1 when it refuses. Either way the
            // answer's text or error goes to the pipe name plus -status.json in dir, and the
            // verdict ends selftest.txt.
            Assert.Equal(code, SelfTest.Run(dir));
            Assert.Equal(ok ? "{\"revit\":\"2025\"}" : "link off", File.ReadAllText(Path.Combine(dir, server.Name + "-status.json")));
            Assert.EndsWith(ok ? "OK" : "FAILED", File.ReadAllText(Path.Combine(dir, "selftest.txt")).TrimEnd());
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void SelfTest_with_no_add_in_running_fails_with_its_reason()
    {
        var dir = Path.Combine(Path.GetTempPath(), "qx-selftest-" + Guid.NewGuid().ToString("N"));
        try
        {
            // No PipeOverride is set here, so SelfTest looks for its default pipe. The test
            // expects nothing to answer there, giving code 1 and the reason in selftest.txt.
            Assert.Equal(1, SelfTest.Run(dir));
            Assert.Contains("No Revit with QuateRix is running", File.ReadAllText(Path.Combine(dir, "selftest.txt")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
