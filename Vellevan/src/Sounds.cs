using Vellevan.Core;
using Vellevan.Net;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Vellevan;

/// <summary>
/// Watches the client and plays every sound in Assets/_Game/Audio,
/// with a little random variation so it never sounds like a loop.
/// </summary>
public sealed class Sounds : MonoBehaviour
{
    public Game game;
    public PlayerView player;

    [Tooltip("Every clip in Assets/_Game/Audio. The scene builder fills this.")]
    public AudioClip[] clips;

    /// <summary>The game's own level for its sounds, under the player's volume.</summary>
    [Range(0f, 1f)]
    [Tooltip("The game's own level for its sounds, under the player's volume.")]
    public float effects = 0.8f;
    /// <summary>The game's own level for its quiet meadow (sky_calm), under the player's volume.</summary>
    [Range(0f, 1f)]
    [Tooltip("The game's own level for its quiet meadow (sky_calm), under the player's volume.")]
    public float ambience = 0.3f;
    /// <summary>The game's own level for the library's background sounds (all levelled to -26 LUFS), under the player's volume.</summary>
    [Range(0f, 1f)]
    [Tooltip("The game's own level for the library's background sounds (all levelled to -26 LUFS), under the player's volume.")]
    public float backgroundLevel = 0.5f;
    /// <summary>The game's own level for the library's music (all levelled to -20 LUFS), under the player's volume.</summary>
    [Range(0f, 1f)]
    [Tooltip("The game's own level for the library's music (all levelled to -20 LUFS), under the player's volume.")]
    public float musicLevel = 0.5f;
    /// <summary>How long the new one takes to fade in, in seconds.</summary>
    public const float FadeIn = 2f;
    /// <summary>How long the old one takes to fade out when the new one starts, in seconds — so they
    /// overlap and the change is a crossfade, not a cut.</summary>
    public const float Crossfade = 1.5f;
    /// <summary>How long a sound takes to fade out, in seconds.</summary>
    public const float FadeOut = 1.5f;
    /// <summary>How many animal calls can sound at once.</summary>
    public const int MostAnimalVoices = 8;
    /// <summary>Up to this distance an animal call is heard at full volume.</summary>
    public const float VoiceFull = 4f;
    /// <summary>Beyond this distance an animal call is no longer heard.</summary>
    public const float VoiceGone = 28f;

    private readonly Dictionary<string, List<AudioClip>> sets = new();
    private readonly List<AudioSource> voices = new();
    private readonly List<AudioSource> animalVoices = new();
    /// <summary>The wind loop and the music sit underneath everything, so the sfx
    /// don't fight them. Two sources each, crossfading — see Layer.</summary>
    private Layer background, music;
    private AudioClip meadow;
    private bool inMatch;
    private int next;
    private bool wasGrounded = true;
    private bool hooked, drawing;
    private int hurtsHeard;
    private byte wornHeard;
    private float crunch, sinceTap, fallSpeed;
    private Vector3 lastFeet;
    private float walked;
    private float swum;
    private float lastY;
    private int volumesFor = -1;

    // The place's choice among its sounds, and the client it was made for — a new client starts the
    // choice over. Choosing's cost is measured each time, because it must not stutter the frame rate.
    private readonly SoundPicker pickBackground = new(), pickMusic = new();
    public readonly List<double> ChoosingTimes = new();
    public double ChoosingMs { get; private set; }
    private string placeBackground, placeMusic;
    private float nextChoice;
    private GameClient pickedFor;

    private void Awake()
    {
        // Group by set, so one variation isn't always the one that plays.
        foreach (AudioClip c in clips)
        {
            if (!c) continue;
            int under = c.name.LastIndexOf('_');
            // A name ending in "_" and digits is a variation of the set before the underscore:
            // "step_stone_2" joins "step_stone". A name whose underscore part is not a number, or
            // whose only underscore is its first character, is its own set.
            string set = under > 0 && int.TryParse(c.name[(under + 1)..], out _) ? c.name[..under] : c.name;
            if (!sets.TryGetValue(set, out List<AudioClip> list)) sets[set] = list = [];
            list.Add(c);
        }

        MakeWaterSounds();
        MakeFightSounds();

        // One source per voice, so several can overlap.
        for (int i = 0; i < 12; i++)
        {
            AudioSource v = new GameObject($"Voice {i + 1}").AddComponent<AudioSource>();
            v.transform.SetParent(transform, false);
            v.playOnAwake = false;
            v.rolloffMode = AudioRolloffMode.Linear;
            v.minDistance = 3f;
            v.maxDistance = 45f;
            v.dopplerLevel = 0f;
            voices.Add(v);
        }
        for (int i = 0; i < MostAnimalVoices; i++)
        {
            AudioSource v = new GameObject($"Animal voice {i + 1}").AddComponent<AudioSource>();
            v.transform.SetParent(transform, false);
            v.playOnAwake = false;
            v.spatialBlend = 1f;
            v.rolloffMode = AudioRolloffMode.Linear;
            v.minDistance = VoiceFull;
            v.maxDistance = VoiceGone;
            v.dopplerLevel = 0f;
            animalVoices.Add(v);
        }

        background = new(transform, "Background");
        music = new(transform, "Music");
        meadow = Clip("sky_calm");
        // Zero seconds: the meadow is there from the start, with no fade in.
        background.Want(meadow, ambience, 0f);
        ApplyVolumes();
        Behind();
    }

    public int Strokes { get; private set; }

    private AudioClip Clip(string name) => sets.TryGetValue(name, out List<AudioClip> list) ? list[0] : null;

    private static VoiceDef Noise(float pitch, float time, float attack, float decay, float release, float low, float high, float volume, float bend = 0) => new()
    {
        Wave = Wave.Noise, Pitch = pitch, Time = time,
        Attack = attack, Decay = decay, Sustain = 0, Release = release,
        LowPass = low, HighPass = high, Volume = volume, Bend = bend,
    };

    /// <summary>Make a sound set in code and add it to the sets, so it plays through the same path as
    /// every other clip. A definition with a problem is left out.</summary>
    private void Made(string set, params VoiceDef[] voices)
    {
        MadeSoundDef def = new() { Name = set.Replace('-', '_') };
        def.Voices.AddRange(voices);
        if (def.Problem() is not null) return; // rejected: silent beats wrong
        float[] samples = Synth.Render(def);
        AudioClip clip = AudioClip.Create(set, samples.Length, 1, 32000, false);
        clip.SetData(samples, 0);
        if (!sets.TryGetValue(set, out List<AudioClip> list)) sets[set] = list = [];
        list.Add(clip);
    }

    /// <summary>The fight: swinging or throwing something through the air.</summary>
    private void MakeFightSounds()
    {
        // A quick, airy rustle sweeping downward. Two variations, like every heard set, so it never loops.
        Made("whoosh",
            Noise(3200, 0.24f, 0.07f, 0.12f, 0.08f, 3400, 700, 0.5f, -7));
        Made("whoosh",
            Noise(2600, 0.20f, 0.05f, 0.10f, 0.07f, 2800, 520, 0.45f, -9));
    }

    /// <summary>Sounds for water, so wading, placing and breaking in water and swimming are not silent.</summary>
    private void MakeWaterSounds()
    {
        // The step into water: a muffled splash plus a short low clunk — two variations that differ
        // in splash pitch so it never loops.
        Made("step_water",
            Noise(2600, 0.10f, 0.010f, 0.09f, 0.06f, 1400, 260, 0.55f),
            new() { Wave = Wave.Sine, Pitch = 190, Time = 0.06f, Bend = -10, Attack = 0.005f, Decay = 0.05f, Sustain = 0, Release = 0.02f, Volume = 0.15f });
        Made("step_water",
            Noise(3400, 0.12f, 0.015f, 0.10f, 0.06f, 1700, 300, 0.5f),
            new() { Wave = Wave.Sine, Pitch = 230, Time = 0.06f, Bend = -12, Attack = 0.005f, Decay = 0.05f, Sustain = 0, Release = 0.02f, Volume = 0.12f });

        // A block going into water: a bright splash with a lower wet body under it.
        Made("place_water",
            Noise(5000, 0.20f, 0.005f, 0.18f, 0.08f, 2600, 220, 0.6f),
            Noise(1200, 0.18f, 0.010f, 0.15f, 0.06f, 600, 80, 0.4f));

        // A block lifted out of water.
        Made("break_water",
            Noise(4200, 0.25f, 0.005f, 0.20f, 0.08f, 2200, 200, 0.6f),
            Noise(1000, 0.20f, 0.010f, 0.18f, 0.06f, 500, 60, 0.4f));

        // The water moving past as you swim: a low, warm rush with a long fade.
        Made("swim",
            Noise(1800, 0.32f, 0.09f, 0.22f, 0.12f, 900, 140, 0.5f));

        // The player going under or coming up: a bright wet burst with a low body under it.
        Made("splash",
            Noise(7000, 0.4f, 0.004f, 0.34f, 0.12f, 3200, 300, 0.65f),
            Noise(1500, 0.3f, 0.006f, 0.26f, 0.10f, 700, 70, 0.5f, -5));
    }

    public string PlaceBackground => pickBackground.Now;
    public string PlaceMusic => pickMusic.Now;

    /// <summary>What the sound places around the player say about its background and music. The choice
    /// is only redrawn four times a second, so the player keeps a sound long enough to hear it. The
    /// server's choice and the player's own sounds win over the place's.</summary>
    private void ByPlace(GameClient client, ref string named, ref string tune)
    {
        Definitions defs = client.Defs;
        // The picker state belongs to one client; a different client object, even a reconnect,
        // starts its choice over and is due right away.
        if (!ReferenceEquals(pickedFor, client))
        {
            pickedFor = client;
            pickBackground.Reset();
            pickMusic.Reset();
            nextChoice = 0;
        }
        if (defs is not null && (defs.SoundPlaces.Count > 0 || SoundPlaces.LandsSound(client.World)))
        {
            World world = client.World;
            if (world is not null)
            {
                float now = Time.unscaledTime;
                if (now >= nextChoice)
                {
                    // Redrawn at most four times a second; between draws, the last choice is fed
                    // again to the pickers.
                    nextChoice = now + 0.25f;
                    long cost = Stopwatch.GetTimestamp();
                    Standing standing = SoundPlaces.At(world, ref client.State.Motion, defs.Tuning);
                    (placeBackground, placeMusic) = SoundPlaces.Choose(defs.SoundPlaces, world, ref standing);
                    ChoosingMs = (Stopwatch.GetTimestamp() - cost) * 1000.0 / Stopwatch.Frequency;
                    // Only the latest 512 timings are kept, so the list cannot grow for the length
                    // of a session.
                    if (ChoosingTimes.Count >= 512) ChoosingTimes.RemoveAt(0);
                    ChoosingTimes.Add(ChoosingMs);
                }
                string backgroundNow = pickBackground.Pick(placeBackground, now), musicNow = pickMusic.Pick(placeMusic, now);
                // The server's own choice comes first, so it cannot be shadowed.
                if (!client.View.BackgroundSet && backgroundNow is not null) named = backgroundNow;
                if (!client.View.MusicSet && musicNow is not null) tune = musicNow;
            }
        }
        OwnView mine = client.Own;
        // The player's own choice is applied last, so it wins over both the server and the place.
        if (mine?.Background is not null) named = mine.Background;
        if (mine?.Music is not null) tune = mine.Music;
    }

    /// <summary>Pick what should be behind the match, and let the two layers fade to, or away from,
    /// each other when it changes. Called every frame whether or not there is a match.
    /// Each is the server's word, then the place's and the player's; the background falls back to
    /// the meadow, and "off" silences it.</summary>
    private void Behind()
    {
        bool on = game != null && game.Playing;
        // Entering a match fades in; anything else crossfades.
        float seconds = on == inMatch ? Crossfade : on ? FadeIn : Crossfade;
        inMatch = on;
        MatchView match = on ? game.Client.View : null;
        string named = match?.Background ?? "", tune = match?.Music ?? "";
        if (on) ByPlace(game.Client, ref named, ref tune);
        // An empty name falls back to the meadow, "off" gives silence, and any other name goes to
        // the match's own sound or the library; a name that finds nothing also gives silence.
        AudioClip backdrop = named.Length == 0 ? meadow : named == "off" ? null : Named(named);
        // Music has no fallback: empty and "off" both give silence.
        AudioClip song = tune.Length == 0 || tune == "off" ? null : Named(tune);
        background.Want(backdrop, LevelOf(backdrop), seconds);
        music.Want(song, musicLevel, seconds);
        // Sounds the match asks for, played at the player.
        if (on) foreach (string wanted in game.Client.TakeSounds()) PlayOwn(wanted);
        // A sound may be named before it has arrived, so each one is kept until the
        // sound shows up or the time runs out.
        if (waitingOwn.Count > 0) PlayWaiting();
        float time = Time.unscaledDeltaTime;
        // A showing video turns the background and music down, so they do not play over it.
        float drown = VideoScreen.Showing ? 0.2f : 1;
        background.Step(time, drown * Settings.VolumeBackground / 100f);
        music.Step(time, drown * Settings.VolumeMusic / 100f);
    }

    public bool BackgroundFading => background.Fading;
    public bool MusicFading => music.Fading;

    /// <summary>The match's own version of a sound, else the library's clip for that name.</summary>
    private AudioClip Named(string name)
    {
        AudioClip own = game != null && game.Art != null ? game.Art.Sound(name) : null;
        return own ? own : Clip(SoundLibrary.Find(name)?.Clip ?? "");
    }

    /// <summary>A sound the match called for, at the player. One that has not arrived yet is kept
    /// for a little while and played when it does, since it is only announced once.</summary>
    private void PlayOwn(string name)
    {
        AudioClip clip = game != null && game.Art != null ? game.Art.Sound(name) : null;
        // At most eight sounds wait, each for three seconds from when it was named; any more are
        // dropped.
        if (!clip) { if (waitingOwn.Count < 8) waitingOwn.Add((name, Time.unscaledTime + 3)); return; }
        // Voices are taken round-robin, so the thirteenth sound cuts into the first voice's slot
        // instead of waiting for a free one.
        AudioSource v = voices[next++ % voices.Count];
        v.spatialBlend = 0;
        v.pitch = 1;
        v.PlayOneShot(clip, effects);
        Played++;
        OwnPlayed++;
    }

    public int OwnPlayed { get; private set; }

    private readonly List<(string, float)> waitingOwn = [];
    private void PlayWaiting()
    {
        // Walking backwards lets RemoveAt run inside the loop without skipping an entry.
        for (int i = waitingOwn.Count - 1; i >= 0; i--)
        {
            (string name, float until) = waitingOwn[i];
            bool known = game != null && game.Art != null && game.Art.Sound(name);
            // A waiting sound stays until it arrives, its three seconds run out, or the match
            // ends; only an arrived one is played.
            if (!known && Time.unscaledTime < until && game != null && game.Playing) continue;
            waitingOwn.RemoveAt(i);
            if (known) PlayOwn(name);
        }
    }

    /// <summary>Each loop's own level under its volume: the meadow at the ambience level, the library's
    /// music at the music level and its other clips at the background level.</summary>
    public float LevelOf(AudioClip clip)
    {
        if (clip == null) return 0;
        if (clip == meadow) return ambience;
        // The library's background sounds are all levelled to about -26 LUFS and its music to about -20.
        return clip.name.StartsWith("music_", System.StringComparison.Ordinal) ? musicLevel : backgroundLevel;
    }

    /// <summary>Move the player's volume settings to the sources, once per change of the settings.</summary>
    public void ApplyVolumes()
    {
        // Settings.Version changes with the settings, so the sources are touched only after a
        // change; volumesFor starts at -1 so the first call always applies.
        if (Settings.Version == volumesFor) return;
        volumesFor = Settings.Version;
        AudioListener.volume = Settings.VolumeAll / 100f;
        float sound = Settings.VolumeSounds / 100f;
        foreach (AudioSource voice in voices) voice.volume = sound;
        // Animal voices use Play, not PlayOneShot, so the effects level is folded into their
        // source volume here instead of into each call.
        foreach (AudioSource voice in animalVoices) voice.volume = sound * effects;
    }

    /// <summary>The volume the sound effect sources are set to right now.</summary>
    public float VoiceVolume => voices.Count > 0 ? voices[0].volume : 0;

    /// <summary>The two sources each loop is playing from.</summary>
    public AudioSource[] BackgroundSources => background.Sources;
    public AudioSource[] MusicSources => music.Sources;
    public AudioClip BackgroundClip => background.Clip;
    public AudioClip MusicClip => music.Clip;
    public float BackgroundVolume => background.Volume;
    public float MusicVolume => music.Volume;
    public bool Fading => background.Fading || music.Fading;
    public AudioClip Meadow => meadow;

    public AudioClip LibraryClip(string name) => Clip(SoundLibrary.Find(name)?.Clip ?? "");

    public void Sample()
    {
        ApplyVolumes();
        Play("place_wood", 1);
    }

    public int SetCount => sets.Count;
    public bool Has(string set) => sets.ContainsKey(set);
    public int Played { get; private set; }

    public void PlayAt(string set, Vector3 at, float volume = 1, float pitch = 1)
    {
        if (!sets.TryGetValue(set, out List<AudioClip> list)) return;
        AudioSource v = voices[next++ % voices.Count];
        v.transform.position = at;
        v.spatialBlend = 1;
        v.pitch = pitch * Random.Range(0.94f, 1.06f);
        v.PlayOneShot(list[Random.Range(0, list.Count)], volume * effects);
        Played++;
    }

    /// <summary>How firm a block a hit was on, as a volume and a pitch: the stronger the block, the
    /// louder and the lower the hit. Shared by the sound on the block and the one heard at the player,
    /// so both are the same hit.</summary>
    public static void HitSound(int strength, out float volume, out float pitch)
    {
        // Strength is clamped to 1..15 and scaled by 8: strength 1 gives a volume of 0.5625 and a
        // pitch of about 1.19; strength 8 gives 1.0 and 1.0; strength 15 gives about 1.44 clamped
        // to 1.4, and about 0.81.
        float rank = Mathf.Clamp(strength, 1, 15) / 8f;
        volume = Mathf.Clamp(0.5f + 0.5f * rank, 0.55f, 1.4f);
        pitch = Mathf.Clamp(1.22f - 0.22f * rank, 0.78f, 1.2f);
    }

    /// <summary>The match's own knock if it has one, else null and the made hit plays.</summary>
    private AudioClip LevelHit() => game != null && game.Art != null ? game.Art.Sound("hit") : null;

    public int HitsHeard { get; private set; }
    public int LastHitStrength { get; private set; }

    /// <summary>Hearing a block being hit: a knock on it, scaled by how strong it is (HitSound).
    /// The match's own knock is used when there is one.</summary>
    public void HitAt(Vector3 at, int strength)
    {
        HitSound(strength, out float volume, out float pitch);
        HitsHeard++;
        LastHitStrength = strength;
        AudioClip knock = LevelHit();
        if (!knock) { PlayAt("hit", at, volume, pitch); return; }
        AudioSource v = voices[next++ % voices.Count];
        v.transform.position = at;
        v.spatialBlend = 1;                    // on the block, like PlayAt
        v.pitch = pitch * Random.Range(0.96f, 1.04f);
        // PlayOneShot volume is capped at 1 for the match's own knock; the made hit may go to 1.2
        // in Hit.
        v.PlayOneShot(knock, Mathf.Min(1, volume) * effects);
        Played++;
    }

    public void Hit(int strength)
    {
        HitSound(strength, out float volume, out float pitch);
        HitsHeard++;
        LastHitStrength = strength;
        AudioClip knock = LevelHit();
        AudioSource v = voices[next++ % voices.Count];
        v.spatialBlend = 0;
        v.pitch = pitch;
        if (knock)
            v.PlayOneShot(knock, Mathf.Min(1, volume) * effects);
        else if (sets.TryGetValue("hit", out List<AudioClip> list))
            v.PlayOneShot(list[Random.Range(0, list.Count)], Mathf.Min(1.2f, volume) * effects);
        Played++;
    }

    public int BlocksHeard { get; private set; }

    /// <summary>A hit stopped by armour: a high, short clink over a quiet, high thud, so it never
    /// comes out completely silent.</summary>
    public void BlockAt(Vector3 at)
    {
        BlocksHeard++;
        PlayAt("armour", at, 0.9f, 1.45f);
        PlayAt("hit", at, 0.35f, 1.6f);
    }

    public void Block()
    {
        BlocksHeard++;
        Play("armour", 0.9f);
    }

    /// <summary>Another rider's engine, at their position, under their own id, one looping source per
    /// rider. A rider with no clip plays nothing. An engine that is not told again before EnginesDone
    /// is removed.</summary>
    private readonly Dictionary<ushort, AudioSource> engines = new();
    private readonly HashSet<ushort> enginesTold = new();
    private readonly List<ushort> enginesGone = new();

    public void Engine(ushort id, AudioClip clip, Vector3 at, float pitch)
    {
        if (!clip) return;
        // A source destroyed from outside counts as missing and is made again.
        if (!engines.TryGetValue(id, out AudioSource engine) || !engine)
        {
            engine = new GameObject($"Engine {id}").AddComponent<AudioSource>();
            engine.transform.SetParent(transform, false);
            engine.playOnAwake = false;
            engine.loop = true;
            engine.spatialBlend = 1;                    // follows the rider
            engine.rolloffMode = AudioRolloffMode.Linear;
            engine.minDistance = 4;
            engine.maxDistance = 28;
            engine.dopplerLevel = 0;
            engines[id] = engine;
        }
        // A new clip is stopped first so the isPlaying check below restarts it from the clip's
        // beginning.
        if (engine.clip != clip) { engine.clip = clip; engine.Stop(); }
        engine.volume = Settings.VolumeSounds / 100f * effects;
        engine.transform.position = at;
        engine.pitch = pitch;
        if (!engine.isPlaying) engine.Play();
        enginesTold.Add(id);
    }

    /// <summary>End of the report: any engine that was not told again is that rider's, gone.</summary>
    public void EnginesDone()
    {
        enginesGone.Clear();
        // Ids are gathered first and removed afterwards, since a dictionary cannot be changed
        // while it is being enumerated.
        foreach (KeyValuePair<ushort, AudioSource> told in engines)
            if (!enginesTold.Contains(told.Key)) enginesGone.Add(told.Key);
        foreach (ushort id in enginesGone)
        {
            if (engines[id]) Destroy(engines[id].gameObject);
            engines.Remove(id);
        }
        enginesTold.Clear();
    }

    /// <summary>The pitch an engine is playing at, or 0 if it is not playing.</summary>
    public float EnginePitch(ushort id) => engines.TryGetValue(id, out AudioSource e) && e && e.isPlaying ? e.pitch : 0;

    /// <summary>An animal's call at its position, on the first free animal voice. False when the clip
    /// is missing or every animal voice is busy.</summary>
    public bool AnimalVoice(AudioClip clip, Vector3 at)
    {
        if (!clip) return false;
        foreach (AudioSource voice in animalVoices)
        {
            // Animal calls never cut each other off: a busy voice is skipped, and when all eight
            // are busy the call is dropped.
            if (voice.isPlaying) continue;
            voice.transform.position = at;
            voice.clip = clip;
            voice.pitch = Random.Range(0.94f, 1.06f);
            voice.Play();
            AnimalVoices++;
            return true;
        }
        return false;
    }
    public int AnimalVoices { get; private set; }
    public IReadOnlyList<AudioSource> AnimalVoiceSources => animalVoices;

    public void Play(string set, float volume = 1)
    {
        if (!sets.TryGetValue(set, out List<AudioClip> list)) return;
        AudioSource v = voices[next++ % voices.Count];
        v.spatialBlend = 0;           // at the player, not in the world
        v.pitch = 1;
        v.PlayOneShot(list[Random.Range(0, list.Count)], volume * effects);
        Played++;
    }

    private static Vector3 Middle(Cell c) => SceneOrigin.OfBlocks(c.X + 0.5f, c.Y + 0.5f, c.Z + 0.5f);

    private void OnBlockSet(Cell cell, ushort before, ushort after)
    {
        Definitions d = game.Client.Defs;
        if (after != 0)
            PlayAt("place_" + Pictures.Material(d.Block(after)), Middle(cell));
        else if (before != 0)
            PlayAt("break_" + Pictures.Material(d.Block(before)), Middle(cell));
    }

    private void Update()
    {
        ApplyVolumes();
        Behind();
        // Leaving the match clears hooked, so the next match hooks the client's events again.
        if (game == null || !game.Playing) { hooked = false; return; }
        GameClient client = game.Client;

        if (!hooked)
        {
            hooked = true;
            // The handlers are added without being removed, so a client that is hooked twice plays
            // each of these sounds twice.
            client.BlockSet += OnBlockSet;
            client.Swung += () => Play("swing", 0.9f);
            client.Shot += () => Play("shoot");
            client.Threw += _ => Play("throw", 0.9f);
            client.Used += _ => Play("use");
            // Eating is done — the server said so.
            client.Ate += _ => Play("eaten");
            // The tool went.
            client.ToolBroke += () => Play("break_wood");
            // The counters start at the client's present values, so hurts and armour from before
            // the hook make no sound.
            hurtsHeard = client.Hurts;
            wornHeard = client.State.Worn;
            lastFeet = player.Feet;
            walked = 0;
            Play("ui_start");   // you are back in the world
        }

        if (client.Hurts != hurtsHeard) { hurtsHeard = client.Hurts; Play("hurt"); }

        bool drawing = player.Draw > 0 && !player.Eating;
        if (drawing && !this.drawing) Play("draw", 0.7f);
        this.drawing = drawing;

        // Eating — a crunch every 0.4 seconds while it goes on.
        crunch -= Time.unscaledDeltaTime;
        if (player.Eating && crunch <= 0)
        {
            crunch = 0.4f;
            Play("eat", 0.8f);
        }

        // Armour going on is the server agreeing the gear was worn.
        byte wearing = client.State.Worn;
        // Taking armour off, a worn value of zero, is noted silently.
        if (wearing != wornHeard) { if (wearing != 0) Play("armour"); wornHeard = wearing; }

        MotionState m = client.State.Motion;
        Vector3 feet = player.Feet;
        Vector3 stride = feet - lastFeet;
        lastFeet = feet;
        stride.y = 0;
        ushort liquid = 0;
        bool wet = client.World.AnyLiquid && Water.Wet(client.World, ref m, client.Defs.Tuning, out liquid) > 0;

        if (m.Swimming)
        {
            // Strokes through water are quieter and further apart than steps on the ground.
            float up = feet.y - lastY;
            // A move of a block or more in one frame is taken as a jump, not swimming, and is not
            // counted: 1 is compared with the squared length.
            if (stride.sqrMagnitude + up * up < 1) swum += Mathf.Sqrt(stride.sqrMagnitude + up * up);
            // One stroke for every 1.8 blocks swum, against a step every 2.1 on land.
            if (swum >= 1.8f) { swum = 0; Strokes++; PlayAt("swim", feet, 0.5f); }
            fallSpeed = 0;
        }
        else if (m.Grounded)
        {
            // A stride of a block or more in a frame, or any flying, adds no distance to the
            // steps.
            if (stride.sqrMagnitude < 1 && !m.Flying) walked += stride.magnitude;

            // Only a fall faster than 5 lands with a sound, at full volume from 14 up: a fall of 7
            // plays at 0.5. Landing in water plays no thud.
            if (!wasGrounded && fallSpeed > 5 && !wet)
                // Landing from a fall, louder the faster it was.
                PlayAt("land", feet, Mathf.Clamp01(fallSpeed / 14), 1);
            else if (walked >= 2.1f)
            {
                walked = 0;
                PlayAt("step_" + (wet ? "water" : LevelArt.Step(Underfoot(client.World, in m))), feet, 0.55f);
            }
            fallSpeed = 0;
        }
        else fallSpeed = Mathf.Max(fallSpeed, -Fix.ToFloat(m.VY));

        wasGrounded = m.Grounded;
        lastY = feet.y;
    }

    /// <summary>The material of the block under the player's feet.</summary>
    public static string Underfoot(World world, in MotionState m)
    {
        // The block one unit below the player's cell; air there gives "soft".
        ushort ground = world.Get(Fix.Cell(m.X), Fix.Cell(m.Y - 1), Fix.Cell(m.Z));
        return ground == 0 ? "soft" : Pictures.Material(world.Defs.Block(ground));
    }

    public void PlayClipAt(AudioClip clip, Vector3 at, float volume = 1, float pitch = 1)
    {
        if (!clip) return;
        AudioSource voice = voices[next++ % voices.Count];
        voice.transform.position = at;
        voice.spatialBlend = 1;
        voice.pitch = pitch * Random.Range(0.94f, 1.06f);
        voice.PlayOneShot(clip, volume * effects);
        Played++;
    }

    public void StepAt(Vector3 feet, World world)
    {
        Vector3 ground = SceneOrigin.ToWorld(feet);   // the world counts in blocks
        // Half a block down from the feet, so a player standing on a block's top face hears that
        // block.
        ushort under = world.Get(Mathf.FloorToInt(ground.x), Mathf.FloorToInt(ground.y - 0.5f), Mathf.FloorToInt(ground.z));
        PlayAt("step_" + LevelArt.Step(under != 0 ? Pictures.Material(world.Defs.Block(under)) : "soft"), feet, 0.5f);
    }

    /// <summary>A looping sound on two sources, so a change of clip is a crossfade: the new clip
    /// fades in on one while the old one fades out on the other.</summary>
    private sealed class Layer
    {
        public readonly AudioSource[] Sources = new AudioSource[2];
        private readonly float[] fade = new float[2];
        private readonly float[] level = new float[2];
        private int current = -1;
        private float pace = 1f;

        public Layer(Transform parent, string name)
        {
            for (int i = 0; i < Sources.Length; i++)
            {
                AudioSource source = new GameObject($"{name} {i + 1}").AddComponent<AudioSource>();
                source.transform.SetParent(parent, false);
                source.playOnAwake = false;
                source.loop = true;
                source.spatialBlend = 0;
                source.dopplerLevel = 0;
                source.priority = 0;
                source.volume = 0;
                Sources[i] = source;
            }
        }

        public AudioClip Clip => current < 0 ? null : Sources[current].clip;
        public float Volume => current < 0 ? 0 : Sources[current].volume;

        public bool Fading
        {
            get
            {
                for (int i = 0; i < Sources.Length; i++)
                    if (Sources[i].isPlaying && fade[i] != (i == current ? 1f : 0f)) return true;
                return false;
            }
        }

        /// <summary>Fade to this clip over the given seconds; null fades out to silence.</summary>
        public void Want(AudioClip clip, float clipLevel, float seconds)
        {
            if (clip == Clip)
            {
                // Same clip: only its level follows the settings, which lets a level change in the
                // inspector be heard without restarting the loop.
                if (current >= 0) level[current] = clipLevel;
                return;
            }
            // The pace is set before the null check, so fading out to silence also takes the given
            // seconds: 1.5 seconds gives a pace of about 0.67 per second.
            pace = seconds > 0 ? 1 / seconds : float.PositiveInfinity;
            if (clip == null) { current = -1; return; }
            int slot = -1;
            for (int i = 0; i < Sources.Length; i++)
                if (Sources[i].isPlaying && Sources[i].clip == clip) slot = i;
            if (slot < 0)
            {
                // With nothing current, the quieter of the two sources is reused, so the one still
                // fading out keeps going; otherwise the other slot from the current one takes the
                // new clip and the current one fades out.
                slot = current >= 0 ? 1 - current : fade[0] <= fade[1] ? 0 : 1;
                AudioSource source = Sources[slot];
                source.Stop();
                source.clip = clip;
                source.time = 0;
                fade[slot] = 0;
                source.volume = 0;
                source.Play();
            }
            level[slot] = clipLevel;
            current = slot;
        }

        public void Step(float seconds, float playerVolume)
        {
            for (int i = 0; i < Sources.Length; i++)
            {
                AudioSource source = Sources[i];
                float target = i == current ? 1 : 0;
                // Infinite pace means zero seconds were asked for: the fade jumps straight to its
                // target, and Mathf.MoveTowards is not fed an infinite step.
                fade[i] = float.IsPositiveInfinity(pace) ? target : Mathf.MoveTowards(fade[i], target, pace * seconds);
                // The sine curve gives an equal-power crossfade: halfway through, both sources sit
                // at about 0.71 of their level, not 0.5, so the mix does not dip in the middle.
                source.volume = level[i] * Mathf.Sin(fade[i] * Mathf.PI / 2) * playerVolume;
                // A source that has faded to nothing is stopped and emptied, so Want's search for
                // an already playing clip finds only audible or fading ones.
                if (fade[i] <= 0 && i != current && source.clip != null)
                {
                    source.Stop();
                    source.clip = null;
                }
            }
        }
    }
}
