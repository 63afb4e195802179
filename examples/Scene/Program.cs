// The engine's part for the game client (Vellevan): builds in code the objects the game's scene holds, wires the fields the
// scene sets, then runs the engine's frames for the seconds asked. The game reads the command line itself (-alone,
// -server host:port, -backend url, -script-trial, -benchmark file, -shots file, ...). The Scene's own flags:
//   --seconds n          how long to run at most (10); with steps, the run ends a second after the last is done
//   --prefs file         where PlayerPrefs are kept (in memory without it)
//   --workshop folder    the level workshop (-level, My games) in folder, laid out as a Mac's, in place of ~/Vellevan
// and the steps, run in the order given, each t seconds after the one before it is done (the first, after the start):
//   --press key@t[+h]    press a key (Key name: E, Escape, W...) or a mouse button (leftButton...), held h seconds (0.1)
//   --look dx,dy@t       move the mouse by dx, dy pixels
//   --type text@t        type text into the first shown text field, once one is shown
//   --click text@t       click the shown text that is text, or else starts with it (a button, a card), once it is shown
//   --wait text@t        wait until a text that is text, or else starts with it, is shown
// It prints what the client did: its status, the lobby's step, joining, the world's size and the screen's texts.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using Vellevan;

static class Program
{
    static Game game;
    static Online online;
    static Hud hud;
    static LobbyScreen lobby;

    static int Main(string[] args)
    {
        float seconds = 10;
        var acts = new List<(float After, string What, Func<bool> Do)>();
        for (int i = 0; i + 1 < args.Length; i++)
        {
            string a = args[i], v = args[i + 1];
            int at = v.LastIndexOf('@');
            string what = at < 0 ? v : v[..at];
            string[] times = v[(at + 1)..].Split('+');
            float After() => Seconds(times[0]);
            if (a == "--seconds") seconds = Seconds(v);
            else if (a == "--prefs") PlayerPrefs.File = v;
            else if (a == "--workshop") (Workshop.HomeOverride, Workshop.OsOverride) = (System.IO.Path.GetFullPath(v), Workshop.Os.Mac);
            else if (a == "--press")
            {
                var key = Control(what);
                acts.Add((After(), "press " + what, () => { key.Press(); return true; }));
                acts.Add((times.Length > 1 ? Seconds(times[1]) : 0.1f, null, () => { key.Release(); return true; }));
            }
            else if (a == "--look")
            {
                var d = what.Split(',').Select(Seconds).ToArray();
                acts.Add((After(), null, () => { Mouse.current.delta.Set(new Vector2(d[0], d[1])); return true; }));
            }
            else if (a == "--click") acts.Add((After(), "click " + what, () => Click(what)));
            else if (a == "--type") acts.Add((After(), "type " + what, () => Type(what)));
            else if (a == "--wait") acts.Add((After(), "saw " + what, () => Find(what) != null));
        }

        Engine.Scene(typeof(Game).Assembly, Build);
        var clock = Stopwatch.StartNew();
        string status = null, step = null, note = null, shownScreen = null;
        bool joined = false;
        int next = 0;
        float showAt = -1, done = 0;
        while (!Engine.Quitting)
        {
            float now = (float)clock.Elapsed.TotalSeconds;
            if (now >= seconds || acts.Count > 0 && next == acts.Count && now >= done + 1) break;
            // One step a frame, so a key pressed is down for a frame at least.
            if (next < acts.Count && now >= done + acts[next].After && acts[next].Do())
            {
                done = now;
                if (acts[next++].What is { } what) { Console.WriteLine("[Scene] " + what); showAt = now + 0.5f; }
            }
            if (!Engine.Frame()) break;
            Say("status", ref status, game.Status);
            Say("lobby", ref step, online.Now + (online.Problem != null ? ": " + online.Problem : ""));
            Say("note", ref note, online.Note);
            if (game.Playing != joined && (joined = game.Playing))
            {
                var w = game.Client.World;
                var m = game.Client.State.Motion;
                Console.WriteLine($"[Scene] joined {game.Client.ModId}: world {w.SizeX} x {w.SizeY} x {w.SizeZ}, player at {m.X / 65536.0:0.0} {m.Y / 65536.0:0.0} {m.Z / 65536.0:0.0}");
                showAt = now + 1;
                game.Client.BlockChanged += c => Console.WriteLine($"[Scene] block {c.X} {c.Y} {c.Z} is now {game.Client.Defs.Block(game.Client.World.Get(c.X, c.Y, c.Z))?.Name}");
            }
            if (showAt >= 0 && now >= showAt) { showAt = -1; Say("screen", ref shownScreen, Texts()); }
            Thread.Sleep(15);
        }
        if (game && game.Playing)
        {
            var s = game.Client.State.Motion;
            Console.WriteLine($"[Scene] player at {s.X / 65536.0:0.0} {s.Y / 65536.0:0.0} {s.Z / 65536.0:0.0}; {game.worldView.ChunkCount} cubes shown");
        }
        Say("screen", ref shownScreen, Texts());
        if (next < acts.Count) Console.WriteLine($"[Scene] not done: {acts[next].What}");
        PlayerPrefs.Save();
        Application.Quit(Engine.ExitCode);
        if (game) UnityEngine.Object.DestroyImmediate(game.gameObject);
        Console.WriteLine($"[Scene] ran {clock.Elapsed.TotalSeconds:0.0} s, {UnityEngine.Time.frameCount} frames, exit {Engine.ExitCode}");
        return Engine.ExitCode;
    }

    static float Seconds(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static ButtonControl Control(string name) => Enum.TryParse<Key>(name, true, out var k) ? Keyboard.current[k]
        : typeof(Mouse).GetProperty(name)?.GetValue(Mouse.current) as ButtonControl ?? throw new ArgumentException("no key " + name);

    static void Say(string what, ref string was, string now)
    {
        if (now == was) return;
        was = now;
        if (!string.IsNullOrEmpty(now)) Console.WriteLine($"[Scene] {what}: {now}");
    }

    /// <summary>The shown elements of both documents, depth first.</summary>
    static IEnumerable<VisualElement> Shown(VisualElement e)
    {
        if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden || e.resolvedStyle.opacity <= 0) yield break;
        yield return e;
        foreach (var k in e.Children()) foreach (var s in Shown(k)) yield return s;
    }
    static IEnumerable<VisualElement> Panels() => new[] { hud, (MonoBehaviour)lobby }
        .Where(b => b && b.isActiveAndEnabled).SelectMany(b => Shown(b.GetComponent<UIDocument>().rootVisualElement));
    static string Texts() => string.Join(" | ", Panels().OfType<TextElement>().Select(t => t.text?.Trim()).Where(t => !string.IsNullOrEmpty(t)));

    static TextElement Find(string text) => Panels().OfType<TextElement>()
        .Where(x => x.text != null && x.text.Trim().StartsWith(text, StringComparison.OrdinalIgnoreCase))
        .OrderBy(x => x.text.Trim().Length != text.Length).FirstOrDefault();

    /// <summary>Clicks the shown text (a button's own, or a text on a card): the click goes up from it, as a pointer's does.</summary>
    static bool Click(string text)
    {
        var e = Find(text);
        e?.SendEvent(new ClickEvent());
        return e != null;
    }

    static bool Type(string text)
    {
        var f = Panels().OfType<TextField>().FirstOrDefault();
        if (f != null) f.value = text;
        return f != null;
    }

    static T Make<T>(string name, Transform parent = null) where T : Component
    {
        var g = new GameObject(name);
        if (parent) g.transform.SetParent(parent, false);
        return g.AddComponent<T>();
    }

    static Material Blank(string shader) => new(Shader.Find(shader)) { name = shader };

    /// <summary>The scene: what the editor's scene builder put in it, field by field.</summary>
    static void Build()
    {
        var urp = new UniversalRenderPipelineAsset();
        urp.rendererDataList[0].rendererFeatures.Add(new ScreenSpaceAmbientOcclusion());
        GraphicsSettings.currentRenderPipeline = urp;
        RenderSettings.skybox = Blank("Skybox/Procedural");
        var sun = Make<Light>("Sun");
        sun.type = LightType.Directional;
        RenderSettings.sun = sun;
        var volume = Make<Volume>("Global Volume");
        volume.profile = new VolumeProfile();
        volume.profile.components.Add(new Bloom());
        volume.profile.components.Add(new ColorAdjustments());
        Material blocks = Blank("Vellevan/Blocks"), pictures = Blank("Vellevan/Pictures"), particles = Blank("Vellevan/Particles"), body = Blank("Universal Render Pipeline/Lit");

        game = Make<Game>("Game");
        var eye = Make<Camera>("Main Camera");
        eye.gameObject.tag = "MainCamera";
        eye.gameObject.AddComponent<AudioListener>();
        eye.gameObject.AddComponent<UniversalAdditionalCameraData>();
        var player = eye.gameObject.AddComponent<PlayerView>();
        var held = eye.gameObject.AddComponent<HeldBlock>();
        var world = Make<WorldView>("World");
        world.material = blocks;
        online = Make<Online>("Online");
        var puppets = Make<Puppets>("Puppets");
        var sounds = Make<Sounds>("Sounds");
        sounds.clips = new AudioClip[0];
        var skins = Make<Skins>("Skins");
        var models = Make<PictureModels>("Picture models");
        var mood = Make<MoodView>("Mood");
        var effects = Make<EffectsView>("Effects");
        var weather = Make<Weather>("Weather");
        var blasts = Make<Blasts>("Blasts");
        var arrows = Make<Arrows>("Arrows");
        var things = Make<ThingsView>("Things");
        var keepers = Make<KeepersView>("Keepers");
        var animals = Make<AnimalsView>("Animals");
        var stage = Make<LobbyStage>("Lobby stage");
        var stand = Make<WorldView>("Stand", stage.transform);
        stand.material = blocks;
        hud = Make<Hud>("HUD");
        lobby = Make<LobbyScreen>("Lobby");
        hud.GetComponent<UIDocument>().panelSettings = new PanelSettings();
        lobby.GetComponent<UIDocument>().panelSettings = new PanelSettings();

        game.worldView = world; game.player = player; game.puppets = puppets; game.online = online;
        player.keepers = keepers; player.animals = animals;
        held.game = game; held.player = player; held.models = models; held.skins = skins;
        online.game = game;
        puppets.game = game; puppets.player = player; puppets.sounds = sounds; puppets.skins = skins; puppets.models = models; puppets.body = body;
        sounds.game = game; sounds.player = player;
        skins.game = game; skins.material = pictures;
        models.game = game; models.material = pictures;
        mood.game = game; mood.eye = eye; mood.sun = sun; mood.volume = volume;
        effects.game = game; effects.mood = mood; effects.eye = eye; effects.particles = particles;
        weather.game = game; weather.mood = mood; weather.eye = eye; weather.particles = particles;
        blasts.game = game; blasts.player = player; blasts.sounds = sounds; blasts.mood = mood;
        blasts.glow = Blank("Vellevan/Glow"); blasts.smoke = Blank("Vellevan/Smoke"); blasts.blocks = blocks;
        arrows.game = game; arrows.models = models; arrows.sounds = sounds; arrows.blasts = blasts;
        things.game = game; things.player = player; things.puppets = puppets; things.models = models; things.sounds = sounds;
        keepers.game = game; keepers.puppets = puppets;
        animals.game = game; animals.skins = skins; animals.puppets = puppets; animals.sounds = sounds;
        stage.game = game; stage.online = online; stage.view = eye; stage.stand = stand; stage.skins = skins; stage.body = body;
        hud.game = game; hud.player = player; hud.sounds = sounds; hud.puppets = puppets; hud.keepers = keepers;
        lobby.game = game; lobby.online = online; lobby.stage = stage; lobby.sounds = sounds;
    }
}
