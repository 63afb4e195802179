/*
 * Implements the command handlers that describe, render and play a made sound, report and change
 * what the player built by hand in built.txt, and report or put aside the worlds that staying
 * levels keep. Each command takes the words after its name, returns Usage when their count or form
 * is wrong, resolves the level through Level (null picks the chosen one), and returns 0 on
 * success. Sound commands render with Synth.Render and write the result with WriteSoundFile before
 * showing or playing it. Built commands read through ReadBuilt, refuse to write while the game has
 * the level open, and replace the file by writing a temporary one first. Game scripts are loaded
 * on their own thread with a 16 MB stack.
 */
using ProcessInfo = System.Diagnostics.ProcessStartInfo;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Vellevan.Core;
using Vellevan.Drawing;
using Vellevan.Scripting;
using Sys = System;

public static partial class LevelTool
{
	/// <summary>The sound as a player hears it: the note letters, the loudness over its length, a picture,
	/// and the sound as a file.</summary>
	private static int SoundOf(List<string> args) {
		if (args.Count < 1 || args.Count > 2) return Usage("vellevan sound name [level]");
		var levelId = Level(args.Count == 2 ? args[1] : null);
		var def = MadeSound(levelId, args[0]);
		// The samples run at 32000 a second, as every length below divides the sample count by
		// 32000.
		var samples = Synth.Render(def, out var peak);
		Console.WriteLine(SoundLine(def, samples, peak));
		// The loudness scale is explained only for sounds that play once, not for looping ones.
		if (!def.Loop) Console.WriteLine("  (loudness: decibels below the loudest a sound can be, as an ear hears its loudest moment; the game's own: a pickup -17, a sword's swing -27, a footstep -36; a sound played once sits well between -24 and -14)");
		for (int v = 0; v < def.Voices.Count; v++) {
			var voice = def.Voices[v];
			int notes = 0; bool pause = false;
			var first = new List<string>();
			// Steps 0 and 1 are not notes; 2 is counted and shown as x; any other value is a note
			// named by step - 3. For steps {0, 3, 2, 1, 5} this counts 3 notes, shows "NoteName(0)
			// x NoteName(2)" and sets pause.
			foreach (byte step in voice.Steps) if (step != 0 && step != 1) {
				notes++; pause |= step == 2;
				// Only the first 12 notes are named; " ..." is added after them when there are
				// more.
				if (first.Count < 12) first.Add(step == 2 ? "x" : Synth.NoteName(step - 3));
			}
			// Says what x plays: for a noise voice Pitch is a rate of new levels a second,
			// otherwise it is hertz with the nearest note's name.
			var drums = voice.Wave == Wave.Noise ? voice.Pitch.ToString("0", CultureInfo.InvariantCulture) + " new levels a second" : voice.Pitch.ToString("0", CultureInfo.InvariantCulture) + " hertz (near " + Synth.NoteName(Synth.NearestNote(voice.Pitch)) + ")";
			Console.WriteLine($"  voice {v + 1}: {voice.Wave.ToString().ToLowerInvariant()}, {notes} {(notes == 1 ? "note" : "notes")} ({string.Join(" ", first)}{(notes > first.Count ? " ..." : "")}) over {voice.Steps.Length} {(voice.Steps.Length == 1 ? "step" : "steps")} of {Seconds(voice.Time)}{(voice.Repeat ? ", starting again until the longest voice is done" : "")}"
				+ (pause ? "; x is " + drums : "")
				+ (voice.Bend == 0f ? "" : $", each note bending {(voice.Bend > 0f ? "up" : "down")} {Math.Abs(voice.Bend).ToString("0.#", CultureInfo.InvariantCulture)} semitones"));
		}
		Console.WriteLine($"  how loud over its length: [{SoundPicture.Loudness(samples, 24)}]   (24 equal parts; \" .:-=+*#%@\" runs from silent to this sound's loudest)");
		var wav = WriteSoundFile(levelId, def, samples);
		var pictureFile = Path.Combine(LookDir(levelId), "sound-" + def.Name + ".png");
		// The picture sits in the level's look folder as sound-<name>.png and is written over on
		// each run.
		File.WriteAllBytes(pictureFile, Png.Encode(SoundPicture.Of(samples)));
		Console.WriteLine("  Look at it: " + pictureFile);
		Console.WriteLine($"    time runs across ({Seconds(samples.Length / 32000.0)} from left to right) and pitch runs up, from 40 hertz at the bottom to 16000 at the top, an octave as tall everywhere; the faint lines are 100, 1000 and 10000 hertz; brighter is louder. A note is a level line with fainter lines above it, a bend is a slope, noise is a cloud.");
		// TwiceOver decides whether the written file holds the sound twice, and the same test
		// doubles the playing time in Hear.
		Console.WriteLine("  The sound as a file" + (TwiceOver(def, samples) ? " (twice over, so its seam is heard)" : "") + ": " + wav);
		Console.WriteLine("  To let the player hear it now: vellevan hear " + def.Name);
		return 0;
	}

	private static int Hear(List<string> args) {
		// Two leading integers send the call to HearAt before any name check, so both must parse
		// for that path to be taken.
		if (args.Count >= 2 && int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ownerId) && int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var at))
			return HearAt(args, ownerId, at);
		if (args.Count < 1 || args.Count > 2) return Usage("vellevan hear name [level]");
		var levelId = Level(args.Count == 2 ? args[1] : null);
		// A loose sound file is played as it is only when no made sound shares its name; if the
		// made sounds cannot be read, the loose file is played.
		var loose = SoundFileOf(levelId, args[0]);
		if (loose != null) {
			bool madeHere;
			try { madeHere = MadeSounds(levelId).Exists(d => d.Name == args[0]); }
			catch (Problem) { madeHere = false; }
			if (!madeHere) return HearFile(loose, args[0]);
		}
		var def = MadeSound(levelId, args[0]);
		var samples = Synth.Render(def, out var peak);
		var file = WriteSoundFile(levelId, def, samples);
		// Doubled when the file holds the sound twice, so Play's wait covers the whole file.
		double seconds = samples.Length / 32000.0 * (TwiceOver(def, samples) ? 2 : 1);
		// Play has already printed why it failed, so only the exit code is returned here.
		if (!Play(file, def.Name, seconds)) return 1;
		Console.WriteLine("Played on this computer: " + SoundLine(def, samples, peak) + (TwiceOver(def, samples) ? " (twice over, so its seam is heard)" : ""));
		Console.WriteLine("You cannot hear it: ask the player how it sounded, and change it by what they say.");
		return 0;
	}

	// Plays a sound file through this computer's player of sound files for its length in seconds; false, said, when
	// it cannot be played.
	private static bool Play(string file, string name, double seconds) {
		// The player's output and errors go to pipes instead of this tool's console, and no window
		// opens.
		var info = new ProcessInfo { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
		if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) {
			info.FileName = "/usr/bin/afplay";
			// VELLEVAN_HEAR_VOLUME is used only on macOS: a number from 0 to 1, read in the
			// invariant culture, passed to afplay -v with at most two decimals; anything else
			// leaves afplay's own volume.
			var humble = Environment.GetEnvironmentVariable("VELLEVAN_HEAR_VOLUME");
			if (!string.IsNullOrEmpty(humble) && double.TryParse(humble, NumberStyles.Float, CultureInfo.InvariantCulture, out var av) && av >= 0 && av <= 1) { info.ArgumentList.Add("-v"); info.ArgumentList.Add(av.ToString("0.##", CultureInfo.InvariantCulture)); }
			info.ArgumentList.Add(file);
		} else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
			info.FileName = "powershell"; info.ArgumentList.Add("-NoProfile"); info.ArgumentList.Add("-Command");
			// Single quotes in the path are doubled so it stays one PowerShell single-quoted
			// string; PlaySync blocks until the sound ends, so the process lives as long as the
			// sound.
			info.ArgumentList.Add("(New-Object Media.SoundPlayer '" + file.Replace("'", "''") + "').PlaySync()");
		} else {
			// On other systems aplay is looked up by name; when it cannot be found, Process.Start
			// throws Win32Exception, handled below.
			info.FileName = "aplay"; info.ArgumentList.Add("-q"); info.ArgumentList.Add(file);
		}
		try {
			using var player = Process.Start(info) ?? throw new InvalidOperationException("it did not start");
			// Waits the sound's length plus 15 seconds, so 2.5 seconds gives 17500 ms. On timeout
			// the player is killed and true is still returned; an InvalidOperationException from
			// Kill, as when the process has just ended, is ignored. A nonzero exit code becomes a
			// failure.
			if (!player.WaitForExit((int)(seconds * 1000) + 15000)) { try { player.Kill(); } catch (InvalidOperationException) { } }
			else if (player.ExitCode != 0) throw new InvalidOperationException("the player of sound files answered " + player.ExitCode);
		} catch (Win32Exception error) {
			Console.WriteLine($"{name} could not be played on this computer ({error.Message}). The player can open the file: {file}");
			return false;
		} catch (InvalidOperationException error) {
			Console.WriteLine($"{name} could not be played on this computer ({error.Message}). The player can open the file: {file}");
			return false;
		}
		return true;
	}

	private static string BuiltPath(string id) => Path.Combine(LevelDir(id), "built.txt");

	private static List<BuiltRun> ReadBuilt(string id) {
		// Null means built.txt is absent, which callers tell apart from a file holding no cells.
		if (!File.Exists(BuiltPath(id))) return null;
		// A mistake in the file becomes a Problem naming the level, the file and the line.
		try { return BuiltFile.Read(File.ReadAllText(BuiltPath(id))); }
		catch (BuiltMistake error) { throw new Problem($"{id}: built.txt:{error.Line}: {error.Message}"); }
	}

	/// <summary>The declared map size, read from game.lua. Null, and the reason, when it does not load.</summary>
	private static (int X, int Y, int Z)? MapSize(string id, out string why) {
		(int X, int Y, int Z)? size = null; string problem = null;
		// The level file is read on the calling thread, so a failure to read it is not turned into
		// a reason.
		var text = File.ReadAllText(LevelFile(id));
		var dir = LevelDir(id);
		// The script loads on a thread with a 16 MB stack; only GameScriptException is caught
		// there, and Join makes size and problem readable afterwards.
		var thread = new Thread(() => { try {
			var map = new LuaGame("game", GameFile, text, LevelFolder.Anything(dir)).Declared.Map;
			size = (map.SizeX, map.SizeY, map.SizeZ);
		} catch (GameScriptException error) { problem = error.Error.ToString(); } }, 16 * 1024 * 1024);
		thread.Start(); thread.Join();
		why = problem; return size;
	}

	/// <summary>
	/// A cell is inside when 0 &lt;= coordinate &lt; size on every axis; with size (64, 32, 64),
	/// cell (64, 0, 0) is outside.
	/// </summary>
	private static int Outside(IEnumerable<Cell> cells, (int X, int Y, int Z) size)
		=> cells.Count(cell => cell.X < 0 || cell.Y < 0 || cell.Z < 0 || cell.X >= size.X || cell.Y >= size.Y || cell.Z >= size.Z);

	private static string Inside(int outside, int all, (int X, int Y, int Z) size)
		=> outside == 0
			? $"all of them lie inside the map ({size.X} across, {size.Y} up, {size.Z} along)"
			: $"{outside} of them lie outside the map ({size.X} across, {size.Y} up, {size.Z} along), so the level leaves them out";

	private static int Built(List<string> args) {
		// The move and clear words are checked first and removed, so the rest of the words belong
		// to those commands.
		if (args.Count > 0 && args[0] == "move") return BuiltMove(args.Skip(1).ToList());
		if (args.Count > 0 && args[0] == "clear") return BuiltClear(args.Skip(1).ToList());
		if (args.Count > 1) return Usage("vellevan built [level], vellevan built move dx dy dz [level], or vellevan built clear [level]");
		var id = Level(args.Count == 1 ? args[0] : null);
		var runs = ReadBuilt(id);
		var cells = runs == null ? new Dictionary<Cell, (string Block, int Line)>() : BuiltFile.Cells(runs);
		if (cells.Count == 0) {
			Console.WriteLine(id + ": nothing is built by hand (" + (runs == null ? "built.txt is not there" : "built.txt holds no cells") + "). The player builds in the game: My games, the level, Build.");
			return 0;
		}
		// Cells whose block is air are cells taken away, counted apart from those placed.
		var takenAway = cells.Count(kv => kv.Value.Block == "air");
		Console.WriteLine($"{id}: built by hand ({BuiltPath(id)}): {cells.Count - takenAway} {((cells.Count - takenAway) == 1 ? "cell" : "cells")} placed, {takenAway} taken away");
		// Kinds are ordered by count, most first, with ties by name in ordinal order; at most
		// eight are shown, so with 10 kinds the line ends ", and 2 more kinds".
		var tally = cells.Values.Where(v => v.Block != "air").GroupBy(v => v.Block)
			.Select(g => (Kind: g.Key, Count: g.Count())).OrderByDescending(k => k.Count).ThenBy(k => k.Kind, StringComparer.Ordinal).ToList();
		if (tally.Count > 0) Console.WriteLine($"  {(tally.Count > 8 ? "the kinds with the most" : "kinds")}: {string.Join(", ", tally.Take(8).Select(k => k.Kind + " " + k.Count.ToString(CultureInfo.InvariantCulture)))}{(tally.Count > 8 ? $", and {tally.Count - 8} more kinds" : "")}");
		var all = cells.Keys.ToList();
		static string Corner(int x, int y, int z) => $"{{ {x.ToString(CultureInfo.InvariantCulture)}, {y.ToString(CultureInfo.InvariantCulture)}, {z.ToString(CultureInfo.InvariantCulture)} }}";
		// The box spans every cell, taken-away ones included, since it is taken from all the keys.
		Console.WriteLine("  they lie in the box from " + Corner(all.Min(c => c.X), all.Min(c => c.Y), all.Min(c => c.Z)) + " to " + Corner(all.Max(c => c.X), all.Max(c => c.Y), all.Max(c => c.Z)));
		// When game.lua does not load, the map size is unknown and the script's error is shown
		// instead.
		string relation = MapSize(id, out var why) is (int X, int Y, int Z) size ? "  " + Inside(Outside(all, size), all.Count, size) : $"  whether any lie outside the map is not known: {GameFile} has a mistake ({why})";
		Console.WriteLine(relation);
		Console.WriteLine("  They are the player's: build around them, and change or take them away only when the player asks.");
		return 0;
	}

	private static void NotWhileBuilding(string id, string then) {
		// Checked before built.txt is read or written, so a move or clear never races the game's
		// own writes.
		if (BuiltFile.OpenNow(LevelDir(id))) throw new Problem($"{id} is open in the game to be built in by hand, and the game writes built.txt as the player builds. Ask the player to leave building first (Play the level, or Back to My games), then {then} again.");
	}

	private static void WriteBuilt(string id, IDictionary<Cell, string> cells) {
		// The cells go to built.txt.new, which is then moved over built.txt, so the file is never
		// seen half-written.
		var temporary = BuiltPath(id) + ".new";
		File.WriteAllText(temporary, BuiltFile.Write(cells), new UTF8Encoding(false));
		File.Move(temporary, BuiltPath(id), true);
	}

	private static int BuiltMove(List<string> args) {
		if (args.Count < 3 || args.Count > 4) return Usage("vellevan built move dx dy dz [level]: how far to move all that was built by hand, across, up and along, like vellevan built move 2 0 -3");
		var d = new int[3];
		// Each offset is a signed integer no larger than 1024 either way; any bad one gives the
		// usage and changes nothing.
		for (int i = 0; i < 3; i++) if (!int.TryParse(args[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out d[i]) || Math.Abs(d[i]) > 1024) return Usage("vellevan built move dx dy dz [level]: how far to move all that was built by hand, across, up and along, like vellevan built move 2 0 -3");
		var id = Level(args.Count == 4 ? args[3] : null);
		NotWhileBuilding(id, "move it");
		var runs = ReadBuilt(id);
		var cells = runs == null ? new Dictionary<Cell, (string Block, int Line)>() : BuiltFile.Cells(runs);
		if (cells.Count == 0) { Console.WriteLine(id + ": nothing is built by hand, so nothing was moved."); return 0; }
		// Moved cells keep only their kind; the line read with each cell is dropped when the file
		// is written again.
		var moved = new Dictionary<Cell, string>();
		foreach (var (cell, (kind, _)) in cells) {
			var to = new Cell(cell.X + d[0], cell.Y + d[1], cell.Z + d[2]);
			// The limit is checked for every cell before WriteBuilt, so one cell past 1048576
			// aborts the whole move with built.txt untouched.
			if (Math.Abs(to.X) > 1048576 || Math.Abs(to.Y) > 1048576 || Math.Abs(to.Z) > 1048576) throw new Problem($"{id}: moved so, a cell would lie further than 1048576 from 0; nothing was moved.");
			// Every cell shifts by the same offset, so distinct cells stay distinct and no entry
			// overwrites another; taken-away cells move too.
			moved[to] = kind;
		}
		WriteBuilt(id, moved);
		Console.WriteLine($"{id}: moved the {moved.Count} {(moved.Count == 1 ? "cell" : "cells")} built by hand by {{ {d[0]}, {d[1]}, {d[2]} }} ({BuiltPath(id)})");
		string relation = MapSize(id, out var why) is (int X, int Y, int Z) size ? "  " + Inside(Outside(moved.Keys, size), moved.Count, size) : $"  whether any lie outside the map is not known: {GameFile} has a mistake ({why})";
		Console.WriteLine(relation);
		Console.WriteLine("  Tell the player what was moved and why, then check and save.");
		return 0;
	}

	private static int BuiltClear(List<string> args) {
		if (args.Count > 1) return Usage("vellevan built clear [level]");
		var id = Level(args.Count == 1 ? args[0] : null);
		NotWhileBuilding(id, "clear it");
		// With no built.txt there is nothing to clear, and the saved changes are not read.
		if (!File.Exists(BuiltPath(id))) { Console.WriteLine(id + ": nothing is built by hand (built.txt is not there), so nothing was taken away."); return 0; }
		var changes = ReadChanges(id);
		// Deletion happens only when Unsaved reports nothing unsaved, so the newest change, which
		// the message offers to restore, is the last saved state.
		if (Unsaved(id, changes)) throw new Problem(SaveFirst("clear"));
		File.Delete(BuiltPath(id));
		var latest = changes[^1];
		Console.WriteLine(id + ": took away built.txt: what the player built by hand is gone from the level.");
		Console.WriteLine($"  Change #{latest.Number} still holds it: save this (vellevan save \"...\"), and vellevan restore {latest.Number} brings it back.");
		return 0;
	}

	/// <summary>
	/// Prints the tool's folders; when no level is chosen the level line shows the reason instead.
	/// </summary>
	private static int Where() {
		Console.WriteLine("workshop: " + home);
		Console.WriteLine("levels:   " + LevelsDir);
		Console.WriteLine("starters: " + StartersDir);
		Console.WriteLine("kit:      " + KitDir);
		try { var id = Level(null); Console.WriteLine($"level:    {id} ({LevelFile(id)})"); }
		catch (Problem error) { Console.WriteLine("level:    none chosen (" + error.Message + ")"); }
		return 0;
	}

	/// <summary>The folder of the worlds that levels whose card says stays = true keep between games;
	/// a world is put aside there, never deleted.</summary>
	private static string WorldsDir => Path.Combine(home, "worlds");

	private static int WorldCommand(List<string> args) {
		// new and list as the first word are commands and are removed, so a level named new is
		// given as "world new new".
		var put = args.Count > 0 && (args[0] == "new" || args[0] == "list") ? args[0] : null;
		if (put != null) args = args.Skip(1).ToList();
		if (args.Count > 1) return Usage("vellevan world [level], vellevan world new [level], or vellevan world list [level]");
		var id = Level(args.Count == 1 ? args[0] : null);
		bool stays;
		// The level is loaded before every form, list included, and a load failure becomes a
		// Problem.
		try { stays = LuaGame.Load(LevelFile(id), false).Declared.Card.Stays; }
		catch (GameScriptException error) { throw new Problem(id + " does not load, so whether it stays cannot be told: " + error.Message); }
		var folder = Path.Combine(WorldsDir, id);
		if (put == "list") return WorldsAside(id);
		// A level whose card does not stay and that has no world folder gets only an explanation;
		// a folder left from when it stayed is still shown below, with a note.
		if (!stays && put == null && !Directory.Exists(folder)) {
			Console.WriteLine(id + " is a match, not a world that stays: its card does not say stays = true, so nothing of it is kept between games.");
			return 0;
		}
		if (put == "new") {
			if (!Directory.Exists(folder)) { Console.WriteLine(id + ": there is no world yet; the next time it is played a new one begins."); return 0; }
			var store = new Vellevan.Server.FolderStore(WorldsDir, id);
			// TryLock fails while the game has the world open; the lock is released in finally
			// even when PutAside throws.
			if (!store.TryLock()) throw new Problem("the world of " + id + " is open in the game now: ask the player to leave it first (Back to My games), then try again.");
			string aside;
			// PutAside returns the name the world was moved to, shown under worlds/.
			try { aside = store.PutAside("old"); } finally { store.Close(); }
			Console.WriteLine(id + ": the world was put aside as worlds/" + aside + " (nothing was deleted). The next time it is played a new world begins, and on.start runs again.");
			return 0;
		}
		// Read returns null when the folder holds no world to summarize.
		var summary = Vellevan.Server.FolderStore.Read(folder);
		if (summary == null) { Console.WriteLine(id + ": no world yet. It is made the first time the level is played (My games, Play here), and kept in " + folder + "."); return 0; }
		Console.WriteLine($"{id}: a world that stays, kept in {folder} ({Size(summary.Bytes)} in {summary.Parts} parts, checkpoint {summary.Seq})");
		Console.WriteLine("  last played " + When(summary.SavedAt) + (summary.MadeAt > 0 ? ", made " + When(summary.MadeAt) : ""));
		Console.WriteLine($"  {summary.Pieces} touched {(summary.Pieces == 1 ? "piece" : "pieces")} of 16 cubed kept whole, {summary.Players} {(summary.Players == 1 ? "player" : "players")}, {summary.Animals} {(summary.Animals == 1 ? "animal" : "animals")}");
		if (!stays) Console.WriteLine("  note: the level's card no longer says stays = true, so this world is not played now: it stays here until the card says it again");
		Console.WriteLine("  to try on.start again from nothing: vellevan world new (the world is put aside, not deleted)");
		return 0;
	}

	private static int WorldsAside(string id) {
		// The level's own name is matched with its dot, so worlds aside for a level named ab never
		// show for a level named a; names sort in ordinal order.
		var aside = Directory.Exists(WorldsDir) ? Directory.GetDirectories(WorldsDir).Select(Path.GetFileName)
			.Where(n => n.StartsWith(id + ".old-", StringComparison.Ordinal) || n.StartsWith(id + ".broken-", StringComparison.Ordinal))
			.OrderBy(n => n, StringComparer.Ordinal).ToList() : new List<string>();
		if (aside.Count == 0) { Console.WriteLine(id + ": no world of it has been put aside."); return 0; }
		Console.WriteLine($"{id}: {aside.Count} {(aside.Count == 1 ? "world" : "worlds")} put aside, in {WorldsDir}:");
		foreach (var name in aside) {
			var summary = Vellevan.Server.FolderStore.Read(Path.Combine(WorldsDir, name));
			// Worlds put aside as broken are marked, and those without a readable index say so.
			Console.WriteLine("  " + name + "  " + (name.Contains(".broken-") ? "(could not be read) " : "")
				+ (summary == null ? "no index" : $"last played {When(summary.SavedAt)}, {summary.Pieces} pieces, {summary.Players} players, {Size(summary.Bytes)}"));
		}
		return 0;
	}

	/// <summary>
	/// 1048576 bytes and more show as MB, less as KB, one decimal each: 1536 gives "1.5 KB",
	/// 3145728 gives "3.0 MB".
	/// </summary>
	private static string Size(long bytes) => bytes >= 1048576 ? (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB" : (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";

	/// <summary>The folder of the kit's animals, in the guide.</summary>
	private static string KitAnimalsDir => Path.Combine(home, "guide", "kit", "animals");

	private static List<string> KitPieceNames(string dir) {
		var names = new List<string>();
		// Only .lua files whose names start with a lowercase letter and hold only lowercase
		// letters, digits and underscores count; a missing folder gives an empty list.
		if (Directory.Exists(dir)) foreach (var file in Directory.GetFiles(dir, "*.lua")) {
			var name = Path.GetFileNameWithoutExtension(file);
			if (Regex.IsMatch(name, "^[a-z][a-z0-9_]*$")) names.Add(name);
		}
		names.Sort(StringComparer.Ordinal);
		return names;
	}

	private static LuaGame PieceAlone(string name, string text, string levelDir, IReadOnlyList<string> kinds, out string why) {
		LuaGame game = null; string problem = null;
		// The piece is loaded inside a trial level built around it with the given kinds, or none
		// when kinds is null, and its text is added as animals/<name>.lua.
		var trial = KitPieces.Trial(name, kinds ?? new List<string>());
		var source = LevelSource.Of(trial);
		source.Pieces.Add(new LevelSource.File { Path = "animals/" + name + ".lua", Text = text });
		var thread = new Thread(() => { try {
			game = new LuaGame("piece-" + name, "piece-" + name + "/game.lua", source, LevelFolder.Anything(levelDir));
		} catch (GameScriptException error) { problem = error.Error.ToString(); } }, 16 * 1024 * 1024);
		thread.Start(); thread.Join();
		why = problem;
		return game;
	}

	/// <summary>The animals a piece declares, or the names read from its text when the Lua does not load.</summary>
	private static List<string> PieceKinds(string name, string text, string levelDir) {
		var game = PieceAlone(name, text, levelDir, null, out _);
		// When the piece does not load, its animal names are read from its text, so a broken piece
		// still lists its kinds.
		return game == null ? KitBodies.NamesIn(text, "animals") : game.Declared.Animals.ConvertAll(kind => kind.Name);
	}
}
