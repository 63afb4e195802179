using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Vellevan.Api;
using Vellevan.Core;
using Lua;
using Lua.Standard;
using SysMath = System.Math;

namespace Vellevan.Scripting
{
    public sealed partial class LuaGame
    {
        /// <summary>Every body state the level draws on -- its own list and any named like it, state by state, moving
        /// parts by moving part -- counting as a whole what its body may show (for tools like the state checker).</summary>
        public List<string> StatesSaid()
        {
            var says = new List<string>();
            int shown = 0;
            foreach (AnimalDecl k in Declared.Animals)
            {
                shown += BodyStates.Counted(k.States);
                if (k.SaysStates || k.Like != null)
                {
                    var rows = new List<string>();
                    foreach (BodyStateDef s in BodyStates.All(k.States, k.Flies))
                        rows.Add((k.States.Contains(s) ? "*" : "") + StateSaid(k, s));
                    says.Add(k.Name + (k.Like != null ? " (like " + k.Like + ")" : "") + ": " + string.Join("; ", rows));
                }
            }
            // The count is only reported when at least one kind is listed; a level whose kinds all
            // keep quiet about their states gets no total line.
            if (says.Count > 0) says.Add("the states list " + shown.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                + " movements of the " + 20000.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                + " a level may list (* a kind's own; the rest are the defaults)");
            string moved = MovesSaid();
            if (moved != null) says.Add(moved);
            return says;
        }

        // What one state is seen to do, in words: the moving parts it moves (its own where a part is written
        // by the level, the built-in ones elsewhere), and what the rules play for it (hold it, keep it,
        // its length, a sound).
        private static string StateSaid(AnimalDecl k, BodyStateDef s)
        {
            var say = new System.Text.StringBuilder(s.Name);
            if (s.Variant) say.Append(" (in place of ").Append(BodyStates.SituationNames[s.Of])
                .Append(" while it is ").Append(BodyStates.Words(s.When).Replace(", ", " and ")).Append(')');
            else if (s.Played)
            {
                var play = new List<string>();
                play.Add("the rules play it");
                if (s.Holds) play.Add("holds");
                if (s.Stays) play.Add("stays");
                // Seconds is kept in hundredths: 150 prints as "1.5 s", 125 as "1.25 s", and 0
                // leaves the length out.
                if (s.Seconds > 0) play.Add((s.Seconds / 100.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " s");
                if (s.Sound.Length > 0) play.Add("sound " + s.Sound);
                say.Append(" (").Append(string.Join(", ", play)).Append(')');
            }
            say.Append(": ");
            if (s.Moves.Length == 0) say.Append("nothing moves");
            for (int at = 0; at < s.Moves.Length; at++)
            {
                // Only a move marked as written is looked up in the kind's written list; the
                // lookup matches both the state and the move's place in it, so the same written
                // move used in two places gets two separate entries.
                WrittenUse w = s.Moves[at].Written > 0
                    ? k.Written.Find(delegate (WrittenUse x) { return x.State == s && x.Place == at; }) : null;
                // Where no written entry is found for the state and place, the built-in
                // description is used.
                say.Append(at > 0 ? ", " : "").Append(w != null ? w.Name + " (its own)" : BodyStates.Describe(ref s.Moves[at]));
            }
            return say.ToString();
        }

        public List<string> StateNotes() { return MoveNotes(); }

        // The atlas table: its calls for the rules, and atlas { ... } at the top of the file to declare it.
        private LuaTable AtlasTable()
        {
            LuaTable atlas = Table("atlas", AtlasCalls());
            atlas.Metatable[(LuaValue)"__call"] = (LuaValue)new LuaFunction("atlas",
                delegate (LuaFunctionExecutionContext ctx, CancellationToken ct)
                {
                    // During a replay or while a level is being passed through, the declaration is
                    // skipped entirely, so the atlas is not read or checked a second time.
                    if (Replaying || passingLevel) return new ValueTask<int>(ctx.Return());
                    Loading("atlas");
                    if (!ctx.HasArgument(1) || ctx.GetArgument(1).Type != LuaValueType.Table)
                        throw new ScriptFail("atlas takes a table in braces at the top of the file: atlas { look = \"painted\", fog = \"party\", reveal = 48, markers = { \"star\", \"flag\" }, minimap = true }; in the rules atlas.reveal, atlas.hide, atlas.mark and atlas.unmark act on it", 0);
                    int line = script.CallerLine();
                    // Once is given the caller's line so a second atlas declaration can be
                    // reported against the line that wrote it.
                    Once("atlas", line);
                    ReadAtlas(ctx.GetArgument<LuaTable>(1), line);
                    return new ValueTask<int>(ctx.Return());
                });
            return atlas;
        }

        // Reads the atlas's table at the line that declared it.
        private void ReadAtlas(LuaTable t, int line)
        {
            Fields f = Top(t, "atlas", line, "The atlas", AtlasFields, false);
            var decl = new AtlasDecl { Line = line };
            // Without a folder to look in, a picture name can only be checked for its form, not
            // for whether the picture exists.
            if (f.Has("look")) { decl.Look = f.Text("look", "land"); if (decl.Look != "painted" && decl.Look != "land")
            { if (Folder != null) NeedPicture(f, "atlas.look", "look", decl.Look);
                else if (!Pictures.IsName(decl.Look)) throw f.Fail("atlas.look is \"painted\" (the ground's painted map of regions), \"land\" (the ground as seen from above) or the name of a picture of the level's own laid over the world; not \"" + decl.Look + "\"", "look"); } }
            LuaValue fogsaid = f["fog"];
            // fog = false is stored as NoWord, and true falls through to the last else because it
            // is neither false, a string nor nil, so it is refused.
            if (fogsaid.Type == LuaValueType.Boolean && !fogsaid.Read<bool>()) decl.Fog = NoWord;
            else if (fogsaid.Type == LuaValueType.String) { decl.Fog = fogsaid.Read<string>();
                if (decl.Fog != "party" && decl.Fog != "team" && decl.Fog != PlayerWord)
                    throw f.Fail("atlas.fog says whose the fog is: \"party\" (one map explored together; when not said), \"team\" (each team its own), \"player\" (each player their own), or false (all is known); not \"" + decl.Fog + "\"" + Words.Suggest(decl.Fog, new[] { "party", "team", PlayerWord }), "fog"); }
            else if (fogsaid.Type != LuaValueType.Nil) throw f.Fail("atlas.fog is \"party\", \"team\", \"player\" or false, not " + Fields.Show(fogsaid), "fog");
            // Reveal defaults to 48 blocks and must lie between 8 and 512; the radius passed to a
            // call is checked separately, from 1 to 4096.
            decl.Reveal = f.Whole("reveal", 48, 8, 512);
            if (f.Has("shows")) { decl.Shows = Names(f, "shows", "atlas.shows lists what the atlas shows, like shows = { \"party\", \"sites\", \"regions\", \"markers\" }");
                foreach (string shown in decl.Shows)
                { if (shown == "animals") throw f.Fail("atlas.shows: \"animals\" is not in the game yet: the atlas shows the party, sites, regions, markers and players", "shows");
                  if (Array.IndexOf(AtlasShowNames, shown) < 0) throw f.Fail("atlas.shows: \"" + shown + "\" is not one of what the atlas shows" + Words.Suggest(shown, AtlasShowNames) + "; they are " + Words.List(AtlasShowNames), "shows"); } }
            LuaValue marks = f["markers"];
            // markers = false stores an empty list, which differs from leaving markers out: null
            // keeps the default icons when the atlas is built.
            if (marks.Type == LuaValueType.Boolean && !marks.Read<bool>()) decl.Markers = new List<string>();
            else if (marks.Type != LuaValueType.Nil)
            { decl.Markers = Names(f, "markers", "atlas.markers lists the icons players may put, like markers = { \"star\", \"flag\" }, or false: none. The icons are " + Words.List(Atlas.Icons));
              foreach (string icon in decl.Markers) if (Array.IndexOf(Atlas.Icons, icon) < 0) throw f.Fail("atlas.markers: \"" + icon + "\" is not one of the game's icons" + Words.Suggest(icon, Atlas.Icons) + "; they are " + Words.List(Atlas.Icons), "markers");
                  // Duplicates are found by comparing the count of distinct names with the list
                  // length, so { "star", "star" } fails while { "star" } passes.
                  if (new HashSet<string>(decl.Markers).Count != decl.Markers.Count) throw f.Fail("atlas.markers names an icon twice", "markers"); }
            if (f.Has("zoom")) { int[] zoom = f.Numbers("zoom", 2, "zoom = { 1, 8 } (from the whole world to eight times closer)", new[] { 1, 1 }, new[] { 64, 64 }, true);
                // Each bound is already held between 1 and 64, so only the order of the two needs
                // checking here.
                if (zoom[0] > zoom[1]) throw f.Fail("atlas.zoom is { least, most }, the least first, like zoom = { 1, 8 }; not { " + zoom[0] + ", " + zoom[1] + " }", "zoom");
                decl.ZoomLeast = zoom[0]; decl.ZoomMost = zoom[1]; }
            if (f.Has("frame")) { decl.Frame = f.Text("frame", "");
                if (Folder != null) NeedPicture(f, "atlas.frame", "frame", decl.Frame);
                else if (!Pictures.IsName(decl.Frame)) throw f.Fail("atlas.frame is the name of a picture of the level's own drawn round the map, not \"" + decl.Frame + "\"", "frame"); }
            decl.Needs = f.Text("needs", null);
            decl.Minimap = f.Flag("minimap", false);
            Declared.Atlas = decl;
        }

        // A list written either way: shows = "party" for one, or shows = { "party", "sites" } for several.
        private List<string> Names(Fields f, string field, string how)
        {
            LuaValue list = f[field];
            if (list.Type == LuaValueType.String) return new List<string> { list.Read<string>() };
            if (list.Type != LuaValueType.Table) throw f.Fail(how + "; not " + Fields.Show(list), field);
            var nested = new Fields(this, list.Read<LuaTable>(), "atlas." + field, f.Call, f.CallLine, f.PathTo(field));
            var names = new List<string>();
            foreach (LuaValue one in nested.List)
            { if (one.Type != LuaValueType.String) throw f.Fail(how + "; not " + Fields.Show(one), field); names.Add(one.Read<string>()); }
            return names;
        }

        // Whether this game needs the atlas at all: a declared one, or any site's title on it.
        private bool UsesAtlas() { return Declared.Atlas != null
            || Declared.Sites.Exists(delegate (SiteDecl s) { return s.Title != null; }); }

        // Checks what the atlas will be against the rest of the file: each site's title is a key of
        // the level's texts, a painted look needs painted regions, team fog needs teams, and what it
        // needs is a declared item.
        private void CheckAtlas()
        {
            // Site titles are checked even when no atlas is declared, because a titled site alone
            // makes the game use the atlas.
            foreach (SiteDecl s in Declared.Sites)
                if (s.Title != null && !Declared.Texts.ContainsKey(s.Title))
                    throw new ScriptFail("site \"" + s.Name + "\": title \"" + s.Title.Substring(s.Title.IndexOf('.') + 1) + "\" is not a key of texts"
                        + Words.Suggest(s.Title, new List<string>(Declared.Texts.Keys)) + ": a site's name on the atlas is the level's words, like texts { the_old_mine = \"The old mine\" }", s.Line);
            AtlasDecl at = Declared.Atlas;
            // The checks below all concern the declared atlas, so they stop here when there is
            // none.
            if (at == null) return;
            if (at.Look == "painted" && (Declared.Terrain == null || Declared.Terrain.Regions == null || Declared.Terrain.Regions.Map == null))
                throw new ScriptFail("atlas.look = \"painted\" draws the ground's painted map of regions, and the ground has none: give it terrain { regions = { map = \"regions\", ... } }, or say look = \"land\" (the ground as seen from above)", at.Line);
            if (at.Fog == "team" && (Declared.Card == null || Declared.Card.Teams.Count == 0))
                throw new ScriptFail("atlas.fog = \"team\" gives each team its own fog, and the game has no teams: card { teams = { ... } }, or say fog = \"party\"", at.Line);
            if (at.Needs != null && !IsItemName(at.Needs)) throw new ScriptFail("atlas.needs names " + NotAnItem(at.Needs) + ": only a player holding that item opens the atlas, like needs = \"map\" (declared in items { ... })", at.Line);
        }

        // Makes the match's atlas from what the file declared.
        private void DefineAtlas(Definitions defs)
        {
            AtlasDecl d = Declared.Atlas;
            if (d == null) return;
            // With no look given, the atlas is painted when the terrain has a regions map and
            // plain land otherwise, so a level gains the painted look once it adds regions.
            var at = new AtlasDef { Look = d.Look == null ? (Declared.Terrain != null && Declared.Terrain.Regions != null && Declared.Terrain.Regions.Map != null ? AtlasLook.Painted : AtlasLook.Land)
                    : (d.Look == "painted" ? AtlasLook.Painted : d.Look == "land" ? AtlasLook.Land : AtlasLook.Picture),
                Picture = d.Look != null && d.Look != "painted" && d.Look != "land" ? d.Look : "",
                Fog = d.Fog == "team" ? AtlasFog.Team : d.Fog == PlayerWord ? AtlasFog.Player : d.Fog == NoWord ? AtlasFog.None : AtlasFog.Party,
                Reveal = d.Reveal, ZoomLeast = d.ZoomLeast, ZoomMost = d.ZoomMost,
                Frame = d.Frame ?? "", Needs = d.Needs == null ? (byte)0 : defs.Item(d.Needs)?.Id ?? 0, Minimap = d.Minimap };
            // Leaving shows out keeps the default of the built atlas; naming it starts from none
            // and adds only what is listed.
            if (d.Shows != null) { at.Shows = AtlasShows.None;
                foreach (string shown in d.Shows) at.Shows |= shown == "party" ? AtlasShows.Party : shown == "sites" ? AtlasShows.Sites
                    : shown == "regions" ? AtlasShows.Regions : shown == "markers" ? AtlasShows.Markers : AtlasShows.Players; }
            // Every icon name was checked against Atlas.Icons when it was read, so IndexOf finds
            // it here and the byte cast keeps the icon's position.
            if (d.Markers != null) at.Icons = d.Markers.ConvertAll(delegate (string m) { return (byte)Array.IndexOf(Atlas.Icons, m); }).ToArray();
            defs.Atlas = at;
        }

        // A site's title on the atlas: the text key it declared, or nothing.
        public override string SiteTitle(string site)
        {
            SiteDecl found = Declared.Sites.Find(delegate (SiteDecl s) { return s.Name == site; });
            return found == null ? null : found.Title;
        }

        // A player opened or closed the atlas: the level's hook hears it.
        public override void AtlasChanged(IMatch m, IMatchPlayer player, bool open)
        {
            // The match is stored before the hook runs, so rules called from the hook act on this
            // match.
            match = m;
            if (players.TryGetValue(player, out LuaPlayer who)) Fire("atlas", who.Value, open);
        }

        // A player asks to put a marker: the level's hook gets the chosen icon and the square asked at,
        // and may refuse it.
        public override bool MarkerAsked(IMatch m, IMatchPlayer player, string icon, int x, int z)
        {
            match = m;
            var where = new LuaTable(0, 2); where["x"] = (LuaValue)(double)x; where["z"] = (LuaValue)(double)z;
            return Asked("marker", player, icon, where);
        }

        // The match's atlas for the rules' calls; a site's rules may not change it, and a level without
        // an atlas has nothing to change.
        private IAtlasMatch AtlasOf(string what)
        {
            InMatch(what);
            // A site's copy of the rules runs with copy set, and the atlas belongs to the world as
            // a whole, so calls from there are refused.
            if (copy != null) throw new ScriptFail(what + ": the atlas is the world's: a site's rules do not change it (its title names it there: site { title = ... })", 0);
            if (match.Defs.Atlas == null) throw new ScriptFail(what + ": this level has no atlas: declare it at the top of the file, like atlas { look = \"painted\", fog = \"party\", reveal = 48, markers = { \"star\", \"flag\" }, minimap = true }", 0);
            // A match that has atlas definitions but does not implement IAtlasMatch is reported,
            // not treated as having nothing to change.
            return match as IAtlasMatch ?? throw new ScriptFail(what + ": this match keeps no atlas", 0);
        }

        // The atlas's calls for everyone: atlas.reveal, atlas.hide, atlas.mark and atlas.unmark.
        private Dictionary<string, LuaValue> AtlasCalls()
        {
            return new Dictionary<string, LuaValue>
            {
                ["reveal"] = (LuaValue)Function("atlas.reveal", delegate (LuaFunctionExecutionContext ctx) { return Reveal(ctx, 0, null, "atlas.reveal", false); }),
                ["hide"] = (LuaValue)Function("atlas.hide", delegate (LuaFunctionExecutionContext ctx) { return Reveal(ctx, 0, null, "atlas.hide", true); }),
                ["mark"] = (LuaValue)Function("atlas.mark", delegate (LuaFunctionExecutionContext ctx) { Mark(ctx, 0, null, "atlas.mark"); return LuaValue.Nil; }),
                ["unmark"] = (LuaValue)Function("atlas.unmark", delegate (LuaFunctionExecutionContext ctx)
                {
                    IAtlasMatch atlas = AtlasOf("atlas.unmark");
                    string name = MarkerName(ctx, 0, "atlas.unmark(name) takes away the game's marker of that name, like atlas.unmark(\"quest\")");
                    // A null player takes the marker off for everyone; the result says whether a
                    // marker of that name was there.
                    bool had = false; Engine("atlas.unmark", delegate () { had = atlas.UnmarkAtlas(null, name); });
                    return (LuaValue)had;
                }),
            };
        }

        // A player's own atlas, through methods on a player value.
        private void AtlasMethods(Dictionary<string, LuaValue> methods)
        {
            methods["mark_map"] = (LuaValue)Method("mark_map", "p:mark_map(\"quest\", { 1200, 900 }, \"find_the_ring\")",
                delegate (LuaFunctionExecutionContext ctx, LuaPlayer p) { return Mark(ctx, 1, p, "p:mark_map"); });
            methods["unmark_map"] = (LuaValue)Method("unmark_map", "p:unmark_map(\"quest\")", delegate (LuaFunctionExecutionContext ctx, LuaPlayer p)
            {
                IAtlasMatch atlas = AtlasOf("p:unmark_map");
                string name = MarkerName(ctx, 1, "p:unmark_map(name) takes away the game's marker of that name from this player's atlas, like p:unmark_map(\"quest\")");
                bool had = false; Engine("p:unmark_map", delegate () { had = atlas.UnmarkAtlas(p.Player, name); });
                return (LuaValue)had;
            });
            methods["reveal_map"] = (LuaValue)Method("reveal_map", "p:reveal_map(\"mordor\")",
                delegate (LuaFunctionExecutionContext ctx, LuaPlayer p) { return Reveal(ctx, 1, p, "p:reveal_map", false); });
        }

        // How much of the map a player has explored, or 0 where the game has no atlas.
        private double Explored(LuaPlayer p)
        {
            // Answers 0 rather than failing, so a level can read how much has been explored
            // without first checking for an atlas.
            if (!(match is IAtlasMatch atlas) || match.Defs.Atlas == null) return 0;
            // Rounded to four places, so the script sees a value such as 0.1234 and not the full
            // fraction.
            return SysMath.Round(atlas.Explored(p.Player), 4);
        }

        // Reveal/hide: a whole region named (atlas.reveal("mordor")), or a circle round a place in blocks
        // — a player, or a spawn or zone by name — at the atlas's own reveal unless a radius says otherwise.
        private LuaValue Reveal(LuaFunctionExecutionContext ctx, int at, LuaPlayer p, string what, bool hide)
        {
            IAtlasMatch atlas = AtlasOf(what);
            string how = what + "(\"mordor\") " + (hide ? "hides" : "reveals") + " a whole region, "
                + what + "({ x, z }, 100) a circle of 100 blocks round a place (a player, a spawn or zone by name too)";
            LuaValue named = ctx.HasArgument(at) ? ctx.GetArgument(at) : LuaValue.Nil;
            int changed = 0;
            // Only an index above 0 counts as a region, so the region in slot 0 cannot be named
            // here and a string naming it falls through to a place lookup.
            if (named.Type == LuaValueType.String && Lands != null && Lands.Regions.IndexOf(named.Read<string>()) > 0)
            {
                int region = Lands.Regions.IndexOf(named.Read<string>());
                Engine(what, delegate () { changed = atlas.RevealRegion(p == null ? (IMatchPlayer)null : p.Player, region, hide); });
                return (LuaValue)(double)changed;
            }
            // A missing argument gets the usage text rather than an error from looking up the
            // place.
            if (named.Type == LuaValueType.Nil) throw new ScriptFail(how, 0);
            var (x, y, z) = Place(named, what);
            // The atlas's own reveal radius is used unless the next argument gives one; a nil in
            // that slot also keeps the default.
            int radius = match.Defs.Atlas.Reveal;
            if (ctx.HasArgument(at + 1) && ctx.GetArgument(at + 1).Type != LuaValueType.Nil)
            { LuaValue about = ctx.GetArgument(at + 1); if (!Fields.Whole(about, out radius) || radius < 1 || radius > 4096)
                    throw new ScriptFail(what + ": the radius is a whole number of blocks from 1 to 4096, not " + Fields.Show(about) + ". " + how, 0); }
            Engine(what, delegate () { changed = atlas.RevealAtlas(p == null ? (IMatchPlayer)null : p.Player,
                    Vellevan.Core.Fix.Cell(x), Vellevan.Core.Fix.Cell(z), radius, hide); });
            // Gives the number the engine counts as changed, as a Lua number.
            return (LuaValue)(double)changed;
        }

        // A marker of the match's own on the atlas: its name, the place to put it at, its text (a key of
        // the level's own texts) and, optionally, its icon (one of the game's icons).
        private LuaValue Mark(LuaFunctionExecutionContext ctx, int at, LuaPlayer p, string what)
        {
            IAtlasMatch atlas = AtlasOf(what);
            string how = what + "(name, place, text) puts the game's own marker on the atlas, like "
                + what + "(\"quest\", { 1200, 900 }, \"find_the_ring\"); an icon may follow: \"skull\" (" + Words.List(Atlas.Icons) + ")";
            string name = MarkerName(ctx, at, how);
            LuaValue placed = ctx.HasArgument(at + 1) ? ctx.GetArgument(at + 1) : LuaValue.Nil;
            if (placed.Type == LuaValueType.Nil) throw new ScriptFail(how, 0);
            var (x, y, z) = Place(placed, what);
            LuaValue said = ctx.HasArgument(at + 2) ? ctx.GetArgument(at + 2) : LuaValue.Nil;
            string key = said.Type == LuaValueType.String ? said.Read<string>() : null;
            // The text must be a string key of the level's texts; a missing or non-string third
            // argument gets the usage text.
            if (key == null) throw new ScriptFail(how, 0);
            if (!Declared.Texts.ContainsKey(key)) throw new ScriptFail(what + ": \"" + key + "\" is not a key of texts" + Words.Suggest(key, Declared.Texts.Keys.ToList()) + ": a marker's words are the level's own, like texts { " + (Words.IsId(key) ? key : "find_the_ring") + " = \"Find the ring\" }", 0);
            // Icon 0, the first of the game's icons, is used when none is named.
            byte icon = 0;
            LuaValue picked = ctx.HasArgument(at + 3) ? ctx.GetArgument(at + 3) : LuaValue.Nil;
            if (picked.Type == LuaValueType.String)
            { int found = Array.IndexOf(Atlas.Icons, picked.Read<string>()); if (found < 0) throw new ScriptFail(what + ": \"" + picked.Read<string>() + "\" is not one of the game's icons" + Words.Suggest(picked.Read<string>(), Atlas.Icons) + "; they are " + Words.List(Atlas.Icons), 0); icon = (byte)found; }
            else if (picked.Type != LuaValueType.Nil) throw new ScriptFail(how, 0);
            // The text is passed to the engine as its index in the match definitions, not as the
            // key.
            int text = match.Defs.TextIndex(key);
            Engine(what, delegate () { atlas.MarkAtlas(p == null ? (IMatchPlayer)null : p.Player, name,
                    Vellevan.Core.Fix.Cell(x), Vellevan.Core.Fix.Cell(z), text, icon); });
            return LuaValue.Nil;
        }

        // A level's own name for a marker: a text of 1 to 40 characters.
        private static string MarkerName(LuaFunctionExecutionContext ctx, int at, string how)
        {
            LuaValue named = ctx.HasArgument(at) ? ctx.GetArgument(at) : LuaValue.Nil;
            // A name of 1 to 40 characters; an empty string, one over 40, or anything that is not
            // a string gets the caller's usage text.
            if (named.Type != LuaValueType.String || named.Read<string>().Length == 0 || named.Read<string>().Length > 40) throw new ScriptFail(how, 0);
            return named.Read<string>();
        }

        // A kind that rolls, bounces or is kicked: its three numbers, and what such a kind may not be
        // (walking, flying, still). It gets a rolling state for each rolled situation it does not list.
        private void ReadRolling(Fields f, string where, AnimalDecl kind)
        {
            kind.Rolls = BallNumber(f, where, "rolls", 1.0, "how long it keeps going once it moves: 0 stops as an animal does, 1 rolls a long way, as a ball on grass", "0.9");
            kind.Bounce = BallNumber(f, where, "bounce", 0.95, "the share of its speed it keeps when it meets a wall or lands: 0 none, 0.6 a football's", "0.6");
            kind.Kicked = BallNumber(f, where, "kicked", 3.0, "how hard a player who runs into it kicks it, times the player's own speed: 0 walking into it does nothing", "1.2");
            // The three numbers are read for every kind, each 0 when not said, but the rules
            // against walking, flying and still apply only to a kind that is pushed.
            if (!kind.Pushed) return;
            // Names the first of the ball fields the level wrote, so the message points at a field
            // that is really there.
            string said = f.Has("rolls") ? "rolls" : f.Has("bounce") ? "bounce" : "kicked";
            if (kind.Does != "stand") throw f.Fail(where + ".does \"" + kind.Does + "\": a kind that rolls, bounces or is kicked does nothing by itself, as this one has " + said
                + ": an animal that walks is steered by its legs, a ball by what hits it. Leave does out (it stands), or take " + said + " away for an animal that walks", "does");
            if (kind.Flies) throw f.Fail(where + ".flies: a kind that rolls, bounces or is kicked does not fly: it goes where what hits it sends it, and a:push(from, strength, lift) throws it up. Take flies away, or take " + said + " away for an animal that flies", "flies");
            if (kind.Still) throw f.Fail(where + ".still: a prop never moves, and a kind that rolls, bounces or is kicked is moved by whatever hits it: take still away, or take " + said + " away for a prop", "still");
            foreach (Situation rolled in Rolled)
            {
                string name = BodyStates.SituationNames[(int)rolled];
                if (!kind.States.Exists(delegate (BodyStateDef s) { return s.Name == name; }))
                    kind.States.Add(new BodyStateDef { Name = name, Moves = new[] { new MoveUse(BodyMove.Roll, 80, 40) } });
            }
        }

        // One of a ball's numbers: 0 when not said, else from 0 to its most.
        private static double BallNumber(Fields f, string where, string field, double most, string what, string example)
        {
            LuaValue said = f[field];
            // An unsaid number is 0, which turns that behaviour off, rather than the field's most.
            if (said.Type == LuaValueType.Nil) return 0;
            // A number must lie from 0 to most inclusive; a string, even one holding digits, is
            // refused.
            if (said.Type == LuaValueType.Number && said.Read<double>() >= 0 && said.Read<double>() <= most) return said.Read<double>();
            throw f.Fail(where + "." + field + " is " + what + "; it is 0 to " + Fields.Show(most) + ", like " + field + " = " + example + ", not " + Fields.Show(said), field);
        }

        // A ball's own language: a:push throws it away from a player, an animal or a place.
        private void BallLanguage(Dictionary<string, LuaValue> methods)
        {
            methods["push"] = (LuaValue)AnimalMethod("push", "a:push(p, 10)", delegate (LuaFunctionExecutionContext ctx, LuaAnimal a)
            {
                string how = "a:push(from, strength, lift) throws it away from a player, an animal or a place: strength is how hard across, 0 to " + Fields.Show(Rolling.MostPush) + " blocks a second, and lift how hard upward, 0 to " + Fields.Show(15.0) + " (0 when not said), like a:push(p, 10) or a:push(\"middle\", 6, 4)";
                LuaValue from = Argument(ctx, 1);
                if (from.Type == LuaValueType.Nil) throw new ScriptFail("a:push(from, strength) needs what it is thrown away from: a player, an animal or a place, like a:push(p, 10)", 0);
                var (x, y, z) = Place(from, "a:push");
                double strength = Number(ctx, 2, how);
                if (strength < 0 || strength > Rolling.MostPush) throw new ScriptFail("a:push(from, strength): strength is 0 to " + Fields.Show(Rolling.MostPush) + " blocks a second across, not " + Fields.Show(strength), 0);
                double lift = 0;
                // Lift is optional and defaults to 0, a push straight across; strength has no
                // default.
                if (Argument(ctx, 3).Type != LuaValueType.Nil)
                { lift = Number(ctx, 3, how); if (lift < 0 || lift > 15) throw new ScriptFail("a:push(from, strength, lift): lift is 0 to " + Fields.Show(15.0) + " blocks a second upward, not " + Fields.Show(lift), 0); }
                Engine("a:push", delegate () { a.Animal.Push(x, y, z, strength, lift); });
            });
        }

        // Whether the level has balls at all: a body with a ball's figure, or a kind that is pushed or rolls.
        private bool UsesBalls()
        {
            // Any one of these is enough: a body drawn with a ball's figure, a pushed kind, a kind
            // drawn with it, or any state that uses a roll.
            return Declared.Bodies.Exists(delegate (BodyDecl b) { return IsBall(b.Figure); })
                || Declared.Animals.Exists(delegate (AnimalDecl k)
                    { return k.Pushed || IsBall(k.Figure) || k.States.Exists(delegate (BodyStateDef s) { return s.Has(BodyMove.Roll); }); });
        }
    }
}
