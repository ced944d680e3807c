using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuateRix.Mcp
{
    /// <summary>
    /// "--setup &lt;client&gt;" connects an AI client on this computer to this server: its
    /// MCP server entry "quaterix", which starts this program over stdio, is written into
    /// the client's configuration file. "--config &lt;client&gt;" prints the entry instead.
    /// </summary>
    public static class Setup
    {
        // Client name, its configuration file, and the key its servers are listed under.
        private static readonly (string Name, Func<string> File, string Key)[] Clients =
        {
            ("claude", () => In(Environment.SpecialFolder.ApplicationData, "Claude", "claude_desktop_config.json"), "mcpServers"),
            ("gemini", () => In(Environment.SpecialFolder.UserProfile, ".gemini", "settings.json"), "mcpServers"),
            ("cursor", () => In(Environment.SpecialFolder.UserProfile, ".cursor", "mcp.json"), "mcpServers"),
            ("vscode", () => In(Environment.SpecialFolder.ApplicationData, "Code", "User", "mcp.json"), "servers"),
        };

        // DoNotVerify: the folder is given even when it does not exist yet.
        private static string In(Environment.SpecialFolder folder, params string[] parts) =>
            Path.Combine([Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify), .. parts]);

        public static int Run(string client, bool configOnly)
        {
            var c = Clients.FirstOrDefault(x => x.Name == client.ToLowerInvariant());
            if (c.Name == null)
            {
                Console.Error.WriteLine("Unknown client '" + client + "'. Known: " + string.Join(", ", Clients.Select(x => x.Name)));
                return 1;
            }
            var entry = Entry();
            if (c.Key == "servers") entry["type"] = "stdio";
            var options = new JsonSerializerOptions { WriteIndented = true };
            if (configOnly)
            {
                Console.WriteLine(new JsonObject { [c.Key] = new JsonObject { ["quaterix"] = entry } }.ToJsonString(options));
                return 0;
            }
            // The client's other settings and servers stay as they are.
            var file = c.File();
            var config = File.Exists(file) && File.ReadAllText(file).Trim().Length > 0
                ? JsonNode.Parse(File.ReadAllText(file)).AsObject() : new JsonObject();
            if (config[c.Key] is not JsonObject servers) config[c.Key] = servers = new JsonObject();
            servers["quaterix"] = entry;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, config.ToJsonString(options));
            Console.WriteLine("QuateRix added to " + client + ": " + file + " (restart " + client + " to load it)");
            return 0;
        }

        // The command that starts this server: its own executable, or "dotnet QuateRix.Mcp.dll"
        // when it runs under the dotnet host.
        private static JsonObject Entry()
        {
            var exe = Environment.ProcessPath;
            var args = new JsonArray();
            if (Path.GetFileNameWithoutExtension(exe) == "dotnet") args.Add(typeof(Program).Assembly.Location);
            return new JsonObject { ["command"] = exe, ["args"] = args };
        }
    }
}
