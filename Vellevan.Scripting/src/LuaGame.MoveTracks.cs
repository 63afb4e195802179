/*
 * Turns the movement tables a script writes in Lua into checked declarations, and then into the
 * definitions the game plays. ReadView, ReadTrack and ReadCue read the view tracks, body tracks
 * and cues of one MoveDecl, with NumberList reading each list of moments or values; every bad
 * field throws an error that explains the field and shows an example. Times are stored in
 * hundredths of a second, and turns and shifts as scaled whole numbers. At load, ResolveMoves
 * first runs ResolveMove on each declared movement, which sets its Def, BodyName and EffectNames,
 * and then runs ResolveWritten on each animal, which reads those results. Names are qualified with
 * the site's name when a script inside a site owns them, and otherwise fall back to the level's.
 */
using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Lua;
namespace Vellevan.Scripting {
    public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules {
        /// <summary>
        /// Reads the view list of a movement into move.View. It checks the shape of each track
        /// here, lets ReadTrack read the rest, and then refuses a second track that moves the same
        /// thing.
        /// </summary>
        private void ReadView(Fields list, MoveDecl move) {
            string where = list.Where;
            // One track for what is held and one for each arm gives at most 3; an empty list is
            // refused too.
            if (list.List.Count == 0 || list.List.Count > 3) {
                throw list.Fail(where + " lists 1 to 3 tracks (the thing held, and an arm on each side), like " +
                    "view = { { part = \"held\", at = { 0, 0.1, 0.4 }, turn = { z = { 30, -50, 0 } } } }" +
                    "; it lists " + list.List.Count);
            }
            // Errors for a track point at its 1-based position, which is why index + 1 is passed
            // to Fail.
            for (int index = 0; index < list.List.Count; index++) {
                if (list.List[index].Type != LuaValueType.Table) {
                    throw list.Fail(where + ": each track is a table in braces, like { part = \"held\", at = { 0, 0.4 }, turn = { z = { 30, 0 } } }, not " + Fields.Show(list.List[index]), index + 1);
                }
                LuaTable t = list.List[index].Read<LuaTable>();
                // Labels the track by its part when that reads as an id, so part "held" gives
                // where + ".held"; otherwise it uses its position, so a bad first track is where +
                // "[1]".
                string here = t["part"].TryRead(out string spoke) && Words.IsId(spoke) ? where + "." + spoke : where + "[" + (index + 1) + "]";
                // The track gets its own Fields scoped to TrackFields, so unknown keys are caught
                // against that list and its errors carry the path of this list entry.
                Fields track = new Fields(this, t, here, list.Call, list.CallLine, list.PathTo(index + 1), "A track of the view", TrackFields, false);
                // Checked before part is read, so a role gets this message rather than the one
                // about a missing part.
                if (track.Has("role")) {
                    throw track.Fail(here + ": a view track moves part = \"held\" (the thing in the hand) or part = \"arm\" (the fist's arm, with side), not a role", "role");
                }
                string part = track.Text("part");
                // Catches both a missing part and one outside ViewParts; the second message
                // suggests the nearest allowed word.
                if (part == null || Array.IndexOf(ViewParts, part) < 0) {
                    throw track.Fail(part == null ? here + " needs part = \"held\" (the thing in the hand) or part = \"arm\" (the arm of an empty hand, side = \"right\" or \"left\")" : here + ".part \"" + part + "\" is not one a view moves" + Words.Suggest(part, ViewParts) + ": one's own view shows the thing held (part = \"held\") and, for the fist, an arm (part = \"arm\")", "part");
                }
                if (part == "held" && track.Has("side")) {
                    throw track.Fail(here + ".side: the thing held is one; leave side out", "side");
                }
                if (track.Has("out_of_step")) {
                    throw track.Fail(here + ".out_of_step is for a pair of a body's parts; a view track moves one thing: leave it out", "out_of_step");
                }
                // The part is passed as view, which makes ReadTrack skip its own checks of side
                // and out_of_step on "held", since those were made just above.
                TrackDecl decl = ReadTrack(track, move, part);
                // Two tracks clash when they move the same part and it is "held" (there is only
                // one), or either of them covers both sides, or their sides are equal. Arm right
                // plus arm left passes; arm both plus arm left fails.
                if (move.View.Exists(t2 => t2.Part == decl.Part && (decl.Part == "held" || t2.Side == MoveSide.Both || decl.Side == MoveSide.Both || t2.Side == decl.Side))) {
                    throw track.Fail(here + " moves what another track of the view moves: one track for the thing held, and one for each arm", "part");
                }
                move.View.Add(decl);
                // Adds this track's TrackWays.Sum to the movement's running count. ReadTrack has
                // already refused a track whose sum is 0.
                move.Numbers += TrackWays.Sum(decl.Ways);
            }
        }
        /// <summary>
        /// Reads one track: a part or a role, an optional side and out_of_step, the rising moments
        /// in at, and a turn and/or shift list per axis for each moment. A non-null view means the
        /// caller is ReadView, which has already checked side and out_of_step itself.
        /// </summary>
        private TrackDecl ReadTrack(Fields t, MoveDecl move, string view = null) {
            string where = t.Where;
            // Where and Line are kept on the declaration so that ResolveMove can report later
            // errors against the place in the script.
            TrackDecl track = new TrackDecl { Where = where, Line = t.Line() };

            track.Part = t.Text("part");
            track.Role = t.Text("role");
            // The thing held is one, not a pair, and there is nothing to sit
            // out of step: `part = "held"` takes no `side` and no
            // `out_of_step` - except on a view, which checks its own tracks.
            if (track.Part == "held" && view == null) {
                if (t.Has("side")) {
                    throw t.Fail(where + ".side: the thing held is one, not a pair: leave side out (it is in whichever hand holds it)", "side");
                }
                if (t.Has("out_of_step")) {
                    throw t.Fail(where + ".out_of_step: the thing held is one, not a pair: leave it out", "out_of_step");
                }
            }
            // Part and role are exclusive, and one of them is required. The role is then looked
            // up, and a part must be "all" or a plain id.
            if (track.Part != null && track.Role != null) {
                throw t.Fail(where + " says part and role: a track moves one part by its name (or \"all\", the whole body), or every part of a role; keep one of them", "role");
            }
            if (track.Part == null && track.Role == null) {
                throw t.Fail(where + " needs part = a part of its body by its name (or \"all\" for the whole body), or role = " + Words.List(Moves.RoleNames) + " (every part that moves so, on any body), like part = \"head\"");
            }
            if (track.Role != null && Array.IndexOf(Moves.RoleNames, track.Role) < 0) {
                throw t.Fail(where + ".role \"" + track.Role + "\" is not a role" + Words.Suggest(track.Role, Moves.RoleNames) + "; a part moves as " + Words.List(Moves.RoleNames), "role");
            }
            if (track.Part != null && track.Part != "all" && !Words.IsId(track.Part)) {
                throw t.Fail(where + ".part \"" + track.Part + "\" is not a part's name: small letters, digits and _, like \"head\", or \"all\" for the whole body", "part");
            }

            // Side is optional. When it is left out, track.Side keeps its default and SideSaid
            // stays false, and ResolveMove uses that flag to refuse side only when it was written.
            if (t.Has("side")) {
                string side = t.Text("side");
                // The index into SideNames is cast straight to MoveSide at the cast below, so the
                // order of that array has to match the enum.
                int si = Array.IndexOf(Moves.SideNames, side);
                if (si < 0) {
                    throw t.Fail(where + ".side \"" + side + "\" is not a side" + Words.Suggest(side, Moves.SideNames) + "; a pair moves on \"both\" sides (the left one the right one's mirror, when not said), or only on the \"left\" or the \"right\"", "side");
                }
                if (track.Part == "all") {
                    throw t.Fail(where + ".side is for a part that comes in a pair; the whole body has no sides: leave side out", "side");
                }

                track.Side = (MoveSide)si;
                track.SideSaid = true;
            }
            // Defaults to false when absent.
            track.OutOfStep = t.Flag("out_of_step", false);
            if (track.OutOfStep && track.Part == "all") {
                throw t.Fail(where + ".out_of_step puts one of a pair half a round behind the other; the whole body is no pair: leave it out", "out_of_step");
            }

            // The example scales with the movement: for a Length of 50 hundredths it shows at = {
            // 0, 0.25, 0.5 }.
            if (!t.Has("at")) {
                throw t.Fail(where + " needs at = the moments in seconds from the round's start, rising, like at = { 0, " + Fields.Show(move.Length / 200d) + ", " + Fields.Show(move.Length / 100d) + " }");
            }
            // Moments range from 0 to the movement's length in seconds (Length is in hundredths),
            // and their count must lie between FewestMoments and MostMoments.
            double[] at = NumberList(t, "at", "at = { 0, 0.25, 0.5 } (seconds from the round's start, rising)", 0, move.Length / 100d, Moves.FewestMoments, Moves.MostMoments);
            track.At = new ushort[at.Length];
            for (int index = 0; index < at.Length; index++) {
                // The rise is checked after conversion, so two moments that convert to the same
                // number of hundredths are refused even though their seconds differ.
                track.At[index] = Units(at[index], Moves.Hundredths);
                if (index > 0 && track.At[index] <= track.At[index - 1]) {
                    throw t.Fail(where + ".at: its moments rise, each later than the one before (in hundredths of a second): " + Fields.Show(at[index]) + " comes after " + Fields.Show(at[index - 1]), "at");
                }
            }

            // `turn` then `shift`, each over the axes x, y, z.
            (string field, int start, double limit, int scale, string unit)[] ways = {
                ("turn", 0, Moves.MostTurn, Moves.Tenths, "degrees"),
                ("shift", 3, Moves.MostShift, Moves.Eighths, "squares"),
            };
            // Each entry names the field, the first of the six slots of track.Ways it fills, the
            // largest absolute value, the scale to whole units and the unit for messages. Turn
            // fills slots 0 to 2 and shift fills 3 to 5, in x, y, z order.
            foreach ((string field, int start, double limit, int scale, string unit) in ways) {
                LuaTable shape = t.Table(field);
                // A missing turn or shift leaves its three slots unset; only having neither is an
                // error, checked after the loop.
                if (shape == null) { continue; }
                // A role can cover parts that sit in different places, so only turn is allowed for
                // a role.
                if (field == "shift" && track.Role != null) {
                    throw t.Fail(where + ".shift moves a part from where it sits, which only a track of a named part or of \"all\" may do; a role's parts sit in different places: turn them, or give each part its own track", "shift");
                }
                // A sub-Fields whose allowed keys are the axis names, so a key other than x, y or
                // z is caught there.
                Fields w = new Fields(this, shape, where + "." + field, t.Call, t.CallLine, t.PathTo(field), field == "turn" ? "A turn" : "A shift", Moves.AxisNames, false);
                // An empty turn or shift table is refused. The example gives one 0 per moment, so
                // with three moments it shows { 0, 0, 0 }.
                if (!w.Has("x") && !w.Has("y") && !w.Has("z")) {
                    throw t.Fail(where + "." + field + " needs x, y or z, each a list of " + unit + ", one for each moment, like " + field + " = { x = { " + string.Join(", ", Array.ConvertAll(track.At, _ => "0")) + " } }", field);
                }
                for (int axis = 0; axis < 3; axis++) {
                    string way = Moves.AxisNames[axis];
                    if (!w.Has(way)) { continue; }
                    // Fewest and most are both the number of moments, which forces exactly one
                    // value per moment and picks NumberList's message for a wrong count.
                    double[] spoken = NumberList(w, way, way + " = { ... } (" + unit + ", -" + Fields.Show(limit) + " to " + Fields.Show(limit) + ", one for each moment)", -limit, limit, track.At.Length, track.At.Length);
                    short[] values = new short[spoken.Length];
                    // Values are multiplied by the way's scale and rounded to short, and the loop
                    // check below compares these rounded values.
                    for (int index = 0; index < spoken.Length; index++) { values[index] = (short)Math.Round(spoken[index] * scale); }
                    // A looping movement's end is its beginning a round on, so
                    // a turn or a shift that loops must come back to where it
                    // began, or the movement would jump every round.
                    if (move.Loop && values[0] != values[values.Length - 1]) {
                        throw w.Fail(where + "." + field + "." + way + ": the movement loops, so it must end as it began: its last value is " + Fields.Show(spoken[spoken.Length - 1]) + " and its first " + Fields.Show(spoken[0]) + ". Make them the same, or take loop away", way);
                    }
                    // Only the axes that were given are filled, so an axis that was left out keeps
                    // whatever Ways held at construction.
                    track.Ways[start + axis] = values;
                }
            }
            // Reached when no way at all was filled, for example when turn and shift are both
            // absent.
            if (TrackWays.Sum(track.Ways) == 0) {
                throw t.Fail(where + " neither turns nor shifts its part: give it turn = { x = { ... } } (degrees) or shift = { y = { ... } } (squares), one value for each moment (all 0 keeps it still)");
            }
            return track;
        }
        /// <summary>
        /// Reads field as a Lua list of numbers, each from min to max inclusive, with a count from
        /// fewest to most. It returns them in order or throws an error that quotes the example.
        /// </summary>
        private double[] NumberList(Fields f, string field, string example, double min, double max, int fewest, int most) {
            LuaValue value = f[field];
            if (value.Type != LuaValueType.Table) {
                throw f.Fail(f.Where + "." + field + " is a list of numbers in braces, like " + example + ", not " + Fields.Show(value), field);
            }
            // The final true and the empty name list read the table as a bare list, which gives
            // positional errors.
            Fields l = new Fields(this, value.Read<LuaTable>(), f.Where + "." + field, f.Call, f.CallLine, f.PathTo(field), "", Array.Empty<string>(), true);
            // When fewest equals most, the count is tied to the track's moments (the per-axis
            // case), so the message speaks of one value per moment rather than of a range.
            if (l.List.Count < fewest || l.List.Count > most) {
                throw f.Fail(fewest == most
                    ? f.Where + "." + field + " has " + l.List.Count + " numbers, and the track has " + fewest + " moments: give one for each moment, like " + example
                    : f.Where + "." + field + " has " + l.List.Count + " moments; a track has " + fewest + " to " + most + ", like " + example, field);
            }
            double[] numbers = new double[l.List.Count];
            for (int index = 0; index < numbers.Length; index++) {
                LuaValue item = l.List[index];
                // A value that is not a number turns into NaN, so one test below refuses it. A Lua
                // number that is itself NaN fails the same way.
                double number = item.Type == LuaValueType.Number ? item.Read<double>() : double.NaN;
                if (double.IsNaN(number) || number < min || number > max) {
                    throw l.Fail(f.Where + "." + field + ": " + Fields.Show(item) + " is not " + Fields.Show(min) + " to " + Fields.Show(max) + "; it is a list like " + example, index + 1);
                }
                numbers[index] = number;
            }
            return numbers;
        }
        /// <summary>
        /// Reads one cue: a moment and exactly one of sound, effect or tell. An effect may also say
        /// where on the part it fires and be aimed. Effect cues return early; sound and tell cues
        /// then refuse every effect-only field.
        /// </summary>
        private CueDecl ReadCue(Fields c, MoveDecl move) {
            string where = c.Where;
            CueDecl cue = new CueDecl { Where = where, Line = c.Line() };
            if (!c.Has("at")) {
                throw c.Fail(where + " needs at = its moment in seconds from the round's start, like at = 0.45");
            }
            // The moment is clamped to 0 up to the movement's length in seconds, like a track's
            // moments, and stored in hundredths.
            cue.At = Units(c.Number("at", 0, 0, move.Length / 100d), Moves.Hundredths);
            // Counts how many kinds are present so that none and two or more are both refused.
            // Each case gets its own message.
            int kinds = (c.Has("sound") ? 1 : 0) + (c.Has("effect") ? 1 : 0) + (c.Has("tell") ? 1 : 0);
            if (kinds != 1) {
                throw c.Fail(kinds == 0 ? where + " says nothing that happens: give it one of sound = \"achoo\" (a sound of the level), effect = \"puff\" with on = \"head\" (an effect at a part), or tell = \"clap\" (the rules hear it: on.cue)" : where + " says " + (c.Has("sound") && c.Has("effect") ? "a sound and an effect" : c.Has("sound") ? "a sound and a tell" : "an effect and a tell") + ": a cue is one of sound, effect or tell; make two cues at the same moment");
            }
            if (c.Has("sound")) {
                cue.Kind = CueKind.Sound;
                cue.Name = c.Text("sound");
            } else if (c.Has("tell")) {
                cue.Kind = CueKind.Tell;
                cue.Name = c.Text("tell");
                if (!Words.IsId(cue.Name)) {
                    throw c.Fail(where + ".tell \"" + cue.Name + "\" is the word the rules hear: small letters, digits and _, like tell = \"clap\"", "tell");
                }
                // A movement played by the ground covered (stride) has
                // moments the server does not count, so it cannot tell the
                // rules about them.
                if (move.Stride != 0) {
                    throw c.Fail(where + ".tell: this movement is played by the ground covered (stride), which the server does not count, so it cannot tell the rules its moments: take stride away, or tell nothing", "tell");
                }
            } else {
                cue.Kind = CueKind.Effect;
                cue.Name = c.Text("effect");
                cue.On = c.Text("on");
                if (cue.On == null) {
                    throw c.Fail(where + " needs on = the part the effect is fired at: a part of its body by its name, or a role (" + Words.List(Moves.RoleNames) + "), like on = \"head\"");
                }
                // The point defaults to "middle", and its index in PointNames is cast to CuePoint,
                // so the two orders must match.
                string point = c.Text("where", "middle");
                int pi = Array.IndexOf(Moves.PointNames, point);
                if (pi < 0) {
                    throw c.Fail(where + ".where \"" + point + "\" is not a point of a part" + Words.Suggest(point, Moves.PointNames) + "; an effect is fired at its \"middle\" (when not said), its \"tip\" (the end furthest from its joint) or its \"foot\" (its lowest point)", "where");
                }
                cue.Point = (CuePoint)pi;
                if (c.Has("side")) {
                    string side = c.Text("side");
                    int si = Array.IndexOf(Moves.SideNames, side);
                    if (si < 0) {
                        throw c.Fail(where + ".side \"" + side + "\" is not a side" + Words.Suggest(side, Moves.SideNames) + "; it is \"both\", \"left\" or \"right\"", "side");
                    }
                    cue.Side = (MoveSide)si;
                }
                if (c.Has("near_ground")) {
                    // Read with a default of 2 within LeastNearGround to MostNearGround, then
                    // scaled by Eighths and rounded to a whole int.
                    cue.NearGround = (int)Math.Round(c.Number("near_ground", 2, Moves.LeastNearGround, Moves.MostNearGround) * Moves.Eighths);
                }
                // Aimed: `toward` says where the effect points and `seconds`
                // how long it stays; seconds without toward is refused.
                if (c.Has("toward") || c.Has("seconds")) {
                    if (!c.Has("toward")) {
                        throw c.Fail(where + ".seconds is how long an aimed effect lasts; give it toward = \"target\" (whom the rules' a:play aims at) or \"ahead\" (the way the part faces) too, or leave seconds out", "seconds");
                    }
                    string toward = c.Text("toward");
                    int ti = Array.IndexOf(CueAims, toward);
                    if (ti < 0) {
                        throw c.Fail(where + ".toward \"" + toward + "\" is not where a cue aims" + Words.Suggest(toward, CueAims) + "; it is \"target\" (whom or where a:play(name, { target = p }) gives; ahead when it gives none) or \"ahead\" (the way the part it rides on faces)", "toward");
                    }
                    cue.Kind = CueKind.Aimed;
                    // AtTarget is true only for the first entry of CueAims, the one the messages
                    // call "target"; any other entry aims ahead.
                    cue.AtTarget = ti == 0;
                    // Lasts from 0.1 to 10 seconds, defaulting to 1, and is stored in hundredths
                    // like at.
                    cue.Seconds = Units(c.Number("seconds", 1, 0.1, 10), Moves.Hundredths);
                }
                // Returns here so that the loop below, which refuses effect fields, only runs for
                // sound and tell cues.
                return cue;
            }
            foreach (string field in new[] { "on", "where", "side", "near_ground", "toward", "seconds" }) {
                if (c.Has(field)) {
                    throw c.Fail(where + "." + field + " says where an effect is fired" + (field == "toward" || field == "seconds" ? " or aimed" : "") + "; this cue is a " + (cue.Kind == CueKind.Sound ? "sound" : "tell") + ": leave " + field + " out", field);
                }
            }
            return cue;
        }
        private ScriptError ResolveMoves() {
            // Every movement the level declares becomes a definition, then
            // each animal's sounds and movements are checked against them; a
            // failure is reported as an error while loading.
            try {
                // Movements are resolved first, because ResolveWritten reads each movement's Def
                // and BodyName, which ResolveMove sets.
                foreach (MoveDecl m in Declared.Moves) {
                    ResolveMove(m);
                }
                foreach (AnimalDecl k in Declared.Animals) {
                    ResolveWritten(k);
                }
            } catch (ScriptFail fail) {
                // Any ScriptFail stops loading at the first error found and becomes one script
                // error with its line. A null result means every check passed.
                return script.Error(fail.Message, fail.Line, "loading");
            }
            return null;
        }
        // A movement this script declares, by its name.
        private MoveDecl OwnMove(string name) {
            return Declared.Moves.Find(m => m.Name == name);
        }
        // A body's name as the game knows it: qualified with the site's
        // name when this script inside a site declares it, plain otherwise.
        private string BodyFull(string name) {
            // A name this script does not declare is treated as a game or level body and returned
            // as written.
            if (site == null || !Declared.Bodies.Exists(b => b.Name == name)) {
                return name;
            }
            return site.Name + "." + name;
        }
        // A movement's tracks, view and cues become its definition, on the
        // body the movement names: parts by a role, a part of the body by its
        // name, the whole body ("all"), or what is held.
        private void ResolveMove(MoveDecl m) {
            // The body every named part belongs to, when the movement names one.
            Figure body = null;
            // A movement without a body may only use roles, "all" or "held"; a track that names a
            // part is refused further on.
            if (m.Body != null) {
                body = BodyNamed(m.Body);
                if (body == null) {
                    // The suggestion list gathers the game's bodies, this script's and the
                    // level's, so a misspelling can be matched against any of them.
                    List<string> known = GameBodies();
                    known.AddRange(Declared.Bodies.ConvertAll(b => b.Name));
                    if (level != null) {
                        known.AddRange(level.Declared.Bodies.ConvertAll(b => b.Name));
                    }
                    throw new ScriptFail(m.Where + ".body \"" + m.Body + "\" is not a body" + Words.Suggest(m.Body, known) + "; the bodies are " + Words.List(known), m.BodyLine);
                }
                // Kept in the game's qualified form, which ResolveWritten compares with the
                // animal's body.
                m.BodyName = BodyFull(m.Body);
            }
            // The movement: its tracks in the order written.
            MoveDef def = new MoveDef { Name = m.Name, Length = m.Length, Loop = m.Loop, Stride = m.Stride };
            List<MoveTrack> tracks = new List<MoveTrack>();
            foreach (TrackDecl td in m.Tracks) {
                // The declaration's moments array is shared with the definition, not copied. All
                // six ways are copied slot by slot.
                MoveTrack mt = new MoveTrack { Side = td.Side, OutOfStep = td.OutOfStep, At = td.At };
                for (int i = 0; i < 6; i++) { mt.Ways[i] = td.Ways[i]; }
                if (td.Role != null) {
                    mt.Target = MoveTarget.Role;
                    // Role names are numbered from 1 in PartMoves, so the first name in RoleNames
                    // maps to 1; the view uses 0 for what is held.
                    mt.Role = (PartMoves)(Array.IndexOf(Moves.RoleNames, td.Role) + 1);
                } else if (td.Part == "all") {
                    mt.Target = MoveTarget.Whole;
                } else if (td.Part == "held") {
                    mt.Target = MoveTarget.Held;
                } else {
                    if (body == null) {
                        throw new ScriptFail(td.Where + ": a track that names a part (\"" + td.Part + "\") needs the movement's body, like body = \"dog\" in " + m.Where + "; or move every part of a role on any body, like role = \"head\"", td.Line);
                    }
                    mt.Target = MoveTarget.Part;
                    mt.Part = PartOf(body, td.Part, td.Where, "part", td.Line);
                    // A part without a twin is one piece: `side` and
                    // `out_of_step` only mean something on a pair.
                    bool twinless = mt.Part + 1 >= body.Parts.Count || !body.Parts[mt.Part + 1].Twin;
                    if (twinless && (td.SideSaid || td.OutOfStep)) {
                        throw new ScriptFail(td.Where + "." + (td.SideSaid ? "side" : "out_of_step") + ": " + td.Part + " is one part, not a pair (a pair is a part written with both = true): leave " + (td.SideSaid ? "side" : "out_of_step") + " out", td.Line);
                    }
                }
                tracks.Add(mt);
            }
            def.Tracks = tracks.ToArray();
            // The view: what is held, or an arm, in the order written.
            List<MoveTrack> view = new List<MoveTrack>();
            foreach (TrackDecl td in m.View) {
                // A view track names "held" or "arm" only, so "arm" becomes the Arm role with its
                // side. OutOfStep is not copied, since ReadView refuses it.
                MoveTrack mt = new MoveTrack { Side = td.Side, At = td.At, Target = td.Part == "held" ? MoveTarget.Held : MoveTarget.Role, Role = td.Part == "held" ? 0 : PartMoves.Arm };
                for (int i = 0; i < 6; i++) { mt.Ways[i] = td.Ways[i]; }
                view.Add(mt);
            }
            def.View = view.ToArray();
            // Two tracks may not move one part.
            for (int i = 0; i < m.Tracks.Count; i++) {
                for (int j = 0; j < i; j++) {
                    if (Overlap(def.Tracks[i], def.Tracks[j], body, out string reused)) {
                        throw new ScriptFail(m.Tracks[i].Where + " and " + m.Tracks[j].Where + " both move " + reused + ": a movement has one track for each part (and one for \"all\"); put what that part does into one track", m.Tracks[i].Line);
                    }
                }
            }
            // The cues: a sound's name becomes its full one, a tell keeps its
            // word, and an effect's full name is kept beside the definition.
            List<MoveCue> cues = new List<MoveCue>();
            // Runs in step with cues: one entry per cue, null for sounds and tells, so
            // m.EffectNames lines up index by index with def.Cues.
            List<string> effects = new List<string>();
            foreach (CueDecl cd in m.Cues) {
                MoveCue cue = new MoveCue { At = cd.At, Kind = cd.Kind, Point = cd.Point, Side = cd.Side, NearGround = cd.NearGround, AtTarget = cd.AtTarget, Seconds = cd.Seconds };
                string effect = null;
                if (cd.Kind == CueKind.Sound) {
                    cue.Name = SoundFull(cd.Name, cd.Where + ".sound", cd.Line);
                } else if (cd.Kind == CueKind.Tell) {
                    cue.Name = cd.Name;
                } else {
                    effect = EffectFull(cd.Name, cd.Where + ".effect", cd.Line);
                    int role = Array.IndexOf(Moves.RoleNames, cd.On);
                    // A role name wins over a part of the same name; only a word that is not a
                    // role is looked up on the body.
                    if (role >= 0) {
                        cue.Target = MoveTarget.Role;
                        cue.Role = (PartMoves)(role + 1);
                    } else {
                        if (body == null) {
                            throw new ScriptFail(cd.Where + ".on \"" + cd.On + "\" is not a role (" + Words.List(Moves.RoleNames) + "); a part by its name needs the movement's body, like body = \"dog\" in " + m.Where, cd.Line);
                        }
                        cue.Target = MoveTarget.Part;
                        cue.Part = PartOf(body, cd.On, cd.Where, "on", cd.Line);
                    }
                }
                cues.Add(cue);
                effects.Add(effect);
            }
            def.Cues = cues.ToArray();
            m.EffectNames = effects.ToArray();
            // Def is set only after every check has passed, so a failed movement never gets one.
            m.Def = def;
        }
        // The part of a body that a track names, or an error naming the parts.
        private static int PartOf(Figure figure, string name, string where, string field, int line) {
            int part = figure.PartNamed(name);
            if (part >= 0) { return part; }
            List<string> names = new List<string>();
            foreach (FigurePart p in figure.Parts) {
                if (!names.Contains(p.Name)) { names.Add(p.Name); }
            }
            throw new ScriptFail(where + "." + field + " \"" + name + "\" is not a part of the body " + figure.Name + Words.Suggest(name, names) + "; its parts are " + Words.List(names) + ", and \"all\" is the whole body", line);
        }
        // Whether two tracks move one part, and what they both move, named
        // for the error's sake.
        private static bool Overlap(MoveTrack a, MoveTrack b, Figure figure, out string part) {
            part = "";
            // "all" overlaps only another "all"; it does not count as a clash with a track of a
            // single part or role.
            if (a.Target == MoveTarget.Whole || b.Target == MoveTarget.Whole) {
                part = "the whole body (\"all\")";
                return a.Target == b.Target;
            }
            // The same rule holds for what is held: it clashes only with another held track.
            if (a.Target == MoveTarget.Held || b.Target == MoveTarget.Held) {
                part = "what is held (\"held\")";
                return a.Target == b.Target;
            }
            // Whole and held are handled above, and ResolveMove refuses a named part without a
            // body, so both tracks here are roles.
            if (figure == null) {
                // No body: only roles can be named, so two tracks of one role
                // on a shared side overlap.
                part = "its " + Moves.RoleNames[(int)a.Role - 1] + "s";
                // For example, two arm-role tracks, one on the left and one on the right, pass;
                // one on both and one on the left clash.
                return a.Role == b.Role && (a.Side == MoveSide.Both || b.Side == MoveSide.Both || a.Side == b.Side);
            }
            // Walks the body's parts and stops at the first one both tracks reach, which is the
            // part the message names.
            for (int i = 0; i < figure.Parts.Count; i++) {
                if (Moves.Reaches(figure, a.Target, a.Part, a.Role, a.Side, i) && Moves.Reaches(figure, b.Target, b.Part, b.Role, b.Side, i)) {
                    // Say which side when the part is one of a pair.
                    string side = figure.Parts[i].Twin || (i + 1 < figure.Parts.Count && figure.Parts[i + 1].Twin) ? (Moves.Left(figure.Parts[i]) ? " (left)" : " (right)") : "";
                    part = "its " + figure.Parts[i].Name + side;
                    return true;
                }
            }
            return false;
        }
        // A sound a movement cue may name: inside a site, the site's own,
        // qualified; otherwise the level's own.
        private string SoundFull(string name, string where, int line) {
            // Inside a site, a sound made by the site's script or owned by its folder wins and
            // gets the site's prefix.
            if (site != null && (MadeSound(name) != null || (Folder != null && Folder.OwnSound(name)))) { return site.Name + "." + name; }
            // An animal's own sound belongs to its level.
            LuaGame animals = level ?? this;
            // Otherwise the name is looked up in the level (or this script when there is no level)
            // and kept plain.
            if (animals.MadeSound(name) != null || (animals.Folder != null && animals.Folder.HasSound(name))) { return name; }
            List<string> every = animals.Declared.Sounds.ConvertAll(s => s.Name);
            if (animals.Folder != null) { every.AddRange(animals.Folder.Sounds); }
            if (site != null) {
                every.AddRange(Declared.Sounds.ConvertAll(s => s.Name));
            }
            // When nothing is known, the message shows how to declare a sound; otherwise it
            // suggests the nearest name and lists them all.
            throw new ScriptFail(where + " \"" + name + "\" is not one of the level's sounds" + (every.Count == 0 ? ": the level has none. Declare one the game makes itself, like sounds { achoo = { wave = \"noise\", pitch = 2000, bend = -12, time = 0.3 } }, or put a file into its sounds folder" : Words.Suggest(name, every) + "; it has " + Words.List(every)), line);
        }
        // An effect a movement cue may fire: the game's own, and the site's.
        private string EffectFull(string name, string where, int line) {
            // Checked in the same order as sounds: the site's own effect first, with its prefix,
            // then the level's, plain.
            if (site != null && Declared.Effects.Exists(e => e.Name == name)) { return site.Name + "." + name; }
            // An animal's own effect belongs to its level.
            LuaGame animals = level ?? this;
            if (animals.Declared.Effects.Exists(e => e.Name == name)) { return name; }
            List<string> every = animals.Declared.Effects.ConvertAll(e => e.Name);
            if (site != null) {
                every.AddRange(Declared.Effects.ConvertAll(e => e.Name));
            }
            // A name that reads as an id is reused in the example, so the snippet can be pasted as
            // it is; any other name is replaced by "puff".
            string why = every.Count == 0
                ? where + " \"" + name + "\": the game defines no effects. Define it at the top: effects { " + (Words.IsId(name) ? name : "puff") + " = { burst = 12, life = 0.6, size = 0.3 } }"
                : where + " \"" + name + "\" is not an effect the game defines" + Words.Suggest(name, every) + "; its effects are " + Words.List(every);
            throw new ScriptFail(why, line);
        }
        /// <summary>
        /// Checks one animal: it qualifies each state's sound, finds each movement it uses and
        /// checks that movement's body. Then, per state, it refuses two movements that move one
        /// part, and refuses tells in hurt.
        /// </summary>
        private void ResolveWritten(AnimalDecl k) {
            // Rewrites each state's sound in place with its full name, and reports errors at the
            // line the state was written on.
            foreach ((BodyStateDef state, int line) in k.StateSounds) {
                state.Sound = SoundFull(state.Sound, "animals." + k.Name + ".states." + state.Name + ".sound", line);
            }
            string full = BodyFull(k.Body);
            foreach (WrittenUse u in k.Written) {
                // A name is this script's own movement first, else the level's.
                MoveDecl ready = OwnMove(u.Name) ?? level?.OwnMove(u.Name);
                if (ready == null) {
                    List<string> ownOther = Declared.Moves.ConvertAll(x => x.Name);
                    if (level != null) { ownOther.AddRange(level.Declared.Moves.ConvertAll(x => x.Name)); }
                    List<string> readyNames = new List<string>(BodyStates.MoveNames);
                    readyNames.AddRange(ownOther);
                    throw new ScriptFail(u.Where + ": \"" + u.Name + "\" is not a ready movement" + Words.Suggest(u.Name, readyNames) + "; the ready movements are " + Words.List(BodyStates.MoveNames) + (ownOther.Count > 0 ? "; nor is it one of the level's own (moves { ... }): " + Words.List(ownOther) : ", and the level writes none of its own (moves { ... })"), u.Line);
                }
                // Only a movement that this script owns inside a site takes the site's prefix; the
                // level's movements keep their plain name.
                u.Full = OwnMove(u.Name) != null && site != null ? site.Name + "." + ready.Name : ready.Name;
                // A movement written by role (Body null) fits any animal. One that names a body
                // must match the animal's body in the same qualified form.
                if (ready.Body != null && ready.BodyName != full) {
                    throw new ScriptFail(u.Where + " lists " + u.Name + ", which is written for the body " + ready.Body + " (moves." + u.Name + ".body), and a " + k.Name + " has the body " + k.Body + ": a movement that names parts fits its own body. Write one for " + k.Body + ", or write " + u.Name + " by role (role = \"head\" ...), which fits any body", u.Line);
                }
            }
            foreach (BodyStateDef state in k.States) {
                // A state with no movements has nothing to compare and is skipped.
                List<WrittenUse> moves = k.Written.FindAll(u => u.State == state);
                if (moves.Count == 0) { continue; }
                // Two movements may not move one part two ways at once.
                for (int i = 0; i < moves.Count; i++) {
                    for (int j = 0; j < i; j++) {
                        // Compares every pair of this state's movements on the animal's figure;
                        // Twice fills in the words that describe the clash.
                        if (Twice(Move(moves[i]).Def, Move(moves[j]).Def, k.Figure, out string part)) {
                            throw new ScriptFail(moves[i].Where + " lists " + moves[j].Name + " and " + moves[i].Name + ", which both " + part + ": a part is moved one way by one movement of a state. Join them into one movement, or put one in another state", moves[i].Line);
                        }
                    }
                }
                // Hurt is laid over for a moment as a blow lands, so a
                // movement there may not tell the rules anything: they hear
                // the blow in on.animal_hit.
                if (state.Name == "hurt" && !state.Variant) {
                    foreach (WrittenUse use in moves) {
                        foreach (MoveCue cue in Move(use).Def.Cues) {
                            if (cue.Kind == CueKind.Tell) {
                                throw new ScriptFail(use.Where + ": " + use.Name + " tells the rules \"" + cue.Name + "\", and hurt is laid over for a moment as a blow lands: the rules hear a blow in on.animal_hit(a, by, item, amount). Take the tell out, or play the movement in another state", use.Line);
                            }
                        }
                    }
                }
            }
        }
        // The movement an animal's use names: this script's own, else the
        // level's.
        private MoveDecl Move(WrittenUse u) {
            // Uses the same lookup order as the search in ResolveWritten, so it finds the movement
            // that check already accepted.
            return OwnMove(u.Name) ?? level?.OwnMove(u.Name);
        }
    }
}
