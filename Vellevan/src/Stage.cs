using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;
using Vellevan.Scripting;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Vellevan
{
    /// <summary>
    /// The level's client script, hosted on this side. It runs <c>clientScript</c> from the level
    /// the host sent over. It plays the sounds and effects the script asks for, and the server
    /// script's sounds the host reports. It can only see what the client knows of the world, so
    /// it reads the world and does not change it.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public sealed class Stage : MonoBehaviour, IStage
    {
        public const int MostLoops = 16;
        public const int MostOnce = 16;
        public const float MistakeSeconds = 8f;

        Game game;
        GameClient client;
        Sounds sounds;
        EffectsView effects;
        LuaClient script;
        string makerLevel;            // the level being made, or null
        string shownMistake;          // what is on screen, and when to take it down
        float shownUntil;
        GUIStyle mistakeStyle;
        long costStarted;
        public LuaClient Script => script;

        /// <summary>
        /// How long the script has spent all along, and over how many frames.
        /// </summary>
        public double CostMs { get; private set; }
        public int CostFrames { get; private set; }

        /// <summary>How many sounds are playing right now, looped and once.</summary>
        public int LoopsPlaying { get; private set; }
        public int OncePlaying { get; private set; }

        /// <summary>The source a sound is playing through, or null.</summary>
        public AudioSource SourceOf(int handle)
        {
            return voices.TryGetValue(handle, out var v) ? v.Source : null;
        }

        /// <summary>The handles playing a sound under this name.</summary>
        public List<int> Playing(string name)
        {
            var found = new List<int>();
            foreach (var v in voices.Values)
                if (v.Name == name && v.Source && v.Source.isPlaying) found.Add(v.Id);
            return found;
        }

        public void Begin(Game game, GameClient client, string makerLevel)
        {
            this.game = game;
            this.client = client;
            this.makerLevel = makerLevel;
            sounds = FindFirstObjectByType<Sounds>();
            effects = FindFirstObjectByType<EffectsView>();

            var defs = client.Defs;
            // Without a client script nothing more is set up, and Frame still plays the host's
            // sounds.
            if (string.IsNullOrEmpty(defs.ClientScript)) return;

            // The name the script goes by, next to the level's files where it has any.
            var where = string.IsNullOrEmpty(defs.FilesName) ? "client.lua" : defs.FilesName + "/client.lua";
            script = new LuaClient(defs.ClientScript, where, defs, Environment.TickCount);
            // The client takes its rules from the script before Start runs, so anything Start
            // triggers already goes through it.
            client.Rules = script;

            // The log is reset before the script starts, so mistakes from an earlier play do not
            // look like this run's.
            if (makerLevel != null) WriteMistakes(true);
            script.Start(this);
            MakerSees();
        }

        public void End()
        {
            client?.EndRules();
            // Sources go back to the pool before the tables are cleared, then every made source is
            // destroyed, so nothing outlives End.
            foreach (var v in voices.Values) if (v.Source) Give(v.Source);
            voices.Clear();
            rulesVoices.Clear();
            // Effects still riding are stopped in the view as well, since forgetting the handle
            // alone would leave them showing.
            foreach (var handle in riding.Keys) effects?.ScriptStop(handle);
            riding.Clear();
            foreach (var s in made) if (s) Destroy(s.gameObject);
            made.Clear();
            spare.Clear();
            script = null;
        }

        void OnDestroy() => End();

        public void Frame(float seconds)
        {
            if (client == null) return;
            // Host sounds are heard even when this level has no client script, so this comes
            // before the script check.
            HearRules();
            if (script == null) return;
            costStarted = Stopwatch.GetTimestamp();
            client.Feed(Time.unscaledTimeAsDouble);
            script.Frame(seconds);
            MakerSees();
            // Stopwatch ticks become milliseconds by dividing by Stopwatch.Frequency; at
            // 10,000,000 ticks a second, 25,000 ticks adds 2.5 ms. CostMs also takes the sound and
            // effect work from PlaceAll, while CostFrames counts only script frames.
            CostMs += (Stopwatch.GetTimestamp() - costStarted) * 1000.0 / Stopwatch.Frequency;
            CostFrames++;
        }

        public BodyRef Me => BodyRef.Player(client != null ? client.Id : (byte)0);

        public void Shown(List<BodyRef> into)
        {
            // The list is cleared even with no client, so a caller never reads stale bodies.
            if (client == null) { into.Clear(); return; }
            client.ScriptSees(into);
        }

        public bool Look(BodyRef body, out BodyLook look)
        {
            look = default;
            return client != null && client.LookAt(body, out look);
        }

        /// <summary>The hour now, read between reports the way the host's clock is.</summary>
        public double Hour
        {
            get
            {
                var m = client?.Mood;
                // Before any mood has been reported, the hour is taken as 12.
                if (m == null) return 12;
                // Seconds since the mood report, in host ticks over tick rate; 600 ticks at 30 a
                // second reads as 20 s past the report. A server tick behind the mood tick, or a
                // zero tick rate, counts as no time passed rather than going negative or dividing
                // by zero.
                var what = client.ServerTick >= client.MoodTick && client.TickRate > 0
                    ? (client.ServerTick - client.MoodTick) / (double)client.TickRate
                    : 0;
                return m.TimeAfter(what);
            }
        }

        public string TeamId(int team)
        {
            if (client == null || team < 0 || team >= client.Teams.Count) return null;
            return client.Teams[team].Id;
        }

        // ---------------- sounds ----------------

        sealed class Voice
        {
            public int Id;
            public string Name;
            public AudioClip Clip;
            public StagePlace At;
            public bool Loop;
            public float Volume, Pitch, Reach;
            public float VolumeFrom, PitchFrom, ChangeAt, ChangeSeconds;
            public float StopAt = -1, StopSeconds;
            public AudioSource Source;
            public float Born;
            public bool Started;
            public Vector3 Where;
            public float Distance;
        }

        readonly Dictionary<int, Voice> voices = new Dictionary<int, Voice>();
        readonly List<Voice> loops = new List<Voice>();     // reused: sorting by distance every frame
        readonly List<int> ended = new List<int>();
        readonly Dictionary<int, (StagePlace At, StageWay Toward)> riding = new Dictionary<int, (StagePlace, StageWay)>();
        readonly List<int> done = new List<int>();
        readonly Stack<AudioSource> spare = new Stack<AudioSource>();
        readonly List<AudioSource> made = new List<AudioSource>();
        /// <summary>
        /// Handles start at 1, so 0 can mean "no sound" to callers and in RulesHandle.
        /// </summary>
        int next = 1;
        public int Hear(string sound, in StagePlace at, bool loop, float volume, float pitch, float reach)
        {
            if (!loop)
            {
                var once = 0;
                foreach (var on in voices.Values) if (!on.Loop) once++;
                // The cap counts every one-shot still held, including ones waiting on their clip.
                // A refused sound gets handle 0, which no voice ever has.
                if (once >= MostOnce) return 0;
            }

            var v = new Voice
            {
                Id = next++, Name = sound, At = at, Loop = loop,
                Volume = volume, Pitch = pitch, Reach = reach,
                VolumeFrom = volume, PitchFrom = pitch, Born = Time.unscaledTime,
            };
            // The clip a level ships, where it ships one.
            v.Clip = game != null && game.Art != null ? game.Art.Sound(sound) : null;
            voices[v.Id] = v;
            Place(v);
            if (!loop) Start(v);
            return v.Id;
        }

        public void HearSet(int handle, float volume, float pitch, float seconds)
        {
            if (!voices.TryGetValue(handle, out var v)) return;
            // Start from wherever it is NOW, so a change that lands mid-fade does not jump.
            v.VolumeFrom = Shown(v, Time.unscaledTime, out var from);
            v.PitchFrom = from;
            if (volume >= 0) v.Volume = volume;
            if (pitch >= 0) v.Pitch = pitch;
            v.ChangeAt = Time.unscaledTime;
            v.ChangeSeconds = seconds;
        }

        public void HearStop(int handle, float fade)
        {
            if (!voices.TryGetValue(handle, out var v)) return;
            if (fade <= 0) { Drop(v); return; }
            v.StopAt = Time.unscaledTime;
            v.StopSeconds = fade;
        }

        /// <summary>
        /// A voice that is fading out already counts as not heard, though it stays in voices until
        /// its fade ends.
        /// </summary>
        public bool Hearing(int handle) => voices.TryGetValue(handle, out var v) && v.StopAt < 0;

        readonly Dictionary<int, (int Handle, int Version)> rulesVoices = new Dictionary<int, (int, int)>();
        readonly List<int> rulesGone = new List<int>();

        /// <summary>How many of the server script's sounds were played here, once and as loops.</summary>
        public int RulesOncePlayed { get; private set; }
        public int RulesLoopsStarted { get; private set; }

        /// <summary>The handle playing one of the server script's loops, if it is.</summary>
        public int RulesHandle(int id) => rulesVoices.TryGetValue(id, out var v) ? v.Handle : 0;

        /// <summary>
        /// The server script's sounds as the host reports them: one-shots are played, and loops
        /// are started, changed and stopped to match what the host lists.
        /// </summary>
        void HearRules()
        {
            foreach (var once in client.TakeRulesOnce())
            {
                // Only a sound this level has is played.
                if (!client.Defs.HasSound(once.Name)) continue;
                if (Hear(once.Name, PlaceOf(once.At), false, once.Volume, once.Pitch, once.Reach) > 0)
                    RulesOncePlayed++;
            }

            // Stops are taken before the loop list is walked, so a loop stopped and relisted in
            // the same report starts again under a new handle.
            foreach (var stop in client.TakeRulesStopped())
                if (rulesVoices.TryGetValue(stop.Id, out var gone))
                {
                    HearStop(gone.Handle, stop.Seconds);
                    rulesVoices.Remove(stop.Id);
                }

            foreach (var loop in client.RulesLoops.Values)
                if (!rulesVoices.TryGetValue(loop.Id, out var have))
                {
                    if (!client.Defs.HasSound(loop.Name)) continue;
                    var h = Hear(loop.Name, PlaceOf(loop.At), true, loop.Volume, loop.Pitch, loop.Reach);
                    // Loops are never refused by Hear, so h is always a real handle here.
                    rulesVoices[loop.Id] = (h, loop.Version);
                    RulesLoopsStarted++;
                }
                else if (have.Version != loop.Version)
                {
                    HearSet(have.Handle, loop.Volume, loop.Pitch, loop.Seconds);
                    // Only the version is refreshed. The handle stays, so the playing source
                    // carries on through the change.
                    rulesVoices[loop.Id] = (have.Handle, loop.Version);
                }

            // Loops the host no longer lists are stopped here.
            if (rulesVoices.Count > 0)
            {
                rulesGone.Clear();
                foreach (var pair in rulesVoices)
                    if (!client.RulesLoops.ContainsKey(pair.Key)) rulesGone.Add(pair.Key);
                foreach (var id in rulesGone)
                {
                    HearStop(rulesVoices[id].Handle, 0);
                    rulesVoices.Remove(id);
                }
            }
        }

        static StagePlace PlaceOf(in SoundAt at)
        {
            switch (at.Where)
            {
                case SoundWhere.Player: return StagePlace.On(BodyRef.Player((byte)at.Body), BodyPoint.Middle);
                case SoundWhere.Animal: return StagePlace.On(BodyRef.Animal(at.Body), BodyPoint.Middle);
                // Place coordinates arrive scaled by 65536, so 98304 on the wire is 1.5 blocks.
                case SoundWhere.Place: return StagePlace.At(at.X / 65536.0, at.Y / 65536.0, at.Z / 65536.0);
                default: return StagePlace.InEars;
            }
        }

        // ---------------- effects ----------------

        public int Effect(int kind, in StagePlace at, in StageWay toward, float seconds, bool lasting)
        {
            // Sounds "in the ears" have no point in the world, so no effect is cast for them.
            if (effects == null || !Point(in at, out var here)) return 0;
            var handle = effects.Script(kind, here, Way(in toward, in at, here), seconds, lasting);
            // Only the one that visibly rides is kept: a cast that stays where it was struck is
            // read once and needs nobody to follow.
            if (handle > 0 && (lasting || seconds > 0) && (at.OnBody || toward.Kind == WayKind.Body))
                riding[handle] = (at, toward);
            return handle;
        }

        public void EffectStop(int handle)
        {
            effects?.ScriptStop(handle);
            riding.Remove(handle);
        }

        public void Log(string line) => Debug.Log("[Vellevan] " + line);

        void LateUpdate()
        {
            if (client == null || (script == null && voices.Count == 0)) return;
            var began = Stopwatch.GetTimestamp();
            PlaceAll(began);
        }

        void PlaceAll(long began)
        {
            var now = Time.unscaledTime;
            ended.Clear();
            loops.Clear();
            var once = 0;
            foreach (var v in voices.Values)
            {
                // The clip may arrive after the voice started, so it is looked for again.
                if (v.Clip == null && game != null && game.Art != null) v.Clip = game.Art.Sound(v.Name);

                if (!v.Loop)
                {
                    if (!v.Started)
                    {
                        // Started late, because its clip had not arrived yet. A clip that has not
                        // come within a second is given up on, and the voice is dropped.
                        if (v.Clip != null) Start(v);
                        else if (now - v.Born > 1f) ended.Add(v.Id);
                    }
                    else if (!v.Source || !v.Source.isPlaying)
                    { ended.Add(v.Id); continue; }
                    else once++;
                }
                // A faded voice is dropped once its fade time has fully passed, before it is
                // placed or tuned again.
                if (v.StopAt >= 0 && now >= v.StopAt + v.StopSeconds) { ended.Add(v.Id); continue; }

                Place(v);
                if (v.Loop && v.Clip != null && (v.At.Ears || v.Distance <= v.Reach))
                    loops.Add(v);
                else if (v.Loop && v.Source)
                {
                    // Past its reach, or still waiting on its clip: nobody could hear it, so a
                    // source is spent on it only while somebody can.
                    Give(v.Source);
                    v.Source = null;
                }
                if (v.Source) Tune(v, now);
            }
            // Voices are dropped only after the walk, since removing from the dictionary while
            // enumerating it would throw.
            foreach (var id in ended) if (voices.TryGetValue(id, out var v)) Drop(v);

            // The nearest loops win the sources, at most MostLoops of them. One-shots already
            // started are left to finish.
            loops.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            var played = 0;
            for (var i = 0; i < loops.Count; i++)
            {
                var v = loops[i];
                // Loops past the nearest MostLoops give their source back, and take one again when
                // they come near enough.
                if (i >= MostLoops)
                {
                    if (v.Source) { Give(v.Source); v.Source = null; }
                    continue;
                }
                if (!v.Source)
                {
                    v.Source = Take();
                    v.Source.clip = v.Clip;
                    v.Source.loop = true;
                    Tune(v, now);
                    v.Source.Play();
                }
                played++;
            }
            LoopsPlaying = played;
            OncePlaying = once;

            // Effects that ride are moved to where the world has them NOW. One that is gone is
            // forgotten.
            if (effects != null && riding.Count > 0)
            {
                done.Clear();
                foreach (var pair in riding)
                {
                    if (!effects.ScriptAlive(pair.Key)) { done.Add(pair.Key); continue; }
                    var ride = pair.Value;
                    if (Point(in ride.At, out var there))
                        effects.ScriptMove(pair.Key, there, Way(in ride.Toward, in ride.At, there));
                }
                foreach (var handle in done) riding.Remove(handle);
            }
            CostMs += (Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency;
        }

        void Start(Voice v)
        {
            // Only one-shots come through here; loops get their source in PlaceAll.
            if (v.Clip == null) return;               // still waiting on its file - picked up later
            v.Started = true;
            v.Source = Take();
            v.Source.clip = v.Clip;
            v.Source.loop = false;
            Tune(v, Time.unscaledTime);
            v.Source.Play();
        }

        /// <summary>Where the voice's fade has got to, and what it is worth now.</summary>
        static float Shown(Voice v, float now, out float pitch)
        {
            // k runs from 0 to 1 over ChangeSeconds, and zero seconds jumps straight to the
            // target. With volume going from 0.2 to 1.0 over 2 s, one second in gives 0.6.
            var k = v.ChangeSeconds > 0 ? Mathf.Clamp01((now - v.ChangeAt) / v.ChangeSeconds) : 1;
            var volume = Mathf.Lerp(v.VolumeFrom, v.Volume, k);
            pitch = Mathf.Lerp(v.PitchFrom, v.Pitch, k);
            // A stopping voice is scaled down on top of any change in progress. Halfway through
            // its fade it plays at half of its current volume, and with no fade time it is silent.
            if (v.StopAt >= 0) volume *= v.StopSeconds > 0 ? Mathf.Clamp01(1 - (now - v.StopAt) / v.StopSeconds) : 0;
            return volume;
        }

        void Tune(Voice v, float now)
        {
            var s = v.Source;
            // The voice's own live volume (SetSound), then the player's mix: SFX from settings.
            var volume = Shown(v, now, out var pitch);
            // The settings value is a percentage scaled by the effects level, with 0.8 used when
            // there is no Sounds object; a setting of 50 then gives 0.4.
            var mix = Settings.VolumeSounds / 100f * (sounds ? sounds.effects : 0.8f);
            s.volume = volume * mix;
            s.pitch = pitch;
            // Sounds in the ears are flat 2D and ignore position; everything else is fully 3D.
            s.spatialBlend = v.At.Ears ? 0 : 1;
            s.rolloffMode = AudioRolloffMode.Linear;
            // Full volume holds out to half the reach, but never past 4 blocks; reach 20 gives 4
            // and reach 6 gives 3.
            s.minDistance = Mathf.Min(4, v.Reach * 0.5f);
            s.maxDistance = v.Reach;
            // Doppler is off, so a source moved to a new point each frame never bends in pitch.
            s.dopplerLevel = 0;
            s.transform.position = v.Where;
        }

        /// <summary>Resolved every frame: what a source is worth follows the player and the target,
        /// and where those are is the level's business, not the sound's.</summary>
        void Place(Voice v)
        {
            if (v.At.Ears) { v.Distance = 0; return; }
            // If the body can no longer be seen, the voice keeps its last known point.
            if (Point(in v.At, out var where)) v.Where = where;
            // Without a main camera the distance comes out as 0, so every loop counts as in reach.
            var ears = Camera.main ? Camera.main.transform.position : v.Where;
            v.Distance = Vector3.Distance(ears, v.Where);
        }

        void Drop(Voice v)
        {
            if (v.Source) Give(v.Source);
            v.Source = null;
            voices.Remove(v.Id);
        }

        AudioSource Take()
        {
            if (spare.Count > 0)
            { var s = spare.Pop(); s.gameObject.SetActive(true); return s; }

            var go = new GameObject("Client sound");
            // Sources hang under the stage, so destroying the stage takes them with it. made keeps
            // every source for End.
            go.transform.SetParent(transform, false);
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            made.Add(source);
            return source;
        }

        void Give(AudioSource s)
        {
            if (!s) return;
            s.Stop();
            s.clip = null;
            // Pooled sources are switched off so they cost nothing while idle. Take switches them
            // back on.
            s.gameObject.SetActive(false);
            spare.Push(s);
        }

        bool Point(in StagePlace at, out Vector3 where)
        {
            where = default;
            if (at.Ears) return false;
            if (!at.OnBody) { where = SceneOrigin.OfBlocks((float)at.X, (float)at.Y, (float)at.Z); return true; }
            BodyLook l = default;
            if (client == null || !client.LookAt(at.Body, out l)) return false;
            double x = l.X, y = l.Y, z = l.Z;
            switch (at.Point)
            {
                case BodyPoint.Middle: y += l.Height * 0.5; break;
                case BodyPoint.Head:  y += l.Height * 0.9; break;
                case BodyPoint.Back:
                    // The back is a little up and a little off the feet, behind the way it faces.
                    y += l.Height * 0.55;
                    // Facing is in degrees. The back sits 0.4 blocks from the body's centre, on
                    // the side opposite the facing vector Way uses.
                    var ahead = l.Facing * System.Math.PI / 180.0;
                    x -= System.Math.Sin(ahead) * 0.4;
                    z -= System.Math.Cos(ahead) * 0.4;
                    break;
            }
            where = SceneOrigin.OfBlocks((float)x, (float)y, (float)z);
            return true;
        }

        Vector3 Way(in StageWay way, in StagePlace at, Vector3 from)
        {
            BodyLook l = default;
            switch (way.Kind)
            {
                case WayKind.Up: return Vector3.up;
                case WayKind.Down: return Vector3.down;
                case WayKind.Ahead:
                case WayKind.Behind:
                    // Forward and back need a body that can be seen; otherwise they give no
                    // direction.
                    if (!at.OnBody || client == null || !client.LookAt(at.Body, out l))
                        return Vector3.zero;
                    var a = l.Facing * System.Math.PI / 180.0;
                    var ahead = new Vector3((float)System.Math.Sin(a), 0, (float)System.Math.Cos(a));
                    return way.Kind == WayKind.Ahead ? ahead : -ahead;
                case WayKind.Place:
                    return SceneOrigin.OfBlocks((float)way.X, (float)way.Y, (float)way.Z) - from;
                case WayKind.Body:
                    // The body's own chest, each frame: where it is NOW is what has to be followed.
                    var there = StagePlace.On(way.Body, BodyPoint.Middle);
                    // For velocity, the direction is the vector from the effect to the body's
                    // chest now, and zero once the body is lost.
                    return Point(in there, out var at2) ? at2 - from : Vector3.zero;
                default: return Vector3.zero;
            }
        }

        // ---------------- the mistakes written down ----------------

        /// <summary>
        /// While a level is being made, the script's latest mistake, or why it stopped, is shown
        /// over the top of the screen for a while, and all of them are written to the home
        /// folder's <c>.played</c>.
        /// </summary>
        void MakerSees()
        {
            if (script == null || makerLevel == null) return;
            // Nothing is redone unless a mistake has been made, or the script has stopped for a
            // reason not yet shown.
            if (script.MistakesMade == 0 && !(script.Stopped && script.Why != null && shownMistake != script.Why)) return;

            var mistakes = script.Mistakes;
            // A stop reason shows ahead of the latest mistake.
            shownMistake = script.Stopped && script.Why != null ? script.Why
                : mistakes.Count > 0 ? mistakes[mistakes.Count - 1] : null;
            shownUntil = Time.unscaledTime + MistakeSeconds;
            WriteMistakes(false);
        }

        /// <summary>Writes the script's mistakes for this level, or "none" when clearing.</summary>
        void WriteMistakes(bool clear)
        {
            try
            {
                var home = Path.Combine(Workshop.Home, ".played");
                Directory.CreateDirectory(home);
                // The level name is used as the file name as it stands.
                var where = Path.Combine(home, makerLevel + ".txt");
                var lines = new List<string>
                {
                    $"client.lua's mistakes the last time {makerLevel} was played here ({DateTime.Now:yyyy-MM-dd HH:mm}):",
                };
                if (!clear && script != null)
                {
                    lines.AddRange(script.Mistakes);
                    if (script.Stopped && script.Why != null) lines.Add("stopped: " + script.Why);
                }
                // The header alone means no mistakes, so "none" is written.
                if (lines.Count == 1) lines.Add("none");
                File.WriteAllLines(where, lines);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // A home folder that will not take the write is only told to the debug console.
                Debug.Log("[Vellevan] could not write the client script's mistakes: " + e.Message);
            }
        }

        void OnGUI()
        {
            if (shownMistake == null || Time.unscaledTime > shownUntil) return;
            // The style is built lazily because GUI.skin can only be read inside OnGUI.
            if (mistakeStyle == null)
            {
                mistakeStyle = new GUIStyle(GUI.skin.box)
                {
                    fontSize = 15, wordWrap = true, alignment = TextAnchor.UpperLeft,
                };
                mistakeStyle.normal.textColor = new Color(1f, 0.85f, 0.6f);
                mistakeStyle.padding = new RectOffset(10, 10, 8, 8);
            }
            // The box keeps a 20 px margin on each side and is at most 760 wide; on a 600 px
            // screen it is 560.
            var width = Mathf.Min(Screen.width - 40, 760);
            GUI.Box(new Rect(20, 20, width, 64), "client.lua: " + shownMistake, mistakeStyle);
        }
    }
}
