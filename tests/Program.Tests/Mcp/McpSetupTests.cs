/*
 * Runs the program's --config and --setup options as a separate process. It checks the JSON
 * printed, or written into a client's config file under a temporary home folder, and the refusal
 * of an unknown client.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Program.Tests.Mcp;

/// <summary>--setup / --config, run as the program with a temporary home folder.</summary>
public class McpSetupTests
{
    [Fact]
    public void Config_prints_an_entry_that_starts_this_server()
    {
        // Run without a home folder, so the real environment is used. The printed entry's command
        // must be a file that exists on this machine, with the MCP dll as its first argument.
        var (code, output, _) = McpProcess.Run(["--config", "cursor"]);
        Assert.Equal(0, code);
        var entry = JsonNode.Parse(output)["mcpServers"]["quaterix"];
        Assert.True(File.Exists(entry["command"].GetValue<string>()));
        Assert.EndsWith("QuateRix.Mcp.dll", entry["args"][0].GetValue<string>());
    }

    /// <summary>
    /// Two cases. In the first, the config already holds another server and an unrelated theme key,
    /// and both must survive the setup. In the second, no config exists and the new entry must have
    /// type stdio. The client name in the second case is given in mixed case.
    /// </summary>
    [Theory]
    [InlineData("cursor", ".cursor/mcp.json", "mcpServers", "{\"mcpServers\":{\"other\":{\"command\":\"x\"}},\"theme\":\"dark\"}")]
    [InlineData("VSCode", ".config/Code/User/mcp.json", "servers", null)]
    public void Setup_adds_the_entry_to_the_clients_config_and_keeps_the_rest(string client, string file, string key, string before)
    {
        var home = Path.Combine(Path.GetTempPath(), "qx-home-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(home, file);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (before != null) File.WriteAllText(path, before);
            // Setup runs with the temporary home, so the file it writes is the one at path under
            // that home.
            Assert.Equal(0, McpProcess.Run(["--setup", client], home).Code);
            var config = JsonNode.Parse(File.ReadAllText(path));
            Assert.NotNull(config[key]["quaterix"]["command"]);
            if (before != null) Assert.Equal("dark", config["theme"].GetValue<string>());
            if (before != null) Assert.Equal("x", config[key]["other"]["command"].GetValue<string>());
            else Assert.Equal("stdio", config[key]["quaterix"]["type"].GetValue<string>());
        }
        finally { Directory.Delete(home, true); }
    }

    [Fact]
    public void An_unknown_client_is_refused_with_the_known_ones()
    {
        // An unknown client name gives exit code 1 and a stderr message listing the accepted
        // names.
        var (code, _, err) = McpProcess.Run(["--setup", "notepad"]);
        Assert.Equal(1, code);
        Assert.Contains("claude, gemini, cursor, vscode", err);
    }
}
