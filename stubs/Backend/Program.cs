// A stand-in of the Vellevan lobby backend, in memory. It is outside code, not the real service: a plain fake for tests
// and local runs that serves, doing the real work, the routes its callers use: the lobby client (Vellevan.Lobby), the game servers in
// lobby mode (Vellevan.Server, VellevanServer: heartbeat, goodbye, hub socket, worlds, levels), the level tool (VellevanTool) and the game (Vellevan).
// Nothing is kept on disk: everything is lost when it stops. It holds no workshop games ("w:" modes, one Lua text each): the
// backend's own maker page makes those, and nothing in the tree calls it.
//
//   dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080 --secrets secrets.json [--tokenSeconds 3600]
//
// The keys: secrets.json is the same file the game servers get with --secrets (VellevanServer Program.cs ReadSecrets):
//   {"backend": "http://127.0.0.1:5080", "serverKey": "…", "ticketKey": "…"}
// or give them on the command line: --serverKey K --ticketKey T. serverKey is what the servers send as X-Server-Key (on every
// HTTP call and on the hub socket); ticketKey signs the join tickets (HS256, as Vellevan.Server TicketReader.cs checks them).
// --tokenSeconds: how long a session token lasts; after it calls get 401 token_expired and the client renews it.
// It listens at --urls (port 0 picks a free one), serves its routes both at / and under /api/game, and prints
// "READY <url>" once it listens. The wallet is read only: it starts empty and nothing adds to it.
using LobbyStandIn;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["secrets"] is string secrets) builder.Configuration.AddJsonFile(Path.GetFullPath(secrets), optional: false);
string urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
string? serverKey = builder.Configuration["serverKey"], ticketKey = builder.Configuration["ticketKey"];
if (string.IsNullOrEmpty(serverKey) || string.IsNullOrEmpty(ticketKey))
{
    Console.Error.WriteLine("give --secrets FILE (the game servers' secrets file) or --serverKey K --ticketKey T");
    return 2;
}
builder.WebHost.UseUrls(urls);
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 300L << 20);
var s = new Lobby(serverKey, ticketKey, int.Parse(builder.Configuration["tokenSeconds"] ?? "3600"));
var app = builder.Build();
app.UsePathBase("/api/game");
app.UseRouting();
app.UseWebSockets();
string? Arg(HttpContext c, string name) => c.Request.RouteValues[name] as string;
int Number(HttpContext c) => int.Parse(Arg(c, "n")!);

app.MapGet("/health", s.Call((b, c) => new() { ["ok"] = true }));
// accounts and sessions
app.MapPost("/accounts", s.Call((b, c) => s.CreateAccount(b)));
app.MapPost("/sessions", s.Call((b, c) => s.SignIn(b)));
app.MapGet("/accounts/me", s.Player((me, b, c) => s.AboutMe(me)));
app.MapDelete("/accounts/me", s.Player((me, b, c) => s.DeleteMe(me)));
app.MapPost("/tool-token", s.Player((me, b, c) => s.ToolToken(me)));
app.MapGet("/wallet", s.Player((me, b, c) => s.Wallet(me)));
app.MapGet("/wallet/lines", s.Player((me, b, c) => s.WalletLines(me)));
app.MapPost("/make/{kind}", s.Player((me, b, c) => s.Make(me, Arg(c, "kind")!)));
// friends
app.MapGet("/friends", s.Player((me, b, c) => s.Friends(me)));
app.MapPost("/friends/requests", s.Player((me, b, c) => s.AskFriend(me, b)));
app.MapPost("/friends/requests/{id}/accept", s.Player((me, b, c) => s.AcceptFriend(me, Arg(c, "id"))));
app.MapDelete("/friends/requests/{id}", s.Player((me, b, c) => s.DeclineFriend(me, Arg(c, "id"))));
app.MapDelete("/friends/{id}", s.Player((me, b, c) => s.RemoveFriend(me, Arg(c, "id"))));
// the live link
app.MapPost("/live-token", s.Player((me, b, c) => s.LiveToken(me)));
app.Map("/live", (RequestDelegate)s.Live);
// modes and the party
app.MapGet("/modes", s.Player((me, b, c) => s.Modes(me)));
app.MapGet("/party", s.Player((me, b, c) => s.GetParty(me)));
app.MapPost("/party/invite", s.Player((me, b, c) => s.Invite(me, b)));
app.MapDelete("/party/invites/{id}", s.Player((me, b, c) => s.DeclineInvite(me, Arg(c, "id"))));
app.MapPost("/party/join", s.Player((me, b, c) => s.Join(me, b)));
app.MapPost("/party/leave", s.Player((me, b, c) => s.LeaveParty(me)));
app.MapPost("/party/mode", s.Player((me, b, c) => s.PickMode(me, b)));
app.MapPost("/party/accept", s.Player((me, b, c) => s.Accept(me, b)));
app.MapPost("/party/seat", s.Player((me, b, c) => s.Seat(me, b)));
app.MapPost("/party/shuffle", s.Player((me, b, c) => s.Shuffle(me)));
app.MapPost("/party/start", (RequestDelegate)s.Start);
app.MapPost("/party/ticket", s.Player((me, b, c) => s.NewTicket(me)));
app.MapPost("/party/return", s.Player((me, b, c) => s.Return(me)));
// worlds: the player's list, and the game servers' leases and checkpoints
app.MapGet("/worlds", s.Player((me, b, c) => s.Worlds(me)));
app.MapPost("/worlds", s.Player((me, b, c) => s.NewWorld(me, b)));
app.MapPost("/worlds/{id}/{op}", s.Server((b, c) => s.WorldCall(Arg(c, "id"), Arg(c, "op"), b)));
// levels
app.MapPost("/levels/begin", s.Player((me, b, c) => s.BeginLevel(me, b)));
app.MapPut("/levels/files/{sha}", (RequestDelegate)s.PutFile);
app.MapPost("/levels/commit", s.Player((me, b, c) => s.CommitLevel(me, b)));
app.MapGet("/levels/files/{sha}", (RequestDelegate)s.GetFile);
app.MapGet("/levels/{g}", s.Player((me, b, c) => s.LevelState(me, Arg(c, "g"))));
app.MapGet("/levels/{g}/versions/{n:int}/files", s.Player((me, b, c) => s.LevelFiles(Arg(c, "g"), Number(c), false, c)));
app.MapGet("/levels/{g}/versions/{n:int}/all", s.Server((b, c) => s.LevelFiles(Arg(c, "g"), Number(c), true, c)));
// the game servers
app.MapPost("/servers/heartbeat", s.Server((b, c) => s.Heartbeat(b)));
app.MapDelete("/servers/{id}", s.Server((b, c) => s.Goodbye(Arg(c, "id"))));
app.Map("/workshop/hub", (RequestDelegate)s.Hub);

app.Start();
Console.WriteLine("READY " + string.Join(" ", app.Urls));
app.WaitForShutdown();
return 0;
