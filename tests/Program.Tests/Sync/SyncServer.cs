using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Program.Tests.Sync;

/// <summary>The sync stand-in (stubs/LorreNiaSync) as its own process on a loopback port, with a temporary data folder.</summary>
sealed class SyncServer : IDisposable
{
    public readonly int Port;
    public readonly string Data = Path.Combine(Path.GetTempPath(), "lns-" + Guid.NewGuid().ToString("N"));
    public string Url => "http://127.0.0.1:" + Port;
    Process _process;

    public SyncServer()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Start();
    }

    public void Start()
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "LorreNiaSync.dll"), "--port", Port.ToString(), "--data", Data })
            psi.ArgumentList.Add(a);
        _process = Process.Start(psi);
        // The first line is written once it listens.
        _process.StandardOutput.ReadLine();
    }

    public void Stop()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }

    public void Dispose()
    {
        Stop();
        Directory.Delete(Data, true);
    }
}
