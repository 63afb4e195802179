/*
 * Maps the game's named controls to keys in a Unity Input System action map. It stores only the
 * differences from each control's default path, in Settings.KeyChanges, and Load reapplies them to
 * a map. Change swaps keys between game controls and passes any clash on to a level's own action
 * map. MakeLevel builds that map from the level's definitions and from keys saved in
 * Settings.LevelKeyChanges. The pick control's key gives way, so level controls may share it. Name
 * turns paths into readable labels, and the Pressed family of methods reads raw keyboard and mouse
 * presses for the current frame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vellevan.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Vellevan
{
    public static class KeyBindings
    {
        /// <summary>
        /// Every game control, with its id (the key used in the saved string), its words for
        /// display, the action name in the map, an optional composite part, which plain binding of
        /// the action it is, and its default path.
        /// </summary>
        public static readonly Bindable[] All =
        {
            Walk("forward", "Walk forward", "Up", "<Keyboard>/w"),
            Walk("back", "Walk back", "Down", "<Keyboard>/s"),
            Walk("left", "Walk left", "Left", "<Keyboard>/a"),
            Walk("right", "Walk right", "Right", "<Keyboard>/d"),
            Of("jump", "Jump", "Jump", "<Keyboard>/space"),
            Of("sneak", "Sneak", "Sneak", "<Keyboard>/leftShift"),
            Of("sprint", "Sprint", "Sprint", "<Keyboard>/leftCtrl"),
            Of("attack", "Hit and break blocks", "Attack", "<Mouse>/leftButton"),
            Of("use", "Place blocks and use things", "Use", "<Mouse>/rightButton"),
            Of("pick", "Pick the block you look at", "Pick", "<Mouse>/middleButton"),
            Of("drop", "Drop what is in your hand (with Ctrl: all of it)", "Drop", "<Keyboard>/q"),
            Of("inventory", "Open and close the inventory", "Inventory", "<Keyboard>/e"),
            Of("craft", "Make things", "Craft", "<Keyboard>/c"),
            Of("atlas", "Open the map", "Atlas", "<Keyboard>/m"),
            Of("slot1", "Hotbar 1", "Slot1", "<Keyboard>/1"),
            Of("slot2", "Hotbar 2", "Slot2", "<Keyboard>/2"),
            Of("slot3", "Hotbar 3", "Slot3", "<Keyboard>/3"),
            Of("slot4", "Hotbar 4", "Slot4", "<Keyboard>/4"),
            Of("slot5", "Hotbar 5", "Slot5", "<Keyboard>/5"),
            Of("slot6", "Hotbar 6", "Slot6", "<Keyboard>/6"),
            Of("slot7", "Hotbar 7", "Slot7", "<Keyboard>/7"),
            Of("slot8", "Hotbar 8", "Slot8", "<Keyboard>/8"),
            Of("slot9", "Hotbar 9", "Slot9", "<Keyboard>/9"),
            Of("view", "Change the view", "View", "<Keyboard>/f5"),
            Of("view2", "Change the view (second key)", "View", "<Keyboard>/v", 1),
            Of("players", "Show who is playing (hold)", "Players", "<Keyboard>/tab"),
            Of("numbers", "Show frames and ping", "Numbers", "<Keyboard>/f3"),
            Of("screenshot", "Take a picture of the screen", "Screenshot", "<Keyboard>/f2"),
            Of("fullscreen", "Full screen", "FullScreen", "<Keyboard>/f11"),
        };

        /// <summary>
        /// A plain control: no composite part, and nth picks which of the action's key or mouse
        /// bindings it owns, so view2 with nth 1 is the second binding of View.
        /// </summary>
        private static Bindable Of(string id, string words, string action, string key, int nth = 0)
            => new Bindable(id, words, action, null, nth, key);

        /// One part of the walking composite.
        private static Bindable Walk(string id, string words, string part, string key)
            => new Bindable(id, words, "Move", part, 0, key);

        /// <summary>
        /// One row of All. Part is set only for the walking composite parts, and the Minecraft
        /// field holds the path the control returns to on reset.
        /// </summary>
        public sealed class Bindable
        {
            public readonly string Id, Words, Action, Part;
            public readonly int Nth;
            public readonly string Minecraft;

            public Bindable(string id, string words, string action, string part, int nth, string minecraft)
            {
                Id = id;
                Words = words;
                Action = action;
                Part = part;
                Nth = nth;
                Minecraft = minecraft;
            }
        }

        public static Bindable Find(string id) => Array.Find(All, b => b.Id == id);

        /// <summary>
        /// Only the pick control gives way: its key is not counted as taken by level controls, and
        /// Change hands keys differently when pick is the one moved.
        /// </summary>
        public static bool GivesWay(Bindable b) => b != null && b.Id == "pick";

        public static bool IsWheel(string path) => Same(path, "<Mouse>/wheelUp") || Same(path, "<Mouse>/wheelDown");

        /// <summary>
        /// Finds the index, within the action's bindings, of the binding this control owns, or -1
        /// when the map, action or binding is missing. Composite parts match by part name,
        /// case-insensitive. Plain controls count only non-composite key or mouse bindings and take
        /// the Nth. For example, View with bindings [gamepad, f5, v] gives view index 1 and view2
        /// index 2. The test uses binding.path, not the overridden path, so an override never
        /// changes which binding is picked.
        /// </summary>
        private static int IndexOf(InputActionMap map, Bindable b,
            out InputAction action)
        {
            const StringComparison byWords = StringComparison.OrdinalIgnoreCase;
            action = map?.FindAction(b.Action, false);
            if (action == null)
            {
                return -1;
            }
            var bindings = action.bindings;
            var seen = 0;
            for (var i = 0; i < bindings.Count; i++)
            {
                var binding = bindings[i];
                if (b.Part != null)
                {
                    if (binding.isPartOfComposite && string.Equals(binding.name, b.Part, byWords) && KeyOrMouse(binding.path))
                    {
                        return i;
                    }
                }
                else if (!binding.isComposite && !binding.isPartOfComposite && KeyOrMouse(binding.path))
                {
                    if (seen++ == b.Nth)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// Whether a path is a key or a mouse button.
        private static bool KeyOrMouse(string path) =>
            path != null && (path.StartsWith("<Keyboard>/", StringComparison.Ordinal)
                             || path.StartsWith("<Mouse>/", StringComparison.Ordinal));

        /// The key a control is done with at the moment, counting an earlier change (its
        /// minecraft key if it has none).
        public static string PathOf(InputActionMap map, Bindable b)
        {
            var i = IndexOf(map, b, out InputAction action);
            // effectivePath includes any override, so a changed key shows here. If the binding is
            // not found, the default path is reported.
            return i >= 0 ? action.bindings[i].effectivePath : b.Minecraft;
        }

        private static bool Same(string a, string b) =>
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// Gives a control a key in the hand's own map: the minecraft key removes the
        /// change instead of keeping it.
        private static void Put(InputActionMap map, Bindable b, string path)
        {
            var i = IndexOf(map, b, out var action);
            if (i < 0)
            {
                return;
            }
            // Setting the default removes the override instead of storing it, which keeps Save's
            // output limited to real changes.
            if (Same(path, b.Minecraft))
            {
                action.RemoveBindingOverride(i);
            }
            else
            {
                action.ApplyBindingOverride(i, path);
            }
        }

        public static void Load(InputActionMap map)
        {
            // Every control is put, not only the saved ones, so a map with stale overrides is
            // brought back to defaults where nothing is saved.
            var parsed = Parse(Settings.KeyChanges);
            foreach (var b in All)
            {
                Put(map, b, parsed.TryGetValue(b.Id, out var path) ? path : b.Minecraft);
            }
        }

        /// <summary>
        /// Reads "id=path" pairs split by ';', for example
        /// "jump=&lt;Keyboard&gt;/f;drop=&lt;Keyboard&gt;/r". Pairs with no '=' or an empty id (at
        /// &lt;= 0), unknown ids and paths that are not keys or mouse buttons are skipped. A
        /// repeated id keeps its last path.
        /// </summary>
        private static Dictionary<string, string> Parse(string text)
        {
            var parsed = new Dictionary<string, string>();
            foreach (var pair in (text ?? "").Split(';'))
            {
                var at = pair.IndexOf('=');
                if (at <= 0)
                {
                    continue;
                }
                var id = pair.Substring(0, at);
                var path = pair.Substring(at + 1);
                if (Find(id) != null && KeyOrMouse(path))
                {
                    parsed[id] = path;
                }
            }
            return parsed;
        }

        /// <summary>
        /// Writes the same "id=path;..." form read by Parse, in the order of All, leaving out
        /// controls at their default path.
        /// </summary>
        private static void Save(InputActionMap map)
        {
            var text = new StringBuilder();
            foreach (var b in All)
            {
                var path = PathOf(map, b);
                if (Same(path, b.Minecraft))
                {
                    continue;
                }
                if (text.Length > 0)
                {
                    text.Append(';');
                }
                text.Append(b.Id).Append('=').Append(path);
            }
            Settings.KeyChanges = text.ToString();
        }

        public static string Change(InputActionMap map, Bindable b, string path)
        {
            return Change(map, b, path, null, null);
        }

        /// Moves a control to a key; the control that had the key gets the first one's,
        /// and a level control holding a key the game now needs is handed the freed one.
        /// Says what went with it, or null when nothing is to be said.
        public static string Change(InputActionMap map, Bindable b, string path,
            InputActionMap level, Definitions defs)
        {
            // The key the control has now, which the other control receives if it held the new
            // key.
            var first = PathOf(map, b);
            if (Same(first, path))
            {
                return null;
            }
            Bindable other = null;
            // Only the first other control found with the path is swapped, in the order of All.
            foreach (var candidate in All)
            {
                if (candidate != b && Same(PathOf(map, candidate), path))
                {
                    other = candidate;
                    break;
                }
            }
            // Both bindings are put before Save, so the stored text reflects the finished swap.
            Put(map, b, path);
            if (other != null)
            {
                Put(map, other, first);
            }
            Save(map);
            // For example, moving jump from Space to Q while drop has Q gives drop Space and
            // reports "Q was the key for "Drop ...", so ... now has Space."
            var lines = other == null
                ? null
                : Name(path) + " was the key for \"" + other.Words + "\", "
                  + "so \"" + other.Words + "\" now has " + Name(first) + ".";
            // A normal control now holds path, so a level control using path is handed first. When
            // pick moves, its own new key may stay shared, but the swapped control now holds
            // first, so a level control on first is handed path instead; with no swap, nothing is
            // handed.
            var handed = !GivesWay(b)
                ? HandToLevel(level, defs, path, first)
                : other != null ? HandToLevel(level, defs, first, path) : null;
            if (lines == null)
            {
                return handed;
            }
            return handed == null ? lines : lines + " " + handed;
        }

        /// <summary>
        /// Only game controls are reset; level keys in Settings.LevelKeyChanges are left as they
        /// are.
        /// </summary>
        public static void Reset(InputActionMap map)
        {
            foreach (var b in All)
            {
                Put(map, b, b.Minecraft);
            }
            Settings.KeyChanges = "";
        }

        /// The name of a key from its path.
        public static string Name(string path)
        {
            // Null or empty paths, as used for keyless level controls, read as "None".
            if (string.IsNullOrEmpty(path))
            {
                return "None";
            }
            var slash = path.IndexOf('/');
            var part = slash >= 0 ? path.Substring(slash + 1) : path;
            if (path.StartsWith("<Mouse>/", StringComparison.Ordinal))
            {
                switch (part)
                {
                    case "leftButton": return "Left click";
                    case "rightButton": return "Right click";
                    case "middleButton": return "Middle click";
                    case "forwardButton": return "Mouse forward";
                    case "backButton": return "Mouse back";
                    case "wheelUp": return "Wheel up";
                    case "wheelDown": return "Wheel down";
                }
            }
            if (path.StartsWith("<Keyboard>/", StringComparison.Ordinal))
            {
                switch (part)
                {
                    case "space": return "Space";
                    case "leftShift": return "Left Shift";
                    case "rightShift": return "Right Shift";
                    case "leftCtrl": return "Left Ctrl";
                    case "rightCtrl": return "Right Ctrl";
                    case "leftAlt": return "Left Alt";
                    case "rightAlt": return "Right Alt";
                    case "leftMeta": return "Left Cmd";
                    case "rightMeta": return "Right Cmd";
                    case "tab": return "Tab";
                    case "enter": return "Enter";
                    case "backspace": return "Backspace";
                    case "capsLock": return "Caps Lock";
                    case "upArrow": return "Up arrow";
                    case "downArrow": return "Down arrow";
                    case "leftArrow": return "Left arrow";
                    case "rightArrow": return "Right arrow";
                }
                // A single letter or digit as the keyboard's layout shows it, and a short
                // key name in capitals.
                if (Keyboard.current?.TryGetChildControl<KeyControl>(part)?.displayName is { } word)
                {
                    // A one-character key uses the layout's label, so a key named "q" whose
                    // display name is "a" shows as "A". Names of three characters or fewer, such
                    // as f11, are upper-cased to "F11".
                    if (part.Length == 1 && word.Length == 1)
                    {
                        return word.ToUpperInvariant();
                    }
                    if (part.Length <= 3)
                    {
                        return part.ToUpperInvariant();
                    }
                }
            }
            // Anything not covered above, or any key when no keyboard is present, falls back to
            // the Input System's short readable name.
            return InputControlPath.ToHumanReadableString(path,
                InputControlPath.HumanReadableStringOptions.UseShortNames);
        }

        /// The key or mouse button pressed this frame, or null; escape is reported on its
        /// own and gives null.
        public static string Pressed(out bool escape, bool wheel = false)
        {
            escape = false;
            string path = null;
            // Keyboards are always scanned, even after a path is found, so an escape press
            // anywhere still cancels the result.
            foreach (var device in InputSystem.devices)
            {
                switch (device)
                {
                    case Keyboard current:
                        foreach (var control in current.allKeys)
                        {
                            if (control == null || !control.wasPressedThisFrame)
                            {
                                continue;
                            }
                            if (control.keyCode == Key.Escape)
                            {
                                escape = true;
                            }
                            else if (path == null && control.keyCode != Key.None)
                            {
                                path = "<Keyboard>/" + control.name;
                            }
                        }
                        break;
                    // A mouse is checked only while no key has been found, in device order.
                    case Mouse current when path == null:
                        foreach (var button in new[]
                        {
                            current.leftButton, current.rightButton, current.middleButton,
                            current.forwardButton, current.backButton,
                        })
                        {
                            if (button != null && button.wasPressedThisFrame)
                            {
                                path = "<Mouse>/" + button.name;
                                break;
                            }
                        }
                        // The wheel counts only when asked for, and only if no button was clicked;
                        // a positive scroll y is wheel up.
                        if (wheel && path == null)
                        {
                            var turned = current.scroll.ReadValue().y;
                            if (turned != 0)
                            {
                                path = turned > 0 ? "<Mouse>/wheelUp" : "<Mouse>/wheelDown";
                            }
                        }
                        break;
                }
            }
            // Escape wins over any other press in the same frame and gives null with escape set.
            return escape ? null : path;
        }

        /// The escape key pressed this frame.
        public static bool EscapePressed()
        {
            foreach (var device in InputSystem.devices)
            {
                if (device is Keyboard current && current.escapeKey.wasPressedThisFrame)
                {
                    return true;
                }
            }
            return false;
        }

        /// The reload key (F5) pressed this frame.
        public static bool ReloadPressed()
        {
            foreach (var device in InputSystem.devices)
            {
                if (device is Keyboard current && current.f5Key.wasPressedThisFrame)
                {
                    return true;
                }
            }
            return false;
        }

        /// Whether a mouse button was clicked this frame, and where the pointer was.
        public static bool MousePressed(out Vector2 at)
        {
            foreach (var device in InputSystem.devices)
            {
                // Only the left, right and middle buttons count; the position comes from the first
                // mouse found with a click.
                if (device is Mouse current
                    && (current.leftButton.wasPressedThisFrame
                        || current.rightButton.wasPressedThisFrame
                        || current.middleButton.wasPressedThisFrame))
                {
                    at = current.position.ReadValue();
                    return true;
                }
            }
            at = default;
            return false;
        }

        /// Whether a mouse button is held now.
        public static bool MouseHeld()
        {
            foreach (var device in InputSystem.devices)
            {
                if (device is Mouse current
                    && (current.leftButton.isPressed || current.rightButton.isPressed
                        || current.middleButton.isPressed))
                {
                    return true;
                }
            }
            return false;
        }

        /// The saved keys of level controls, by control name.
        private static Dictionary<string, string> LevelSaved()
        {
            var saved = new Dictionary<string, string>();
            foreach (var pair in (Settings.LevelKeyChanges ?? "").Split(';'))
            {
                var at = pair.IndexOf('=');
                if (at <= 0)
                {
                    continue;
                }
                var name = pair.Substring(0, at);
                var path = pair.Substring(at + 1);
                if (KeyOrMouse(path))
                {
                    saved[name] = path;
                }
            }
            return saved;
        }

        /// Keeps a level control's key, or forgets it when there is none.
        private static void SaveLevel(string name, string path)
        {
            var saved = LevelSaved();
            if (string.IsNullOrEmpty(path))
            {
                saved.Remove(name);
            }
            else
            {
                saved[name] = path;
            }
            var text = new StringBuilder();
            foreach (var pair in saved)
            {
                if (text.Length > 0)
                {
                    text.Append(';');
                }
                text.Append(pair.Key).Append('=').Append(pair.Value);
            }
            Settings.LevelKeyChanges = text.ToString();
        }

        /// The action map of a level's own controls: each gets its saved key or its
        /// default, unless the game (or the sheet) already uses that key, in which case it
        /// is listed as keyless.
        public static InputActionMap MakeLevel(Definitions defs, InputActionMap own, List<ControlDef> keyless)
        {
            // The keyless list is cleared even when there are no definitions, so callers never see
            // an old list.
            var level = new InputActionMap("Level");
            keyless?.Clear();
            if (defs == null)
            {
                return level;
            }
            var saved = LevelSaved();
            var taken = new List<string>();
            // Every game key except pick's counts as taken, so level controls never share them;
            // pick gives way.
            foreach (var b in All)
            {
                if (!GivesWay(b))
                {
                    taken.Add(PathOf(own, b));
                }
            }
            if (defs.Attributes.Sheet)
            {
                // K is reserved for the character sheet in levels that have one.
                taken.Add("<Keyboard>/k");
            }
            foreach (var control in defs.Controls)
            {
                // The saved key wins over the level's default from Core.Controls.Path.
                var wanted = saved.TryGetValue(control.Name, out var kept) ? kept : Core.Controls.Path(control.Key);
                // A default gives way to a key saved for another of the level's controls, since a
                // control swapped to keyless has no saved entry.
                if (!saved.ContainsKey(control.Name) && defs.Controls.Exists(c => saved.TryGetValue(c.Name, out var s) && Same(s, wanted)))
                {
                    wanted = null;
                }
                // A key already taken, by the game or by an earlier level control, leaves this
                // control keyless. For example, two controls both defaulting to G: the first in
                // the list gets G and the second is listed keyless.
                if (wanted != null && taken.Exists(t => Same(t, wanted)))
                {
                    keyless?.Add(control);
                    wanted = null;
                }
                else if (wanted == null)
                {
                    keyless?.Add(control);
                }
                // Actions are added in the order of defs.Controls, so action index i is control i;
                // LevelPathOf, ChangeLevel and HandToLevel rely on this. A keyless control gets an
                // empty binding.
                level.AddAction("level:" + control.Name, InputActionType.Button).AddBinding(wanted ?? "");
                if (wanted != null)
                {
                    // Recording the key makes later controls with the same key give way.
                    taken.Add(wanted);
                }
            }
            level.Enable();
            return level;
        }

        /// The key a level control is done with, or null when it has none.
        public static string LevelPathOf(InputActionMap level, int i)
        {
            // i indexes the map's actions, which MakeLevel created in the same order as
            // defs.Controls.
            if (level == null || i < 0 || i >= level.actions.Count)
            {
                return null;
            }
            var bindings = level.actions[i].bindings;
            if (bindings.Count == 0)
            {
                return null;
            }
            // An empty effective path means keyless and is reported as null.
            var path = bindings[0].effectivePath;
            return string.IsNullOrEmpty(path) ? null : path;
        }

        /// The level control done with a key, or -1.
        public static int LevelWith(InputActionMap level, string path)
        {
            if (level == null || string.IsNullOrEmpty(path))
            {
                return -1;
            }
            // The first action holding the key is returned; comparison ignores case.
            for (var i = 0; i < level.actions.Count; i++)
            {
                if (Same(LevelPathOf(level, i), path))
                {
                    return i;
                }
            }
            return -1;
        }

        /// What a level calls one of its controls.
        public static string LevelWords(Definitions defs, ControlDef c)
        {
            // An out-of-range text index falls back to the control's own name.
            if (c.Text < 0 || c.Text >= defs.Texts.Count)
            {
                return c.Name;
            }
            return defs.Texts[c.Text].Template;
        }

        private static void PutLevel(InputActionMap level, int i, string path)
        {
            // A null path becomes an empty override, which leaves the control with no key.
            level.actions[i].ApplyBindingOverride(0, path ?? "");
        }

        /// Moves a level control to a key: a game control with that key takes the level
        /// control's old one, another level control with it swaps. Says what went with it.
        public static string ChangeLevel(InputActionMap own, InputActionMap level, Definitions defs, int i, string path)
        {
            // The index is checked against defs.Controls, and the level's actions are assumed to
            // follow the same order.
            if (level == null || defs == null || i < 0 || i >= defs.Controls.Count)
            {
                return null;
            }
            var control = defs.Controls[i];
            var words = LevelWords(defs, control);
            var first = LevelPathOf(level, i);
            if (Same(first, path))
            {
                return null;
            }
            // K cannot be given while the level has a character sheet; the control keeps its key
            // and only a message is returned.
            if (defs.Attributes.Sheet && Same(path, "<Keyboard>/k"))
            {
                return "K opens the character sheet in this level: \"" + words + "\" keeps " + Name(first) + ".";
            }
            Bindable gameKey = null;
            foreach (var b in All)
            {
                // Pick is skipped, since its key may be shared with level controls without a swap.
                if (!GivesWay(b) && Same(PathOf(own, b), path))
                {
                    gameKey = b;
                    break;
                }
            }
            if (gameKey != null)
            {
                // The game control would have to take the level control's old key. A keyless or
                // wheel old key cannot be given, so nothing changes and only advice is returned.
                if (first == null)
                {
                    return Name(path) + " is the key for \"" + gameKey.Words + "\": give that another key first, "
                           + "then \"" + words + "\" can have " + Name(path) + ".";
                }
                if (IsWheel(first))
                {
                    return Name(path) + " is the key for \"" + gameKey.Words + "\", which cannot take the wheel in exchange: "
                           + "give that another key first, then \"" + words + "\" can have " + Name(path) + ".";
                }
                // Both maps are disabled while the bindings are changed and saved, then enabled
                // again, own first and level last.
                level.Disable();
                own.Disable();
                PutLevel(level, i, path);
                Put(own, gameKey, first);
                Save(own);
                SaveLevel(control.Name, path);
                own.Enable();
                level.Enable();
                return Name(path) + " was the key for \"" + gameKey.Words + "\", "
                       + "so \"" + gameKey.Words + "\" now has " + Name(first) + ".";
            }
            var other = -1;
            for (var k = 0; k < defs.Controls.Count; k++)
            {
                if (k != i && Same(LevelPathOf(level, k), path))
                {
                    other = k;
                    break;
                }
            }
            // With no game control in the way, the key goes to this level control, and any other
            // level control holding it swaps and takes the old key. When the old key was none, the
            // other control ends up keyless and its saved entry is removed. The result is null
            // when no other control held the key.
            level.Disable();
            PutLevel(level, i, path);
            SaveLevel(control.Name, path);
            string said = null;
            if (other >= 0)
            {
                PutLevel(level, other, first);
                SaveLevel(defs.Controls[other].Name, first);
                var otherWords = LevelWords(defs, defs.Controls[other]);
                said = first == null
                    ? Name(path) + " was the key for \"" + otherWords + "\", which now has no key."
                    : Name(path) + " was the key for \"" + otherWords + "\", so \"" + otherWords + "\" now has " + Name(first) + ".";
            }
            level.Enable();
            return said;
        }

        /// Gives the level control done with a key the old one instead, and says so; null
        /// when no level control had the key.
        public static string HandToLevel(InputActionMap level, Definitions defs, string path, string old)
        {
            // Only the first level control holding path is changed. old may be null, which leaves
            // that control keyless and deletes its saved entry.
            if (level == null || defs == null)
            {
                return null;
            }
            for (var i = 0; i < defs.Controls.Count; i++)
            {
                if (Same(LevelPathOf(level, i), path))
                {
                    level.Disable();
                    PutLevel(level, i, old);
                    SaveLevel(defs.Controls[i].Name, old);
                    level.Enable();
                    var words = LevelWords(defs, defs.Controls[i]);
                    return Name(path) + " was the key for \"" + words + "\" in this level, "
                           + "so \"" + words + "\" now has " + Name(old) + ".";
                }
            }
            return null;
        }
    }
}
