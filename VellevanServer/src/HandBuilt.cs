using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Vellevan.Core;
using Vellevan.Scripting;
using Vellevan.Server;

/// <summary>
/// The server's part of the building tools: while somebody builds, this writes
/// their blocks down in built.txt, beside the level; and on shutdown it asks
/// for the level to be saved again.
/// </summary>
public sealed class HandBuilt
{
    /// <summary>
    /// The value is in seconds, as read from clock.
    /// </summary>
    public const double Quiet = 1;                         // as long as nothing changes, the file is written
    readonly GameServer server;
    readonly Room room;
    readonly ILog log;
    readonly World before;                                 // the level with built.txt taken away: the place as the game means it
    readonly string folder;
    readonly string path;
    readonly string startText;                             // built.txt as the room started with it, for putting it back
    readonly string startWritten;                          // what startText is as this file writes it
    string current;                                        // the text of the file now, null when none is there
    double changedAt;                                      // when the earliest change not yet written was seen
    volatile bool dirty;                                   // whether anything built has not been written yet
    // the cells whose block could be the builder's
    readonly Dictionary<Cell, string> kept = new();
    readonly HashSet<Cell> watched = new();
    /// <summary>
    /// Holds the block each start-file cell showed when the room began, for counting changes at the
    /// end.
    /// </summary>
    readonly Dictionary<Cell, ushort> atStart = new();
    readonly Stopwatch clock = Stopwatch.StartNew();
    double writtenAt = -1;                          // when the file was last written
    public HandBuilt(GameServer server, Room room, LuaGame game, ILog log)
    {
        this.server = server; this.room = room; this.log = log;
        folder = game.Folder.Path;
        path = Path.Combine(folder, "built.txt");
        before = game.BuildMapWithoutBuilt(room.Defs).World;
        // This is null when the level has no built.txt; then kept and watched start empty.
        current = startText = game.Folder.Built(out _);
        if (startText != null)
        {
            var now = room.World;
            var marked = new HashSet<Cell>();
            foreach (var mark in room.Map.Marks) marked.Add(mark.Cell);
            foreach (var kv in BuiltFile.Cells(BuiltFile.Read(startText)))
            {
                var there = room.Defs.Blocks.Find(b => b.Name == kv.Value.Block);
                // A model block from built.txt that the level no longer shows there was written
                // over. Such cells, cells outside the world and marked cells stay in the file as
                // their text says, since the world cannot be compared with them.
                var overwritten = there is { OwnShape: > 0 } && now.Get(kv.Key) != there.Id;
                if (!now.Inside(kv.Key) || marked.Contains(kv.Key) || overwritten) kept[kv.Key] = kv.Value.Block;
                else { watched.Add(kv.Key); atStart[kv.Key] = now.Get(kv.Key); }
            }
        }
        // This is taken before any edit is heard, so it is the start text as Text produces it.
        // Comparing against it lets a build that was put back keep the file's own wording.
        startWritten = Text();
        room.Edited += Changed;
        // the marker beside the level that says it is being built
        try { BuiltFile.Opened(folder); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { log.Warn(Path.Combine(folder, ".building") + " could not be written: " + error.Message); }
    }
    void Changed(Cell cell)
    {
        watched.Add(cell);
        // The cell above an edited cell is watched as well, so a change there is compared against
        // the level too.
        watched.Add(cell.Offset(0, 1, 0));
        changedAt = clock.Elapsed.TotalSeconds; dirty = true;
    }
    /// <summary>What built.txt should say now: the blocks kept from the start
    /// and every watched cell that differs from the level; null when there is
    /// none.</summary>
    string Text()
    {
        var now = new Dictionary<Cell, string>(kept);
        var world = room.World;
        foreach (var cell in watched)
        {
            var id = world.Get(cell);
            if (id != before.Get(cell)) now[cell] = id == 0 ? "air" : room.Defs.Block(id).Name;
        }
        return now.Count == 0 ? null : BuiltFile.Write(now);
    }
    void Write()
    {
        // The flag is cleared before the text is taken, so a change seen during the write marks
        // the file dirty again instead of being lost.
        dirty = false;
        writtenAt = clock.Elapsed.TotalSeconds;
        var text = Text();
        if (text == startWritten) text = startText;        // a change that is put back is not a change: what is there is kept
        if (text == current) return;                       // a change that came to nothing is not written
        try
        {
            if (text == null) File.Delete(path);           // built.txt comes and goes
            else
            {
                var temp = path + ".new";                  // replacing the file at once, where some other program may look at it at that moment
                // The text is written as UTF-8 without a byte order mark.
                File.WriteAllText(temp, text, new UTF8Encoding(false));
                File.Move(temp, path, overwrite: true);
            }
            current = text;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // the next time the builder makes a change, the file is written again
            log.Warn(path + " could not be written: " + error.Message);
            dirty = true;
        }
    }
    public void Every()
    {
        if (!dirty) return;
        // Every only looks at the flag; the check and the write itself run through server.Do,
        // where the world is read.
        server.Do(() =>
        {
            var now = clock.Elapsed.TotalSeconds;
            // The write waits until there has been one quiet second since the last change and
            // since the last write. For example, with a change at 10.2 s and a write at 9.5 s, the
            // earliest next write is at 11.2 s.
            if (dirty && now - changedAt >= Quiet && now - writtenAt >= Quiet) Write();
        });
    }
    /// <summary>A line the editor sends to this server. "write" holds building
    /// back, writes what is built and answers WRITTEN; "go on" lets building go
    /// on. Any other line is ignored.
    /// </summary>
    public void Heard(string line)
    {
        // A byte order mark may lead the first line from the editor, so it is dropped before the
        // word is compared.
        var word = line.Replace("\uFEFF", "").Trim();
        if (word == "write")
        {
            server.Do(() =>
            {
                room.HoldBuilding(true);
                if (dirty) Write();
                // The editor waits for this line; it is printed and flushed even when nothing
                // needed writing.
                Console.WriteLine("WRITTEN");
                Console.Out.Flush();
            });
        }
        else if (word == "go on") server.Do(() => room.HoldBuilding(false));
        // every other word is one the editor may add without this program
        // having to learn it first
    }
    public void Finish()
    {
        try
        {
            if (dirty) Write();                           // what was built last of all, and what was seen only on the way out
            // Comparing with startText also covers a file that was absent at the start and is
            // absent again.
            if (current == startText) return;            // nothing built, changed and put back again: the file is as it was
            int placed = 0, removed = 0;
            var now = room.World;
            foreach (var cell in watched)
            {
                // Cells from the start file count from their block when the room began, and any
                // other cell counts from the level without built.txt.
                var was = atStart.TryGetValue(cell, out var s) ? s : before.Get(cell);
                var is_ = now.Get(cell);
                // Replacing one block with another counts as placed.
                if (was != is_) { if (is_ == 0) removed++; else placed++; }
            }
            Save($"Built by hand: {placed.ToString(CultureInfo.InvariantCulture)} placed, {removed.ToString(CultureInfo.InvariantCulture)} removed");
        }
        finally
        {
            // the marker goes as soon as this level is not being built any
            // longer: a program seeing it after that would say that somebody
            // else is building while nothing is
            try { BuiltFile.Closed(folder); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { log.Warn(Path.Combine(folder, ".building") + " could not be taken away: " + error.Message); }
        }
    }
    /// <summary>
    /// Has the level tool, in a process of its own, save the level under the
    /// given title.
    /// </summary>
    void Save(string title)
    {
        var levels = Path.GetDirectoryName(folder);
        var name = Path.GetFileName(folder);
        // The level is saved only when it sits at workshop/levels/name; the workshop is then the
        // folder above levels.
        if (levels == null || Path.GetFileName(levels) != "levels")
        {
            log.Info(path + " is kept; the level is not in a workshop's levels folder, so no change is saved");
            return;
        }
        var workshop = Path.GetDirectoryName(levels);
        var tool = Path.Combine(Path.GetDirectoryName(typeof(HandBuilt).Assembly.Location) ?? "", "VellevanTool.dll");
        // The tool is started with the same host, with its dll as the first argument.
        var exe = Environment.ProcessPath;                // the very program running
        if (!File.Exists(tool) || exe == null)
        {
            log.Warn(path + " is kept, but no change was saved: the level tool is not beside this program (" + tool + ")");
            return;
        }
        var arguments = new[] { tool, "--home", workshop, "save", title, name };
        var launch = new ProcessStartInfo(exe) { WorkingDirectory = workshop, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (var argument in arguments) launch.ArgumentList.Add(argument);
        var said = new StringBuilder();                   // what the tool said
        try
        {
            using var external = new Process { StartInfo = launch };
            external.OutputDataReceived += (_, e) => { if (e.Data != null) lock (said) said.AppendLine(e.Data); };
            external.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (said) said.AppendLine(e.Data); };
            external.Start();
            external.BeginOutputReadLine();
            external.BeginErrorReadLine();
            // The tool gets 60 seconds (60000 ms) before it is killed.
            if (!external.WaitForExit(60000))
            {
                try { external.Kill(); }
                catch (InvalidOperationException) { }
                log.Warn($"saving \"{title}\" took too long; {path} is kept");
                return;
            }
            // Waiting again without a timeout lets the output handlers finish, so said holds
            // everything the tool printed.
            external.WaitForExit();                        // the last of what the pipes still hold
            lock (said) log.Info($"saving \"{title}\" (exit {external.ExitCode}): {said.ToString().Trim().Replace("\n", " / ")}");
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            log.Warn($"saving \"{title}\" failed: {error.Message}; {path} is kept");
        }
    }
}
