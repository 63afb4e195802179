using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Vellevan.Tests.Lobby;

/// <summary>The backend stand-in (stubs/Backend, BackendStandIn.dll beside the tests) as a child process on 127.0.0.1, a free port.</summary>
public sealed class StandIn : IDisposable
{
    public const string ServerKey = "test-server-key", TicketKey = "test-ticket-key";
    private readonly Process process;
    public readonly string Url;

    private StandIn(Process process, string url) { this.process = process; Url = url; }

    public static StandIn Start(params string[] more)
    {
        var process = Dotnet(Path.Combine(AppContext.BaseDirectory, "BackendStandIn.dll"), Environment.CurrentDirectory,
            new[] { "--urls", "http://127.0.0.1:0", "--serverKey", ServerKey, "--ticketKey", TicketKey }.Concat(more).ToArray());
        var ready = new TaskCompletionSource<string>();
        process.OutputDataReceived += (_, e) => { if (e.Data?.StartsWith("READY ") == true) ready.TrySetResult(e.Data[6..].Split(' ')[0]); };
        process.BeginOutputReadLine();
        if (ready.Task.Wait(TimeSpan.FromSeconds(30))) return new StandIn(process, ready.Task.Result);
        process.Kill();
        throw new TimeoutException("the backend stand-in did not say READY");
    }

    /// <summary>Writes the folder's secrets.json, as a game server in lobby mode reads it with --secrets.</summary>
    public void Secrets(string folder) => File.WriteAllText(Path.Combine(folder, "secrets.json"),
        $"{{\"backend\":\"{Url}/api/game\",\"serverKey\":\"{ServerKey}\",\"ticketKey\":\"{TicketKey}\"}}");

    public void Dispose()
    {
        // The child is waited for after Kill so it is gone before its Process object is released.
        process.Kill();
        process.WaitForExit();
        process.Dispose();
    }
}
