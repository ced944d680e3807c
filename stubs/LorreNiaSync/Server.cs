// Stand-in for the LorreNia sync server: the projects, each kept in its own folder under the data
// folder (project.json and files/), loaded again at start.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace LorreNiaSync;

public sealed class Server
{
    readonly string data;
    readonly ConcurrentDictionary<string, Project> projects = new();

    public Server(string dataFolder)
    {
        data = dataFolder;
        Directory.CreateDirectory(data);
        foreach (var dir in Directory.GetDirectories(data))
            if (File.Exists(Path.Combine(dir, Project.StateFile)))
                projects[Path.GetFileName(dir)] = new Project(dir);
    }

    public Project Create(string name)
    {
        string code = Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant();
        var p = new Project(Path.Combine(data, code), name);
        projects[code] = p;
        return p;
    }

    public Project? Find(string code) => projects.TryGetValue(code, out var p) ? p : null;
}
