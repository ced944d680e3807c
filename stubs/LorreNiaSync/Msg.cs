// Stand-in for the LorreNia sync server: its side of the wire format of 007's Msg
// (RevitBoard.Viewpoints.Sync.Msg), one JSON object per WebSocket message.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorreNiaSync;

public sealed class Msg
{
    [JsonPropertyName("t")] public string? T { get; set; }
    [JsonPropertyName("req")] public string? Req { get; set; }
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("row")] public string? Row { get; set; }
    [JsonPropertyName("body")] public string? Body { get; set; }
    [JsonPropertyName("since")] public long Since { get; set; }
    [JsonPropertyName("seq")] public long Seq { get; set; }
    [JsonPropertyName("user")] public string? User { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("by")] public string? By { get; set; }
    [JsonPropertyName("msg")] public string? Error { get; set; }
    [JsonPropertyName("deleted")] public bool Deleted { get; set; }
    [JsonPropertyName("create")] public bool Create { get; set; }
    [JsonPropertyName("last")] public bool Last { get; set; }
    [JsonPropertyName("etag")] public string? Etag { get; set; }
    [JsonPropertyName("editing")] public bool Editing { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("fields")] public Dictionary<string, string?>? Fields { get; set; }
    [JsonPropertyName("files")] public List<Msg>? Files { get; set; }
    [JsonPropertyName("rows")] public List<Msg>? Rows { get; set; }
    [JsonPropertyName("tables")] public List<Msg>? Tables { get; set; }
    [JsonPropertyName("comments")] public List<Msg>? Comments { get; set; }

    // Like the client, false, zero and null are left out.
    static readonly JsonSerializerOptions Options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault };

    public string ToJson() => JsonSerializer.Serialize(this, Options);
    public static Msg Parse(string json) => JsonSerializer.Deserialize<Msg>(json, Options)!;
}
