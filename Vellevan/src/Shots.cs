using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Vellevan.Core;
using UnityEngine;

namespace Vellevan
{
    /// <summary>
    /// The -shots run: the file lists the pictures the level tool asks for, one a line (its kind, the
    /// picture's file, then its fields, tab-separated), and the zones to draw ("zone", its name, its low
    /// and high cells). Once the level is joined and its world drawn round the player, each is taken by
    /// the player's camera and written as a PNG to its file: a "view" from its eye= looking at its at=,
    /// with its fov=, the sky at its hour=, its haze held at nought when clear, its zones drawn when
    /// zones, and the map's labels; a "body" of an animal of its kind= from four sides, beside a
    /// character, over a floor of one-block squares when grid; a "pose" of one in its state= as a strip
    /// of frames= across its round, moving at speed= and lifted by lift=, with riders=; an "effect" of its effect= over
    /// its life as two rows of frames= across lasts= seconds, by night and by day. Bodies and effects
    /// stand at the player's place. The file then says what was taken, then "done" or "failed" and why;
    /// the log says each view or frame taken. The game quits after.
    /// </summary>
    public sealed class Shots : MonoBehaviour
    {
        /// <summary>Set in code instead of <c>-shots</c> on the command line.</summary>
        public static string FileOverride;

        /// <summary>How long, at the most, it waits for the world round the player to be drawn.</summary>
        const float MostWaitForWorld = 120f;

        /// <summary>How long a body is played before its first frame, so it has settled in its state.</summary>
        const float Settle = 1f;

        /// <summary>The hours an effect is seen at: a dark night and a pale day.</summary>
        const float Night = 0f, Day = 12f;

        Game game;
        string file;
        string[] asked;
        /// <summary>The player's camera, which takes every picture.</summary>
        Camera lens;
        /// <summary>The picture being made, and its size.</summary>
        Color32[] picture;
        int w, h;
        /// <summary>Why the picture being made cannot be, or null.</summary>
        string missing;

        public bool Finished { get; private set; }

        public void Begin(Game g, string output)
        {
            game = g;
            try
            {
                file = Path.GetFullPath(output);
                asked = File.ReadAllLines(file);
                File.WriteAllText(file, "vellevan shots 1\n");
            }
            catch (Exception why) when (why is IOException || why is UnauthorizedAccessException
                                        || why is ArgumentException || why is NotSupportedException)
            {
                Finish(output + " cannot be read and written: " + why.Message);
                return;
            }
            Application.runInBackground = true;
            StartCoroutine(Take());
        }

        public void Lost(string why) => Finish(why);

        IEnumerator Take()
        {
            while (!game.Playing) yield return null;
            var began = Time.realtimeSinceStartup;
            var view = game.worldView;
            // Two frames at least, so the view has placed the cubes round the eye in its queue.
            for (int frame = 0; frame < 2 || view && (view.ChunkCount == 0 || view.Waiting > 0); frame++)
            {
                if (Time.realtimeSinceStartup - began > MostWaitForWorld) break;
                yield return null;
            }
            lens = game.player ? game.player.GetComponent<Camera>() : null;
            if (!lens)
            {
                Finish("no camera on the player");
                yield break;
            }
            var zones = asked.Select(l => l.Split('\t')).Where(p => p[0] == "zone" && p.Length >= 4).ToList();
            foreach (var line in asked)
            {
                var parts = line.Split('\t');
                if (parts[0] == "zone" || parts.Length < 2) continue;
                var fields = parts.Skip(2).Select(f => f.Split('=')).ToDictionary(f => f[0], f => f.Length > 1 ? f[1] : "");
                (w, h) = (Mathf.Max(1, Screen.width), Mathf.Max(1, Screen.height));
                if (fields.TryGetValue("size", out var size))
                {
                    var sides = size.Split('x');
                    (w, h) = (int.Parse(sides[0], CultureInfo.InvariantCulture), int.Parse(sides[1], CultureInfo.InvariantCulture));
                }
                picture = new Color32[w * h];
                missing = null;
                lens.fieldOfView = fields.TryGetValue("fov", out var fov) ? Number(fov) : 50f;
                yield return parts[0] == "body" ? Body(parts[1], fields)
                    : parts[0] == "pose" ? Pose(parts[1], fields)
                    : parts[0] == "effect" ? Effect(parts[1], fields)
                    : View(parts[1], fields, zones);
                lens.ResetAspect();
                if (missing != null)
                {
                    Say(string.Format("not taken\t{0}\t{1}", parts[1], missing));
                    continue;
                }
                var made = new Texture2D(w, h, TextureFormat.RGBA32, false);
                made.SetPixels32(picture);
                made.Apply();
                try
                {
                    File.WriteAllBytes(parts[1], made.EncodeToPNG());
                    Say(string.Format("shot\t{0}\t{1} x {2}\t{3}", parts[0], w, h, parts[1]));
                }
                catch (Exception why) when (why is IOException || why is UnauthorizedAccessException)
                {
                    Say(string.Format("not taken\t{0}\t{1}", parts[1], why.Message));
                }
                Destroy(made);
            }
            Finish(null);
        }

        /// <summary>A view: the sky at its hour, the haze held at nought, the zones drawn, as asked.</summary>
        IEnumerator View(string to, Dictionary<string, string> fields, List<string[]> zones)
        {
            var mood = FindFirstObjectByType<MoodView>();
            if (mood)
            {
                mood.HourShown = fields.TryGetValue("hour", out var hour) ? Number(hour) : null;
                mood.AirCleared = fields.ContainsKey("clear");
                mood.Jump();
            }
            Vector3 eye = Point(fields["eye"]), at = Point(fields["at"]);
            yield return Aim(SceneOrigin.OfBlocks(eye), SceneOrigin.OfBlocks(at), Vector3.up);
            var drawn = new List<string>();
            using (var labels = ShotLabels.Begin(game, lens, w, h))
            {
                labels?.Keep();
                Snap(0, 0, w, h, px =>
                {
                    labels?.Over(px);
                    if (!fields.ContainsKey("zones")) return;
                    for (int i = 0; i < zones.Count; i++)
                        drawn.Add(zones[i][1] + " " + Zone(px, w, h, zones[i], Color.HSVToRGB(i * 0.37f % 1f, 0.45f, 1f)));
                });
            }
            var sky = !mood ? "no sky" : string.Format(CultureInfo.InvariantCulture, "the sky at {0:00}:{1:00}{2} (daylight {3:0.##}), haze {4:0.##}, fog {5:0.##}{6}",
                Mathf.Floor(mood.Shown.Time) % 24, Mathf.Round(mood.Shown.Time % 1f * 60f) % 60, mood.HourShown.HasValue ? "" : ", the level's own hour",
                mood.Daylight, mood.Shown.Haze, mood.Shown.Fog, mood.AirCleared ? ", held at nought" : "");
            Debug.Log(string.Format(CultureInfo.InvariantCulture, "[Shots] view {0}: from {1} at {2}, fov {3:0.#}; {4}{5}", to, Place(eye), Place(at), lens.fieldOfView, sky,
                fields.ContainsKey("zones") ? "; zones drawn: " + (drawn.Count == 0 ? "none" : string.Join(", ", drawn)) : ""));
            if (mood) (mood.HourShown, mood.AirCleared) = (null, false);
        }

        /// <summary>A body from four sides in its skin at rest, beside a character, over a floor of one-block squares when grid.</summary>
        IEnumerator Body(string to, Dictionary<string, string> fields)
        {
            var s = Animal(fields["kind"], 0f, out var def);
            if (s == null) yield break;
            var feet = s.Body.Root.position;
            var half = Fix.ToFloat(def.HalfWidth);
            var skins = game.puppets ? game.puppets.skins : null;
            // On its left, facing as it does.
            var beside = new BoxBody("Beside", transform, skins ? skins.Of(CharacterLooks.All[0]) : game.puppets.body);
            beside.Root.position = feet + Vector3.left * (half + 0.6f);
            beside.Pose(new BoxPose { Attack = 1f });
            var middle = feet + Vector3.up * Mathf.Max(s.Body.Tall, BoxBody.Height) * 0.5f + Vector3.left * (half + 0.6f) * 0.5f;
            var across = Mathf.Max(s.Body.Tall, BoxBody.Height, 2f * half + 1.2f);
            var grid = fields.ContainsKey("grid") ? Mathf.CeilToInt(across / 2f) + 1 : -1;
            Debug.Log(string.Format(CultureInfo.InvariantCulture, "[Shots] body {0}: the {1} (size {2:0.##}, {3:0.##} blocks tall) at {4}, beside a character {5} blocks tall{6}",
                to, def.Name, Fix.ToFloat(def.Size), s.Body.Tall, Place(SceneOrigin.ToWorld(feet)), BoxBody.Height,
                grid > 0 ? string.Format(", on a floor of {0} x {0} one-block squares", 2 * grid + 1) : ""));
            var sides = new[]
            {
                ("front and a little to its left", new Vector3(-0.5f, 0.35f, 1f), Vector3.up),
                ("its right side", new Vector3(1f, 0.15f, 0f), Vector3.up),
                ("behind and a little to its right", new Vector3(0.5f, 0.35f, -1f), Vector3.up),
                ("above, its front at the top", Vector3.up, Vector3.forward),
            };
            for (int i = 0; i < sides.Length; i++)
            {
                var (side, way, up) = sides[i];
                var eye = middle + way.normalized * Back(across, (float)w / h);
                yield return Aim(eye, middle, up);
                Snap(i % 2, i / 2, w / 2, h / 2, px =>
                {
                    // The floor's lines: one a block each way, round the cell it stands in.
                    var corner = new Vector3(Mathf.Floor(feet.x), feet.y, Mathf.Floor(feet.z));
                    for (int n = -grid; grid > 0 && n <= grid + 1; n++)
                    {
                        Edge(px, w / 2, h / 2, corner + new Vector3(n, 0, -grid), corner + new Vector3(n, 0, grid + 1), Grey);
                        Edge(px, w / 2, h / 2, corner + new Vector3(-grid, 0, n), corner + new Vector3(grid + 1, 0, n), Grey);
                    }
                });
                Debug.Log(string.Format("[Shots]   view {0} of 4, from {1}: eye at {2}", i + 1, side, Place(SceneOrigin.ToWorld(eye))));
            }
            Destroy(beside.Root.gameObject);
            Destroy(s.Body.Root.gameObject);
        }

        /// <summary>A body played in a state, as the animals' view plays it, as a strip of frames across its round.</summary>
        IEnumerator Pose(string to, Dictionary<string, string> fields)
        {
            var defs = game.Client.Defs;
            float speed = Number(fields["speed"]), lift = Number(fields["lift"]);
            int frames = int.Parse(fields["frames"], CultureInfo.InvariantCulture), rate = Mathf.Max(1, game.Client.TickRate);
            var s = Animal(fields["kind"], lift, out var def);
            if (s == null) yield break;
            var point = BodyStates.All(def.States, def.Flies).Find(x => x.Name == fields["state"]);
            if (point == null)
            {
                missing = "a " + def.Name + " has no state " + fields["state"];
                Destroy(s.Body.Root.gameObject);
                yield break;
            }
            // A variant is played in its situation while its words hold; a state the rules play, standing.
            var named = point.Variant ? point.Of : BodyStates.SituationNamed(point.Name);
            var situation = named >= 0 ? (Situation)named : Situation.Stand;
            // Its words: wandering, fleeing, following or going are what it is doing; ridden, that it is.
            var word = System.Numerics.BitOperations.TrailingZeroCount(point.When);
            s.Ridden = fields.ContainsKey("riders") || word == 4;
            var state = new AnimalState
            {
                Kind = s.Kind, Asleep = situation == Situation.Sleep, Flying = situation == Situation.Fly,
                Grounded = lift <= 0 && situation != Situation.Fly, Carrier = AnimalState.NotCarried,
                Doing = word < 4 ? (AnimalMove)(word + 1) : AnimalMove.Stand,
                Playing = point.Played ? def.States.IndexOf(point) + 1 : 0, PlayedAt = (uint)(Settle * rate),
            };
            var figure = defs.Figures[def.Figure];
            var skins = game.puppets ? game.puppets.skins : null;
            var riders = fields.ContainsKey("riders")
                ? figure.Seats.Select(seat => new BoxBody("Rider " + seat.Name, transform, skins ? skins.Of(CharacterLooks.All[0]) : game.puppets.body)).ToList()
                : new List<BoxBody>();
            var stage = game.Client.State.Motion;
            float t = 0f;
            // Played by the animals' view itself, a sixtieth of a second at a time, its blow fading as a blow's does.
            void PlayTo(float until)
            {
                float from = t, dt = 0f;
                for (int n = 1, steps = Mathf.CeilToInt((until - from) * 60f - 0.001f); n <= steps; n++)
                {
                    (t, dt) = (n == steps ? until : from + (until - from) * n / steps, (until - from) / steps);
                    if (situation == Situation.Hurt) s.Flinch = Mathf.Clamp01(1f - (t - Settle) / AnimalsView.OwnBlowSeconds);
                    if (situation == Situation.Carried) AnimalsView.Ride(s, def, state, dt, t, defs.Moves, t * rate, rate, defs);
                    else AnimalsView.Move(s, def, speed * dt, state, dt, t, defs.Moves, t * rate, rate, defs);
                }
                for (int i = 0; i < riders.Count; i++)
                {
                    // Where the game seats a rider, moved with the seat as the body is drawn now (as Puppets does).
                    var seated = Riding.RiderAt(new MotionState { X = stage.X, Y = stage.Y + Fix.PlaceFrom(lift), Z = stage.Z }, 0, def, figure, i);
                    s.Body.SeatDrawn(i, out var holds, out var still, out var turn);
                    riders[i].Root.SetPositionAndRotation(holds + turn * (SceneOrigin.Of(seated) - still),
                        turn * Quaternion.Euler(0f, Riding.FacingOf(0, figure, i) * 360f / 4096f, 0f));
                    riders[i].Pose(new BoxPose { Attack = 1f, Sit = 1f, Astride = figure.Seats[i].Pose != SeatPose.Sit, Time = t });
                }
            }
            PlayTo(Settle);
            var (round, across) = Round(point, s, defs, figure, situation, speed, lift);
            var middle = s.Body.Root.position + Vector3.up * (s.Body.Tall * 0.5f);
            var reach = Mathf.Max(s.Body.Tall, 2f * Fix.ToFloat(def.HalfWidth), 0.5f);
            var eye = middle + new Vector3(1f, 0.25f, 0.4f).normalized * Back(reach * 1.2f, (float)w / frames / h);
            Debug.Log(string.Format(CultureInfo.InvariantCulture, "[Shots] pose {0}: the {1} in its state {2}, {3} frames across {4} ({5:0.##} s), moving {6:0.##} blocks a second, {7:0.##} blocks up{8}, from its right side and a little in front, eye at {9}",
                to, def.Name, point.Name, frames, across, round, speed, lift, riders.Count == 1 ? ", a rider on its seat" : riders.Count > 1 ? ", a rider on each of its " + riders.Count + " seats" : "", Place(SceneOrigin.ToWorld(eye))));
            yield return Aim(eye, middle, Vector3.up);
            for (int i = 0; i < frames; i++)
            {
                PlayTo(Settle + round * i / frames);
                Snap(i, 0, w / frames, h, px => Lettering.Write(px, w / frames, h, w / frames / 2, h - 30, (i + 1).ToString(CultureInfo.InvariantCulture), 3, Ink, true));
                Debug.Log(string.Format(CultureInfo.InvariantCulture, "[Shots]   frame {0} at {1:0.00} s: {2}{3}", i + 1, round * i / frames, Shown(s, defs),
                    string.Concat(riders.Select((r, n) => ", a rider on " + (figure.Seats[n].Name.Length > 0 ? figure.Seats[n].Name : "seat " + (n + 1)) + " at " + Place(SceneOrigin.ToWorld(r.Root.position))))));
            }
            foreach (var r in riders) Destroy(r.Root.gameObject);
            Destroy(s.Body.Root.gameObject);
        }

        /// <summary>What a body is shown doing: its state, what plays and how far through, and its moves' amounts and turns.</summary>
        static string Shown(AnimalsView.Shown s, Definitions defs)
        {
            var said = new List<string> { "state " + s.State.Name };
            if (s.Played != null) said.Add("playing " + s.Played.Name);
            if (s.Hurt != null) said.Add("hurt " + s.Hurt.Name);
            void Add(string what, float amount, float turns = -1f)
            {
                if (amount > 0.005f) said.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1:0.00}", what, amount)
                    + (turns >= 0f ? string.Format(CultureInfo.InvariantCulture, " at {0:0.00} of a turn", Mathf.Repeat(turns, 1f)) : ""));
            }
            float Turns(BodyMove move, float rate) => s.Moving.Clock[(int)move] * rate / (2f * Mathf.PI);
            Add("stride", s.Swing, s.Stride / (2f * Mathf.PI));
            Add("breath", s.Moving.Level[(int)BodyMove.Breathe], Turns(BodyMove.Breathe, FigureBody.BreatheRate));
            Add("sway", s.Moving.Level[(int)BodyMove.Sway], Turns(BodyMove.Sway, FigureBody.SwayRate));
            Add("wings", s.Flap * s.Moving.Level[(int)BodyMove.Flap], Turns(BodyMove.Flap, FigureBody.FlapRate));
            Add("in the air", s.Air);
            Add("asleep", s.Sleep);
            Add("flinching", s.Flinch);
            foreach (var w in s.Writing)
                if (w.On || w.Weight > 0f) said.Add(string.Format(CultureInfo.InvariantCulture, "its move {0} at {1:0.00} s (weighing {2:0.##})",
                    w.Move.Name.Length > 0 ? w.Move.Name : (defs.Moves.IndexOf(w.Move) + 1).ToString(CultureInfo.InvariantCulture), w.Own / 100f, w.Weight));
            return string.Join(", ", said);
        }

        /// <summary>How long a state's round lasts and what it is, as the tool words it: the span of the level's own
        /// moves, else a stride, a wingbeat, a moment in the air, a blow or a breath, at the rates the body
        /// turns them.</summary>
        static (float, string) Round(BodyStateDef point, AnimalsView.Shown s, Definitions defs, Figure figure,
            Situation situation, float speed, float lift)
        {
            float Turn(BodyMove move, float rate) => 2f * Mathf.PI / (rate * Mathf.Max(0.01f, s.Speed[(int)move]));
            var span = Moves.Span(point, defs.Moves);
            if (span > 0) return (span / 100f, "its moves");
            if (point.Has(BodyMove.Stride) && speed > 0 && lift <= 0)
                return (2f * s.Step / (speed * Mathf.Max(0.01f, s.Speed[(int)BodyMove.Stride])), "one stride");
            if (point.Has(BodyMove.Flap) && figure.Parts.Exists(p => p.Moves == PartMoves.Wing)) return (Turn(BodyMove.Flap, FigureBody.FlapRate), "one beat of its wings");
            if (lift > 0) return (Turn(BodyMove.Sway, FigureBody.SwayRate), "a moment in the air");
            var breath = Turn(BodyMove.Breathe, FigureBody.BreatheRate);
            if (point.Has(BodyMove.Lie)) return (breath, "one breath, asleep");
            if (situation == Situation.Hurt) return (AnimalsView.OwnBlowSeconds, "a blow");
            return (breath, situation == Situation.Stand ? "one breath, standing" : "one breath");
        }

        /// <summary>An effect over its life from the side: the top row by night, the bottom by day, each frame's time under it.</summary>
        IEnumerator Effect(string to, Dictionary<string, string> fields)
        {
            var defs = game.Client.Defs;
            int kind = defs.Effects.FindIndex(e => e.Name == fields["effect"]);
            int frames = int.Parse(fields["frames"], CultureInfo.InvariantCulture);
            float lasts = Number(fields["lasts"]);
            var effects = FindFirstObjectByType<EffectsView>();
            var at = SceneOrigin.Of(game.Client.State.Motion) + Vector3.up;
            // It gives off specks until the last of them has its life left.
            var still = kind >= 0 && effects ? effects.MakeStill(kind, transform, at, Vector3.up, true, lasts - defs.Effects[kind].Life, null) : null;
            if (still == null)
            {
                missing = "the level has no effect " + fields["effect"];
                yield break;
            }
            var mood = FindFirstObjectByType<MoodView>();
            Mood Hour(float hour)
            {
                var m = (game.Client.MoodNow ?? new Mood()).Clone();
                (m.Time, m.DayMinutes) = (hour, 0);
                return m;
            }
            var eye = at + new Vector3(4f, 0.5f, 0f);
            Debug.Log(string.Format(CultureInfo.InvariantCulture, "[Shots] effect {0}: {1}, {2} frames across {3:0.##} s, giving off specks for {4:0.##} s, from the side at {5}; the top row at {6:00}:00, the bottom at {7:00}:00",
                to, fields["effect"], frames, lasts, still.LastsFor, Place(SceneOrigin.ToWorld(eye)), Night, Day));
            yield return Aim(eye, at, Vector3.up);
            float age = 0f;
            for (int i = 0; i < frames; i++)
            {
                for (float dt; (dt = Mathf.Min(1f / 60f, lasts * i / frames - age)) > 1e-5f;)
                    still.Step(age += dt, dt);
                var time = age.ToString("0.00", CultureInfo.InvariantCulture) + " s";
                var daylight = new float[2];
                for (int row = 0; row < 2; row++)
                {
                    if (mood) mood.Hold(Hour(row == 0 ? Night : Day));
                    daylight[row] = mood ? mood.Daylight : 1f;
                    Snap(i, row, w / frames, h / 2, px => Lettering.Write(px, w / frames, h / 2, w / frames / 2, h / 2 - 24, time, 2, Ink, true));
                }
                Debug.Log(string.Format(CultureInfo.InvariantCulture, "[Shots]   frame {0} at {1}: {2}, against daylight {3:0.##} and {4:0.##}", i + 1, time,
                    age < still.LastsFor ? "giving off specks" : "the last specks living out", daylight[0], daylight[1]));
            }
            if (mood) mood.Hold(null);
            still.Destroy();
        }

        static readonly Color32 Ink = new Color32(255, 255, 255, 255), Grey = new Color32(150, 150, 150, 255);

        /// <summary>A body of the kind as the animals' view makes one, at the player's place, lifted, facing north.</summary>
        AnimalsView.Shown Animal(string kind, float lift, out AnimalDef def)
        {
            var defs = game.Client.Defs;
            int index = defs.AnimalIndex(kind);
            def = index >= 0 ? defs.Animals[index] : null;
            var s = def != null && game.player.animals ? game.player.animals.Make(0, index, defs) : null;
            if (s == null) missing = "the level has no kind of animal " + kind;
            else s.Body.Root.SetPositionAndRotation(SceneOrigin.Of(game.Client.State.Motion) + Vector3.up * lift, Quaternion.identity);
            return s;
        }

        /// <summary>Holds the camera at the eye looking at the place (in the scene) and waits for it to be put there.</summary>
        IEnumerator Aim(Vector3 eye, Vector3 at, Vector3 up)
        {
            game.player.HeldAt = new Pose(SceneOrigin.ToWorld(eye), Quaternion.LookRotation(at - eye, up));
            // The camera is put there in the frame's LateUpdate; the far view follows it the next.
            yield return null;
            yield return null;
        }

        /// <summary>How far back an eye stands to see something this wide whole, in a picture of this shape.</summary>
        float Back(float across, float aspect) =>
            across * 0.65f / (Mathf.Tan(lens.fieldOfView * 0.5f * Mathf.Deg2Rad) * Mathf.Min(1f, aspect));

        /// <summary>A photo of cw x ch as the camera stands, drawn over, laid in the picture at a column and a row from the top.</summary>
        void Snap(int column, int row, int cw, int ch, Action<Color32[]> over)
        {
            lens.aspect = (float)cw / ch;
            var photo = Photo.Take(lens, cw, ch);
            var px = photo.GetPixels32();
            Destroy(photo);
            over(px);
            // Rows run from the bottom, so the top row of cells is the last in the picture.
            for (int y = 0, bottom = h - (row + 1) * ch; y < ch; y++)
                Array.Copy(px, y * cw, picture, (bottom + y) * w + column * cw, cw);
        }

        /// <summary>A line between two places in the scene, as much of it as stands in front of the lens.</summary>
        void Edge(Color32[] px, int cw, int ch, Vector3 a, Vector3 b, Color32 ink)
        {
            Vector3 from = lens.WorldToViewportPoint(a), to = lens.WorldToViewportPoint(b);
            float near = lens.nearClipPlane;
            if (from.z <= near && to.z <= near) return;
            // Cut where it passes the near plane: the depth runs evenly along the line.
            if (from.z <= near) from = lens.WorldToViewportPoint(Vector3.Lerp(a, b, (near - from.z) / (to.z - from.z) + 0.001f));
            else if (to.z <= near) to = lens.WorldToViewportPoint(Vector3.Lerp(b, a, (near - to.z) / (from.z - to.z) + 0.001f));
            Lettering.Line(px, cw, ch, new Vector2(from.x * cw, from.y * ch), new Vector2(to.x * cw, to.y * ch), ink, 1);
        }

        /// <summary>A zone (its line: "zone", name, low cell, high cell) as a faint box with its name over it; where its name went.</summary>
        string Zone(Color32[] px, int cw, int ch, string[] zone, Color ink)
        {
            Vector3 low = SceneOrigin.OfBlocks(Point(zone[2])), high = SceneOrigin.OfBlocks(Point(zone[3]) + Vector3.one);
            for (int corner = 0; corner < 8; corner++)
                for (int axis = 0; axis < 3; axis++)
                {
                    // Each edge once: from a corner on its low side along one axis to the high side.
                    if ((corner >> axis & 1) != 0) continue;
                    Vector3 a = Corner(low, high, corner), b = Corner(low, high, corner | 1 << axis);
                    Edge(px, cw, ch, a, b, ink);
                }
            var name = lens.WorldToViewportPoint(new Vector3((low.x + high.x) / 2, high.y, (low.z + high.z) / 2));
            if (name.z <= lens.nearClipPlane || name.x < 0 || name.x > 1 || name.y < 0 || name.y > 1) return "(its name out of sight)";
            Lettering.Write(px, cw, ch, (int)(name.x * cw), (int)((1f - name.y) * ch), zone[1], 2, ink, true);
            return string.Format("(its name at {0},{1})", (int)(name.x * cw), (int)((1f - name.y) * ch));
        }

        static Vector3 Corner(Vector3 low, Vector3 high, int corner) =>
            new Vector3((corner & 1) != 0 ? high.x : low.x, (corner & 2) != 0 ? high.y : low.y, (corner & 4) != 0 ? high.z : low.z);

        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        static Vector3 Point(string text)
        {
            var n = text.Split(',').Select(Number).ToArray();
            return new Vector3(n[0], n[1], n[2]);
        }

        static string Place(Vector3 at) => string.Format(CultureInfo.InvariantCulture, "{0:0.#},{1:0.#},{2:0.#}", at.x, at.y, at.z);

        void Finish(string failure)
        {
            // Reached from Lost and from the pictures' end; only the first call writes and quits.
            if (Finished) return;
            Finished = true;
            Say(failure == null ? "done" : "failed\t" + failure);
            Debug.Log("[Shots] " + (failure ?? "done"));
            StopAllCoroutines();
            if (game && game.player) game.player.HeldAt = null;
            if (!Application.isEditor) Application.Quit();
        }

        void Say(string line)
        {
            if (file == null) return;
            try
            {
                File.AppendAllText(file, line.Replace('\r', ' ') + "\n");
            }
            catch (Exception why) when (why is IOException || why is UnauthorizedAccessException)
            {
            }
        }
    }
}
