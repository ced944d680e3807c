// Stand-in for the LorreNia sync server (not in the repository), written from 007's client
// (Viewpoints/Sync: SyncClient, ServerMirror, Msg). It keeps projects, rows, tables, comments and
// pictures in a data folder and relays each change to the project's other clients.
//   dotnet run --project stubs/LorreNiaSync -- --port 5080 [--data <folder>]
// It listens on 127.0.0.1 only.
using System.Net.WebSockets;
using LorreNiaSync;

int port = 5080;
string data = Path.Combine(Path.GetTempPath(), "LorreNiaSync");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--data") data = args[i + 1];
}

var server = new Server(data);
var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

// POST /v1/projects {"name": ...} -> {"code": ...}
app.MapPost("/v1/projects", async (HttpRequest req) =>
{
    Msg m;
    try { m = Msg.Parse(await new StreamReader(req.Body).ReadToEndAsync()); }
    catch (Exception e) { return Results.BadRequest("not read: " + e.Message); }
    if (string.IsNullOrWhiteSpace(m?.Name)) return Results.BadRequest("a project needs a name");
    var p = server.Create(m.Name);
    return Results.Text(new Msg { Code = p.Code, Name = p.State.Name }.ToJson(), "application/json");
});

// Pictures: PUT and GET /v1/projects/{code}/files/{row}/{file} (file may be "images/x.png").
app.MapPut("/v1/projects/{code}/files/{row}/{**file}", async (string code, string row, string file, HttpRequest req) =>
{
    var p = server.Find(code);
    if (p == null) return Results.NotFound("no project " + code);
    var ms = new MemoryStream();
    await req.Body.CopyToAsync(ms);
    return p.PutFile(row, file, ms.ToArray()) ? Results.Ok() : Results.BadRequest("bad file name: " + row + "/" + file);
});
app.MapGet("/v1/projects/{code}/files/{row}/{**file}", (string code, string row, string file) =>
{
    var bytes = server.Find(code)?.GetFile(row, file);
    return bytes == null ? Results.NotFound() : Results.Bytes(bytes, "application/octet-stream");
});

// The change stream: /v1/projects/{code}/ws
app.Map("/v1/projects/{code}/ws", async (string code, HttpContext ctx) =>
{
    var p = server.Find(code);
    if (p == null) { ctx.Response.StatusCode = 404; return; }
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    using WebSocket socket = await ctx.WebSockets.AcceptWebSocketAsync();
    await p.Serve(socket, ctx.RequestAborted);
});

app.Start();
Console.WriteLine($"LorreNia sync stand-in on http://127.0.0.1:{port}, data in {data}");
app.WaitForShutdown();
