/*
 * Measures how a level runs while a camera flies over it, and appends a tab-separated report to a
 * file. Begin reads the command-line flags, writes the report's first line, quiets the game,
 * starts a watch thread that kills the process if the run outlasts its allowed time, and then
 * starts the Fly coroutine. Fly waits for the level and its world view, holds the player on a pose
 * each frame from a made Path3 or a Route read from a file, and subtracts each counter's last
 * reading from its new one to build per-frame, slow-frame and per-stretch totals. FrameParts puts
 * timing marks into Unity's player loop, render pipeline callbacks time the cameras, and OnGUI
 * times the on-screen label. Finish writes the closing line, lets the player go and quits outside
 * the editor, and it acts only on its first call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Vellevan.Core;
using Vellevan.Net;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Scripting;
using UnityEngine.UIElements;

namespace Vellevan
{
    /// <summary>
    /// Flies a camera over a level, along a set path or a route read from a
    /// file, and writes what it cost to a file: frames' lengths, the world's
    /// view's own split of a frame, Unity's steps, the drawing and the memory.
    /// It holds the player in the camera's pose, turns his held cube and the
    /// listener off, and keeps the game running while it is not the window in
    /// front.
    /// </summary>
    public sealed class Benchmark : MonoBehaviour
    {
        /// <summary>How far above the ground he flies.</summary>
        public const float Clearance = 40f;

        /// <summary>How far below the horizon he looks, in degrees.</summary>
        public const float Down = 15f;

        /// <summary>How far ahead, at least, the ground is looked at, blocks.</summary>
        public const float Ahead = 48f;

        /// <summary>A frame no longer than this is a steady 60 frames a second.</summary>
        public const double SteadyMs = 1000.0 / 60;

        /// <summary>How long, at the most, it waits for the world to be there before it measures.</summary>
        const float MostWaitForWorld = 180f;

        /// <summary>
        /// What is allowed after the flight is meant to be over, on top of the
        /// wait and the length, before the benchmark gives up on the game.
        /// </summary>
        const float WatchGrace = 30f;

        /// <summary>
        /// The game whose player, client and world view the flight reads and steers; set by Begin
        /// and not checked for null in Fly.
        /// </summary>
        Game game;

        /// <summary>
        /// The report's full path. It stays null until Begin runs, and Say writes nothing while it
        /// is null.
        /// </summary>
        string file;
        /// <summary>
        /// Set by Finish or OnDestroy, whichever comes first. It is volatile because the watch
        /// thread reads it in its loop without a lock.
        /// </summary>
        volatile bool finished;

        /// <summary>
        /// Null when no -benchmark-route flag was given or the file failed to read. In the second
        /// case routeError holds the reason, and Fly ends the run with it before doing anything
        /// else.
        /// </summary>
        Route route;
        string routeError;

        /// <summary>The longest a route's flight may be: fifteen minutes.</summary>
        const float MostRouteSeconds = 15 * 60f;

        /// <summary>
        /// The current phase in words. The label shows it when neither the wait nor the flight has
        /// begun, and the watch thread writes it into the report's failure line. It is volatile
        /// because that thread reads it.
        /// </summary>
        volatile string doing = "starting";
        /// <summary>
        /// Started when the component is created, so the watch thread's limit counts from then and
        /// not from when the level is joined.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>
        /// Order matters here: the flags are read first because the route changes seconds and the
        /// watch's limit is worked out from seconds and mostWait. The report file is started before
        /// anything that could fail, and the coroutine is started last.
        /// </summary>
        public void Begin(Game g, string output, string[] args)
        {
            game = g;
            file = Path.GetFullPath(output);
            // A missing or unreadable flag gives the fallback, and then the clamp applies. For
            // example, "-benchmark-seconds 5" becomes 10, and "-benchmark-speed 500" becomes 200.
            seconds = Mathf.Clamp(Number(args, "-benchmark-seconds", 60f), 10f, 300f);
            speed = Mathf.Clamp(Number(args, "-benchmark-speed", 16f), 1f, 200f);
            // The view distance is only rounded and not clamped, so whatever is given goes
            // straight into Settings.ViewDistance.
            view = Mathf.RoundToInt(Number(args, "-benchmark-view", 192f));
            // The wait can be shortened from the 180-second default but never made longer, because
            // it is clamped to between 1 and MostWaitForWorld.
            mostWait = Mathf.Clamp(Number(args, "-benchmark-wait", MostWaitForWorld), 1f, MostWaitForWorld);

            var i = Array.IndexOf(args, "-benchmark-label");
            // The label is shown on screen only. A flag given as the last argument, with nothing
            // after it, gives an empty label.
            label = i >= 0 && i + 1 < args.Length ? args[i + 1] : "";

            var r = Array.IndexOf(args, "-benchmark-route");
            if (r >= 0 && r + 1 < args.Length)
            {
                // Reading the route here, before the file is started, lets a bad route still be
                // reported. Fly sees routeError and finishes with it at once.
                route = Route.Read(args[r + 1], out routeError);
                // A route's flight lasts as long as the route takes at the speed
                // it is asked at, its stays included.
                if (route != null)
                {
                    // For example, two points 50 blocks apart at speed 16 take 3.125 s, and a 5 s
                    // stay makes 8.125 s. The result is clamped to between 1 and 900 s, which
                    // replaces the 10 to 300 s range of -benchmark-seconds.
                    seconds = Mathf.Clamp(route.Seconds(speed), 1f, MostRouteSeconds);
                }
            }

            // Start the file as early as it can be, so a run that dies on the way
            // still leaves it behind.
            try
            {
                // WriteAllText replaces any earlier report at this path. Every later line, from
                // Say, is appended after this one.
                File.WriteAllText(file, "vellevan benchmark 1\n");
            }
            catch (Exception why) when (why is IOException || why is UnauthorizedAccessException)
            {
                UnityEngine.Debug.LogWarning("[Benchmark] " + file + " cannot be written: " + why.Message);
            }
            // The listener is paused and silenced for the run. OnDestroy unpauses it, but it does
            // not set the volume back.
            AudioListener.pause = true;
            AudioListener.volume = 0;
            // The numbers are about the world, not about which window had the
            // keyboard, so the game keeps running while it is not the window in front.
            Application.runInBackground = true;
            // This sets the game's view distance for the run; the label and the report read it
            // back from Settings.
            Settings.ViewDistance = view;

            if (game.player)
            {
                // The override returns empty input every frame, so keys and mouse do not move the
                // player while HeldAt places him. Finish sets both back to null.
                game.player.Override = () => default(PlayerInput);
            }

            var held = FindFirstObjectByType<HeldBlock>();
            if (held)
            {
                // Only the first HeldBlock found is turned off, and nothing here turns it back on.
                held.enabled = false;
            }

            // A run that stops answering would leave the window dead with nothing
            // shown about why. So after the wait and the length it is allowed, this
            // writes where it was and kills the game. Not in the editor, where there
            // is no process to kill.
            if (!Application.isEditor)
            {
                // With the defaults this is 180 + 60 + 30 = 270 s counted from the clock's start.
                // A route's flight can raise it to as much as 180 + 900 + 30 s.
                var most = mostWait + seconds + WatchGrace;
                // The thread checks four times a second until finished is set. Being a background
                // thread, it does not keep the process alive when the game quits on its own.
                new Thread(() =>
                {
                    while (!finished)
                    {
                        if (clock.Elapsed.TotalSeconds > most)
                        {
                            Say("failed\tthe game stopped answering while it was " + doing);
                            // The failure line is written before the kill, so the report says
                            // which phase the game was stuck in.
                            using (var self = Process.GetCurrentProcess()) { self.Kill(); }
                        }
                        Thread.Sleep(250);
                    }
                }) { IsBackground = true, Name = "benchmark's watch" }.Start();
            }

            StartCoroutine(Fly());
        }

        /// <summary>
        /// Returns the float after the flag, read in the invariant culture so "1.5" means the same
        /// everywhere. A missing flag, a flag with nothing after it, or text that is not a number
        /// gives the fallback.
        /// </summary>
        static float Number(string[] args, string flag, float fallback)
        {
            var i = Array.IndexOf(args, flag);
            float value;
            return i >= 0 && i + 1 < args.Length
                && float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                ? value : fallback;
        }

        /// <summary>
        /// Defaults used until Begin reads the flags. flightBegan and waitBegan stay at -1 until
        /// Fly reaches those phases, and the label uses that to choose its text.
        /// </summary>
        float mostWait = MostWaitForWorld;
        float seconds = 60f;
        float speed = 16f;
        int view = 192;
        string label = "";
        GUIStyle shown;
        string stretchShown = "";
        float flightBegan = -1f;
        float waitBegan = -1f;

        /// <summary>
        /// Stopwatch timestamps and running totals in ticks. camerasEndedAt is written by the
        /// render pipeline callback in Fly, labelBeganAt by OnGUI. The two totals only grow; Fly
        /// subtracts their last readings to get one frame's share.
        /// </summary>
        long camerasEndedAt;
        long labelBeganAt;
        long toLabelTicks;
        long labelTicks;

        void OnGUI()
        {
            // Nothing is drawn or timed after the run is over, or before Begin has given it a
            // game.
            if (finished || game == null)
            {
                return;
            }
            // Time from the world's cameras ending to the label beginning, and the
            // time the label itself takes.
            if (Event.current.type == EventType.Layout)
            {
                // The Layout event comes before Repaint in an OnGUI pass, so its timestamp marks
                // the label's start. The time since the cameras ended is added only once a camera
                // end has been seen.
                labelBeganAt = Stopwatch.GetTimestamp();
                if (camerasEndedAt != 0)
                {
                    toLabelTicks += labelBeganAt - camerasEndedAt;
                }
            }

            DrawLabel();

            // Repaint is where the label is actually drawn, so the time from the Layout timestamp
            // to here is counted as the label's cost.
            if (Event.current.type == EventType.Repaint && labelBeganAt != 0)
            {
                labelTicks += Stopwatch.GetTimestamp() - labelBeganAt;
            }
        }

        void DrawLabel()
        {
            // The style is built once, on the first call, because GUI.skin can only be read inside
            // OnGUI. Its size follows the screen: at 1080 lines tall, 1080 / 45 = 24 points, with
            // 18 as the smallest.
            shown ??= new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(18, Screen.height / 45),
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true,
            };

            // Flying shows the seconds flown out of the whole, capped at the whole, plus the
            // route's current stretch when there is one. Waiting shows the seconds waited and the
            // world view's waiting cubes. Before either of these, the phase text is shown.
            var status = flightBegan >= 0
                ? string.Format("flying, {0:0} of {1:0} s{2}",
                    Mathf.Min(seconds, Time.realtimeSinceStartup - flightBegan), seconds,
                    stretchShown.Length > 0 ? ", " + stretchShown : "")
                : waitBegan >= 0
                    ? string.Format("waiting for the world, {0:0.0} s, {1:N0} cubes to go",
                        Time.realtimeSinceStartup - waitBegan,
                        game.worldView ? game.worldView.Waiting : 0)
                    : doing;
            var said = string.Format("TEST: {0}\nblocks in full to {1}  |  {2}",
                label.Length > 0 ? label : "a benchmark flight", Settings.ViewDistance, status);

            // A box 70% of the screen wide, centred, 4% down from the top, and 3.4 lines of the
            // font tall, enough for the two lines of text.
            var box = new Rect(Screen.width * 0.15f, Screen.height * 0.04f,
                               Screen.width * 0.7f, shown.fontSize * 3.4f);
            // The half-black backing is drawn by tinting the white texture. GUI.color is put back
            // afterwards so other OnGUI drawing is not tinted.
            var back = GUI.color;
            GUI.color = new Color(0, 0, 0, 0.6f);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(box, said, shown);
            GUI.color = back;
        }

        /// <summary>The world no longer answers what it is asked for.</summary>
        public void Lost(string why)
        {
            // Reported as a failure with the given reason, and ends the run the same way as any
            // other failure.
            Finish(why);
        }

        /// <summary>
        /// A null failure means the flight ended as planned and writes "done"; anything else writes
        /// "failed", a tab and the reason. The finished flag makes later calls do nothing, so the
        /// report gets only one closing line.
        /// </summary>
        void Finish(string failure)
        {
            if (finished)
            {
                return;
            }
            finished = true;
            Say(failure == null ? "done" : "failed\t" + failure);
            UnityEngine.Debug.Log("[Benchmark] " + (failure ?? "done"));
            // Stops Fly if a failure came from outside it, so no further pose or reading is taken.
            StopAllCoroutines();

            if (game && game.player)
            {
                // Clearing HeldAt and Override hands the player back to normal input.
                game.player.HeldAt = null;
                game.player.Override = null;
            }
            if (!Application.isEditor)
            {
                // Outside the editor the game quits once the report is written. In the editor it
                // keeps running.
                Application.Quit();
            }
        }

        void OnDestroy()
        {
            // Destroyed before Finish ran, for example because the window was closed: the report
            // still gets a closing failure line.
            if (!finished)
            {
                finished = true;
                Say("failed\tthe game was closed before the flight ended");
            }
            AudioListener.pause = false;
        }

        /// <summary>
        /// Appends one entry to the report. Carriage returns become spaces so they cannot break the
        /// line-based report, while the newlines inside the final multi-line report are kept. Write
        /// errors are swallowed, so a report that cannot be written never stops the run.
        /// </summary>
        void Say(string line)
        {
            if (file == null)
            {
                return;
            }
            try
            {
                File.AppendAllText(file, line.Replace('\r', ' ') + "\n");
            }
            catch (Exception why) when (why is IOException || why is UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// One end to the other across the level, a little way above the
        /// ground, looking down at it.
        /// </summary>
        Path3 MakePath(int sizeX, int sizeY, int sizeZ)
        {
            // When the level's recipe has terrain, the ground is its FineHeight scaled down by
            // 65536. Otherwise each call scans the column from the top. Either way, x and z are
            // rounded and clamped into the level, so samples taken past its edge read the edge
            // column.
            var world = game.Client.World;
            var terrain = world.Recipe?.Terrain;
            // The height map where the level has one; otherwise the highest solid
            // block of the column.
            var ground = terrain != null
                ? new Func<float, float, float>((x, z) => terrain.FineHeight(
                      Mathf.Clamp(Mathf.RoundToInt(x), 0, sizeX - 1),
                      Mathf.Clamp(Mathf.RoundToInt(z), 0, sizeZ - 1)) / 65536f)
                : (x, z) =>
                {
                    // Scans from the top down, so the first solid block found is the highest. For
                    // a solid block at y = 20 the ground is 21, its top face, and an empty column
                    // gives 0.
                    var at_x = Mathf.Clamp(Mathf.RoundToInt(x), 0, sizeX - 1);
                    var at_z = Mathf.Clamp(Mathf.RoundToInt(z), 0, sizeZ - 1);
                    for (var y = sizeY - 1; y >= 0; y--)
                    {
                        if (world.Solid(at_x, y, at_z))
                        {
                            return y + 1f;
                        }
                    }
                    return 0;
                };

            // Along is how far it goes in speed * seconds, but no more than four
            // fifths of the level; Z holds the middle of the level and waves.
            var along = Mathf.Min(speed * seconds, sizeX * 0.8f);
            // For example, speed 16 for 60 s asks for 960 blocks. A level 512 wide caps this at
            // 409.6, which starts the path at x = 256 - 204.8 = 51.2. The wave is then 409.6 / 6 ≈
            // 68.3, under the cap of a quarter of the level's depth.
            return new Path3
            {
                X0 = sizeX * 0.5f - along * 0.5f,
                Z0 = sizeZ * 0.5f,
                Length = along,
                Wave = Mathf.Min(along / 6, sizeZ * 0.25f),
                Ground = ground,
            };
        }

        /// <summary>
        /// Returns the pose at fraction u of the path. It faces along the path's level direction
        /// and pitches down by Down degrees.
        /// </summary>
        static Pose PoseOn(Path3 path, float u)
        {
            var where = path.At(u);
            // Looks 1% further along. The height difference is dropped so that hills do not tilt
            // the view; only Down sets the pitch.
            var ahead = path.At(Mathf.Min(1, u + 0.01f)) - where;
            ahead.y = 0;
            if (ahead.sqrMagnitude < 0.000001f)
            {
                // Near u = 1 the step ahead shrinks to nothing because of the Min, and
                // LookRotation cannot use a zero vector. The view then faces +x, the path's own
                // direction along the level.
                ahead = Vector3.right;
            }
            // Rotating by Euler(Down, 0, 0) after the heading tilts the view 15 degrees down about
            // its own sideways axis.
            var facing = Quaternion.LookRotation(ahead.normalized) * Quaternion.Euler(Down, 0, 0);
            return new Pose(where, facing);
        }

        /// <summary>
        /// A straight run along x from X0, swinging in z about Z0. Its height is taken from the
        /// Ground function at every call.
        /// </summary>
        sealed class Path3
        {
            public float X0, Z0, Length, Wave;
            public Func<float, float, float> Ground;

            public Vector3 At(float u)
            {
                // x moves evenly with u. z follows sin(3πu), which makes one and a half swings
                // between u = 0 and u = 1, Wave blocks to either side.
                var x = X0 + Length * u;
                var z = Z0 + Wave * Mathf.Sin(u * Mathf.PI * 3);
                // The highest ground between where he is and what he looks at
                // ahead, and twelve blocks either side of it.
                var ahead = 0f;
                // Fifteen samples: at 0, 12, 24, 36 and 48 blocks ahead, each on the path's line
                // and 12 blocks to either side. Because the running height starts at 0, ground
                // below 0 never lowers the flight.
                for (var step = 0; step <= 4; step++)
                {
                    var d = step * Ahead / 4;
                    ahead = Mathf.Max(ahead, Ground(x + d, z), Ground(x + d, z + 12), Ground(x + d, z - 12));
                }
                // Flies Clearance blocks above the highest sample. For example, if the highest
                // sample is 63, the camera is at y = 103.
                return new Vector3(x, ahead + Clearance, z);
            }
        }

        /// <summary>
        /// A flight along points a file names in the level's own coordinates,
        /// with stays at some of them. Its climbs and falls are looked along up
        /// to <see cref="MostPitch"/> degrees.
        /// </summary>
        sealed class Route
        {
            /// <summary>Up a steep hill, not a vertical pole.</summary>
            public const float MostPitch = 35f;

            /// <summary>How long a corner is turned.</summary>
            public const float TurnSeconds = 0.8f;

            /// <summary>
            /// Points, Names and Stays are parallel lists: Read adds one entry to each for every
            /// point, so index i means the same point in all three.
            /// </summary>
            public readonly List<Vector3> Points = new List<Vector3>();
            public readonly List<string> Names = new List<string>();

            /// <summary>What is waited at each point, seconds.</summary>
            public readonly List<float> Stays = new List<float>();

            /// <summary>
            /// The route file's name without its folder, printed in the report's path line.
            /// </summary>
            public string Name = "";

            /// <summary>The path's whole length, in blocks.</summary>
            public float Length
            {
                get
                {
                    // Straight-line distances between consecutive points, summed; a route of n
                    // points has n - 1 legs.
                    var metres = 0f;
                    for (var i = 1; i < Points.Count; i++)
                    {
                        metres += Vector3.Distance(Points[i - 1], Points[i]);
                    }
                    return metres;
                }
            }

            /// <summary>How long every stay is, in total.</summary>
            public float Stayed
            {
                get
                {
                    var seconds = 0f;
                    foreach (var s in Stays) { seconds += s; }
                    return seconds;
                }
            }

            /// <summary>
            /// How many seconds the whole flight is: the length at the flight's
            /// speed, plus every stay.
            /// </summary>
            public float Seconds(float speed) => Length / speed + Stayed;

            /// <summary>What to say in a frame's section, by its number.</summary>
            public string Stretch(int s) => (s % 2 == 0 ? "to " : "at ")
                + Names[Mathf.Clamp(s / 2, 0, Names.Count - 1)];

            /// <summary>
            /// Returns null with error set on any failure: a file that cannot be read, a bad line,
            /// or fewer than two points. Error messages give line numbers counted from 1.
            /// </summary>
            public static Route Read(string file, out string error)
            {
                error = null;
                string[] lines;
                try
                {
                    lines = File.ReadAllLines(file);
                }
                catch (Exception why) when (why is IOException || why is UnauthorizedAccessException
                                            || why is ArgumentException || why is NotSupportedException)
                {
                    error = file + " cannot be read: " + why.Message;
                    return null;
                }
                var r = new Route { Name = Path.GetFileName(file) };
                var inv = CultureInfo.InvariantCulture;
                for (var i = 0; i < lines.Length; i++)
                {
                    var line = lines[i];
                    // Everything from the first '#' to the end of the line is a note and is
                    // dropped, so a line that holds only a note is skipped like a blank one.
                    var note = line.IndexOf('#');
                    if (note >= 0)
                    {
                        line = line.Substring(0, note);
                    }
                    // Splitting on null separators splits on any whitespace, and
                    // RemoveEmptyEntries drops the gaps, so runs of spaces or tabs count as one.
                    var words = line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                    {
                        continue;
                    }
                    // A stay line must follow a point and have a positive number of seconds.
                    // Several stays after the same point add up: "stay 2" and then "stay 3" wait 5
                    // s there.
                    if (words[0] == "stay")
                    {
                        // Held where the point before it is, and added to what is
                        // already waited there.
                        float waited;
                        if (r.Points.Count == 0 || words.Length < 2
                            || !float.TryParse(words[1], NumberStyles.Float, inv, out waited) || waited <= 0)
                        {
                            error = string.Format("line {0}: \"stay <seconds>\" comes after a point", i + 1);
                            return null;
                        }
                        r.Stays[r.Stays.Count - 1] += waited;
                        continue;
                    }
                    float x, y, z;
                    // A point needs at least three numbers, in the invariant culture. Anything
                    // after the third word becomes its name, with the words joined again by single
                    // spaces.
                    if (words.Length < 3
                        || !float.TryParse(words[0], NumberStyles.Float, inv, out x)
                        || !float.TryParse(words[1], NumberStyles.Float, inv, out y)
                        || !float.TryParse(words[2], NumberStyles.Float, inv, out z))
                    {
                        error = string.Format("line {0}: a point is x y z and its name", i + 1);
                        return null;
                    }
                    r.Points.Add(new Vector3(x, y, z));
                    // An unnamed point is called by its 1-based position, so the third point read
                    // gets "point 3".
                    r.Names.Add(words.Length > 3 ? string.Join(" ", words, 3, words.Length - 3)
                                                 : string.Format("point {0}", r.Points.Count));
                    r.Stays.Add(0);
                }
                // At least two points are needed, because At and Facing use the first leg,
                // Points[1] - Points[0], to set the starting heading.
                if (r.Points.Count < 2)
                {
                    error = "a route has two points at least";
                    return null;
                }
                return r;
            }

            /// <summary>
            /// Which way to look while flying along <paramref name="way"/>: down
            /// or up as far as it climbs, and not past <see cref="MostPitch"/>
            /// either way. A way with no length across keeps the way it was
            /// looking in.
            /// </summary>
            static Quaternion Facing(Vector3 way, Quaternion before)
            {
                // The horizontal part of the way. A straight up or straight down leg has no
                // heading, so the previous facing is kept.
                var flat = new Vector2(way.x, way.z).magnitude;
                if (flat < 0.0001f)
                {
                    return before;
                }
                // Atan2 of x over z gives yaw measured from +z, which is Unity's forward: a way
                // along +x gives 90 degrees.
                var yaw = Mathf.Atan2(way.x, way.z) * Mathf.Rad2Deg;
                // Positive pitch in Euler angles looks down, so a climb gives a negative angle.
                // For example, the way (0, 10, 10) climbs at 45 degrees, which becomes -45 and is
                // clamped to -35, looking up 35 degrees.
                var pitch = Mathf.Clamp(-Mathf.Atan2(way.y, flat) * Mathf.Rad2Deg, -MostPitch, MostPitch);
                return Quaternion.Euler(pitch, yaw, 0);
            }

            /// <summary>
            /// Where the flight is and which way it looks that many seconds in,
            /// and which part of it is being flown. Flying to a point takes the
            /// distance to it at <paramref name="speed"/>, turning onto the new way
            /// over <see cref="TurnSeconds"/>. Staying at a point holds still there
            /// and turns once round for as long as it is waited at.
            /// </summary>
            public Pose At(float t, float speed, out int stretch)
            {
                // The flight starts level, at the first leg's yaw. Only yaw is kept, so the turn
                // onto the first leg, when it climbs, shows as a pitch change over TurnSeconds.
                var facing = Quaternion.Euler(0, Facing(Points[1] - Points[0], Quaternion.identity).eulerAngles.y, 0);
                for (var i = 0; i < Points.Count; i++)
                {
                    if (i > 0)
                    {
                        // Walks the legs in order, taking away each leg's time from t until t
                        // falls inside one. Stretch numbers rise with t: flying to point i is 2i
                        // and staying at point i is 2i + 1.
                        var walking = Vector3.Distance(Points[i - 1], Points[i]) / speed;
                        var onto = Facing(Points[i] - Points[i - 1], facing);
                        if (t < walking)
                        {
                            stretch = 2 * i;
                            // Lerp and Slerp both clamp their fraction to 0..1, so after
                            // TurnSeconds the view simply holds the new way. For example, at speed
                            // 16 on a 50-block leg, t = 2 s is 64% of the way and the turn is
                            // already complete.
                            return new Pose(Vector3.Lerp(Points[i - 1], Points[i], t / walking),
                                            Quaternion.Slerp(facing, onto, t / TurnSeconds));
                        }
                        t -= walking;
                        facing = onto;
                    }
                    if (Stays[i] > 0)
                    {
                        // A stay keeps its yaw and turns one full circle over the stay's length.
                        // The first TurnSeconds blend from the facing on arrival, which can be
                        // pitched, into that level turn.
                        var then = facing.eulerAngles.y;
                        if (t < Stays[i])
                        {
                            stretch = 2 * i + 1;
                            // At half of a 10 s stay, the turn target is the arrival yaw plus 180
                            // degrees.
                            var turned = Quaternion.Euler(0, then + 360f * t / Stays[i], 0);
                            return new Pose(Points[i], Quaternion.Slerp(facing, turned, t / TurnSeconds));
                        }
                        t -= Stays[i];
                        // After a stay the facing is left level at the arrival yaw, the same
                        // heading a full turn ends on. The next leg then turns from there.
                        facing = Quaternion.Euler(0, then, 0);
                    }
                }
                // Once t is past every leg and stay, the flight holds at the last point. It
                // reports the last leg's stretch number, which Stretch names as "to" the last
                // point.
                stretch = 2 * (Points.Count - 1);
                return new Pose(Points[Points.Count - 1], facing);
            }
        }

        /// <summary>
        /// Marks put between the steps of Unity's own frame, so the time a frame
        /// spends in each of them can be told apart.
        /// </summary>
        static class FrameParts
        {
            /// <summary>
            /// Names[i] is "phase.step" for the i-th step found in the player loop. Ticks[i] is the
            /// running total of Stopwatch ticks charged to that step. Both are empty until Install
            /// runs.
            /// </summary>
            public static string[] Names = new string[0];
            public static long[] Ticks = new long[0];

            /// <summary>
            /// The mark passed most recently and when it was passed; -1 means no mark yet, so the
            /// first Mark call charges nothing.
            /// </summary>
            static int last = -1;
            static long lastAt;

            public static void Install()
            {
                // Installs only once: a second call would put marks in front of the marks already
                // there.
                if (Names.Length > 0)
                {
                    return;
                }

                // Every top-level phase of the current player loop gets a mark in front of each of
                // its own steps. Phases without steps are left as they are.
                var loop = PlayerLoop.GetCurrentPlayerLoop();
                var where = new List<string>();
                var builds = loop.subSystemList;
                for (var i = 0; i < builds.Length; i++)
                {
                    var steps = builds[i].subSystemList;
                    if (steps == null)
                    {
                        continue;
                    }
                    var gapped = new List<PlayerLoopSystem>();
                    foreach (var step in steps)
                    {
                        var id = where.Count;
                        where.Add((builds[i].type != null ? builds[i].type.Name : "?")
                            + "." + (step.type != null ? step.type.Name : "?"));
                        // The lambda captures its own copy of id for each step. A step's time
                        // therefore runs from its mark to the next mark, which for a phase's last
                        // step includes whatever happens before the next phase's first mark, even
                        // across a frame.
                        gapped.Add(new PlayerLoopSystem { type = typeof(FrameParts),
                            updateDelegate = () => Mark(id) });
                        gapped.Add(step);
                    }
                    // The edited copies replace the phases' step lists, and the whole loop is then
                    // set back; until SetPlayerLoop runs, Unity keeps using the old loop.
                    builds[i].subSystemList = gapped.ToArray();
                }
                loop.subSystemList = builds;
                Names = where.ToArray();
                Ticks = new long[Names.Length];
                PlayerLoop.SetPlayerLoop(loop);
            }

            static void Mark(int id)
            {
                // Charges the time since the last mark to the step that mark stood in front of,
                // then makes this mark the last one.
                var now = Stopwatch.GetTimestamp();
                if (last >= 0)
                {
                    Ticks[last] += now - lastAt;
                }
                last = id;
                lastAt = now;
            }

            /// <summary>What held the frame longest, per frame when there were several.</summary>
            public static string Longest(long[] before, int most, long[] now = null, int frames = 1)
            {
                // Compares two snapshots of Ticks, per step. Without now, the live totals are
                // used. frames divides the difference so that a whole flight's totals become
                // milliseconds per frame.
                now = now ?? Ticks;
                var per = new List<(double ms, string at)>();
                for (var i = 0; i < now.Length && i < before.Length; i++)
                {
                    // For example, 1,000,000 ticks more at a frequency of 10,000,000 is 100 ms,
                    // and over 200 frames that is 0.5 ms a frame.
                    var ms = (now[i] - before[i]) * 1000.0 / Stopwatch.Frequency / frames;
                    // Per-frame averages are kept from 0.05 ms and shown to two decimals. Single
                    // frames or plain totals are kept from 1 ms and shown whole. Only the `most`
                    // largest are listed, largest first.
                    if (ms >= (frames > 1 ? 0.05 : 1))
                    {
                        per.Add((ms, Names[i]));
                    }
                }
                per.Sort((a, b) => b.ms.CompareTo(a.ms));
                var words = new StringBuilder();
                for (var i = 0; i < per.Count && i < most; i++)
                {
                    words.Append(i > 0 ? ", " : "").Append(per[i].at).Append(' ')
                         .Append(per[i].ms.ToString(frames > 1 ? "0.00" : "0", CultureInfo.InvariantCulture));
                }
                return words.Length > 0 ? words.ToString() : "none over 1 ms";
            }
        }

        /// <summary>
        /// Sorts the list in place and returns the value at count × percent / 100, capped at the
        /// last value. For 200 frames: 50 gives index 100, 95 gives 190, and 100 gives 200, capped
        /// to 199, which is the worst. An empty list gives "-".
        /// </summary>
        static string Pick(List<float> values, int percent)
        {
            if (values.Count == 0)
            {
                return "-";
            }
            values.Sort();
            return values[Math.Min(values.Count - 1, (int)((long)values.Count * percent / 100))]
                .ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The same percentile pick as Pick for long counts, returned as a number. An empty list
        /// gives 0, though the report only calls it on lists that have values.
        /// </summary>
        static long PickL(List<long> values, int percent)
        {
            if (values.Count == 0)
            {
                return 0;
            }
            values.Sort();
            return values[Math.Min(values.Count - 1, (int)((long)values.Count * percent / 100))];
        }

        /// <summary>
        /// Whole milliseconds in the invariant culture, so 12.6 becomes "13".
        /// </summary>
        internal static string Whole(double v) => v.ToString("0", CultureInfo.InvariantCulture);

        /// <summary>
        /// How much mesh memory the objects under a world have: the vertex and the
        /// index buffers, and how many meshes there are.
        /// </summary>
        static (long bytes, int count) Meshes(Transform root)
        {
            // Each distinct shared mesh is counted once, even when several filters share it.
            // Inactive objects are skipped. The size comes from the mesh's layout, not from
            // Unity's own memory figures.
            long bytes = 0;
            var count = 0;
            var seen = new HashSet<Mesh>();
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(false))
            {
                var mesh = filter.sharedMesh;
                if (!mesh || !seen.Add(mesh))
                {
                    continue;
                }
                count++;
                // The size of one vertex summed over every vertex stream, so a mesh with streams
                // of 24 and 8 bytes has 32 bytes a vertex.
                var stride = 0;
                for (var i = 0; i < mesh.vertexBufferCount; i++)
                {
                    stride += mesh.GetVertexBufferStride(i);
                }
                long indexes = 0;
                for (var i = 0; i < mesh.subMeshCount; i++)
                {
                    indexes += mesh.GetIndexCount(i);
                }
                // For example, 1000 vertices at 32 bytes plus 1500 16-bit indexes is 32,000 +
                // 3,000 = 35,000 bytes.
                bytes += (long)mesh.vertexCount * stride
                    + indexes * (mesh.indexFormat == IndexFormat.UInt32 ? 4 : 2);
            }
            return (bytes, count);
        }

        IEnumerator Fly()
        {
            // A route that failed to read ends the run before anything is measured, with the
            // reason in the report.
            if (routeError != null)
            {
                Finish("the route: " + routeError);
                yield break;
            }

            doing = "joining the level";
            // Loops a frame at a time until the game reports it is playing the level. The watch
            // thread's limit is what stops an endless wait here.
            while (game.Playing == false)
            {
                yield return null;
            }

            var client = game.Client;
            var world = client.World;
            var path = MakePath(world.SizeX, world.SizeY, world.SizeZ);
            var player = game.player;
            var effectsKeeper = FindFirstObjectByType<EffectsView>();
            var stretches = new List<Flown>();
            Flown stretch = null;
            var number = 0;

            // The camera is placed at the flight's first pose before the wait, so the world builds
            // around the place where the measuring starts.
            player.HeldAt = route != null ? route.At(0, speed, out _) : PoseOn(path, 0);
            doing = "waiting for the world round the path's start";
            var began = Time.realtimeSinceStartup;
            waitBegan = began;
            var whenClear = -1f;
            // The wait ends when the world view has some chunks, none waiting, and a far ground
            // that is absent or settled, or when mostWait seconds have passed.
            while (Time.realtimeSinceStartup - began < mostWait)
            {
                var blank = game.worldView.FarGround;
                // Records the first moment the blocks alone were ready, even if the far ground
                // went on settling. It stays at -1 if that never happened, and the report then
                // prints -1.0.
                if (whenClear < 0 && game.worldView.ChunkCount > 0 && game.worldView.Waiting == 0)
                {
                    whenClear = Time.realtimeSinceStartup - began;
                }
                if (game.worldView.ChunkCount > 0 && game.worldView.Waiting == 0
                    && (blank == null || blank.Settled))
                {
                    break;
                }
                yield return null;
            }
            var waited = Time.realtimeSinceStartup - began;
            var farWhat = game.worldView.FarGround;
            // Only a wait that ran out writes what was still outstanding: waiting and unseen
            // cubes, drawn chunks, and which parts of the far view had not settled.
            var waitedFor = waited >= mostWait
                ? string.Format(", and gave up: {0:N0} cubes still waiting ({1:N0} of them unseen), {2:N0} drawn; the far view ",
                    game.worldView.Waiting, game.worldView.Unseen, game.worldView.ChunkCount)
                  + (farWhat == null ? "none" : farWhat.Settled ? "settled"
                     : "not settled (its trees " + (farWhat.Trees == null || farWhat.Trees.Settled ? "settled" : "not settled")
                       + ", what is built " + (farWhat.Built == null || farWhat.Built.Settled ? "settled" : "not settled") + ")")
                : "";
            // Thirty frames more with the camera where the flight's first frame
            // will be, before anything is counted.
            for (var wait = 0; wait < 30; wait++)
            {
                yield return null;
            }

            // These three counters read 0 or are not Valid in builds that do not record them. The
            // report then says they were not counted.
            var rendering = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count");
            var drawn = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count");
            var batched = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Batches Count");
            var frames = new List<float>();
            var cards = new List<float>();
            var inBatches = new List<long>();
            var driven = new List<long>();
            var forcing = new List<long>();
            // A one-slot buffer for FrameTimingManager, reused each frame.
            var timings = new FrameTiming[1];
            var belt = new List<string>();
            // Installed only now, after the wait, so the step arrays below are sized to the marks.
            // flightTicks holds the totals at the flight's start and at holds them at the previous
            // frame.
            FrameParts.Install();
            var at = new long[FrameParts.Ticks.Length];
            var flightTicks = new long[FrameParts.Ticks.Length];
            // The panels found now are the ones that are hidden, logged and shown again; panels
            // made during the flight are not included.
            var panels = FindObjectsByType<UIDocument>(FindObjectsSortMode.None);
            // With VELLEVAN_HUD=off the screen's own panels are hidden through the
            // flight, so a run without them can be set beside one with them; with
            // VELLEVAN_UI_LOG=1 the panels' changes in the flight's first seconds
            // are written down.
            var screen = Environment.GetEnvironmentVariable("VELLEVAN_HUD") == "off";
            var gonePanels = Environment.GetEnvironmentVariable("VELLEVAN_UI_LOG") == "1";
            if (screen)
            {
                foreach (var panel in panels)
                {
                    if (panel && panel.rootVisualElement != null)
                    {
                        panel.rootVisualElement.style.display = DisplayStyle.None;
                    }
                }
            }
            var sighted = new Dictionary<string, string>();
            var uiNow = new Dictionary<string, string>();
            var changed = new List<string>();
            var longParts = new long[FrameParts.Ticks.Length];
            var drawAt = 0L;
            var drawBefore = 0L;
            var drawCamera = 0L;
            // Three running totals share drawAt. The context's start sets it; each camera's start
            // adds the gap since the last stamp to drawBefore; each camera's end adds its render
            // time to drawCamera. With several cameras, each adds to both totals.
            Action<ScriptableRenderContext, List<Camera>> camerasBegan = (ctx, cams) => drawAt = Stopwatch.GetTimestamp();
            Action<ScriptableRenderContext, Camera> beforeCamera = (ctx, cam) =>
            {
                var now = Stopwatch.GetTimestamp();
                drawBefore += now - drawAt;
                drawAt = now;
            };
            Action<ScriptableRenderContext, Camera> camera = (ctx, cam) =>
            {
                var now = Stopwatch.GetTimestamp();
                drawCamera += now - drawAt;
                drawAt = now;
            };
            Action<ScriptableRenderContext, List<Camera>> camerasEnded = (ctx, cams) =>
            {
                camerasEndedAt = Stopwatch.GetTimestamp();
            };
            // The end of the cameras' rendering stamps camerasEndedAt, which OnGUI uses to time
            // the gap until the label.
            RenderPipelineManager.endContextRendering += camerasEnded;
            var toLabelWas = 0L;
            var labelWas = 0L;
            RenderPipelineManager.beginContextRendering += camerasBegan;
            RenderPipelineManager.beginCameraRendering += beforeCamera;
            RenderPipelineManager.endCameraRendering += camera;

            // The *Was and *At values are the previous frame's readings. Each frame subtracts them
            // from the new readings to get that frame's share, then replaces them. The long*
            // values add those shares up over slow frames only.
            var beforeWas = 0L;
            var cameraWas = 0L;
            var newWas = 0d;
            var goneWas = 0d;
            var dropWas = 0d;
            var longMs = 0d;
            double longArea = 0d, longSight = 0d, longCubes = 0d, longFar = 0d, longRest = 0d;
            double longNew = 0d, longGone = 0d, longDrop = 0d, longBefore = 0d, longCamera = 0d;
            // madeBefore and litBefore, and the Ms pair below, keep the flight's starting readings
            // for the whole-flight totals. madeAt and litAt move forward frame by frame.
            var madeAt = World.ColumnsMadeCount;
            var litAt = SkyLight.Worked;
            var madeLong = 0L;
            var litLong = 0L;
            var madeBefore = madeAt;
            var litBefore = litAt;
            var madeMsAt = World.ColumnsMadeMs;
            var litMsAt = SkyLight.WorkedMs;
            var madeMsLong = 0d;
            var litMsLong = 0d;
            var madeMsBefore = madeMsAt;
            var litMsBefore = litMsAt;
            var longFrames = 0;
            // The scene origin's position at the previous frame; a change counts as a move of the
            // origin.
            var westAt = SceneOrigin.X;
            var southAt = SceneOrigin.Z;
            var moves = 0;

            // The parts of the cubes' own time, and of the batches', by their place.
            void CubesParts(double[] into)
            {
                // Fills the eight slots in a fixed order that the report reads by index: 0 light,
                // 1 urgent cubes, 2 redraws, 3 the gate, 4 to 6 the batches' before, collecting
                // and after, 7 sorting.
                var wv = game.worldView;
                into[0] = wv.CubesLightMs;
                into[1] = wv.CubesUrgentMs;
                into[2] = wv.CubesRedrawMs;
                into[3] = wv.CubesGateMs;
                into[4] = wv.BatchBeforeMs;
                into[5] = wv.BatchCollectMs;
                into[6] = wv.BatchAfterMs;
                into[7] = wv.SortMs;
            }

            var partsWas = new double[8];
            var partsLong = new double[8];
            var partsNow = new double[8];
            CubesParts(partsWas);
            // ColumnsLetGo is a running count, so one frame's figure is its rise since the
            // previous frame.
            var letGoAt = game.worldView.ColumnsLetGo;
            var letGoBest = 0;
            // Times the gaps between the coroutine's resumptions; frameMs comes from these rather
            // than from Time.
            var watch = Stopwatch.StartNew();
            var view = game.worldView;
            var previous = 0d;
            var areaWas = view.PartAreaMs;
            var sightWas = view.PartSightMs;
            var cubesWas = view.PartCubesMs;
            var farWas = view.PartFarMs;
            var restWas = view.PartRestMs;
            var garbageWas = GC.CollectionCount(0);
            var garbageCleaned = 0;
            var over50 = 0;
            var over50Cleaned = 0;
            var outsideHidden = 0;
            var skyHidden = 0;
            var mostWaiting = 0;
            var waitedForNothing = 0;
            // The shortest far-view distance seen while nothing was waiting; it stays at
            // float.MaxValue if that never happened, and the report then leaves it out.
            var drawnFrom = float.MaxValue;
            // The VELLEVAN_GC variable chooses the collector's mode for the flight. Any value
            // other than "off" or "slices" leaves Unity's own mode, and the mode is set back to
            // Enabled after the flight either way.
            var garbage = Environment.GetEnvironmentVariable("VELLEVAN_GC") ?? "";
            if (garbage == "off")
            {
                // No collection at all during the flight.
                GarbageCollector.GCMode = GarbageCollector.Mode.Disabled;
            }
            else if (garbage == "slices")
            {
                // In Manual mode the collector does not run by itself, and the loop gives it a 2
                // ms slice each frame.
                GarbageCollector.GCMode = GarbageCollector.Mode.Manual;
            }
            var memoryBefore = Profiler.GetMonoUsedSizeLong();
            doing = "flying";
            // The flight's starting step totals, against which the average frame's Unity steps are
            // worked out at the end.
            Array.Copy(FrameParts.Ticks, flightTicks, flightTicks.Length);
            var areaBegan = game.worldView.PartAreaMs;
            var sightBegan = game.worldView.PartSightMs;
            var cubesBegan = game.worldView.PartCubesMs;
            var farBegan = game.worldView.PartFarMs;
            var restBegan = game.worldView.PartRestMs;
            var began_at = Time.realtimeSinceStartup;
            flightBegan = began_at;
            var frame = 0;

            while (true)
            {
                // distance is the fraction of the flight's length in seconds that has gone by. It
                // is measured in real time, so slow frames skip ahead along the path instead of
                // slowing the flight.
                var s = Time.realtimeSinceStartup - began_at;
                var distance = s / this.seconds;
                if (distance >= 1)
                {
                    break;
                }
                // The pose is set before the yield, so the frame that follows is drawn from it;
                // the readings taken after the yield describe that frame.
                if (route != null)
                {
                    player.HeldAt = route.At(s, speed, out number);
                    stretchShown = route.Stretch(number);
                }
                else
                {
                    player.HeldAt = PoseOn(path, distance);
                }
                yield return null;

                // Frames 1 and 2 update the baselines but are not counted, so a first frame's
                // difference against readings taken before the flight does not count as flight
                // time.
                frame++;
                // For the flight's first 4 s, each frame takes a snapshot of every element's
                // visibility, text and size, and compares it with the previous frame's snapshot.
                if (gonePanels && Time.realtimeSinceStartup - began_at < 4f)
                {
                    uiNow.Clear();
                    foreach (var panel in panels)
                    {
                        if (!panel || panel.rootVisualElement == null)
                        {
                            continue;
                        }
                        var count = 0;
                        // count numbers the elements in the order Query visits them, so unnamed
                        // elements can still be told apart.
                        panel.rootVisualElement.Query<VisualElement>().ForEach(e =>
                        {
                            count++;
                            var visible = true;
                            // An element counts as visible only if it and all its ancestors are
                            // neither display none nor hidden.
                            for (var up = e; up != null && visible; up = up.hierarchy.parent)
                            {
                                visible = up.resolvedStyle.display != DisplayStyle.None
                                    && up.resolvedStyle.visibility != Visibility.Hidden;
                            }
                            var text = (e as TextElement)?.text ?? "";
                            if (text.Length > 48)
                            {
                                text = text.Substring(0, 48) + "...";
                            }
                            // A named element is keyed by its name. An unnamed one is keyed by its
                            // type and position, such as "Label#12", which only lines up between
                            // frames while the order of elements holds.
                            var key = panel.name + "/" + (string.IsNullOrEmpty(e.name) ? e.GetType().Name + "#" + count : e.name);
                            uiNow[key] = (visible ? "shown" : "hidden")
                                + (text.Length > 0 ? " \"" + text + "\"" : "")
                                + (visible ? string.Format(" {0:0}x{1:0} opacity {2:0.0}",
                                    e.worldBound.width, e.worldBound.height, e.resolvedStyle.opacity) : "");
                        });
                    }
                    // The first snapshot only sets the baseline. After that, new keys and changed
                    // values are logged, up to 60 entries. Keys that disappear are not logged.
                    if (sighted.Count > 0)
                    {
                        foreach (var pair in uiNow)
                        {
                            string before;
                            if ((!sighted.TryGetValue(pair.Key, out before) || before != pair.Value) && changed.Count < 60)
                            {
                                changed.Add((Time.realtimeSinceStartup - began_at).ToString("0.00", CultureInfo.InvariantCulture)
                                    + " s " + pair.Key + ": " + (before ?? "new") + " -> " + pair.Value);
                            }
                        }
                    }
                    sighted.Clear();
                    foreach (var pair in uiNow)
                    {
                        sighted[pair.Key] = pair.Value;
                    }
                }
                if (garbage == "slices")
                {
                    // The argument is in nanoseconds, so each frame gives the collector up to 2
                    // ms.
                    GarbageCollector.CollectIncremental(2000000);
                }

                // The real time between this resumption and the last one, used to pick out slow
                // frames and over-50 ms frames.
                var nowMs = watch.Elapsed.TotalMilliseconds;
                var frameMs = nowMs - previous;
                var area = view.PartAreaMs;
                var sight = view.PartSightMs;
                var cubes = view.PartCubesMs;
                var farPart = view.PartFarMs;
                var rest = view.PartRestMs;
                var cleaned = GC.CollectionCount(0);
                var areaNew = view.AreaNewMs;
                var areaGone = view.AreaFarMs;
                var areaDrop = view.AreaDropMs;
                var made = World.ColumnsMadeCount;
                var lit = SkyLight.Worked;
                var madeMs = World.ColumnsMadeMs;
                var litMs = SkyLight.WorkedMs;
                // A move in the first two frames is not counted, because the baseline was taken
                // before the flight began.
                var moved = SceneOrigin.X != westAt || SceneOrigin.Z != southAt;
                if (moved && frame >= 3)
                {
                    moves++;
                }
                // The columns let go in this one frame. letGoBest keeps the largest such figure
                // for the report.
                var letGo = view.ColumnsLetGo - letGoAt;
                if (frame >= 3)
                {
                    letGoBest = Mathf.Max(letGoBest, letGo);
                }
                var toMs = 1000.0 / Stopwatch.Frequency;
                // A frame longer than SteadyMs, about 16.7 ms, adds its share of every counter to
                // the slow-frame totals, so the report can say where time went only in the frames
                // that missed 60 a second.
                if (frame >= 3 && frameMs > SteadyMs)
                {
                    longFrames++;
                    longMs += frameMs;
                    longArea += area - areaWas;
                    longSight += sight - sightWas;
                    longCubes += cubes - cubesWas;
                    longFar += farPart - farWas;
                    longRest += rest - restWas;
                    longNew += areaNew - newWas;
                    longGone += areaGone - goneWas;
                    longDrop += areaDrop - dropWas;
                    madeLong += made - madeAt;
                    madeMsLong += madeMs - madeMsAt;
                    litLong += lit - litAt;
                    litMsLong += litMs - litMsAt;
                    longBefore += (drawBefore - beforeWas) * toMs;
                    longCamera += (drawCamera - cameraWas) * toMs;
                    for (var i = 0; i < longParts.Length; i++)
                    {
                        longParts[i] += FrameParts.Ticks[i] - at[i];
                    }
                    CubesParts(partsNow);
                    for (var k = 0; k < 8; k++)
                    {
                        partsLong[k] += partsNow[k] - partsWas[k];
                    }
                }
                // partsWas is refreshed every frame, whether or not the frame was slow, so the
                // next frame's difference covers only that frame.
                CubesParts(partsWas);
                // A collection counts for a slow frame when the gen-0 collection count rose during
                // it. Collections in the first two frames are left out.
                if (frame >= 3)
                {
                    garbageCleaned += cleaned - garbageWas;
                    if (frameMs > 50)
                    {
                        over50++;
                        if (cleaned != garbageWas)
                        {
                            over50Cleaned++;
                        }
                        // Only the first 16 frames over 50 ms are written out in full, or 40 on a
                        // route, with their stretch named. over50 still counts every such frame.
                        if (belt.Count < (route != null ? 40 : 16))
                        {
                            belt.Add((Time.realtimeSinceStartup - began_at).ToString("0.0", CultureInfo.InvariantCulture) + " s"
                                + (route != null ? " (" + route.Stretch(number) + ")" : "")
                                + ": " + Whole(frameMs) + " ms (columns " + Whole(area - areaWas)
                                + ", sight " + Whole(sight - sightWas) + ", cubes " + Whole(cubes - cubesWas)
                                + ", far view " + Whole(farPart - farWas) + ", plants " + Whole(rest - restWas)
                                + (cleaned != garbageWas ? ", memory cleaned" : "") + "; "
                                + string.Format("columns made {0} in {1} ms, the sky's light of {2} columns worked out in {3} ms; Unity's steps: {4}; ",
                                    made - madeAt, Whole(madeMs - madeMsAt), lit - litAt, Whole(litMs - litMsAt), FrameParts.Longest(at, 4))
                                + "of the drawing: before the camera " + Whole((drawBefore - beforeWas) * toMs)
                                + ", the camera " + Whole((drawCamera - cameraWas) * toMs)
                                + ", from the cameras' end to the test's label " + Whole((toLabelTicks - toLabelWas) * toMs)
                                + ", the label " + Whole((labelTicks - labelWas) * toMs)
                                + (moved ? "; THE SCENE'S ORIGIN MOVED" : "")
                                + (letGo > 0 ? string.Format("; {0} columns let go", letGo) : "")
                                + ")");
                        }
                    }
                }
                // The baselines move to this frame's readings. This happens before the skip of
                // frames 1 and 2, so those frames still set them.
                previous = nowMs;
                areaWas = area;
                sightWas = sight;
                cubesWas = cubes;
                farWas = farPart;
                restWas = rest;
                garbageWas = cleaned;
                Array.Copy(FrameParts.Ticks, at, at.Length);
                newWas = areaNew;
                goneWas = areaGone;
                dropWas = areaDrop;
                beforeWas = drawBefore;
                cameraWas = drawCamera;
                madeAt = made;
                madeMsAt = madeMs;
                litAt = lit;
                litMsAt = litMs;
                westAt = SceneOrigin.X;
                southAt = SceneOrigin.Z;
                letGoAt = view.ColumnsLetGo;
                toLabelWas = toLabelTicks;
                labelWas = labelTicks;
                if (frame < 3)
                {
                    continue;
                }

                // The frame list uses Unity's unscaled delta time, not frameMs, so its percentiles
                // can differ slightly from the slow-frame counts.
                frames.Add(Time.unscaledDeltaTime * 1000f);
                if (!view.OutsideInSight)
                {
                    outsideHidden++;
                }
                if (!view.SkyLightInSight)
                {
                    skyHidden++;
                }
                if (route != null)
                {
                    // A new Flown begins whenever the stretch number changes. Because numbers only
                    // rise along a route, each stretch is flown once. The previous one is closed
                    // with End.
                    if (stretch == null || stretch.Stretch != number)
                    {
                        stretch?.End(view);
                        // Area and the other world-view parts start as the current readings here,
                        // and End turns them into the stretch's own totals.
                        stretch = new Flown
                        {
                            Stretch = number,
                            PartsAt = (long[])FrameParts.Ticks.Clone(),
                            Area = view.PartAreaMs,
                            Sight = view.PartSightMs,
                            Cubes = view.PartCubesMs,
                            Light = view.CubesLightMs,
                            Far = view.PartFarMs,
                            Rest = view.PartRestMs,
                        };
                        stretches.Add(stretch);
                    }
                    stretch.Frames.Add(Time.unscaledDeltaTime * 1000f);
                    if (!view.OutsideInSight)
                    {
                        stretch.Shut++;
                    }
                    if (!view.SkyLightInSight)
                    {
                        stretch.Dark++;
                    }
                    // Effects are sampled every tenth frame, so a short peak between samples can
                    // go unrecorded.
                    if (effectsKeeper && frame % 10 == 0)
                    {
                        stretch.MostAlive = Mathf.Max(stretch.MostAlive, effectsKeeper.AliveCount);
                        stretch.MostPieces = Mathf.Max(stretch.MostPieces, effectsKeeper.Particles);
                    }
                }
                // Timings are captured each frame. A zero GPU time means the platform gave none,
                // and the report then says so.
                FrameTimingManager.CaptureFrameTimings();
                if (FrameTimingManager.GetLatestTimings(1, timings) > 0 && timings[0].gpuFrameTime > 0)
                {
                    cards.Add((float)timings[0].gpuFrameTime);
                }
                if (rendering.Valid && rendering.LastValue > 0)
                {
                    inBatches.Add(rendering.LastValue);
                }
                if (drawn.Valid && drawn.LastValue > 0)
                {
                    driven.Add(drawn.LastValue);
                }
                if (batched.Valid && batched.LastValue > 0)
                {
                    forcing.Add(batched.LastValue);
                }
                // The largest number of waiting cubes seen in any counted frame of the flight.
                mostWaiting = Mathf.Max(mostWaiting, game.worldView.Waiting);
                // The checks below, which can be costly, run only on every 60th frame.
                if (frame % 60 != 0)
                {
                    continue;
                }
                waitedForNothing = Mathf.Max(waitedForNothing, game.worldView.WaitedForNothing());
                // The far view's distance counts only while nothing is waiting and it has a finite
                // value.
                if (game.worldView.Waiting != 0 || !(game.worldView.NotDrawnFrom < float.MaxValue))
                {
                    continue;
                }
                drawnFrom = Mathf.Min(drawnFrom, game.worldView.NotDrawnFrom);
            }

            // Recorders and callbacks are let go before the report is built. The lambdas would
            // otherwise go on writing these locals every frame.
            rendering.Dispose();
            drawn.Dispose();
            batched.Dispose();
            RenderPipelineManager.beginContextRendering -= camerasBegan;
            RenderPipelineManager.endContextRendering -= camerasEnded;
            RenderPipelineManager.beginCameraRendering -= beforeCamera;
            RenderPipelineManager.endCameraRendering -= camera;
            var after = Profiler.GetMonoUsedSizeLong();
            var heap = Profiler.GetMonoHeapSizeLong();
            // The collector is put back in its normal mode whatever VELLEVAN_GC chose.
            GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;
            var mesh = Meshes(game.worldView.transform);
            var farGround = game.worldView.FarGround;
            var said = new StringBuilder();
            var inv = CultureInfo.InvariantCulture;

            // Divides a whole-flight total by the number of counted frames, at least 1, giving
            // milliseconds per frame.
            string MsOf(double ms) => (ms / Mathf.Max(1, frames.Count)).ToString("0.00", inv);
            string One(double v) => v.ToString("0.0", inv);

            // Each report line is a key, a tab and its values. The lines are gathered here and
            // written by a single Say, so a run that dies while they are built leaves only the
            // first line.
            said.Append("level\t" + client.ModId + "\n");
            said.Append(string.Format("world\t{0} x {1} x {2}\n", world.SizeX, world.SizeY, world.SizeZ));
            said.Append(string.Format("screen\t{0} x {1}, drawn at {2}\n",
                Screen.width, Screen.height, GraphicsSetup.Drawn));
            said.Append(string.Format("view distance\t{0}\n", Settings.ViewDistance));
            // The graphics items this run had in it, so the numbers are read
            // with the shape they were made with.
            var itemsOn = new List<string>();
            // Records which of these named graphics items were on for this run.
            foreach (var item in new[] { "g1", "g2", "g4", "g5", "g6", "g7" })
            {
                if (GraphicsItems.On(item))
                {
                    itemsOn.Add(item);
                }
            }
            said.Append("graphics items in\t" + (itemsOn.Count > 0 ? string.Join(", ", itemsOn) : "none") + "\n");
            said.Append(string.Format("graphics\t{0} ({1}), {2} x {3}\n",
                SystemInfo.graphicsDeviceName, SystemInfo.graphicsDeviceType,
                SystemInfo.processorType, SystemInfo.processorCount));
            // A made path gives its length, time, speed, height above the ground and pitch. A
            // route gives its name, points, length, speed, stays and total time. Both give how
            // long the wait was and when the blocks alone were ready.
            said.Append(route == null
                ? string.Format("path\t{0} blocks in {1} s at {2} blocks a second, {3} over the ground, {4} degrees down; " +
                                "waited {5} s for the world first (its blocks alone after {6} s){7}\n",
                      path.Length.ToString("0", inv), seconds.ToString("0", inv), speed.ToString("0.#", inv),
                      Clearance, Down, waited.ToString("0.0", inv), whenClear.ToString("0.0", inv), waitedFor)
                : string.Format("path\tthe route {0}: {1} points, {2} blocks at {3} blocks a second and {4} s of stays, " +
                                "{5} s in all; waited {6} s for the world first (its blocks alone after {7} s){8}\n",
                      route.Name, route.Points.Count, route.Length.ToString("0", inv), speed.ToString("0.#", inv),
                      route.Stayed.ToString("0", inv), seconds.ToString("0", inv),
                      waited.ToString("0.0", inv), whenClear.ToString("0.0", inv), waitedFor));
            said.Append(string.Format("frames\t{0} ({1} a second)\n", frames.Count, (frames.Count / seconds).ToString("0.0", inv)));
            // Pick sorts frames in place; the counts below do not depend on the order.
            said.Append("frame ms\tmedian " + Pick(frames, 50) + ", 95th " + Pick(frames, 95) +
                        ", 99th " + Pick(frames, 99) + ", worst " + Pick(frames, 100) + "\n");
            // Frames slower than 60 and slower than 30 a second. For example, 12 slow frames out
            // of 3000 prints as 0.40%.
            var steady60 = 0;
            var steady30 = 0;
            foreach (var ms in frames)
            {
                if (ms > SteadyMs)
                {
                    steady60++;
                }
                if (ms > 1000.0 / 30)
                {
                    steady30++;
                }
            }
            said.Append(string.Format("steady\t{0} of {1} frames longer than 16.7 ms ({2}%), {3} longer than 33.3 ms\n",
                steady60, frames.Count, (frames.Count > 0 ? 100.0 * steady60 / frames.Count : 0).ToString("0.00", inv), steady30));
            // The average frame's Unity steps, from the flight's starting totals, with up to eight
            // steps from 0.05 ms. It is followed by the world view's parts per frame since the
            // flight began.
            said.Append("an average frame\t" + FrameParts.Longest(flightTicks, 8, null, Mathf.Max(1, frames.Count))
                        + " (Unity's steps, milliseconds a frame); of the scripts' LateUpdate the world's view: columns "
                        + MsOf(view.PartAreaMs - areaBegan) + ", sight " + MsOf(view.PartSightMs - sightBegan)
                        + ", cubes " + MsOf(view.PartCubesMs - cubesBegan) + ", far view " + MsOf(view.PartFarMs - farBegan)
                        + ", plants and leaves " + MsOf(view.PartRestMs - restBegan) + "\n");
            // Each of these lines gives the median and worst of what was collected, or says the
            // figure was not available.
            said.Append(cards.Count > 0
                ? string.Format("graphics card ms\tmedian {0}, 95th {1}, worst {2} ({3} frames timed)\n",
                    Pick(cards, 50), Pick(cards, 95), Pick(cards, 100), cards.Count)
                : "graphics card ms\tnot given by this platform\n");
            said.Append(inBatches.Count > 0
                ? string.Format("triangles\tmedian {0:N0}, most {1:N0}\n", PickL(inBatches, 50), PickL(inBatches, 100))
                : "triangles\tnot counted in this build\n");
            said.Append(driven.Count > 0
                ? string.Format("draw calls\tmedian {0:N0}, most {1:N0}; batches median {2:N0}\n",
                    PickL(driven, 50), PickL(driven, 100), PickL(forcing, 50))
                : "draw calls\tnot counted in this build\n");
            // Mesh memory from Meshes in binary megabytes: 35,000 bytes prints as 0.0, and
            // 5,242,880 bytes as 5.0.
            said.Append(string.Format("meshes\t{0:N0} at the flight's end, holding {1} MB\n", mesh.count, (mesh.bytes / 1048576.0).ToString("0.0", inv)));
            said.Append(string.Format("far view\t{0:N0} triangles of far ground, {1:N0} far trees at the end ({2:N0} drawn for the last frame); ",
                    farGround?.Triangles ?? 0, farGround?.Trees?.Shown ?? 0, farGround?.Trees?.DrawnLast ?? 0)
                + "a ring made in " + (farGround?.LastMadeMs ?? 0d).ToString("0", inv)
                + " ms, its light in " + (farGround?.LastLightMs ?? 0d).ToString("0", inv)
                + " ms, the hills' shadows in " + (farGround?.LastShadeMs ?? 0d).ToString("0", inv) + " ms\n");
            said.Append(string.Format("cubes waiting\t{0:N0} at most during the flight\n", mostWaiting));
            // One more look at the end, so the figure includes the final state as well as the
            // every-60-frames samples.
            waitedForNothing = Mathf.Max(waitedForNothing, game.worldView.WaitedForNothing());
            said.Append(string.Format("stand-ins over the blocks\t{0:N0} columns at most that the far view waited for with no cube of theirs waiting " +
                                      "(looked at each 60 frames and at the end; always none)", waitedForNothing)
                + (drawnFrom < float.MaxValue
                    ? "; with nothing waiting the far view was drawn from " + drawnFrom.ToString("0", inv) + " blocks\n"
                    : "\n"));
            said.Append(view.SightOn
                ? string.Format("sight\t{0:N0} walks, the longest {1} ms; the last through {2} layers in {3:N0} steps, reaching {4:N0} cubes; ",
                      view.SightWalks, One(view.LongestWalkMs), view.WalkLayers, view.WalkSteps, view.Seen)
                  + string.Format("{0:N0} cubes waiting unseen, {1:N0} drawn ones hidden; in all {2} ms on {3:N0} columns' links (longest {4}), ",
                      view.Unseen, view.HiddenForSight, One(view.SightLinksMs), view.SightColumnsLinked, One(view.LongestLinksMs))
                  + One(view.SightStepsMs) + " ms walking (longest " + One(view.LongestStepsMs) + "), "
                  + One(view.SightUnseenMs) + " ms on the unseen (longest " + One(view.LongestUnseenMs) + "), "
                  + One(view.SightShownMs) + " ms showing and hiding (longest " + One(view.LongestShownMs) + ")\n"
                : "sight\toff\n");
            said.Append(WorldView.MeshThreads
                ? string.Format("mesh threads\t{0:N0} cubes collected in {1:N0} batches; {2} ms before (columns and lamps {3}, " +
                                "nothing to draw {4}, sky's light {5}), {6} ms collecting ({7} ms of threads' time), {8} ms after (meshes)\n",
                    view.BatchCubes, view.Batches, One(view.BatchBeforeMs), One(view.BatchRoundMs), One(view.BatchPrepareMs),
                    One(view.BatchSkyMs), One(view.BatchCollectMs), One(WorldView.BatchThreadsMs), One(view.BatchAfterMs))
                : "mesh threads\toff\n");
            said.Append(string.Format("queue\t{0}; put in order {1:N0} times in {2} ms\n",
                WorldView.QueueByPieces ? "only cubes that hold something" : "every cube to the world's top",
                view.Sorts, One(view.SortMs)));
            said.Append(string.Format("ground worked out ahead\t{0:N0} columns in {1} ms of other threads' time ({2} ms a column), at most 32 asked at once\n",
                WorldView.PrepareCount, One(WorldView.PrepareMs),
                One(WorldView.PrepareCount > 0 ? WorldView.PrepareMs / WorldView.PrepareCount : 0d)));
            said.Append("frames over 50 ms\t" + (belt.Count == 0
                ? "none"
                : string.Format("{0}, {1} of them with the memory cleaned: ", over50, over50Cleaned) + string.Join(", ", belt)) + "\n");
            said.Append(string.Format("frames over 16.7 ms\t{0} of {1}, {2} ms in all; in them the world's view: columns {3} ",
                    longFrames, frames.Count, Whole(longMs), Whole(longArea))
                + "(come into reach " + Whole(longNew) + ", gone out of it " + Whole(longGone)
                + ", the world's dropping " + Whole(longDrop) + "), sight " + Whole(longSight)
                + ", cubes " + Whole(longCubes) + " (the light worked out " + Whole(partsLong[0])
                + ", a changed block's cubes " + Whole(partsLong[1]) + ", cubes again for their light " + Whole(partsLong[2])
                + ", the gate's columns " + Whole(partsLong[3]) + ", the order " + Whole(partsLong[7])
                + ", batches: before " + Whole(partsLong[4]) + ", collecting " + Whole(partsLong[5])
                + ", after " + Whole(partsLong[6]) + "), "
                + string.Format("far view {0}, plants {1}; columns made {2} in {3} ms, the sky's light of {4} columns worked out in {5} ms; ",
                    Whole(longFar), Whole(longRest), madeLong, Whole(madeMsLong), litLong, Whole(litMsLong))
                + "Unity's steps: " + FrameParts.Longest(new long[longParts.Length], 6, longParts, 1)
                + "; of the drawing: before the camera " + Whole(longBefore) + ", the camera " + Whole(longCamera) + "\n");
            // The last stretch is closed here, since no change of number came after it. Then each
            // stretch gets one line with its own frames, effects, columns and per-frame parts.
            if (route != null)
            {
                stretch?.End(view);
                foreach (var span in stretches)
                {
                    int steady = 0, long_ = 0;
                    double spent = 0;
                    foreach (var ms in span.Frames)
                    {
                        spent += ms;
                        if (ms > SteadyMs)
                        {
                            steady++;
                        }
                        if (ms > 1000.0 / 30)
                        {
                            long_++;
                        }
                    }
                    // At least 1, so a stretch with no frames divides by 1 instead of 0.
                    var n = Mathf.Max(1, span.Frames.Count);
                    string PerFrame(double ms) => (ms / n).ToString("0.00", inv);
                    said.Append(string.Format("stretch\t{0}: {1} s, {2} frames, median {3}, 99th {4}, worst {5} ms; ",
                        route.Stretch(span.Stretch), (spent / 1000).ToString("0.0", inv), span.Frames.Count,
                        Pick(span.Frames, 50), Pick(span.Frames, 99), Pick(span.Frames, 100)));
                    said.Append(string.Format("{0} longer than 16.7 ms, {1} longer than 33.3 ms; " +
                                              "effects alive {2} at most ({3} pieces), {4} light sources at its end; ",
                        steady, long_, span.MostAlive, span.MostPieces, span.Sources));
                    said.Append(string.Format("columns made {0} in {1} ms, the sky's light of {2} columns worked out in {3} ms; ",
                        span.Made, span.MadeMs.ToString("0", inv), span.Sky, span.SkyMs.ToString("0", inv)));
                    said.Append(string.Format("the outside out of sight in {0} frames, the sun out in {1}; ", span.Shut, span.Dark));
                    said.Append(string.Format("a frame's world view: columns {0}, sight {1}, cubes {2} (the light {3}), " +
                                              "far view {4}, plants {5}; ",
                        PerFrame(span.Area), PerFrame(span.Sight), PerFrame(span.Cubes), PerFrame(span.Light),
                        PerFrame(span.Far), PerFrame(span.Rest)));
                    // Compares the stretch's start and end snapshots of the step totals and
                    // divides by its frames, listing up to five steps.
                    said.Append("Unity's steps a frame: " + FrameParts.Longest(span.PartsAt, 5, span.PartsEnd, n) + "\n");
                }
            }
            // Panels hidden for the flight are shown again, set to Flex, after their line in the
            // report.
            if (screen)
            {
                said.Append("screen\tits own panels not drawn in the flight (VELLEVAN_HUD=off)\n");
                foreach (var panel in panels)
                {
                    if (panel && panel.rootVisualElement != null)
                    {
                        panel.rootVisualElement.style.display = DisplayStyle.Flex;
                    }
                }
            }
            if (gonePanels)
            {
                said.Append("screen's changes\t" + (changed.Count == 0
                    ? "none in the flight's first 4 s"
                    : string.Join(" | ", changed)) + "\n");
            }
            said.Append(string.Format("scene's origin\tmoved {0} times in the flight (at {1}, {2} at its end); at most {3:N0} columns let go in one frame",
                moves, SceneOrigin.X, SceneOrigin.Z, letGoBest) + "\n");
            said.Append(string.Format("outside\tout of sight in {0:N0} of {1:N0} frames (the far view hidden, nothing falling from the sky), " +
                                      "the sun out in {2:N0} (no sky in sight, outside stops)\n",
                outsideHidden, frames.Count, skyHidden));
            said.Append(string.Format("columns made and lit\tin the flight {0:N0} columns made in {1} ms, ",
                World.ColumnsMadeCount - madeBefore, (World.ColumnsMadeMs - madeMsBefore).ToString("0", inv)));
            said.Append(string.Format("the sky's light of {0:N0} columns worked out in {1} ms (wherever they were asked)\n",
                SkyLight.Worked - litBefore, (SkyLight.WorkedMs - litMsBefore).ToString("0", inv)));
            said.Append(string.Format("columns' turn\tin the whole flight {0} ms: {1:N0} columns come into reach in {2} ms, ",
                One(game.worldView.PartAreaMs), game.worldView.AreaNewColumns,
                One(game.worldView.AreaNewMs)));
            said.Append(string.Format("{0:N0} gone out of it in {1} ms, the world's dropping {2} ms " +
                                      "(these since the level began)\n",
                game.worldView.ColumnsLetGo, One(game.worldView.AreaFarMs), One(game.worldView.AreaDropMs)));
            said.Append("memory\t" + (garbage == "off" ? "not cleaned during the flight (VELLEVAN_GC=off)"
                        : garbage == "slices" ? "cleaned by hand, 2 ms a frame (VELLEVAN_GC=slices)" : "cleaned as Unity sees fit")
                        + "; " + string.Format("cleaned {0:N0} times in the flight; {1} MB in use at its start, {2} MB at its end, {3} MB kept\n",
                garbageCleaned, (memoryBefore / 1048576.0).ToString("0", inv), (after / 1048576.0).ToString("0", inv), (heap / 1048576.0).ToString("0", inv)));
            said.Append(string.Format("pictures\tthe smaller copies of {0} layers made in {1} ms as the level was joined\n",
                LevelArt.SmallerCopiesOf, LevelArt.SmallerCopiesMs.ToString("0", inv)));
            said.Append(string.Format("leaves\t{0:N0} cubes with leaves, {1:N0} drawing their crowns' insides at the end\n",
                game.worldView.LeafChunks, game.worldView.LeafInsidesShown));
            // The trailing newline is trimmed because Say adds one.
            Say(said.ToString().TrimEnd('\n'));
            // A null failure writes "done" after the report and quits outside the editor.
            Finish(null);
        }

        /// <summary>One stretch of a route's flight, counted on its own.</summary>
        sealed class Flown
        {
            public int Stretch;
            public readonly List<float> Frames = new List<float>();
            public long[] PartsAt, PartsEnd;
            /// <summary>
            /// These start as the running counts at the moment the stretch begins. End replaces
            /// each with its rise since then.
            /// </summary>
            public long Made = World.ColumnsMadeCount;
            public long Sky = SkyLight.Worked;
            public double MadeMs = World.ColumnsMadeMs;
            public double SkyMs = SkyLight.WorkedMs;
            public double Area, Sight, Cubes, Light, Far, Rest;
            public int MostAlive, MostPieces, Sources, Shut, Dark;

            /// <summary>
            /// Turns every start value into the stretch's own total by subtracting it from the
            /// current reading. It must be called exactly once; a second call would subtract again.
            /// It also keeps the step totals at the end and the current number of light sources.
            /// </summary>
            public void End(WorldView wv)
            {
                Area = wv.PartAreaMs - Area;
                Sight = wv.PartSightMs - Sight;
                Cubes = wv.PartCubesMs - Cubes;
                Light = wv.CubesLightMs - Light;
                Far = wv.PartFarMs - Far;
                Rest = wv.PartRestMs - Rest;
                Made = World.ColumnsMadeCount - Made;
                MadeMs = World.ColumnsMadeMs - MadeMs;
                Sky = SkyLight.Worked - Sky;
                SkyMs = SkyLight.WorkedMs - SkyMs;
                PartsEnd = (long[])FrameParts.Ticks.Clone();
                Sources = wv.Light != null ? wv.Light.Sources : 0;
            }
        }
    }
}
