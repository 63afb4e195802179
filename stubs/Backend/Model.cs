// A stand-in of the Vellevan lobby backend, in memory: its records, the WebSocket pump and JSON helpers.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace LobbyStandIn;

sealed class Account
{
    public string Id = "", Secret = "", Nick = "";
    public readonly HashSet<string> Friends = new(), Incoming = new(), Outgoing = new();
    public readonly List<(string From, long Until)> Invites = new();
    public Party Party = null!;
    public Conn? Live;
    public string? Shown;          // the presence last told to friends
}

sealed class Member { public Account Acc = null!; public bool Accepted, InMatch; public string? Team; }

sealed class Party
{
    public string Id = "", Leader = "";
    public int Rev, Pick, Seats;
    public readonly List<Member> Members = new();
    public JsonObject? Card, Options;
    public Match? Match;
}

sealed class Match { public string Id = "", ModeId = "", TicketMode = ""; public Server Server = null!; public int Version; public bool World; public JsonObject Options = new(); }

sealed class Server
{
    public string Id = "", Address = "";
    public int Port, Players, Max = 1;
    public long Seen;
    public JsonArray Modes = new();
    public bool Folders, Worlds;
    public List<string> TestsFor = new();
    public Conn? Hub;
}

/// <summary>A level put on the servers, with its versions.</summary>
sealed class Made { public string Id = "", Owner = "", Name = ""; public readonly List<Version> Versions = new(); }

sealed class Version
{
    public int Number;
    public List<(string Path, string Sha, long Bytes)> Files = new();
    public string? CheckId;
    public string State = "checking";
    public long SentAt;
    public JsonObject? Card;
    public bool Stays;
    public JsonArray Mistakes = new();
}

sealed class Upload { public string Id = "", Owner = "", GameId = "", Name = ""; public List<(string Path, string Sha, long Bytes)> Files = new(); }

sealed class World
{
    public string Id = "", GameId = "", Name = "", Owner = "";
    public readonly HashSet<string> Members = new();
    public long Created, LastPlayed, Seq, LeaseUntil, PendingSeq;
    public string? Lease, Holder;
    public readonly Dictionary<string, (long Seq, byte[] Data, string Sha)> Parts = new();
    public List<(string Key, byte[] Data, string Sha)>? Pending;
}

/// <summary>A refusal: the HTTP status, the reason word the callers check, and a sentence.</summary>
sealed class No(int status, string reason, string error, JsonObject? more = null) : Exception(error)
{
    public readonly int Status = status;
    public readonly string Reason = reason;
    public JsonObject Answer()
    {
        var o = more ?? new JsonObject();
        o["reason"] = Reason;
        o["error"] = Message;
        return o;
    }
}

/// <summary>One WebSocket (a player's live link or a server's hub): frames go out in order through a queue.</summary>
sealed class Conn(WebSocket ws)
{
    readonly Channel<object> box = Channel.CreateUnbounded<object>();

    public void Send(JsonObject m) => box.Writer.TryWrite(m.ToJsonString());

    public void Close(int code, string why) { box.Writer.TryWrite((code, why)); box.Writer.TryComplete(); }

    /// <summary>Reads whole text frames until the socket ends.</summary>
    public async Task Read(Action<string> heard)
    {
        Task pump = Pump();
        var buffer = new byte[65536];
        var text = new MemoryStream();
        try
        {
            while (true)
            {
                var got = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (got.MessageType == WebSocketMessageType.Close) break;
                text.Write(buffer, 0, got.Count);
                if (!got.EndOfMessage) continue;
                heard(Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length));
                text.SetLength(0);
            }
        }
        catch (Exception) { }
        box.Writer.TryComplete();
        await pump;
        try { if (ws.State == WebSocketState.CloseReceived) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
        catch (Exception) { }
    }

    async Task Pump()
    {
        await foreach (object item in box.Reader.ReadAllAsync())
        {
            try
            {
                if (item is string s) await ws.SendAsync(Encoding.UTF8.GetBytes(s), WebSocketMessageType.Text, true, CancellationToken.None);
                else if (item is ValueTuple<int, string> c) await ws.CloseOutputAsync((WebSocketCloseStatus)c.Item1, c.Item2, CancellationToken.None);
            }
            catch (Exception) { return; }
        }
    }
}

static class J
{
    public static string? Str(JsonObject? o, string k) => o?[k] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    public static bool Bool(JsonObject? o, string k) => o?[k] is JsonValue v && v.TryGetValue(out bool b) && b;
    public static long Long(JsonObject? o, string k, long otherwise = 0) => Whole(o?[k], out long n) ? n : otherwise;

    public static bool Whole(JsonNode? node, out long n)
    {
        n = 0;
        if (node is not JsonValue v) return false;
        if (v.TryGetValue(out long l)) { n = l; return true; }
        if (v.TryGetValue(out double d) && d == Math.Floor(d) && Math.Abs(d) < 9e15) { n = (long)d; return true; }
        return false;
    }

    public static List<string> Strings(JsonObject? o, string k) =>
        (o?[k] as JsonArray)?.Select(e => e is JsonValue v && v.TryGetValue(out string? s) ? s : null).OfType<string>().ToList() ?? new();

    public static IEnumerable<JsonObject> Objects(JsonObject? o, string k) => (o?[k] as JsonArray)?.OfType<JsonObject>() ?? [];

    public static JsonArray Array(IEnumerable<JsonNode?> items) => new(items.ToArray());
    public static JsonArray Array(IEnumerable<string> items) => new(items.Select(s => (JsonNode)s).ToArray());

    public static string Random(string prefix, int n) => prefix + RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz0123456789", n);

    public static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static bool IsSha(string? s) => s is { Length: 64 } && s.All(Uri.IsHexDigit);

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
