/*
 * Fills the script's api table with the match functions a rules script can call: alive, team,
 * explode, score, win, draw, lose, the round, world and hud tables, timers, text, sounds and
 * videos. Most entries defined here are closures made through Function or Table that first call
 * InMatch with their usage, check their Lua arguments, throw ScriptFail with a worked example when
 * an argument is wrong, and then act on this.match. Players are found through the players map,
 * which pairs match players with their LuaPlayer values. The private helpers at the end check
 * video and sound names and the optional player argument that music and background take.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Vellevan.Scripting
{
	public sealed partial class LuaGame : Api.Mod, Api.ISiteMaker, Api.ISiteRules
	{
		#region Callbacks into C#.

		/// <summary>
		/// Everything a script is allowed to do to a match, set into its api table. Most
		/// changes to the level or a player are handed to <c>Engine</c> rather than made
		/// at once.
		/// </summary>
		private void RulesLanguage()
		{
		// Only players not out for good and present in the players map are listed, so a match
		// player with no LuaPlayer is skipped rather than returned as nil.
		this.api["alive"] = this.Function("alive", ctx =>
		{
			this.InMatch("alive()");

			List<Lua.LuaValue> out_ = new();

			foreach (Api.IMatchPlayer p in this.match.Players)
				if (!p.OutForGood && this.players.TryGetValue(p, out LuaPlayer live))
					out_.Add(live.Value);

			return this.List(out_);
		});

		// Builds a fresh table on every call: its array part holds the team's players from 1
		// upwards, and id, name and alive are copied at call time, so they do not follow later
		// changes in the match.
		this.api["team"] = this.Function("team", ctx =>
		{
			this.InMatch("team(id)");

			int  team = this.TeamArgument(ctx, 0, "team(id) needs a team's id, like team(\"red\")");
			Lua.LuaTable t = new();
			List<Lua.LuaValue> players = new();

			foreach (Api.IMatchPlayer p in this.match.Players)
				if (p.Team == team && this.players.TryGetValue(p, out LuaPlayer live))
				{
					// Players are stored twice: by index in the table itself, and in the list that
					// players() hands back.
					t[players.Count + 1] = live.Value;
					players.Add(live.Value);
				}

			t["id"]     = this.Declared.Card.Teams[team].Id;
			t["name"]   = this.Declared.Card.Teams[team].Name;
			t["alive"]  = (double)this.match.Alive(team);
			// players() wraps a new copy of the list each time it is called, so a script that
			// edits the returned list does not change what the next call returns.
			t["players"] = new Lua.LuaFunction("players", (c, ct) => new ValueTask<int>(c.Return(this.List(new List<Lua.LuaValue>(players)))));
			t["set"] = new Lua.LuaFunction("set", (c, ct) =>
			{
				// Argument 0 must be this same team's table, which is what a colon call passes; a
				// dot call, or the table of another team, fails here.
				if (! c.HasArgument(0) || c.GetArgument(0).Type != Lua.LuaValueType.Table || this.TeamTable(c.GetArgument<Lua.LuaTable>(0)) != team)
					throw new ScriptFail("set is a team's: call it with a colon, team(\"red\"):set(\"damage\", 1.25)");

				// Because argument 0 is the team table, StatArguments reads the stat and value
				// after it.
				var (stat, value) = this.StatArguments(c, "team:set");
				Engine("team:set", () => this.match.SetTeamStat(team, stat, value));
				return new ValueTask<int>(c.Return());
			});
			t["add"] = new Lua.LuaFunction("add", (c, ct) =>
			{
				if (! c.HasArgument(0) || c.GetArgument(0).Type != Lua.LuaValueType.Table || this.TeamTable(c.GetArgument<Lua.LuaTable>(0)) != team)
					throw new ScriptFail("add is a team's: call it with a colon, team(\"red\"):add(\"strength\", 2)");

				string name = this.AttributeName(c, "team:add");
				// Index 2 holds x because index 0 is the team table and index 1 is the attribute
				// name.
				double by = Number(c, 2, "team:add(name, x): x is how much to add, like team(\"red\"):add(\"strength\", 2)");
				Engine("team:add", () => this.match.AddTeamAttribute(team, name, by));
				return new ValueTask<int>(c.Return());
			});
			// The metatable comes from TeamMeta for this team index and is set after every field
			// has been filled in.
			t.Metatable = this.TeamMeta(team);
			return t;
		});

		this.api["explode"] = this.Function("explode", ctx =>
		{
			this.InMatch("explode(place, { power = 3 })");
			// A missing first argument is read as nil, so Place reports the error itself rather
			// than the call failing on a missing argument.
			var (ex, ey, ez) = this.Place(ctx.HasArgument(0) ? ctx.GetArgument(0) : Lua.LuaValue.Nil, "explode");
			this.Within(ex, ey, ez, "explode");
			Lua.LuaValue shape = ctx.HasArgument(1) ? ctx.GetArgument(1) : Lua.LuaValue.Nil;
			if (shape.Type != Lua.LuaValueType.Table)
				throw new ScriptFail("explode(place, { power = 3 }) needs its numbers in braces after the place: power (1 to 8), and damage, knockback and by if wanted");

			// NaN marks power as not yet given, since every number a script can set here replaces
			// it; it is checked again once the loop is done.
			Core.Blast blast = new() { Power = double.NaN };
			Api.IMatchPlayer by = null;

			foreach (KeyValuePair<Lua.LuaValue, Lua.LuaValue> f in shape.Read<Lua.LuaTable>())
			{
				string name = f.Key.Type == Lua.LuaValueType.String ? f.Key.Read<string>() : null;
				// Non-string keys and names outside ExplodeFields are rejected; for a string key,
				// Words.Suggest adds a close name to the message.
				if (name == null || Array.IndexOf(ExplodeFields, name) < 0)
					throw new ScriptFail($"explode: {name ?? Fields.Show(f.Key)} is not something an explosion has{(name == null ? "" : Words.Suggest(name, ExplodeFields))}; it has {Words.List(ExplodeFields)}");

				// by takes a player, not a number, so it is read before the number check and then
				// skips it with continue.
				if (name == "by")
				{
					if (! f.Value.TryRead(out LuaPlayer hit))
						throw new ScriptFail($"explode: by is the player who caused it, not {Fields.Show(f.Value)}");

					by = hit.Player;
					continue;
				}

				if (f.Value.Type != Lua.LuaValueType.Number)
					throw new ScriptFail($"explode: {name} is a number, not {Fields.Show(f.Value)}");

				double number = f.Value.Read<double>();
				// A name that passes the ExplodeFields check and is not by, power or damage sets
				// knockback.
				if (name == "power") blast.Power = number;
				else if (name == "damage") blast.Damage = number;
				else blast.Knockback = number;
			}

			if (double.IsNaN(blast.Power))
				throw new ScriptFail("explode needs its power: how far it breaks blocks, 1 to 8, like explode(place, { power = 3 })");

			// SiteBlast is called here at once with the checked place and power, before the blast
			// is handed to Engine.
			this.SiteBlast(ex, ey, ez, blast.Power);

			Lua.LuaTable got = shape.Read<Lua.LuaTable>();

			// Defaults are read from the script's table, not from blast, because a script that
			// sets damage to 0 must keep 0; only a missing field gets the default. With power 3
			// damage becomes 6 (capped at Blast.MostDamage) and knockback 9 (capped at Blast.MostKnockback).
			if (got["damage"].Type == Lua.LuaValueType.Nil)
				blast.Damage = Math.Min(Core.Blast.MostDamage, 2 * blast.Power);

			if (got["knockback"].Type == Lua.LuaValueType.Nil)
				blast.Knockback = Math.Min(Core.Blast.MostKnockback, 3 * blast.Power);

			Engine("explode", () => this.match.Explode(ex, ey + 32768, ez, blast, by));
			return Lua.LuaValue.Nil;
		});

		this.api["score"] = this.Function("score", ctx =>
		{
			this.InMatch("score(who)");

			if (! ctx.HasArgument(0))
				throw new ScriptFail(@"score(who, add): who is a team (""red"", or team(""red"")) or a player, like score(p.team, 1)");

			Lua.LuaValue who = ctx.GetArgument(0);
			// An explicit nil for add is treated as if add were left out, so score(p, nil) only
			// reads the score.
			bool add = ctx.HasArgument(1) && ctx.GetArgument(1).Type != Lua.LuaValueType.Nil;
			int sum = 0;
			// Fields.Whole both checks that add is whole and gives its value; a fractional add
			// such as 1.5 fails here.
			if (add && ! Fields.Whole(ctx.GetArgument(1), out sum))
				throw new ScriptFail("score(who, add): add must be a whole number, not " + Fields.Show(ctx.GetArgument(1)));

			// A player is tried first; anything else must resolve through TeamOf, which throws
			// with the usage message when it cannot.
			if (who.TryRead(out LuaPlayer player))
			{
				if (add) Engine("score", () => this.match.AddPlayerScore(player.Player, sum));
				// The score is read after the addition has been handed to Engine, so whether the
				// result includes sum depends on when Engine runs it.
				return (Double)this.match.PlayerScore(player.Player);
			}

			int team = this.TeamOf(who, @"score(who, add): who is a team (""red"", or team(""red"")) or a player, like score(p.team, 1)");
			if (add) Engine("score", () => this.match.AddTeamScore(team, sum));
			return (Double)this.match.TeamScore(team);
		});

		this.api["win"] = this.Function("win", ctx =>
		{
			this.InMatch("win(who)");

			if (! ctx.HasArgument(0))
				throw new ScriptFail(@"win(who): who is a team (""red"", or team(""red"")), a player, ""most"" for the highest score, or ""everyone"" when the players beat the level together");

			Lua.LuaValue who = ctx.GetArgument(0);

			// The checks run in order: player, the word "most", the word "everyone", and only then
			// a team through TeamOf, so those two words are never looked up as teams.
			if (who.TryRead(out LuaPlayer player))
			{
				// Unlike most calls in this file, win, draw, lose, round.start and world.reset
				// call the match directly and not through Engine.
				this.match.WinPlayer(player.Player);
				return Lua.LuaValue.Nil;
			}

			if (who.Type == Lua.LuaValueType.String && who.Read<string>() == "most")
			{
				this.match.WinMost(); return Lua.LuaValue.Nil;
			}

			if (who.Type == Lua.LuaValueType.String && who.Read<string>() == "everyone")
			{
				this.match.WinEveryone(); return Lua.LuaValue.Nil;
			}

			int team = this.TeamOf(who, @"win(who): who is a team (""red"", or team(""red"")), a player, ""most"" for the highest score, or ""everyone"" when the players beat the level together");
			this.match.WinTeam(team);
			return Lua.LuaValue.Nil;
		});

		this.api["draw"] = this.Function("draw", ctx =>
		{
			this.InMatch("draw()");
			this.match.Draw();
			return Lua.LuaValue.Nil;
		});

		this.api["lose"] = this.Function("lose", ctx =>
		{
			this.InMatch("lose()");
			this.match.Lose();
			return Lua.LuaValue.Nil;
		});

		this.api["round"] = this.Table("round", new Dictionary<string, Lua.LuaValue>
		{
			["start"] = this.Function("round.start", ctx =>
			{
				this.InMatch("round.start()");
				this.match.StartRound();
				return Lua.LuaValue.Nil;
			}),
		});

		this.api["world"] = this.Table("world", this.BlockCalls(new Dictionary<string, Lua.LuaValue>
		{
			["reset"] = this.Function("world.reset", ctx =>
			{
				this.InMatch("world.reset()");
				this.match.ResetWorld();
				return Lua.LuaValue.Nil;
			}),

			["fill"] = this.Function("world.fill", ctx =>
			{
				this.InMatch("world.fill(zone, block)");
				Core.Zone zone = this.ZoneArgument(ctx, 0, "world.fill(zone, block) needs a zone, like world.fill(\"wall\", \"rock\")");
				if (! ctx.HasArgument(1) || ctx.GetArgument(1).Type != Lua.LuaValueType.String)
					throw new ScriptFail("world.fill(zone, block) needs the name of a kind of block, like world.fill(\"wall\", \"rock\")");

				// BlockNamed turns the block's name into its ushort id and throws when the name is
				// unknown.
				ushort what = this.BlockNamed(ctx.GetArgument<string>(1), "world.fill");

				int changed = 0;
				// changed is set inside the Engine action, so the count returned is only set if
				// that action has run by the time of the return.
				Engine("world.fill", () => changed = this.match.Fill(zone, what));
				return (Double)changed;
			}),

			["clear"] = this.Function("world.clear", ctx =>
			{
				this.InMatch("world.clear(zone)");
				Core.Zone zone = this.ZoneArgument(ctx, 0, "world.clear(zone) needs a zone, like world.clear(\"gate\")");

				int changed = 0;
				Engine("world.clear", () => changed = this.match.Fill(zone, 0));
				return (Double)changed;
			}),
		}));

		this.ZoneLanguage();
		this.MarkLanguage();
		this.HourLanguage();

		this.api["after"] = this.Function("after", ctx =>
		{
			this.InMatch("after(s, fn)");
			double s = Number(ctx, 0, "after(s, fn) needs the seconds to wait, then a function: after(3, function() ... end)");
			Lua.LuaValue fn = this.FunctionArgument(ctx, 1, "after(s, fn) needs a function to call: after(3, function() ... end)");
			// The Lua function is not called directly: the timer calls CallBack, passing it fn and
			// the name of the call that set it up.
			Engine("after", () => this.match.After(s, () => this.CallBack(fn, "after")));
			return Lua.LuaValue.Nil;
		});

		this.api["every"] = this.Function("every", ctx =>
		{
			this.InMatch("every(s, fn)");
			double s = Number(ctx, 0, "every(s, fn) needs the seconds between calls, then a function: every(1, function() ... end)");
			Lua.LuaValue fn = this.FunctionArgument(ctx, 1, "every(s, fn) needs a function to call: every(1, function() ... end)");
			Engine("every", () => this.match.Every(s, () => this.CallBack(fn, "every")));
			return Lua.LuaValue.Nil;
		});

		this.api["hud"] = this.Table("hud", new Dictionary<string, Lua.LuaValue>
		{
			["scoreboard"] = this.Function("hud.scoreboard", ctx =>
			{
				this.InMatch("hud.scoreboard(...)");
				List<Core.ScoreRow> rows = new();
				// Every argument becomes one row, in order; with no arguments the rows list stays
				// empty and is passed on as it is.
				for (int i = 0; i < ctx.ArgumentCount; i++)
				{
					Lua.LuaValue a = ctx.GetArgument(i);
					if (a.TryRead(out LuaPlayer who))
						rows.Add(new Core.ScoreRow { IsPlayer = true, Who = who.Player.Id });
					else
						rows.Add(new Core.ScoreRow { Who = this.TeamOf(a, @"hud.scoreboard(...) lists teams (""red"", ""blue"") or players; with nothing it shows them all") });
				}
				Engine("hud.scoreboard", () => this.match.Scoreboard(rows));
				return Lua.LuaValue.Nil;
			}),

			["clock"] = this.Function("hud.clock", ctx =>
			{
				this.InMatch("hud.clock(s)");
				// A missing or nil argument gives 0 seconds; any other value must be a number.
				double s = ctx.HasArgument(0) && ctx.GetArgument(0).Type != Lua.LuaValueType.Nil
				         ? Number(ctx, 0, "hud.clock(s) needs the seconds to count down, like hud.clock(300)")
				         : 0;
				Engine("hud.clock", () => this.match.SetClock(s));
				return Lua.LuaValue.Nil;
			}),

			["text"] = this.Function("hud.text", ctx =>
			{
				this.InMatch("hud.text(slot, key, ...)");
				string slot = Name(ctx, 0, "hud.text(slot, key, ...) needs a slot's name first, like hud.text(\"lives\", \"lives_left\", 3)");
				if (slot.Length > 24)
					throw new ScriptFail("hud.text: a slot's name is at most 24 characters");
				// When the key is left out or nil, text stays null and SetLine is given null for
				// the slot.
				Core.Text text = ctx.HasArgument(1) && ctx.GetArgument(1).Type != Lua.LuaValueType.Nil
				               ? this.TextFrom(ctx, 1, "hud.text") : null;
				Engine("hud.text", () => this.match.SetLine(slot, text));
				return Lua.LuaValue.Nil;
			}),

			["bar"] = this.Function("hud.bar", ctx =>
			{
				this.InMatch("hud.bar(slot, value, most, key, ...)");
				string slot = Name(ctx, 0, "hud.bar(slot, value, most, key, ...) needs a slot's name first, like hud.bar(\"gold\", 30, 100, \"gold_left\")");
				if (slot.Length > 24)
					throw new ScriptFail("hud.bar: a slot's name is at most 24 characters");

				// Without a value the bar is set with zeros, null text and colour -1, through
				// Wording rather than the match.
				if (! ctx.HasArgument(1) || ctx.GetArgument(1).Type == Lua.LuaValueType.Nil)
				{
					Engine("hud.bar", () => this.Wording().SetBar(slot, 0, 0, null, -1));
					return Lua.LuaValue.Nil;
				}

				// BarFrom reads value, most, the text and a colour from argument 1 onwards.
				var (value, most, text, colour) = this.BarFrom(ctx, 1, "hud.bar");
				Engine("hud.bar", () => this.Wording().SetBar(slot, value, most, text, colour));
				return Lua.LuaValue.Nil;
			}),

			["team_state"] = this.Function("hud.team_state", ctx =>
			{
				this.InMatch("hud.team_state(team, key)");
				int team = this.TeamArgument(ctx, 0, "hud.team_state(team, key) needs a team first, like hud.team_state(\"red\", \"heart_broken\")");
				Core.Text text = ctx.HasArgument(1) && ctx.GetArgument(1).Type != Lua.LuaValueType.Nil
				               ? this.TextFrom(ctx, 1, "hud.team_state") : null;
				Engine("hud.team_state", () => this.match.SetTeamState(team, text));
				return Lua.LuaValue.Nil;
			}),

			["counter"] = this.Function("hud.counter", ctx =>
			{
				this.InMatch("hud.counter(name)");
				int counter = this.CounterNamed(Name(ctx, 0, "hud.counter(name) needs a counter's name, like hud.counter(\"coin\")"), "hud.counter");
				Lua.LuaValue show = ctx.HasArgument(1) ? ctx.GetArgument(1) : Lua.LuaValue.Nil;
				if (show.Type != Lua.LuaValueType.Nil && show.Type != Lua.LuaValueType.Boolean)
					throw new ScriptFail($"hud.counter(name, shown): shown is true or false (false takes it away), not {Fields.Show(show)}");

				// shown defaults to on: only an explicit false gives off, and nil or a missing
				// argument gives on.
				bool on = show.Type != Lua.LuaValueType.Boolean || show.Read<bool>();
				Engine("hud.counter", () => this.match.ShowCounter(counter, on));
				return Lua.LuaValue.Nil;
			}),

			["marker"] = this.HudMarker(),
		});

		this.api["say"] = this.Function("say", ctx =>
		{
			this.InMatch("say(key, ...)");
			Core.Text text = this.TextFrom(ctx, 0, "say");
			Engine("say", () => this.match.Say(text));
			return Lua.LuaValue.Nil;
		});

		this.api["music"] = this.Function("music", ctx =>
		{
			this.InMatch("music(name)");
			// A null name from SoundArgument, meaning nothing or the stop word was given, is
			// passed on as it is.
			string name = this.SoundArgument(ctx, Core.SoundKind.Music, "music");
			Api.IMatchPlayer who = this.SoundFor(ctx, "music");
			// A player named as the second argument gets the sound alone; otherwise the match's
			// music is set for everyone.
			if (who != null) Engine("music", () => who.SetSound(Core.SoundKind.Music, name));
			else             Engine("music", () => this.match.SetMusic(name));
			return Lua.LuaValue.Nil;
		});

		this.api["background"] = this.Function("background", ctx =>
		{
			this.InMatch("background(name)");
			string name = this.SoundArgument(ctx, Core.SoundKind.Background, "background");
			Api.IMatchPlayer who = this.SoundFor(ctx, "background");
			if (who != null) Engine("background", () => who.SetSound(Core.SoundKind.Background, name));
			else             Engine("background", () => this.match.SetBackground(name));
			return Lua.LuaValue.Nil;
		});

		this.api["play"] = this.Function("play", ctx =>
		{
			this.InMatch("play(name)");
			if (! ctx.HasArgument(0) || ctx.GetArgument(0).Type != Lua.LuaValueType.String)
				throw new ScriptFail(@"play(name) takes the name of one of the level's sounds in quotes, like play(""coin"") for a sound declared in sounds { coin = { ... } } or for the file sounds/coin.ogg");

			string name = ctx.GetArgument<string>(0);
			// A name passes if MadeSound knows it or the level's folder has a sound file by that
			// name; with no folder, only made sounds count.
			if (this.MadeSound(name) == null
			 && (this.Folder == null || ! this.Folder.HasSound(name)))
			{
				// The error lists the declared sounds and then the folder's sounds, or explains
				// how to declare one when there are none at all.
				List<string> sounds = this.Declared.Sounds.ConvertAll(s => s.Name);
				if (this.Folder != null) sounds.AddRange(this.Folder.Sounds);
				throw new ScriptFail("play: \"" + name + "\" is not one of the level's sounds"
				                   + (sounds.Count == 0
				                       ? ": the level has none. Declare one the game makes itself, like sounds { coin = { wave = \"square\", notes = \"B5 E6\", time = 0.08 } }; the game's sound list has only backgrounds and music"
				                       : Words.Suggest(name, sounds) + "; it has " + Words.List(sounds)));
			}

			// A table that is not a team's table goes to PlayHow; a team's table falls through to
			// the player check below and fails there.
			if (ctx.HasArgument(1) && ctx.GetArgument(1).Type == Lua.LuaValueType.Table
			 && this.TeamTable(ctx.GetArgument(1).Read<Lua.LuaTable>()) == null)
				return this.PlayHow(name, ctx.GetArgument(1).Read<Lua.LuaTable>());

			Api.IMatchPlayer to = null;
			if (ctx.HasArgument(1) && ctx.GetArgument(1).Type != Lua.LuaValueType.Nil)
			{
				if (! ctx.GetArgument(1).TryRead(out LuaPlayer hit))
					throw new ScriptFail(@"play(name, p): after the name comes the one player who hears it, like play(""" + name + @""", p), or a table of where and how, like " + PlayExample + @"; leave it out and everyone hears it");
				to = hit.Player;
			}

			Engine("play", () => this.match.PlaySound(name, to));
			return Lua.LuaValue.Nil;
		});

		this.api["play_video"] = this.Function("play_video", ctx =>
		{
			this.InMatch("play_video(name)");
			string name = this.VideoNamed(ctx);
			Api.IMatchPlayer to = null;
			if (ctx.HasArgument(1) && ctx.GetArgument(1).Type != Lua.LuaValueType.Nil)
			{
				if (! ctx.GetArgument(1).TryRead(out LuaPlayer hit))
					throw new ScriptFail(@"play_video(name, p): after the name comes the one player who sees it, like play_video(""" + name + @""", p); leave it out and everyone sees it");
				to = hit.Player;
			}
			Engine("play_video", () => this.match.PlayVideo(name, to));
			return Lua.LuaValue.Nil;
		});
		}
		/// <summary>The name a script gave to play_video, checked against the videos in the level's folder.</summary>
		private string VideoNamed(Lua.LuaFunctionExecutionContext ctx)
		{
			if (! ctx.HasArgument(0) || ctx.GetArgument(0).Type != Lua.LuaValueType.String)
				throw new ScriptFail("play_video(name) takes the name of one of the level's videos in quotes, like play_video(\"intro\") for the file videos/intro.mp4");

			string name = ctx.GetArgument<string>(0);
			// With no folder, no name passes, and NotAVideo builds the error for the call.
			if (this.Folder != null && this.Folder.HasVideo(name)) return name;
			throw new ScriptFail(this.NotAVideo("play_video", name));
		}
		/// <summary>Whether anything in this level calls play_video, checked by its name against its own Lua files, with comments gone so an explanation in one is not a call; worked out once, on first use.</summary>
		private bool UsesVideos()
		{
			// callsVideos caches the answer as a nullable bool, so the files are scanned only on
			// the first call, and false stays false when there is no Source.
			if (this.callsVideos == null) {
				this.callsVideos = false;
				if (this.Source != null)
					foreach (LevelSource.File file in this.Source.All)
					if (Regex.IsMatch(SourceMap.WithoutComments(file.Text), @"\bplay_video\s*\(")) {
						this.callsVideos = true;
						break;
					}
			}
			return this.callsVideos.Value;
		}
		/// <summary>A sound named in a call to music or background: null when nothing or "none" is given, to stop it; "places" to give it back to the places of sound; otherwise the name as checked by SoundNamed for the given kind, each error naming the call the script made.</summary>
		private string SoundArgument(Lua.LuaFunctionExecutionContext ctx, Core.SoundKind kind, string call)
		{
			Lua.LuaValue a = ctx.HasArgument(0) ? ctx.GetArgument(0) : Lua.LuaValue.Nil;
			if (a.Type == Lua.LuaValueType.Nil)
				return null;

			string example = kind == Core.SoundKind.Music ? @"music(""battle"")" : @"background(""cave"")";
			if (a.Type != Lua.LuaValueType.String)
				throw new ScriptFail($@"{call}(name) takes a name from the game's library in quotes, like {example}, nothing (or ""none"") to stop it, or ""places"" to give it back to the places of sound; not {Fields.Show(a)}");

			string named = a.Read<string>();
			// "places" is checked before NoWord and before SoundNamed, so it is never looked up as
			// a sound name.
			if (named == "places")
				return "places";
			if (named == LuaGame.NoWord)
				return null;
			// SoundNamed is given a factory that turns its message into a ScriptFail and ignores
			// the field it passes.
			return this.SoundNamed(named, kind, call, (message, field) => new ScriptFail(message));
		}
		/// <summary>A music/background call's second argument: the one player of this match who hears it alone, like music("solo", p), or null for everyone; null too when that player is not in this match.</summary>
		private Api.IMatchPlayer SoundFor(Lua.LuaFunctionExecutionContext ctx, string call)
		{
			// A missing or nil second argument means everyone hears it; any other value must be a
			// LuaPlayer.
			if (! ctx.HasArgument(1) || ctx.GetArgument(1).Type == Lua.LuaValueType.Nil)
				return null;
			if (! ctx.GetArgument(1).TryRead(out LuaPlayer go))
				throw new ScriptFail($@"{call}(name, p): p is a player, the one it plays for alone, like {call}(""solo"", p); not {Fields.Show(ctx.GetArgument(1))}");
			return this.players.ContainsKey(go.Player) ? go.Player : null;
		}

		#endregion
	}
}
