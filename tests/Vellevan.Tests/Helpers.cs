global using static Vellevan.Tests.Helpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Vellevan.Lobby;
using Vellevan.Net;
using Vellevan.Server;

namespace Vellevan.Tests;

/// <summary>What several test files use: folders, child processes, and waits on the game and lobby clients.</summary>
public static class Helpers
{
    /// <summary>The repository's folder (the one holding Vellevan.slnx).</summary>
    public static string Root()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Vellevan.slnx"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>The game client's start (examples/Scene), built in its own folder beside the tests' build folder.</summary>
    public static string SceneDll => Path.Combine(Root(), "examples", "Scene",
        Path.GetRelativePath(Path.Combine(Root(), "tests", "Vellevan.Tests"), AppContext.BaseDirectory), "Scene.dll");

    /// <summary>The game client's start run with the arguments: its exit code and all it printed.</summary>
    public static (int Code, string Said) Scene(params string[] args)
    {
        using var folder = new Scratch("scene");
        using var scene = Dotnet(SceneDll, folder, args);
        var said = scene.StandardOutput.ReadToEndAsync();
        var errors = scene.StandardError.ReadToEndAsync();
        try { Assert.True(scene.WaitForExit(90000), "the scene did not end"); }
        finally { if (!scene.HasExited) scene.Kill(); }
        scene.WaitForExit();
        return (scene.ExitCode, said.Result + errors.Result);
    }

    public static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    /// <summary>`dotnet dll args` in the folder, its standard input, output and error redirected.</summary>
    public static Process Dotnet(string dll, string folder, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(dll);
        foreach (var a in args) start.ArgumentList.Add(a);
        return Process.Start(start)!;
    }

    // Polls the clients, each joined one stepping idle at about the tick rate, until done or 10 s pass.
    public static bool Until(Func<bool> done, params GameClient[] clients)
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

    /// <summary>A game client on 127.0.0.1 and the port, once it has joined or been refused.</summary>
    public static GameClient Join(int port, string name, string ticket = "")
    {
        var client = new GameClient();
        client.Connect("127.0.0.1", port, name, ticket);
        Assert.True(Until(() => client.Joined || client.Problem != null, client), "no welcome");
        return client;
    }

    /// <summary>A lobby call's answer is handed over in Poll, as the game's Update does it.</summary>
    public static async Task<Reply> Done(LobbyClient client, Task<Reply> call)
    {
        while (!call.IsCompleted) { client.Poll(); await Task.Delay(10); }
        client.Poll();
        return await call;
    }
}

/// <summary>A new folder under the temp folder, deleted with all in it at Dispose; it stands for its path.</summary>
public sealed class Scratch(string what) : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory($"vellevan-{what}-").FullName;
    public void Dispose() => Directory.Delete(Dir, true);
    public static implicit operator string(Scratch s) => s.Dir;
}

public sealed class Quiet : ILog { public void Info(string line) { } public void Warn(string line) { } }
