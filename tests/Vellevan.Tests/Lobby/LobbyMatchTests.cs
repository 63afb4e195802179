/*
 * Runs the server program's lobby mode inside the test process and plays one party through it. The
 * account picks the sandbox, starts a match, and gets a ticket naming server one. That ticket
 * joins once and is refused the second time, and a fresh ticket is refused by a second server
 * built from the same secrets.
 */
extern alias VellevanServer;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Vellevan.Lobby;
using Vellevan.Server;
using ServerMain = VellevanServer::Program;

namespace Vellevan.Tests.Lobby;

public class LobbyMatchTests
{
    /// <summary>The server program's lobby mode as its flags make it, in this process, on 127.0.0.1 and a free port.</summary>
    static (GameServer Server, ServerRunner Runner) Lobbied(string scratch, string id)
    {
        // Port 0 lets the system pick a free port, which is read back through server.Port. --cache
        // gives each id its own folder under scratch.
        var server = ServerMain.Prepare(new[] { "--secrets", Path.Combine(scratch, "secrets.json"), "--id", id, "--address", "127.0.0.1",
            "--region", "test", "--port", "0", "--loopback", "--games", scratch, "--cache", Path.Combine(scratch, id) }, new Quiet(), out _, out var error);
        // A null server means the flags were refused, and the error text becomes the failure
        // message.
        Assert.True(server != null, error);
        var runner = new ServerRunner(server, new Quiet());
        Assert.True(runner.Start());
        return (server, runner);
    }

    [Fact]
    public async Task APartyStartsTheSandboxOfASecretsServerAndJoinsItOnceWithItsTicketOnlyThere()
    {
        using var backend = StandIn.Start();
        using var scratch = new Scratch("lobby");
        backend.Secrets(scratch);
        var one = Lobbied(scratch, "one");
        (GameServer Server, ServerRunner Runner)? two = null;
        try
        {
            using var ada = new LobbyClient(backend.Url, new MemoryKeep());
            await Done(ada, ada.CreateAccount("ada"));
            // The server's heartbeat brings its modes to the lobby.
            for (var clock = Stopwatch.StartNew(); !ada.Modes.Any(m => m.Id == "sandbox") && clock.Elapsed.TotalSeconds < 10; await Task.Delay(100))
                await Done(ada, ada.LoadModes());
            Assert.True((await Done(ada, ada.PickMode("sandbox", null))).Ok);
            Reply started = await Done(ada, ada.Start());
            Assert.True(started.Ok, started.ToString());
            var ticket = ada.TakeTicket();
            // The ticket must name server one, its address and the port that server actually
            // bound.
            Assert.Equal(("one", "127.0.0.1", one.Server.Port), (ticket.ServerId, ticket.Address, ticket.Port));

            var game = Join(ticket.Port, "ada", ticket.Ticket);
            Assert.True(game.Joined, game.Problem);
            Assert.Equal("sandbox", game.ModId);
            Assert.Contains("used already", Join(ticket.Port, "ada", ticket.Ticket).Problem);

            // A fresh ticket into the same match, taken to another server that shares the ticket key.
            Assert.True((await Done(ada, ada.NewTicket())).Ok);
            two = Lobbied(scratch, "two");
            Assert.Contains("another server", Join(two.Value.Server.Port, "ada", ada.TakeTicket().Ticket).Problem);
            game.Disconnect();
        }
        finally
        {
            one.Runner.Stop();
            two?.Runner.Stop();
        }
    }
}
