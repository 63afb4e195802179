using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Vellevan.Core;
using Vellevan.Host;
using Vellevan.Mods;
using Vellevan.Net;
using Vellevan.Server;

namespace Vellevan.Tests.Server;

public class ServerTests
{
    sealed class Quiet : ILog { public void Info(string line) { } public void Warn(string line) { } }

    // Polls the clients, each joined one stepping idle at about the tick rate, until done or 10 s pass.
    static bool Until(Func<bool> done, params GameClient[] clients)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < 10)
        {
            foreach (var c in clients) { c.Poll(); if (c.Joined) c.Step(default); }
            if (done()) return true;
            Thread.Sleep(16);
        }
        return false;
    }

    [Fact]
    public void PlayersJoinTheSandboxSeeEachOtherAndABlockPlaced()
    {
        using var host = new LocalServer("sandbox");
        var ann = new GameClient();
        ann.Connect("127.0.0.1", host.Port, "Ann");
        Assert.True(Until(() => ann.Joined, ann), ann.Problem);
        Assert.Equal((128, 64, 128), (ann.World.SizeX, ann.World.SizeY, ann.World.SizeZ));

        var bob = new GameClient();
        bob.Connect("127.0.0.1", host.Port, "Bob");
        Assert.True(Until(() => bob.Joined && bob.Others.ContainsKey(ann.Id), ann, bob), bob.Problem);

        // A plank on the ground two cells from Ann's feet; Bob has it only from the server.
        var m = ann.State.Motion;
        var cell = new Cell(Fix.Cell(m.X) - 2, Fix.Cell(m.Y), Fix.Cell(m.Z));
        ushort plank = ann.Defs.Block("plank").Id;
        ann.Step(new PlayerInput { Edit = EditKind.Place, Target = cell, Block = plank });
        Assert.True(Until(() => bob.World.Get(cell) == plank, ann, bob));
        Assert.Equal(plank, ann.World.Get(cell));
        ann.Disconnect();
        bob.Disconnect();
    }

    [Fact]
    public void AFolderStoreKeepsAWorldAndOpensItAgain()
    {
        var worlds = Path.Combine(Path.GetTempPath(), "vellevan-worlds-" + Guid.NewGuid().ToString("N"));
        try
        {
            var room = new Room("open", ModList.Find("sandbox"), null, 60, new Quiet());
            var store = new FolderStore(worlds, "sandbox");
            Assert.True(store.TryLock());
            room.KeepIn(store);
            var cell = new Cell(64, 21, 64);
            ushort plank = room.Defs.Block("plank").Id;
            Assert.True(room.SetBlock(cell, plank));
            Assert.True(room.KeepAtLast(10));

            var save = new FolderStore(worlds, "sandbox").Load();
            Assert.NotNull(save);
            var again = new Room("open", ModList.Find("sandbox"), null, 60, new Quiet(), save);
            Assert.Equal(plank, again.World.Get(cell));
        }
        finally { if (Directory.Exists(worlds)) Directory.Delete(worlds, true); }
    }

    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // A ticket as the lobby signs it: the claims in base64url, a dot, the HMAC-SHA256 of that text.
    static string Signed(string key, string claims)
    {
        string part = B64(Encoding.UTF8.GetBytes(claims));
        using var mac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        return part + "." + B64(mac.ComputeHash(Encoding.ASCII.GetBytes(part)));
    }

    [Fact]
    public void ATicketSignedWithTheKeyJoinsAndAChangedOrExpiredOneIsRefused()
    {
        var modes = new Catalogue();
        Assert.Null(modes.Add(() => ModList.Find("sandbox")));
        var server = new GameServer(new ServerConfig { Port = 0, Loopback = true, ServerId = "test-1", TicketKey = "key" }, new Quiet(), modes);
        var runner = new ServerRunner(server, new Quiet());
        Assert.True(runner.Start());
        try
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string Claims(string name, long exp, string nonce) =>
                $"{{\"acc\":\"acc_aaaaaaaaaaaa\",\"name\":\"{name}\",\"srv\":\"test-1\",\"mode\":\"sandbox\",\"nonce\":\"{nonce}\",\"opts\":{{}},\"match\":\"m1\",\"exp\":{exp}}}";
            GameClient Join(string ticket)
            {
                var c = new GameClient();
                c.Connect("127.0.0.1", server.Port, "Ann", ticket);
                Until(() => c.Joined || c.Problem != null, c);
                return c;
            }
            var good = Join(Signed("key", Claims("Ann", now + 60, "n1")));
            Assert.True(good.Joined, good.Problem);
            string changed = B64(Encoding.UTF8.GetBytes(Claims("Eve", now + 60, "n2"))) + "." + Signed("key", Claims("Ann", now + 60, "n2")).Split('.')[1];
            Assert.Contains("not signed", Join(changed).Problem);
            Assert.Contains("expired", Join(Signed("key", Claims("Ann", now - 60, "n3"))).Problem);
            good.Disconnect();
        }
        finally { runner.Stop(); }
    }

    [Fact]
    public void ModListFindsTheSandboxAndNothingForAnUnknownId()
    {
        Assert.IsType<Vellevan.Mods.Sandbox.SandboxMod>(ModList.Find("sandbox"));
        Assert.Null(ModList.Find("no-such-mod"));
    }
}
