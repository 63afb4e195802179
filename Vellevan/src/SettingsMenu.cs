using System;
using System.Collections.Generic;
using Vellevan.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Vellevan
{
    /// <summary>
    /// The settings a person takes with them from one game to the next: how the game looks
    /// on this computer, how loud it is, and which keys and mouse buttons do what. Each one
    /// is kept the moment it is changed.
    /// </summary>
    public sealed class SettingsMenu
    {
        public readonly VisualElement Root;

        public bool IsOpen { get; private set; }

        /// <summary>
        /// The part that was being looked at when this last opened, so the button chosen is
        /// the one shown and not always the first.
        /// </summary>
        public Part Showing { get; private set; } = Part.Controls;

        /// <summary>
        /// The three parts of the menu, in the order their buttons are shown.
        /// </summary>
        public enum Part { Controls, Graphics, Audio }

        /// <summary>
        /// So the controls can say "Off in this level" instead of showing a key that gives
        /// way - see KeyBindings.GivesWay.
        /// </summary>
        private readonly Game game;

        /// <summary>While a key is being pressed for, the clicks that went into the game's own
        /// list of clicks are quiet, so no move is made by the click that took the key.</summary>
        private bool Quiet => Capturing || Time.unscaledTime < quietUntil;

        private readonly Sounds sounds;
        private readonly Action click;
        private readonly VisualElement card;
        private readonly ScrollView body;
        private readonly Dictionary<Part, Button> tabs = new();
        private readonly Dictionary<Part, VisualElement> parts = new();
        private readonly List<Action> refreshers = new();
        private readonly Dictionary<string, Button> keyButtons = new();
        private readonly List<Button> levelButtons = new();
        private Label keysSaid;
        private VisualElement resolutions;
        private readonly List<(Button button, Vector2Int size)> resolutionButtons = new();
        private VisualElement limitRow;
        private KeyBindings.Bindable capturing;
        private VisualElement levelKeys;
        private Definitions levelShown;
        private int capturingLevel = -1;
        private float sampledAt = -1f, quietUntil;
        /// <summary>The settings as they were the last time the menu was looked at - so a change
        /// made somewhere else, such as a slider in a game's own menu, is not missed.</summary>
        private int shownVersion = -1;
        private bool mouseCaught;
        private static readonly Color Dim = new(0.02f, 0.04f, 0.08f, 0.68f);
        private static readonly Color DimOverMatch = new(0.02f, 0.04f, 0.08f, 0.30f);

        public bool Capturing => capturing != null || capturingLevel >= 0;

        private const float Gap = 6f;
        /// <summary>
        /// The player's own map and the level's own map, or null while there is no player.
        /// </summary>
        private InputActionMap Map => game != null && game.player != null ? game.player.Map : null;
        private InputActionMap LevelMap => game != null && game.player != null ? game.player.LevelMap : null;

        /// <summary>The level's own keys now, or null while there are none to ask for.</summary>
        private Definitions LevelDefs => game?.Client?.Defs;

        // ------------------------------------------------------------------

        public SettingsMenu(Game game, Sounds sounds, Action click)
        {
            this.game = game;
            this.sounds = sounds;
            this.click = click;
            Root = new VisualElement { name = "settings-menu" };

            // A wheel turned while a level's key is being taken is the key, not a scroll.
            Root.RegisterCallback<WheelEvent>(evt => { if (capturingLevel >= 0) evt.StopPropagation(); }, TrickleDown.TrickleDown);
            Ui.Fill(Root);
            Root.style.backgroundColor = Dim;
            Root.style.display = DisplayStyle.None;

            card = Ui.Panel("settings-card", 28f);
            // Centred over the screen rather than laid in a row.
            card.style.position = Position.Absolute;
            card.style.left = Length.Percent(50f);
            card.style.translate = new Translate(Length.Percent(-50f), 0f);
            card.style.top = Length.Percent(4f);
            card.style.bottom = Length.Percent(4f);
            card.style.width = 1340f;
            card.style.maxWidth = Length.Percent(96f);
            card.style.backgroundColor = new Color(Ui.Card.r, Ui.Card.g, Ui.Card.b, 1f);
            Root.Add(card);

            var top = Ui.Row();
            top.style.flexShrink = 0f;
            top.Add(Ui.Text("SETTINGS", 40f, Ui.Paper, true));

            var tabRow = Ui.Row();
            tabRow.style.marginLeft = 40f;
            foreach (Part part in Enum.GetValues(typeof(Part))) tabRow.Add(Tab(part));
            top.Add(tabRow);
            top.Add(Ui.Grow());
            var back = B("settings-back", "Back", () => Close());
            back.style.minWidth = 160f;
            top.Add(back);
            card.Add(top);

            var rule = new VisualElement { pickingMode = PickingMode.Ignore };
            rule.style.height = 2f;
            rule.style.flexShrink = 0f;
            rule.style.backgroundColor = Ui.Line;
            rule.style.marginTop = 20f;
            card.Add(rule);

            body = new ScrollView(ScrollViewMode.Vertical) { name = "settings-body" };
            body.style.flexGrow = 1f;
            body.style.flexShrink = 1f;
            body.style.marginTop = 20f;
            body.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            card.Add(body);
            body.Add(parts[Part.Controls] = ControlsPart());
            body.Add(parts[Part.Graphics] = GraphicsPart());
            body.Add(parts[Part.Audio] = AudioPart());

            var foot = Ui.Text("Every change is kept at once" +
                               (Profile.Name.Length > 0 ? $" for the profile \"{Profile.Name}\"" : "") +
                               $".      Version: {GameInfo.Version}", 17f, Ui.Soft, false, "settings-foot");
            foot.style.marginTop = 12f;
            foot.style.flexShrink = 0f;
            card.Add(foot);

            // Showing starts as Controls, so the first Open with no part shows Controls.
            Show(Part.Controls);
        }

        /// <summary>
        /// Open at one part's buttons, or at whichever was open last time when none is asked
        /// for.
        /// </summary>
        public void Open(Part? part = null)
        {
            if (part != null) Showing = part.Value;
            IsOpen = true;
            Root.style.display = DisplayStyle.Flex;
            // A little shade over a match still going behind it, so it stays in sight.
            Root.style.backgroundColor = game != null && game.Playing ? DimOverMatch : Dim;
            // The message from the last key change is cleared each time the menu opens.
            keysSaid.text = "";
            // The resolutions are built before Refresh runs, so the one now in use is shown as
            // chosen.
            FillResolutions();
            Show(Showing);
            Refresh();
        }

        public void Close()
        {
            // Closing while a key is awaited ends the wait as though Esc had been pressed, so the
            // maps are turned on again.
            if (Capturing) Caught(null);
            IsOpen = false;
            Root.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Keys are read here, because a key can be any key, which binding each one could not.
        /// The Esc that puts the game back also takes the menu back down, unless it was the
        /// key being changed - that one means "not this one", and is thrown away instead.
        /// </summary>
        public bool Tick()
        {
            if (!IsOpen) return false;

            // A change made somewhere else - a slider in a game's own menu - brings the
            // sliders and the words under them back in line with what is now chosen.
            if (Settings.Version != shownVersion) Refresh();

            if (Capturing)
            {
                string path = KeyBindings.Pressed(out bool cancelled, capturingLevel >= 0);
                // Esc while a key is awaited ends the wait with nothing changed, and is reported
                // as handled so it does not also close the menu.
                if (cancelled) { Caught(null); return true; }
                if (path != null)
                {
                    // A mouse button being taken is one the buttons under it cannot take any more
                    // - so the one it was over cannot be acted on while the button is still down.
                    mouseCaught = path.StartsWith("<Mouse>/", StringComparison.Ordinal);
                    Caught(path);
                }
                // False while waiting for a key, so the key being taken is not also read as the
                // Esc that closes the game's own menu.
                return false;
            }

            if (mouseCaught)
            {
                // While the button that was taken is still held, the quiet time is pushed two
                // tenths of a second past now, so letting go over a button does not press it.
                if (KeyBindings.MouseHeld()) quietUntil = Time.unscaledTime + 0.2f;
                else mouseCaught = false;
            }

            if (KeyBindings.EscapePressed()) { Close(); return true; }
            return false;
        }

        // ------------------------------------------------------------------
        // Parts

        private void Show(Part part)
        {
            Showing = part;
            foreach (var entry in parts) Ui.Show(entry.Value, entry.Key == part);
            foreach (var entry in tabs) Paint(entry.Value, entry.Key == part);
            // A newly shown part starts at its top.
            body.scrollOffset = Vector2.zero;
        }

        /// <summary>
        /// Everything that shows something chosen is asked afresh - so a choice that is not
        /// kept by its own refresher, such as the resolution, shows what was picked.
        /// </summary>
        private void Refresh()
        {
            // Noted first, so a change made by the refreshers does not bring on another refresh.
            shownVersion = Settings.Version;
            foreach (var refresh in refreshers) refresh();
            var now = ResolutionNow();
            foreach (var (button, size) in resolutionButtons) Paint(button, size == now);
            PaintKeys();
        }

        /// <summary>
        /// The level's own keys - one button each, in the order the level lists them. Rebuilt
        /// only when the set of keys changes.
        /// </summary>
        private void PaintLevelKeys()
        {
            if (levelKeys == null) return;
            var defs = LevelDefs;
            var map = LevelMap;
            // With no level or no level map the count is zero, and the whole block is hidden.
            int count = defs != null && map != null ? defs.Controls.Count : 0;
            // Rebuilt only when the level, or its count of keys, changes; otherwise only the words
            // and colours are repainted, so hover callbacks and the button list stay the same.
            if (defs != levelShown || levelButtons.Count != count)
            {
                levelShown = defs;
                levelKeys.Clear();
                levelButtons.Clear();
                Ui.Show(levelKeys, count > 0);
                if (count == 0) return;

                var columns = Columns();
                levelKeys.Add(columns.row);
                columns.left.Add(Section("THIS LEVEL'S KEYS"));
                for (int i = 0; i < count; i++) columns.left.Add(LevelKeyRow(defs, i));
            }
            // Button i is matched to the level's control i, the order LevelKeyRow was called in.
            for (int i = 0; i < levelButtons.Count; i++)
            {
                bool waiting = capturingLevel == i;
                var path = KeyBindings.LevelPathOf(map, i);
                levelButtons[i].text = waiting ? "Press a key…" : KeyBindings.Name(path);
                Paint(levelButtons[i], waiting);
            }
        }

        /// <summary>
        /// One key the level uses, in the same part of the menu as the rest.
        /// </summary>
        private VisualElement LevelKeyRow(Definitions defs, int i)
        {
            var control = defs.Controls[i];
            var row = Ui.Row();
            row.name = "settings-levelkeyrow-" + control.Name;
            row.style.minHeight = 44f;
            row.style.marginBottom = 3f;
            var said = Ui.Text(KeyBindings.LevelWords(defs, control), 23f, Ui.Paper);
            said.style.flexGrow = 1f;
            said.style.flexShrink = 1f;
            said.style.whiteSpace = WhiteSpace.Normal;
            said.style.marginRight = 14f;
            row.Add(said);

            // The index is copied so each button's callbacks keep their own row, not the loop's
            // last value.
            int at = i;
            var button = Ui.Button("settings-levelkey-" + control.Name, "", () =>
            {
                if (Quiet) return;
                click?.Invoke();
                CatchLevel(at);
            }, Ui.Kind.Plain, 21f);
            button.style.height = 40f;
            button.style.width = 210f;
            button.style.flexShrink = 0f;
            button.RegisterCallback<PointerLeaveEvent>(_ => PaintLevelKeys());
            button.RegisterCallback<PointerEnterEvent>(_ =>
            {
                if (capturingLevel == at) button.style.backgroundColor = Lighter(Ui.Gold);
            });
            levelButtons.Add(button);
            row.Add(button);
            return row;
        }

        /// <summary>
        /// Take the next key, mouse button or wheel turn for one of the level's own keys.
        /// </summary>
        private void CatchLevel(int i)
        {
            // Both maps are needed, since the key is checked against the player's keys as well as
            // the level's.
            if (Map == null || LevelMap == null) return;
            // Only one key is awaited at a time: taking a level key drops any player key being
            // waited for.
            capturing = null;
            capturingLevel = i;
            Map.Disable();
            LevelMap.Disable();
            keysSaid.text = "Press the new key for \"" + KeyBindings.LevelWords(LevelDefs, LevelDefs.Controls[i])
                          + "\", click a mouse button or turn the wheel. Esc stops.";
            keysSaid.style.color = Ui.Gold;
            // Focus is taken away so the key pressed is not also read by a focused button or
            // field.
            Root.panel?.focusController?.focusedElement?.Blur();
            PaintKeys();
        }

        private VisualElement ControlsPart()
        {
            var part = new VisualElement { name = "settings-controls" };

            var sense = Columns();
            sense.left.Add(Row("settings-mouse-speed", "Mouse speed", "How fast the view turns",
                210f, Slider("settings-mouse-speed", 10, 300, 5,
                    () => Settings.MouseSpeed, v => Settings.MouseSpeed = v, v => $"{v}%")));
            sense.right.Add(Row("settings-invert", "Turn the mouse upside down", "Mouse forward looks down",
                400f, SwitchRowControl("settings-invert",
                    () => Settings.InvertMouse, v => Settings.InvertMouse = v)));
            part.Add(sense.row);

            var heading = Ui.Row();
            heading.style.marginTop = 0f;
            heading.style.paddingTop = 14f;
            heading.style.borderTopWidth = 2f;
            heading.style.borderTopColor = Ui.Line;
            heading.Add(Ui.Text("KEYS", 26f, Ui.Paper, true));
            var hint = Ui.Text("Click a key, then press the new one.", 22f, Ui.Soft);
            hint.style.marginLeft = 20f;
            heading.Add(hint);
            heading.Add(Ui.Grow());
            heading.Add(B("settings-keys-reset", "Minecraft's keys", ResetKeys, Ui.Kind.Plain, 22f));
            part.Add(heading);

            keysSaid = Ui.Text("", 22f, Ui.Gold, true, "settings-keys-said");
            keysSaid.style.whiteSpace = WhiteSpace.Normal;
            keysSaid.style.minHeight = 30f;
            keysSaid.style.marginTop = 4f;
            part.Add(keysSaid);

            // The level's own keys, shown and changed in the same place as the rest. Built
            // when there is a level to ask.
            levelKeys = new VisualElement { name = "settings-level-keys" };
            levelKeys.style.marginBottom = 10f;
            Ui.Show(levelKeys, false);
            part.Add(levelKeys);

            var columns = Columns();

            columns.left.Add(Section("MOVING"));
            foreach (string id in new[] { "forward", "back", "left", "right", "jump", "sneak", "sprint" })
                columns.left.Add(KeyRow(id));
            columns.left.Add(Section("HANDS"));
            foreach (string id in new[] { "attack", "use", "pick", "drop", "inventory", "craft" })
                columns.left.Add(KeyRow(id));

            columns.right.Add(Section("HOTBAR"));
            var hotbar = Ui.Row();
            hotbar.name = "settings-hotbar";
            hotbar.style.flexWrap = Wrap.Wrap;
            hotbar.style.marginBottom = 4f;
            for (int i = 1; i <= 9; i++)
            {
                var key = KeyButton(KeyBindings.Find("slot" + i), 18f);
                key.style.width = 58f;
                key.style.minWidth = 58f;
                key.style.marginRight = 5f;
                key.style.marginBottom = 6f;
                Ui.Pad(key, 0f, 4f);
                hotbar.Add(key);
            }
            columns.right.Add(hotbar);

            columns.right.Add(Section("MORE"));
            foreach (string id in new[] { "atlas", "view", "view2", "players", "numbers", "screenshot",
                                          "fullscreen" })
                columns.right.Add(KeyRow(id));

            var fixed_ = Ui.Text("Always the same: the mouse looks around, its wheel moves along the hotbar, " +
                                 "and Esc opens the menu.", 20f, Ui.Soft);
            fixed_.style.whiteSpace = WhiteSpace.Normal;
            fixed_.style.marginTop = 10f;
            columns.right.Add(fixed_);

            part.Add(columns.row);
            return part;
        }

        private VisualElement KeyRow(string id)
        {
            var b = KeyBindings.Find(id);
            var row = Ui.Row();
            row.name = "settings-keyrow-" + id;
            row.style.minHeight = 44f;
            row.style.marginBottom = 3f;
            var said = Ui.Text(b.Words, 23f, Ui.Paper);
            said.style.flexGrow = 1f;
            said.style.flexShrink = 1f;
            said.style.whiteSpace = WhiteSpace.Normal;
            said.style.marginRight = 14f;
            row.Add(said);
            var button = KeyButton(b, 21f);
            button.style.width = 210f;
            row.Add(button);
            return row;
        }

        private Button KeyButton(KeyBindings.Bindable b, float size)
        {
            var button = Ui.Button("settings-key-" + b.Id, "", () =>
            {
                if (Quiet) return;
                click?.Invoke();
                Catch(b);
            }, Ui.Kind.Plain, size);
            button.style.height = 40f;
            button.style.flexShrink = 0f;
            button.RegisterCallback<PointerLeaveEvent>(_ => PaintKey(b));
            button.RegisterCallback<PointerEnterEvent>(_ =>
            {
                if (capturing == b) button.style.backgroundColor = Lighter(Ui.Gold);
            });
            keyButtons[b.Id] = button;
            return button;
        }

        private void PaintKeys()
        {
            foreach (var b in KeyBindings.All) PaintKey(b);
            PaintLevelKeys();
        }

        private void PaintKey(KeyBindings.Bindable b)
        {
            if (!keyButtons.TryGetValue(b.Id, out var button)) return;
            bool waiting = capturing == b;
            bool slot = b.Id.StartsWith("slot", StringComparison.Ordinal);
            string said = KeyBindings.Name(KeyBindings.PathOf(Map, b));
            // The same check the dispatch makes, on this same key, so what the menu says here
            // is what happens when the key is used.
            if (KeyBindings.GivesWay(b) && KeyBindings.LevelWith(LevelMap, KeyBindings.PathOf(Map, b)) >= 0)
                said = "Off in this level";
            button.text = waiting ? (slot ? "?" : "Press a key…") : said;
            // Hotbar buttons are narrow: a slot name longer than three letters is drawn at 13 so
            // it fits in 58 wide.
            button.style.fontSize = slot && !waiting && said.Length > 3 ? 13f : slot ? 20f : 21f;
            Paint(button, waiting);
        }

        private void Catch(KeyBindings.Bindable b)
        {
            // With no player there is no map to change, so a click does nothing.
            if (Map == null) return;
            capturing = b;
            // Taking a player key drops any level key being waited for.
            capturingLevel = -1;

            // The maps are paused while the next key goes in, so the key being pressed does
            // nothing in the game.
            Map.Disable();
            LevelMap?.Disable();
            keysSaid.text = $"Press the new key for \"{b.Words}\", or click a mouse button. Esc stops.";
            keysSaid.style.color = Ui.Gold;
            Root.panel?.focusController?.focusedElement?.Blur();
            PaintKeys();
        }

        private void Caught(string path)
        {
            var was = capturing;
            int wasLevel = capturingLevel;
            // Both marks are cleared before the bindings are changed, so Capturing is already
            // false when the maps are enabled again and the buttons are repainted.
            capturing = null;
            capturingLevel = -1;
            string said = null;
            string word = was?.Words;
            // A level key is taken only while its index is still inside the level's list, since
            // the level may have changed or gone while the menu waited for the key.
            if (path != null && Map != null && wasLevel >= 0 && LevelDefs != null && wasLevel < LevelDefs.Controls.Count)
            {
                // One of the level's own keys.
                word = KeyBindings.LevelWords(LevelDefs, LevelDefs.Controls[wasLevel]);
                said = KeyBindings.ChangeLevel(Map, LevelMap, LevelDefs, wasLevel, path);
            }
            else if (path != null && Map != null && was != null)
                said = KeyBindings.Change(Map, was, path, LevelMap, LevelDefs);
            // The maps go back on whether or not anything was changed, Esc included, since both
            // Catch and CatchLevel turned them off.
            Map?.Enable();
            LevelMap?.Enable();

            // The click that asked for the key - and any that were given as it was caught - are
            // not given a move as well, because one click is one move.
            quietUntil = Time.unscaledTime + 0.3f;

            keysSaid.style.color = said != null ? Ui.Gold : Ui.Green;
            // A level key counts as changed only when the level map now holds the path that was
            // pressed. The comparison ignores case because the same path can come back cased
            // differently; if the path is not there, the change was not made and the menu says so.
            bool kept = wasLevel >= 0 && path != null
                     && !string.Equals(KeyBindings.LevelPathOf(LevelMap, wasLevel), path, StringComparison.OrdinalIgnoreCase);
            // Esc gives "Nothing was changed." in soft grey; a refusal from the bindings is shown
            // in gold in its own words; a kept change is shown in green with the key's new name.
            keysSaid.text = path == null ? "Nothing was changed."
                          : said ?? (kept ? "Nothing was changed." : $"\"{word}\" is now {KeyBindings.Name(path)}.");
            if (path == null) keysSaid.style.color = Ui.Soft;
            PaintKeys();
        }

        private void ResetKeys()
        {
            if (Map == null) return;
            // The map is off while its bindings are put back, and on again afterwards.
            Map.Disable();
            KeyBindings.Reset(Map);
            Map.Enable();
            keysSaid.style.color = Ui.Green;
            keysSaid.text = "Every key is back to Minecraft's.";
            PaintKeys();
        }

        // ------------------------------------------------------------------

        private VisualElement GraphicsPart()
        {
            var part = new VisualElement { name = "settings-graphics" };

            part.Add(Row("settings-fov", "Field of view", "How much you see. Minecraft's is 70.", 430f,
                Slider("settings-fov", 30, 110, 5,
                    () => Settings.FieldOfView, v => Settings.FieldOfView = v, v => $"{v}")));
            part.Add(Row("settings-effects", "Wider view while running", "The view opens a little as you sprint", 430f,
                SwitchRowControl("settings-effects",
                    () => Settings.ViewEffects, v => Settings.ViewEffects = v)));
            part.Add(Row("settings-mount-view", "View moves with the mount", "Your view rises and falls as your mount runs", 430f,
                SwitchRowControl("settings-mount-view",
                    () => Settings.MountView, v => Settings.MountView = v)));
            part.Add(Row("settings-own-body", "My body in first person", "Look down and see your own legs and body", 430f,
                SwitchRowControl("settings-own-body",
                    () => Settings.FirstPersonBody, v => Settings.FirstPersonBody = v)));
            part.Add(Row("settings-fullscreen", "Full screen", "F11 does the same", 430f,
                SwitchRowControl("settings-fullscreen",
                    () => Settings.FullScreen, v => Settings.FullScreen = v)));

            resolutions = Ui.Row();
            resolutions.name = "settings-resolutions";
            resolutions.style.flexWrap = Wrap.Wrap;
            part.Add(Row("settings-resolution", "Resolution", "Smaller is faster. Bigger is sharper.", 430f, resolutions));

            var distanceChoices = new List<(string, string, Func<bool>, Action)>();
            foreach (int n in Settings.ViewDistances)
            {
                // Copied so that each button compares with and sets its own distance.
                int distance = n;
                distanceChoices.Add(($"settings-distance-{distance}", distance.ToString(),
                    () => Settings.ViewDistance == distance, () => Settings.ViewDistance = distance));
            }
            part.Add(Row("settings-distance", "View distance", "Blocks drawn in full round you in large worlds. Nearer is faster.", 430f,
                Choices(distanceChoices.ToArray())));
            part.Add(Row("settings-shadows", "Shadows", "Simple or off is faster", 430f,
                Choices(
                    ("settings-shadows-off", "Off", () => Settings.Shadows == Settings.ShadowLook.Off, () => Settings.Shadows = Settings.ShadowLook.Off),
                    ("settings-shadows-simple", "Simple", () => Settings.Shadows == Settings.ShadowLook.Simple, () => Settings.Shadows = Settings.ShadowLook.Simple),
                    ("settings-shadows-best", "Best", () => Settings.Shadows == Settings.ShadowLook.Best, () => Settings.Shadows = Settings.ShadowLook.Best))));
            part.Add(Row("settings-glow", "Glow", "Soft light round the sun, lamps and fire", 430f,
                SwitchRowControl("settings-glow", () => Settings.Glow, v => Settings.Glow = v)));
            part.Add(Row("settings-shafts", "Light shafts", "Rays from the sun past walls, trees and clouds", 430f,
                SwitchRowControl("settings-shafts", () => Settings.LightShafts, v => Settings.LightShafts = v)));
            part.Add(Row("settings-moving-lights", "Lights that move", "Flashlights, lanterns and headlights drawn at once", 430f,
                Choices(
                    ("settings-moving-lights-few", "Few", () => Settings.MovingLights == Settings.LightsLook.Few, () => Settings.MovingLights = Settings.LightsLook.Few),
                    ("settings-moving-lights-some", "Some", () => Settings.MovingLights == Settings.LightsLook.Some, () => Settings.MovingLights = Settings.LightsLook.Some),
                    ("settings-moving-lights-many", "Many", () => Settings.MovingLights == Settings.LightsLook.Many, () => Settings.MovingLights = Settings.LightsLook.Many))));
            part.Add(Row("settings-cloud-shadows", "Shadows of clouds", "Clouds darken the ground as they pass", 430f,
                SwitchRowControl("settings-cloud-shadows",
                    () => Settings.CloudShadows, v => Settings.CloudShadows = v)));
            part.Add(Row("settings-soft-shade", "Soft shade in corners", "A little darker where things meet. Off is faster.", 430f,
                SwitchRowControl("settings-soft-shade",
                    () => Settings.SoftDarkening, v => Settings.SoftDarkening = v)));
            part.Add(Row("settings-surface", "Surface detail", "Bricks, wood and metal catch the light", 430f,
                SwitchRowControl("settings-surface",
                    () => Settings.SurfaceDetail, v => Settings.SurfaceDetail = v)));
            part.Add(Row("settings-detail", "Effects", "Fire, smoke and sparks. Fewer pieces is faster.", 430f,
                Choices(
                    ("settings-detail-low", "Low", () => Settings.EffectsDetail == Settings.EffectDetail.Low, () => Settings.EffectsDetail = Settings.EffectDetail.Low),
                    ("settings-detail-medium", "Medium", () => Settings.EffectsDetail == Settings.EffectDetail.Medium, () => Settings.EffectsDetail = Settings.EffectDetail.Medium),
                    ("settings-detail-high", "High", () => Settings.EffectsDetail == Settings.EffectDetail.High, () => Settings.EffectsDetail = Settings.EffectDetail.High))));
            part.Add(Row("settings-vsync", "Match the screen's speed", "Smooth, with no torn pictures", 430f,
                SwitchRowControl("settings-vsync", () => Settings.VSync, v => Settings.VSync = v)));

            var limitChoices = new List<(string, string, Func<bool>, Action)>();
            foreach (int n in Settings.FrameLimits)
            {
                int limit = n;
                // A limit of 0 means no limit; its name and its words say so.
                limitChoices.Add(("settings-limit-" + (limit == 0 ? "none" : limit.ToString()),
                    limit == 0 ? "No limit" : limit.ToString(),
                    () => Settings.FrameLimit == limit, () => Settings.FrameLimit = limit));
            }
            limitRow = Row("settings-limit", "Most frames a second", "When the screen's speed is off", 430f, Choices(limitChoices.ToArray()));
            part.Add(limitRow);
            // Frame limits are greyed out while matching the screen's speed is on, where they have
            // no effect, and this is checked again on each refresh.
            refreshers.Add(() => limitRow.SetEnabled(!Settings.VSync));

            part.Add(Row("settings-numbers", "Show frames and ping", "Bottom left in a match. F3 does the same.", 430f,
                SwitchRowControl("settings-numbers", () => Settings.ShowNumbers, v => Settings.ShowNumbers = v)));
            part.Add(Row("settings-minimap-turns", "Minimap turns with you",
                "The way you face is up. Off: north is up.", 430f,
                SwitchRowControl("settings-minimap-turns", () => Settings.MinimapTurns, v => Settings.MinimapTurns = v)));
            return part;
        }

        /// <summary>The resolutions that will work here, made again when the menu opens - so
        /// the buttons match what the monitors are now.</summary>
        private void FillResolutions()
        {
            resolutions.Clear();
            resolutionButtons.Clear();
            var mine = GraphicsSetup.OwnSize;
            foreach (var size in GraphicsSetup.Offered())
            {
                // Copied for the closures; chosen is compared with the size now in use, not with
                // the saved text.
                var chosen = size;
                string words = $"{chosen.x} x {chosen.y}" + (chosen == mine ? "  (your screen)" : "");
                var button = ChoiceButton("settings-resolution-" + GraphicsSetup.Text(chosen), words,
                    () => ResolutionNow() == chosen,
                    () => Settings.Resolution = GraphicsSetup.Text(chosen), kept: false);
                button.style.fontSize = 20f;
                button.style.height = 40f;
                Ui.Pad(button, 0f, 12f);
                button.style.marginRight = 8f;
                button.style.marginTop = 3f;
                button.style.marginBottom = 3f;
                resolutions.Add(button);
                resolutionButtons.Add((button, chosen));
            }
        }

        private static Vector2Int ResolutionNow() =>
            GraphicsSetup.Chosen ?? new Vector2Int(Screen.width, Screen.height);

        // ------------------------------------------------------------------

        private VisualElement AudioPart()
        {
            var part = new VisualElement { name = "settings-audio" };
            var said = Ui.Text("Move a slider to hear the change.", 22f, Ui.Soft);
            said.style.marginBottom = 22f;
            part.Add(said);
            part.Add(Row("settings-volume-all", "Everything", "All the game's sound", 430f,
                Slider("settings-volume-all", 0, 100, 5,
                    () => Settings.VolumeAll, v => Settings.VolumeAll = v, v => $"{v}%", Sample)));
            part.Add(Row("settings-volume-sounds", "Game sounds", "Blocks, steps, fighting and clicks", 430f,
                Slider("settings-volume-sounds", 0, 100, 5,
                    () => Settings.VolumeSounds, v => Settings.VolumeSounds = v, v => $"{v}%", Sample)));
            part.Add(Row("settings-volume-background", "Background sound", "Each game's place: wind, birds, a crowd", 430f,
                Slider("settings-volume-background", 0, 100, 5,
                    () => Settings.VolumeBackground, v => Settings.VolumeBackground = v, v => $"{v}%",
                    () => { if (sounds) sounds.ApplyVolumes(); })));
            part.Add(Row("settings-volume-music", "Music", "For games that have music", 430f,
                Slider("settings-volume-music", 0, 100, 5,
                    () => Settings.VolumeMusic, v => Settings.VolumeMusic = v, v => $"{v}%",
                    () => { if (sounds) sounds.ApplyVolumes(); })));
            foreach (var child in part.Children())
                if (child.name != null && child.name.StartsWith("settings-volume-", StringComparison.Ordinal))
                    child.style.marginBottom = 24f;
            return part;
        }

        /// <summary>
        /// Hear what is now heard - so the levels are worked at by ear. Not more often than every
        /// fifth of a second, because a slider goes to its ends in a few of them.
        /// </summary>
        private void Sample()
        {
            // A Sounds object that Unity has destroyed counts as false, so there is nothing to
            // play.
            if (!sounds || Time.unscaledTime - sampledAt < 0.2f) return;
            sampledAt = Time.unscaledTime;
            sounds.Sample();
        }

        /// <summary>
        /// Button on the menu, made quiet itself by the touch that takes the key that asked for
        /// the next one - a click is one move, whatever it gives notice of.
        /// </summary>
        private Button B(string name, string text, Action pressed, Ui.Kind kind = Ui.Kind.Main, float size = 28f)
            => Ui.Button(name, text, () => { if (Quiet) return; click?.Invoke(); pressed(); }, kind, size);

        private Button Tab(Part part)
        {
            var button = B("settings-tab-" + part.ToString().ToLowerInvariant(),
                part.ToString(), () => Show(part), Ui.Kind.Plain);
            button.style.marginRight = 12f;
            button.style.minWidth = 170f;
            button.RegisterCallback<PointerLeaveEvent>(_ => Paint(button, Showing == part));
            button.RegisterCallback<PointerEnterEvent>(_ =>
            {
                if (Showing == part) button.style.backgroundColor = Lighter(Ui.Gold);
            });
            tabs[part] = button;
            return button;
        }

        private static void Paint(Button button, bool chosen)
        {
            button.style.backgroundColor = chosen ? Ui.Gold : Ui.Plain;
            button.style.color = chosen ? Ui.OnGold : Color.white;
        }

        private static Color Lighter(Color c) =>
            new(Mathf.Min(1f, c.r + 0.1f), Mathf.Min(1f, c.g + 0.1f), Mathf.Min(1f, c.b + 0.1f), c.a);

        // ------------------------------------------------------------------
        // Layout

        private static (VisualElement row, VisualElement left, VisualElement right) Columns()
        {
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.FlexStart } };
            var left = new VisualElement();
            left.style.width = Length.Percent(50f);
            left.style.paddingRight = 28f;
            var right = new VisualElement();
            right.style.width = Length.Percent(50f);
            right.style.paddingLeft = 28f;
            row.Add(left);
            row.Add(right);
            return (row, left, right);
        }

        private static VisualElement Section(string title)
        {
            var heading = Ui.Text(title, 19f, Ui.Soft, true);
            heading.style.marginTop = 8f;
            heading.style.marginBottom = 4f;
            return heading;
        }

        /// <summary>
        /// One setting, its way of being changed in the same place every time. The words and
        /// the note under them are a block of their own so that it is the words that are
        /// centred, not the block - which is what a bare row puts in the middle.
        /// </summary>
        private static VisualElement Row(string name, string words, string hint, float labelWidth, VisualElement control)
        {
            var row = Ui.Row();
            row.name = name;
            row.style.minHeight = 54f;
            row.style.marginBottom = 6f;
            var said = new VisualElement { pickingMode = PickingMode.Ignore };
            said.style.width = labelWidth;
            said.style.flexShrink = 0f;
            said.style.paddingRight = 20f;
            var wording = Ui.Text(words, 26f, Ui.Paper, true);
            wording.style.whiteSpace = WhiteSpace.Normal;
            said.Add(wording);
            if (hint != null)
            {
                var extra = Ui.Text(hint, 19f, Ui.Soft);
                extra.style.whiteSpace = WhiteSpace.Normal;
                extra.style.marginTop = 0f;
                said.Add(extra);
            }
            row.Add(said);
            control.style.flexGrow = 1f;
            control.style.flexShrink = 1f;
            row.Add(control);
            return row;
        }

        /// <summary>
        /// A slider that snaps to its step, with the value it holds shown beside it.
        /// </summary>
        private VisualElement Slider(string name, int low, int high, int step,
                                     Func<int> get, Action<int> set, Func<int, string> shown, Action moved = null)
        {
            var row = Ui.Row();
            var slider = new SliderInt(low, high, SliderDirection.Horizontal, 0f) { name = name + "-slider", value = get() };
            // A page size of 0 makes a click on the bar move the knob there, rather than by a page
            // at a time.
            slider.pageSize = 0f;
            slider.style.flexGrow = 1f;
            slider.style.marginLeft = 0f;
            slider.style.marginRight = 18f;
            Big(slider);
            var value = Ui.Text(shown(get()), 26f, Ui.Paper, true, name + "-value");
            value.style.width = 84f;
            value.style.flexShrink = 0f;
            value.style.unityTextAlign = TextAnchor.MiddleRight;

            // A move made while quiet is taken back; otherwise the snapped value is given back,
            // so the setting and the slider agree.
            slider.RegisterValueChangedCallback(change =>
            {
                if (Quiet)
                {
                    // While quiet, the slider is put back to what the setting holds, so a click
                    // that took a key never moves a volume or the view.
                    slider.SetValueWithoutNotify(get());
                    return;
                }
                // The step is snapped by rounding, then clamped to the ends: with low 10, high 300
                // and step 5, a drag to 147 gives 145 and one to 148 gives 150. The clamp matters
                // only when the ends are not whole steps.
                int held = Mathf.Clamp(Mathf.RoundToInt((float)change.newValue / step) * step, low, high);
                if (held != change.newValue) slider.SetValueWithoutNotify(held);
                set(held);
                value.text = shown(get());
                moved?.Invoke();
            });
            refreshers.Add(() =>
            {
                if (slider.value != get()) slider.SetValueWithoutNotify(get());
                value.text = shown(get());
            });
            row.Add(slider);
            row.Add(value);
            return row;
        }

        /// <summary>
        /// The bar made thick and bright, with a large knob, so it is easy to find and to grab.
        /// </summary>
        private static void Big(SliderInt slider)
        {
            slider.style.height = 52f;
            // The inner parts are looked up by their Unity class names; any that cannot be found
            // are left as they are.
            var drag = slider.Q(null, "unity-base-slider__drag-container");
            if (drag != null) { drag.style.height = 52f; drag.style.flexGrow = 1f; }
            var track = slider.Q(null, "unity-base-slider__tracker");
            if (track != null)
            {
                track.style.position = Position.Absolute;
                track.style.left = 0f; track.style.right = 0f;
                track.style.top = Length.Percent(50f);
                track.style.height = 14f;
                // A negative margin of half the height puts the middle of the bar on the line
                // halfway down: half of 14 is 7.
                track.style.marginTop = -7f;
                track.style.backgroundColor = new Color(1f, 1f, 1f, 0.28f);
                Ui.Border(track, 0f, Color.clear);
                Ui.Round(track, 6f);
            }
            var knob = slider.Q(null, "unity-base-slider__dragger");
            if (knob != null)
            {
                knob.style.width = 36f;
                knob.style.height = 36f;
                knob.style.top = Length.Percent(50f);
                // Half of 36 is 18, so the knob is centred on the bar.
                knob.style.marginTop = -18f;
                knob.style.backgroundColor = Ui.Gold;
                Ui.Border(knob, 3f, new Color(1f, 1f, 1f, 0.9f));
                Ui.Round(knob, 18f);
            }
            // The dragger's own border is hidden.
            var dragger = slider.Q(null, "unity-base-slider__dragger-border");
            if (dragger != null) dragger.style.display = DisplayStyle.None;
        }

        private static readonly Color SwitchOn = new(0.22f, 0.62f, 0.34f);
        private static readonly Color SwitchOff = new(1f, 1f, 1f, 0.14f);

        /// <summary>
        /// A sliding switch: the knob sits at the right when on and at the left when off.
        /// </summary>
        public sealed class Switch : VisualElement, INotifyValueChanged<bool>
        {
            private readonly VisualElement knob;
            private bool on;

            public Switch(string name)
            {
                this.name = name;
                style.width = 96f;
                style.height = 50f;
                style.flexShrink = 0f;
                style.flexDirection = FlexDirection.Row;
                style.alignItems = Align.Center;
                Ui.Pad(this, 0f, 5f);
                Ui.Round(this, 25f);
                knob = new VisualElement { pickingMode = PickingMode.Ignore };
                knob.style.width = 38f;
                knob.style.height = 38f;
                knob.style.backgroundColor = Color.white;
                Ui.Round(knob, 19f);
                Add(knob);
                RegisterCallback<ClickEvent>(_ => value = !value);
                RegisterCallback<PointerEnterEvent>(_ => style.backgroundColor = Lighter(Back));
                RegisterCallback<PointerLeaveEvent>(_ => style.backgroundColor = Back);
                Paint();
            }

            private Color Back => on ? SwitchOn : SwitchOff;

            public bool value
            {
                get => on;
                set
                {
                    // Setting the same value sends no event, so a refresh never saves again.
                    if (on == value) return;
                    bool was = on;
                    SetValueWithoutNotify(value);
                    // The pooled event is released when the using block ends.
                    using var change = ChangeEvent<bool>.GetPooled(was, value);
                    change.target = this;
                    SendEvent(change);
                }
            }

            public void SetValueWithoutNotify(bool newValue)
            {
                on = newValue;
                Paint();
            }

            private void Paint()
            {
                style.justifyContent = on ? Justify.FlexEnd : Justify.FlexStart;
                style.backgroundColor = Back;
                Ui.Border(this, 2f, on ? SwitchOn : new Color(1f, 1f, 1f, 0.35f));
            }
        }

        /// <summary>
        /// A switch beside the words "On" and "Off", which are the same button - so reading
        /// what is being chosen does not mean finding out on which side a small switch is set.
        /// </summary>
        private VisualElement SwitchRowControl(string name, Func<bool> get, Action<bool> set)
        {
            var row = Ui.Row();
            var toggle = new Switch(name + "-toggle") { value = get() };
            var word = Ui.Text("", 26f, Ui.Paper, true, name + "-word");
            word.style.marginLeft = 16f;
            word.style.minWidth = 60f;
            void Say() { word.text = toggle.value ? "On" : "Off"; word.style.color = toggle.value ? Ui.Green : Ui.Soft; }
            Say();
            toggle.RegisterValueChangedCallback(change =>
            {
                // Taken back, because the touch that took the key is a move of its own.
                if (Quiet) { toggle.SetValueWithoutNotify(change.previousValue); Say(); return; }
                click?.Invoke();
                set(change.newValue);
                Say();
            });
            // The words are as much of the button as the switch is.
            word.RegisterCallback<ClickEvent>(_ => toggle.value = !toggle.value);
            refreshers.Add(() =>
            {
                if (toggle.value != get()) toggle.SetValueWithoutNotify(get());
                Say();
            });
            row.Add(toggle);
            row.Add(word);
            return row;
        }

        /// <summary>
        /// One thing to be one of a few. A choice that is not kept gets no refresher of its
        /// own and is repainted by whoever made it.
        /// </summary>
        private Button ChoiceButton(string name, string text, Func<bool> chosen, Action pick, bool kept = true)
        {
            Button button = null;
            // After a pick, everything is repainted so the old choice loses its gold; the variable
            // is declared first so the hover callbacks can refer to it.
            button = B(name, text, () => { pick(); Refresh(); }, Ui.Kind.Plain, 22f);
            button.style.marginRight = 10f;
            button.RegisterCallback<PointerLeaveEvent>(_ => Paint(button, chosen()));
            button.RegisterCallback<PointerEnterEvent>(_ =>
            {
                // A disabled row, such as the frame limits while the screen's speed is matched,
                // does not light up on hover.
                if (button.enabledInHierarchy && chosen()) button.style.backgroundColor = Lighter(Ui.Gold);
            });
            Paint(button, chosen());
            if (kept) refreshers.Add(() => Paint(button, chosen()));
            return button;
        }

        private VisualElement Choices(params (string name, string text, Func<bool> chosen, Action pick)[] options)
        {
            var row = Ui.Row();
            row.style.flexWrap = Wrap.Wrap;
            foreach (var o in options) row.Add(ChoiceButton(o.name, o.text, o.chosen, o.pick));
            return row;
        }
    }
}
