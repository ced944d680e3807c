using System.IO.Pipes;
using QuateRix.Protocol;

namespace Program.Tests.Mcp;

/// <summary>
/// Plays the QuateRix add-in's side of the link: a named pipe speaking 005's Wire, one
/// request and one answer per connection (a Unix socket under .NET on Linux).
/// </summary>
sealed class TestPipeServer : IDisposable
{
    public readonly string Name = Wire.PipePrefix + "test-" + Guid.NewGuid().ToString("N");
    public readonly List<PipeRequest> Seen = new();
    readonly CancellationTokenSource _stop = new();
    readonly Task _loop;

    public TestPipeServer(Func<PipeRequest, PipeResponse> answer)
    {
        _loop = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                using var pipe = new NamedPipeServerStream(Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try { await pipe.WaitForConnectionAsync(_stop.Token); } catch (OperationCanceledException) { return; }
                var req = Wire.Read<PipeRequest>(pipe);
                lock (Seen) Seen.Add(req);
                var resp = answer(req);
                resp.Id = req.Id;
                Wire.Write(pipe, resp);
            }
        });
    }

    public void Dispose() { _stop.Cancel(); _loop.Wait(5000); }
}
