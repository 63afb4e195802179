/*
 * Runs the game server in process and checks three things. Two GameClients join a LocalServer and
 * see a placed block. A Room kept in a FolderStore is written out and opened again by a second
 * store on the same folder. A GameServer with a TicketKey accepts a correctly signed ticket and
 * refuses one with altered claims or a past expiry. Join and Until come from the test helpers, and
 * Until is given the clients it waits on.
 */
using System;
using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Vellevan.Core;
using Vellevan.Host;
using Vellevan.Mods;
using Vellevan.Net;
using Vellevan.Server;

namespace Vellevan.Tests.Server;

public class ServerTests
{
    [Fact]
    public void PlayersJoinTheSandboxSeeEachOtherAndABlockPlaced()
    {
        using var host = new LocalServer("sandbox");
        var ann = Join(host.Port, "Ann");
        Assert.True(ann.Joined, ann.Problem);
        Assert.Equal((128, 64, 128), (ann.World.SizeX, ann.World.SizeY, ann.World.SizeZ));

        var bob = new GameClient();
        bob.Connect("127.0.0.1", host.Port, "Bob");
        // Bob must both have joined and know Ann's id before the block test starts.
        Assert.True(Until(() => bob.Joined && bob.Others.ContainsKey(ann.Id), ann, bob), bob.Problem);

        // A plank on the ground two cells from Ann's feet; Bob has it only from the server.
        var m = ann.State.Motion;
        // Fix.Cell turns Ann's motion coordinates into cell indices; the target is two cells
        // toward −x at her feet's height.
        var cell = new Cell(Fix.Cell(m.X) - 2, Fix.Cell(m.Y), Fix.Cell(m.Z));
        ushort plank = ann.Defs.Block("plank").Id;
        ann.Step(new PlayerInput { Edit = EditKind.Place, Target = cell, Block = plank });
        // Only Ann placed the plank, so Bob seeing it shows that the server passed it on.
        Assert.True(Until(() => bob.World.Get(cell) == plank, ann, bob));
        Assert.Equal(plank, ann.World.Get(cell));
        ann.Disconnect();
        bob.Disconnect();
    }

    [Fact]
    public void AFolderStoreKeepsAWorldAndOpensItAgain()
    {
        using var worlds = new Scratch("worlds");
        var room = new Room("open", ModList.Find("sandbox"), null, 60, new Quiet());
        var store = new FolderStore(worlds, "sandbox");
        // The store is locked before the room writes into it.
        Assert.True(store.TryLock());
        room.KeepIn(store);
        var cell = new Cell(64, 21, 64);
        ushort plank = room.Defs.Block("plank").Id;
        Assert.True(room.SetBlock(cell, plank));
        // A second FolderStore on the same folder loads what KeepAtLast wrote, and a Room built
        // from that save must show the plank.
        Assert.True(room.KeepAtLast(10));

        var save = new FolderStore(worlds, "sandbox").Load();
        Assert.NotNull(save);
        var again = new Room("open", ModList.Find("sandbox"), null, 60, new Quiet(), save);
        Assert.Equal(plank, again.World.Get(cell));
    }

    // A ticket as the lobby signs it: the claims in base64url, a dot, the HMAC-SHA256 of that text.
    static string Signed(string key, string claims)
    {
        string part = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(claims));
        // The MAC is taken over the ASCII base64url text, not the raw claims, so any change to
        // that text breaks the signature.
        return part + "." + Base64Url.EncodeToString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.ASCII.GetBytes(part)));
    }

    [Fact]
    public void ATicketSignedWithTheKeyJoinsAndAChangedOrExpiredOneIsRefused()
    {
        var modes = new Catalogue();
        Assert.Null(modes.Add(() => ModList.Find("sandbox")));
        // ServerId "test-1" matches the srv claim and "key" is the key Signed uses, so the good
        // ticket differs from the bad ones only where intended.
        var server = new GameServer(new ServerConfig { Port = 0, Loopback = true, ServerId = "test-1", TicketKey = "key" }, new Quiet(), modes);
        var runner = new ServerRunner(server, new Quiet());
        Assert.True(runner.Start());
        try
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string Claims(string name, long exp, string nonce) =>
                $"{{\"acc\":\"acc_aaaaaaaaaaaa\",\"name\":\"{name}\",\"srv\":\"test-1\",\"mode\":\"sandbox\",\"nonce\":\"{nonce}\",\"opts\":{{}},\"match\":\"m1\",\"exp\":{exp}}}";
            var good = Join(server.Port, "Ann", Signed("key", Claims("Ann", now + 60, "n1")));
            Assert.True(good.Joined, good.Problem);
            // Eve's claims are joined with the signature of Ann's claims. Each ticket carries its
            // own nonce, so only the altered claims or the past exp set them apart from the good
            // one.
            string changed = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(Claims("Eve", now + 60, "n2"))) + "." + Signed("key", Claims("Ann", now + 60, "n2")).Split('.')[1];
            Assert.Contains("not signed", Join(server.Port, "Ann", changed).Problem);
            // The exp lies 60 seconds in the past, and the ticket is otherwise correctly signed.
            Assert.Contains("expired", Join(server.Port, "Ann", Signed("key", Claims("Ann", now - 60, "n3"))).Problem);
            good.Disconnect();
        }
        finally { runner.Stop(); }
    }
}
