// Stand-in for the Unity engine: the Input System with one keyboard and one mouse whose state a run sets.
// Press()/Release() on a button or key and Set() on a mouse vector are queued and take effect at the next
// Engine.Frame, so wasPressedThisFrame is true for that frame; the mouse delta and scroll fall back to zero each frame.
// Actions read the controls their binding paths ("<Keyboard>/w", "<Mouse>/scroll/y", a 2DVector composite) name.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        internal readonly List<InputControl> children = new();
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        internal InputDevice device;
        internal T Add<T>(T c, string name, string display = null) where T : InputControl
        { c.name = name; c.displayName = display ?? name; c.device = this as InputDevice ?? device; children.Add(c); return c; }
        /// <summary>A child by name, "a/b" for deeper ones; names compare without regard to case.</summary>
        public T TryGetChildControl<T>(string path) where T : InputControl
        {
            InputControl at = this;
            foreach (var part in path.Split('/')) if ((at = at?.children.FirstOrDefault(c => string.Equals(c.name, part, StringComparison.OrdinalIgnoreCase))) == null) return null;
            return at as T;
        }
    }
    public class InputDevice : InputControl { }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard : InputDevice
    {
        readonly KeyControl[] keys;
        /// <summary>
        /// One keyboard is created up front and kept, so current is never null in this stub, unlike
        /// Unity, where Keyboard.current is null while no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new();
        Keyboard()
        {
            name = displayName = "Keyboard";
            keys = Enum.GetValues<Key>().Skip(1).Select(k =>
            {
                string n = k.ToString(), id = n.StartsWith("Digit") ? n[5..] : char.ToLowerInvariant(n[0]) + n[1..];
                return Add(new KeyControl { keyCode = k }, id, id.Length == 1 ? id.ToUpperInvariant() : n);
            }).ToArray();
            ctrlKey = Add(new ButtonControl { of = [this[Key.LeftCtrl], this[Key.RightCtrl]] }, "ctrl", "Ctrl");
        }
        public KeyControl this[Key key] => keys[(int)key - 1];
        public IReadOnlyList<KeyControl> allKeys => keys;
        public ButtonControl ctrlKey { get; }
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl leftMetaKey => this[Key.LeftMeta];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];
    }

    public class Mouse : InputDevice
    {
        /// <summary>
        /// As with the keyboard, one mouse always exists here, so current is never null, unlike
        /// Unity, where it is null with no mouse connected.
        /// </summary>
        public static Mouse current { get; } = new();
        Mouse()
        {
            name = displayName = "Mouse";
            leftButton = Add(new ButtonControl(), "leftButton", "Left Button");
            rightButton = Add(new ButtonControl(), "rightButton", "Right Button");
            middleButton = Add(new ButtonControl(), "middleButton", "Middle Button");
            forwardButton = Add(new ButtonControl(), "forwardButton", "Forward");
            backButton = Add(new ButtonControl(), "backButton", "Back");
            position = Add(new Vector2Control(false), "position", "Position");
            delta = Add(new Vector2Control(true), "delta", "Delta");
            scroll = Add(new Vector2Control(true), "scroll", "Scroll");
        }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
    }

    public static class InputSystem
    {
        static readonly List<Action> queued = new();
        public static IReadOnlyList<InputDevice> devices { get; } = [Keyboard.current, Mouse.current];
        internal static void Queue(Action change) { lock (queued) queued.Add(change); }
        /// <summary>Run by Engine.Frame before the scripts: the frame's input is taken in.</summary>
        internal static void Update()
        {
            foreach (var c in Mouse.current.children) if (c is Vector2Control { resets: true } v) v.value = default;
            Action[] now;
            lock (queued) { now = queued.ToArray(); queued.Clear(); }
            foreach (var change in now) change();
        }
        internal static InputControl Find(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith('<')) return null;
            int close = path.IndexOf('>');
            var device = devices.FirstOrDefault(d => close > 0 && d.name == path[1..close]);
            return close + 2 <= path.Length ? device?.TryGetChildControl<InputControl>(path[(close + 2)..]) : null;
        }
    }

    public enum InputActionType { Value, Button }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        internal string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
    }

    public class InputAction
    {
        internal readonly List<InputBinding> list = new();
        internal readonly string name;
        bool enabled;
        /// <summary>
        /// The constructor is internal in this stub, so actions come only from
        /// InputActionMap.AddAction; Unity's InputAction also has a public constructor.
        /// </summary>
        internal InputAction(string name, string binding)
        { this.name = name; if (!string.IsNullOrEmpty(binding)) list.Add(new InputBinding { path = binding }); }
        public IReadOnlyList<InputBinding> bindings => list.ToArray();
        /// <summary>
        /// Enable and Disable are internal here, so an action turns on and off only through its
        /// map; in Unity both are public on the action itself.
        /// </summary>
        internal void Enable() => enabled = true;
        internal void Disable() => enabled = false;
        IEnumerable<ButtonControl> Buttons() => enabled ? list.Where(b => !b.isComposite && !b.isPartOfComposite).Select(b => InputSystem.Find(b.effectivePath)).OfType<ButtonControl>() : [];
        /// <summary>
        /// Only button controls on plain bindings count, so an action bound only through a
        /// composite never reports pressed in this stub, unlike Unity, where IsPressed follows the
        /// actuation of any bound control, composites included.
        /// </summary>
        public bool IsPressed() => Buttons().Any(b => b.isPressed);
        public bool WasPressedThisFrame() => Buttons().Any(b => b.wasPressedThisFrame);
        /// <summary>A 2DVector composite gives right-left and up-down (normalized with mode=1); else the first bound control's value.</summary>
        public T ReadValue<T>() where T : struct
        {
            object v = default(T);
            if (!enabled) return (T)v;
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                if (b.isComposite)
                {
                    float Part(string n) { for (int j = i + 1; j < list.Count && list[j].isPartOfComposite; j++) if (string.Equals(list[j].name, n, StringComparison.OrdinalIgnoreCase) && InputSystem.Find(list[j].effectivePath) is AxisControl a) return a.ReadValue(); return 0; }
                    var d = new Vector2(Part("right") - Part("left"), Part("up") - Part("down"));
                    if (b.path.Contains("mode=1")) d = d.normalized;
                    if (d != Vector2.zero) v = typeof(T) == typeof(Vector2) ? d : (object)d.magnitude;
                }
                else if (!b.isPartOfComposite && InputSystem.Find(b.effectivePath) is { } c)
                {
                    if (c is Vector2Control v2) { if (typeof(T) == typeof(Vector2)) v = v2.ReadValue(); }
                    else if (c is AxisControl a && typeof(T) == typeof(float) && a.ReadValue() != 0) v = a.ReadValue();
                }
                if (!v.Equals(default(T))) break;
            }
            return (T)v;
        }
        public BindingSyntax AddBinding(string path) { list.Add(new InputBinding { path = path }); return new(this); }
        public CompositeSyntax AddCompositeBinding(string composite) { list.Add(new InputBinding { path = composite, name = composite.Split('(')[0], isComposite = true }); return new(this); }
        public void ApplyBindingOverride(int bindingIndex, string path) { var b = list[bindingIndex]; b.overridePath = path; list[bindingIndex] = b; }
        public void RemoveBindingOverride(int bindingIndex) { var b = list[bindingIndex]; b.overridePath = null; list[bindingIndex] = b; }
    }
    public struct BindingSyntax { readonly InputAction action; internal BindingSyntax(InputAction action) { this.action = action; } }
    public struct CompositeSyntax
    {
        readonly InputAction action;
        internal CompositeSyntax(InputAction action) { this.action = action; }
        public CompositeSyntax With(string name, string binding) { action.list.Add(new InputBinding { name = name, path = binding, isPartOfComposite = true }); return this; }
    }

    public class InputActionMap : IDisposable
    {
        readonly List<InputAction> list = new();
        bool enabled;
        /// <summary>
        /// The name argument is ignored in this stub, unlike Unity, where it becomes the map's
        /// name.
        /// </summary>
        public InputActionMap(string name = null) { }
        public IReadOnlyList<InputAction> actions => list.ToArray();
        /// <summary>
        /// The type argument is dropped, so Value and Button actions behave alike here; Unity keeps
        /// the action type.
        /// </summary>
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        { var a = new InputAction(name, binding); if (enabled) a.Enable(); list.Add(a); return a; }
        /// <summary>
        /// Actions are matched by name alone in this stub; Unity's FindAction also accepts a
        /// "map/action" path or an action id.
        /// </summary>
        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false)
            => list.FirstOrDefault(a => string.Equals(a.name, nameOrId, StringComparison.OrdinalIgnoreCase)) ?? (throwIfNotFound ? throw new ArgumentException($"Cannot find action '{nameOrId}'") : null);
        public void Enable() { enabled = true; foreach (var a in list) a.Enable(); }
        public void Disable() { enabled = false; foreach (var a in list) a.Disable(); }
        public void Dispose() => Disable();
    }

    public static class InputControlPath
    {
        [Flags] public enum HumanReadableStringOptions { None = 0, OmitDevice = 2, UseShortNames = 4 }
        /// <summary>
        /// UseShortNames and the control argument are ignored in this stub, unlike Unity, which
        /// honours both.
        /// </summary>
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            if (string.IsNullOrEmpty(path)) return "";
            var found = InputSystem.Find(path);
            string word = found?.displayName ?? path[(path.LastIndexOf('/') + 1)..];
            return options.HasFlag(HumanReadableStringOptions.OmitDevice) || found == null ? word : $"{word} [{found.device.displayName}]";
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl
    {
        internal Func<float> read;
        public virtual float ReadValue() => read?.Invoke() ?? 0;
    }

    /// <summary>Press() and Release() take effect at the next Engine.Frame.</summary>
    public class ButtonControl : AxisControl
    {
        internal ButtonControl[] of;
        bool down; int pressedFrame = -1;
        public bool isPressed => of?.Any(b => b.isPressed) ?? down;
        public bool wasPressedThisFrame => of?.Any(b => b.wasPressedThisFrame) ?? pressedFrame == Time.frameCount;
        public override float ReadValue() => isPressed ? 1 : 0;
        public void Press() => InputSystem.Queue(() => { if (!down) { down = true; pressedFrame = Time.frameCount; } });
        public void Release() => InputSystem.Queue(() => down = false);
    }
    public class KeyControl : ButtonControl { public Key keyCode { get; internal set; } }

    public class Vector2Control : InputControl
    {
        internal readonly bool resets;
        internal Vector2 value;
        internal Vector2Control(bool resets)
        {
            this.resets = resets;
            x = Add(new AxisControl { read = () => value.x }, "x");
            y = Add(new AxisControl { read = () => value.y }, "y");
        }
        public AxisControl x { get; }
        public AxisControl y { get; }
        public Vector2 ReadValue() => value;
        /// <summary>Position holds what was set; delta and scroll add up the frame's sets and go back to zero the frame after.</summary>
        public void Set(Vector2 v) => InputSystem.Queue(() => value = resets ? value + v : v);
    }
}
