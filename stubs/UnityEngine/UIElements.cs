// Stand-in for the Unity engine: UI Toolkit as a real element tree (Add, Clear, Q, parents and children, class lists,
// inline styles, texts, values) with events that trickle down and bubble up (SendEvent). A Button's clicked runs on a
// ClickEvent. There is no layout engine: layout is worked out from the inline sizes and offsets alone
// (pixels, or percent of the parent; unset sizes fill the parent; a root fills the Screen). Nothing is drawn.
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements
{
    using StyleFloat = Style<float>;
    using StyleInt = Style<int>;
    using StyleColor = Style<Color>;
    using StyleTranslate = Style<Translate>;
    using StyleRotate = Style<Rotate>;
    using StyleScale = Style<Scale>;
    using StyleTransformOrigin = Style<TransformOrigin>;
    using StyleTextShadow = Style<TextShadow>;

    /// <summary>
    /// Style values are stored by property name in a dictionary and read back through reflection. A
    /// value never set reads with keyword Null, and IResolvedStyle and layout count an entry as set
    /// only when its keyword is Undefined. Elements link to their parent and children directly, and
    /// an element's panel is the one owned by its topmost ancestor, which a UIDocument root gets.
    /// SendEvent walks up the parent chain from the target: trickle-down callbacks run root first,
    /// then the others run from the target outward, stopping as soon as propagation is stopped.
    /// Events that don't bubble reach only the target in that second pass. BaseField trims or
    /// clamps a new value through Fit and sends a ChangeEvent only when the fitted value differs
    /// from the current one.
    /// </summary>
    public enum StyleKeyword { Undefined, Null, None }
    public enum LengthUnit { Pixel, Percent }
    public enum AngleUnit { Degree }
    public enum Align { FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd }
    public enum FlexDirection { Column, Row, RowReverse }
    public enum Wrap { Wrap }
    public enum Position { Relative, Absolute }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Overflow { Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum TextOverflow { Ellipsis }
    public enum PickingMode { Position, Ignore }
    public enum ScrollViewMode { Vertical, Horizontal }
    public enum ScrollerVisibility { Hidden }
    public enum SliderDirection { Horizontal }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum ArcDirection { Clockwise }
    public enum FillRule { NonZero }
    public enum LineCap { Round }
    public enum LineJoin { Round }
    public enum Repeat { NoRepeat }
    public enum BackgroundPositionKeyword { Top, Left }

    public struct Length
    {
        public float value; public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new(value, LengthUnit.Percent);
        public static Length Pixels(float value) => new(value);
        public static implicit operator Length(float value) => new(value);
        internal float Of(float whole) => unit == LengthUnit.Percent ? whole * value / 100 : value;
    }
    public struct Angle
    {
        public float value; public AngleUnit unit;
        public Angle(float value, AngleUnit unit = AngleUnit.Degree) { this.value = value; this.unit = unit; }
        public static Angle Degrees(float value) => new(value);
        public static implicit operator Angle(float value) => new(value);
    }
    public struct Translate { public Length x, y; public float z; public Translate(Length x, Length y, float z = 0) { this.x = x; this.y = y; this.z = z; } }
    public struct Rotate { public Angle angle; public Vector3 axis; public Rotate(Angle angle) { this.angle = angle; axis = Vector3.forward; } }
    public struct Scale { public Vector3 value; public Scale(Vector2 scale) { value = new(scale.x, scale.y, 1); } }
    public struct TransformOrigin { public Length x, y; public float z; public TransformOrigin(Length x, Length y, float z = 0) { this.x = x; this.y = y; this.z = z; } }
    public struct TextShadow { public Vector2 offset; public float blurRadius; public Color color; }
    public struct Background
    {
        public Texture2D texture; public RenderTexture renderTexture;
        internal static Background FromTexture2D(Texture2D t) => new() { texture = t };
        public static Background FromRenderTexture(RenderTexture t) => new() { renderTexture = t };
    }
    public struct BackgroundPosition { public BackgroundPositionKeyword keyword; public Length offset; public BackgroundPosition(BackgroundPositionKeyword keyword, Length offset) { this.keyword = keyword; this.offset = offset; } }
    public struct BackgroundRepeat { public Repeat x, y; public BackgroundRepeat(Repeat x, Repeat y) { this.x = x; this.y = y; } }
    public struct BackgroundSize { public Length x, y; public BackgroundSize(Length x, Length y) { this.x = x; this.y = y; } }

    public struct StyleLength
    {
        public Length value { get; set; } public StyleKeyword keyword { get; set; }
        public StyleLength(Length v) : this() { value = v; }
        public static implicit operator StyleLength(Length v) => new(v); public static implicit operator StyleLength(float v) => new(v);
    }
    public struct StyleEnum<T> where T : struct, Enum
    {
        public T value { get; set; } public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) : this() { value = v; }
        public static implicit operator StyleEnum<T>(T v) => new(v);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && EqualityComparer<T>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object o) => o is StyleEnum<T> e && this == e;
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }
    /// <summary>The style values the client never names, as one generic (the engine has a struct for each).</summary>
    public struct Style<T>
    {
        public T value { get; set; } public StyleKeyword keyword { get; set; }
        public Style(T v) : this() { value = v; }
        public static implicit operator Style<T>(T v) => new(v);
    }
    public struct StyleBackground
    {
        public Background value { get; set; } public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) : this() { value = v; } public StyleBackground(Texture2D v) : this() { value = Background.FromTexture2D(v); } public StyleBackground(StyleKeyword k) : this() { keyword = k; }
        public static implicit operator StyleBackground(Background v) => new(v); public static implicit operator StyleBackground(StyleKeyword k) => new(k);
    }
    public struct StyleBackgroundPosition
    {
        public BackgroundPosition value { get; set; } public StyleKeyword keyword { get; set; }
        public StyleBackgroundPosition(BackgroundPosition v) : this() { value = v; }
    }
    public struct StyleBackgroundRepeat
    {
        public BackgroundRepeat value { get; set; } public StyleKeyword keyword { get; set; }
        public StyleBackgroundRepeat(BackgroundRepeat v) : this() { value = v; }
        public static implicit operator StyleBackgroundRepeat(BackgroundRepeat v) => new(v);
    }
    public struct StyleBackgroundSize
    {
        public BackgroundSize value { get; set; } public StyleKeyword keyword { get; set; }
        public StyleBackgroundSize(BackgroundSize v) : this() { value = v; }
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new(v);
    }

    /// <summary>The inline style (an interface in the engine). A value never set reads with keyword Null.</summary>
    public sealed class IStyle
    {
        readonly Dictionary<string, object> values = new();
        T Get<T>([CallerMemberName] string n = "") where T : struct
        {
            if (values.TryGetValue(n, out var v)) return (T)v;
            object unset = new T(); typeof(T).GetProperty("keyword").SetValue(unset, StyleKeyword.Null); return (T)unset;
        }
        void Put<T>(T v, [CallerMemberName] string n = "") => values[n] = v;
        internal bool Has(string n) => values.TryGetValue(n, out var v) && (StyleKeyword)v.GetType().GetProperty("keyword").GetValue(v) == StyleKeyword.Undefined;
        public StyleEnum<Align> alignContent { get => Get<StyleEnum<Align>>(); set => Put(value); }
        public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(); set => Put(value); }
        public StyleEnum<Align> alignSelf { get => Get<StyleEnum<Align>>(); set => Put(value); }
        public StyleColor backgroundColor { get => Get<StyleColor>(); set => Put(value); }
        public StyleBackground backgroundImage { get => Get<StyleBackground>(); set => Put(value); }
        public StyleBackgroundPosition backgroundPositionX { get => Get<StyleBackgroundPosition>(); set => Put(value); }
        public StyleBackgroundPosition backgroundPositionY { get => Get<StyleBackgroundPosition>(); set => Put(value); }
        public StyleBackgroundRepeat backgroundRepeat { get => Get<StyleBackgroundRepeat>(); set => Put(value); }
        public StyleBackgroundSize backgroundSize { get => Get<StyleBackgroundSize>(); set => Put(value); }
        public StyleColor borderBottomColor { get => Get<StyleColor>(); set => Put(value); }
        public StyleColor borderLeftColor { get => Get<StyleColor>(); set => Put(value); }
        public StyleColor borderRightColor { get => Get<StyleColor>(); set => Put(value); }
        public StyleColor borderTopColor { get => Get<StyleColor>(); set => Put(value); }
        public StyleLength borderBottomLeftRadius { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength borderBottomRightRadius { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength borderTopLeftRadius { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength borderTopRightRadius { get => Get<StyleLength>(); set => Put(value); }
        public StyleFloat borderBottomWidth { get => Get<StyleFloat>(); set => Put(value); }
        public StyleFloat borderLeftWidth { get => Get<StyleFloat>(); set => Put(value); }
        public StyleFloat borderRightWidth { get => Get<StyleFloat>(); set => Put(value); }
        public StyleFloat borderTopWidth { get => Get<StyleFloat>(); set => Put(value); }
        public StyleLength bottom { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength left { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength right { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength top { get => Get<StyleLength>(); set => Put(value); }
        public StyleColor color { get => Get<StyleColor>(); set => Put(value); }
        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(); set => Put(value); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(); set => Put(value); }
        public StyleFloat flexGrow { get => Get<StyleFloat>(); set => Put(value); }
        public StyleFloat flexShrink { get => Get<StyleFloat>(); set => Put(value); }
        public StyleEnum<Wrap> flexWrap { get => Get<StyleEnum<Wrap>>(); set => Put(value); }
        public StyleLength fontSize { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength height { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength width { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength maxHeight { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength maxWidth { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength minHeight { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength minWidth { get => Get<StyleLength>(); set => Put(value); }
        public StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>(); set => Put(value); }
        public StyleLength letterSpacing { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength marginBottom { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength marginLeft { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength marginRight { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength marginTop { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength paddingBottom { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength paddingLeft { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength paddingRight { get => Get<StyleLength>(); set => Put(value); }
        public StyleLength paddingTop { get => Get<StyleLength>(); set => Put(value); }
        public StyleFloat opacity { get => Get<StyleFloat>(); set => Put(value); }
        public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>(); set => Put(value); }
        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>(); set => Put(value); }
        public StyleRotate rotate { get => Get<StyleRotate>(); set => Put(value); }
        public StyleScale scale { get => Get<StyleScale>(); set => Put(value); }
        public StyleTranslate translate { get => Get<StyleTranslate>(); set => Put(value); }
        public StyleTransformOrigin transformOrigin { get => Get<StyleTransformOrigin>(); set => Put(value); }
        public StyleEnum<TextOverflow> textOverflow { get => Get<StyleEnum<TextOverflow>>(); set => Put(value); }
        public StyleTextShadow textShadow { get => Get<StyleTextShadow>(); set => Put(value); }
        public StyleColor unityBackgroundImageTintColor { get => Get<StyleColor>(); set => Put(value); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>(); set => Put(value); }
        public StyleInt unitySliceBottom { get => Get<StyleInt>(); set => Put(value); }
        public StyleInt unitySliceLeft { get => Get<StyleInt>(); set => Put(value); }
        public StyleInt unitySliceRight { get => Get<StyleInt>(); set => Put(value); }
        public StyleInt unitySliceTop { get => Get<StyleInt>(); set => Put(value); }
        public StyleFloat unitySliceScale { get => Get<StyleFloat>(); set => Put(value); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get<StyleEnum<TextAnchor>>(); set => Put(value); }
        public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>(); set => Put(value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>(); set => Put(value); }
    }

    /// <summary>The inline style with the engine's defaults where nothing is set.</summary>
    public sealed class IResolvedStyle
    {
        readonly VisualElement e;
        internal IResolvedStyle(VisualElement e) { this.e = e; }
        public DisplayStyle display => e.style.Has("display") ? e.style.display.value : DisplayStyle.Flex;
        public Visibility visibility => e.style.Has("visibility") ? e.style.visibility.value : Visibility.Visible;
        public float opacity => e.style.Has("opacity") ? e.style.opacity.value : 1;
        public float top => e.layout.y;
    }

    public interface IEventHandler { }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        internal IEventHandler currentTarget;
        public bool isPropagationStopped { get; private set; }
        internal virtual bool bubbles => true;
        public void StopPropagation() => isPropagationStopped = true;
        /// <summary>
        /// Dispose does nothing, and GetPooled builds a new event on each call. In Unity, GetPooled
        /// takes events from a pool and Dispose returns them to it.
        /// </summary>
        public void Dispose() { }
    }
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IPointerEvent { int pressedButtons { get; } }
    /// <summary>position is in panel space; localPosition is worked out for the element handling the event.</summary>
    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition => currentTarget is VisualElement v ? v.WorldToLocal(position) : position;
        public bool shiftKey { get; set; }
    }
    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { internal override bool bubbles => false; }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { internal override bool bubbles => false; }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public Vector3 delta { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 localMousePosition => currentTarget is VisualElement v ? v.WorldToLocal(mousePosition) : mousePosition;
    }
    public sealed class KeyDownEvent : EventBase<KeyDownEvent> { public KeyCode keyCode { get; set; } }
    /// <summary>
    /// Nothing in this stub sends a GeometryChangedEvent, so callbacks registered for it never run.
    /// Unity sends it after layout changes an element's size or position.
    /// </summary>
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent> { internal override bool bubbles => false; }
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new() { previousValue = previousValue, newValue = newValue };
    }

    public interface INotifyValueChanged<T> { T value { get; set; } void SetValueWithoutNotify(T newValue); }
    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        { if (control is not CallbackEventHandler h) return false; h.RegisterCallback(callback); return true; }
    }
    public static class PointerCaptureHelper
    {
        static readonly Dictionary<int, IEventHandler> captured = new();
        /// <summary>
        /// The captured map is only written: SendEvent never reads it, so a captured pointer's
        /// events still go to their own target. Unity routes a captured pointer's events to the
        /// capturing element.
        /// </summary>
        public static void CapturePointer(this IEventHandler handler, int pointerId) => captured[pointerId] = handler;
        public static void ReleasePointer(this IEventHandler handler, int pointerId) { if (captured.TryGetValue(pointerId, out var h) && h == handler) captured.Remove(pointerId); }
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        readonly List<(Type type, Delegate callback, Action<EventBase> run, bool trickle)> callbacks = new();
        public void RegisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase<T>, new()
            => callbacks.Add((typeof(T), callback, e => callback((T)e), useTrickleDown == TrickleDown.TrickleDown));
        public void UnregisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase<T>, new()
            => callbacks.RemoveAll(c => c.type == typeof(T) && Equals(c.callback, callback) && c.trickle == (useTrickleDown == TrickleDown.TrickleDown));
        internal void Handle(EventBase e, bool trickle)
        {
            e.currentTarget = this;
            foreach (var c in callbacks.ToArray())
                if (c.type == e.GetType() && c.trickle == trickle && !e.isPropagationStopped) c.run(e);
        }
        /// <summary>Runs the trickle-down callbacks from the root to the target, then the others from the target up.</summary>
        public void SendEvent(EventBase e)
        {
            e.target ??= this;
            var path = new List<CallbackEventHandler>();
            for (var h = e.target as CallbackEventHandler; h != null; h = (h as VisualElement)?.hierarchy.parent) path.Add(h);
            for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].Handle(e, true);
            for (int i = 0; i < (e.bubbles ? path.Count : Math.Min(1, path.Count)) && !e.isPropagationStopped; i++) path[i].Handle(e, false);
        }
    }

    public class FocusController { public Focusable focusedElement { get; internal set; } }
    public abstract class Focusable : CallbackEventHandler
    {
        public abstract FocusController focusController { get; }
        /// <summary>
        /// Focus and Blur only set focusedElement, with no check that the element can take focus
        /// and no focus events sent. Unity checks that the element can grab focus and sends
        /// FocusOut, Blur, FocusIn and Focus events.
        /// </summary>
        public void Focus() { if (focusController is { } f) f.focusedElement = this; }
        public void Blur() { if (focusController is { } f && f.focusedElement == this) f.focusedElement = null; }
    }

    public interface IPanel { FocusController focusController { get; } }
    sealed class Panel : IPanel { public FocusController focusController { get; } = new(); }

    public static class RuntimePanelUtils
    {
        /// <summary>Panels here are at scale 1, so a screen point (y down) is the panel point.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    public class Painter2D
    {
        public Color fillColor { get; set; } = Color.white;
        public Color strokeColor { get; set; } = Color.black;
        public float lineWidth { get; set; } = 1;
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }
        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 p) { }
        public void LineTo(Vector2 p) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
        public void Stroke() { }
    }
    public class MeshGenerationContext { public Painter2D painter2D { get; } = new(); }

    public class VisualElement : Focusable
    {
        readonly List<VisualElement> kids = new();
        readonly HashSet<string> classes = new();
        VisualElement up;
        internal IPanel ownPanel;
        bool enabledSelfValue = true;
        public string name { get; set; }
        public IStyle style { get; } = new();
        public IResolvedStyle resolvedStyle => new(this);
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; }
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public virtual VisualElement contentContainer => this;
        public VisualElement parent => up;
        public IPanel panel { get { var e = this; while (e.up != null) e = e.up; return e.ownPanel; } }
        public override FocusController focusController => panel?.focusController;
        public Hierarchy hierarchy => new(this);

        public struct Hierarchy
        {
            readonly VisualElement owner;
            internal Hierarchy(VisualElement owner) { this.owner = owner; }
            public VisualElement parent => owner.up;
            public void Add(VisualElement e) => Insert(owner.kids.Count, e);
            public void Insert(int index, VisualElement e)
            {
                if (e.up == owner && owner.kids.IndexOf(e) < index) index--;
                e.RemoveFromHierarchy();
                owner.kids.Insert(Math.Clamp(index, 0, owner.kids.Count), e); e.up = owner;
            }
            public void Remove(VisualElement e) { if (owner.kids.Remove(e)) e.up = null; }
            public void Clear() { foreach (var e in owner.kids) e.up = null; owner.kids.Clear(); }
        }

        public void Add(VisualElement child) { if (contentContainer == this) hierarchy.Add(child); else contentContainer.Add(child); }
        public void Insert(int index, VisualElement child) { if (contentContainer == this) hierarchy.Insert(index, child); else contentContainer.Insert(index, child); }
        public void Clear() { if (contentContainer == this) hierarchy.Clear(); else contentContainer.Clear(); }
        public void RemoveFromHierarchy() => up?.hierarchy.Remove(this);
        public int childCount => contentContainer == this ? kids.Count : contentContainer.childCount;
        public VisualElement this[int index] => contentContainer == this ? kids[index] : contentContainer[index];
        public int IndexOf(VisualElement e) => contentContainer == this ? kids.IndexOf(e) : contentContainer.IndexOf(e);
        public IEnumerable<VisualElement> Children() => contentContainer == this ? kids.ToArray() : contentContainer.Children();
        public bool Contains(VisualElement child) { for (var e = child; e != null; e = e.up) if (e == this) return true; return false; }
        public void BringToFront() { if (up is { } p) { p.kids.Remove(this); p.kids.Add(this); } }

        public void AddToClassList(string c) => classes.Add(c);
        public void RemoveFromClassList(string c) => classes.Remove(c);
        public bool ClassListContains(string c) => classes.Contains(c);
        public void EnableInClassList(string c, bool enable) { if (enable) classes.Add(c); else classes.Remove(c); }

        /// <summary>This element and all below it, depth first.</summary>
        internal IEnumerable<VisualElement> All() { yield return this; foreach (var k in kids.ToArray()) foreach (var e in k.All()) yield return e; }
        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement
            => new(All().OfType<T>().Where(e => (name == null || e.name == name) && (className == null || e.ClassListContains(className))));
        public T Q<T>(string name = null, string className = null) where T : VisualElement => Query<T>(name, className).First();
        public VisualElement Q(string name = null, string className = null) => Q<VisualElement>(name, className);

        public bool enabledSelf => enabledSelfValue;
        public bool enabledInHierarchy => enabledSelfValue && (up == null || up.enabledInHierarchy);
        public void SetEnabled(bool value) => enabledSelfValue = value;
        /// <summary>
        /// MarkDirtyRepaint is empty, so generateVisualContent is never invoked in this stub. In
        /// Unity, a repaint calls generateVisualContent to draw the element.
        /// </summary>
        public void MarkDirtyRepaint() { }

        /// <summary>From the inline style alone: set sizes and offsets in pixels or percent of the parent; an unset size fills the parent.</summary>
        public Rect layout
        {
            get
            {
                var whole = up?.layout ?? new Rect(0, 0, Screen.width, Screen.height);
                bool l = style.Has("left"), r = style.Has("right"), t = style.Has("top"), b = style.Has("bottom");
                float L = l ? style.left.value.Of(whole.width) : 0, R = r ? style.right.value.Of(whole.width) : 0;
                float T = t ? style.top.value.Of(whole.height) : 0, B = b ? style.bottom.value.Of(whole.height) : 0;
                float w = style.Has("width") ? style.width.value.Of(whole.width) : whole.width - L - R;
                float h = style.Has("height") ? style.height.value.Of(whole.height) : whole.height - T - B;
                return new Rect(l || !r ? L : whole.width - w - R, t || !b ? T : whole.height - h - B, w, h);
            }
        }
        public Rect contentRect => new(0, 0, layout.width, layout.height);
        public Rect worldBound { get { var own = layout; return up == null ? own : new Rect(up.worldBound.x + own.x, up.worldBound.y + own.y, own.width, own.height); } }
        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.position;
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly IEnumerable<T> found;
        internal UQueryBuilder(IEnumerable<T> found) { this.found = found; }
        public void ForEach(Action<T> action) { foreach (var e in found.ToList()) action(e); }
        internal T First() => found.FirstOrDefault();
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
        public bool enableRichText { get; set; } = true;
    }
    public class Label : TextElement { public Label() { } public Label(string text) { this.text = text; } }
    /// <summary>clicked runs when a ClickEvent reaches the button while it is enabled.</summary>
    public class Button : TextElement
    {
        public event Action clicked;
        public Button(Action clickEvent)
        {
            clicked += clickEvent;
            RegisterCallback<ClickEvent>(_ => { if (enabledInHierarchy) clicked?.Invoke(); });
        }
    }
    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
    }
    public class ScrollView : VisualElement
    {
        readonly VisualElement content = new() { name = "unity-content-container" };
        public ScrollView(ScrollViewMode mode) { this.mode = mode; hierarchy.Add(content); }
        public ScrollViewMode mode { get; set; }
        public override VisualElement contentContainer => content;
        /// <summary>
        /// scrollOffset is only stored, and the content container's layout and worldBound ignore
        /// it. In Unity, setting scrollOffset moves the content.
        /// </summary>
        public Vector2 scrollOffset { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
    }

    /// <summary>value sends a ChangeEvent when it changes; SetValueWithoutNotify does not.</summary>
    public abstract class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        T current;
        protected virtual T Fit(T v) => v;
        public virtual T value
        {
            get => current;
            set
            {
                var v = Fit(value);
                if (EqualityComparer<T>.Default.Equals(current, v)) return;
                var was = current; current = v;
                using var e = ChangeEvent<T>.GetPooled(was, v);
                e.target = this; SendEvent(e);
            }
        }
        public virtual void SetValueWithoutNotify(T newValue) => current = Fit(newValue);
    }
    public class TextEditing { public string placeholder { get; set; } public bool hidePlaceholderOnFocus { get; set; } }
    public abstract class TextInputBaseField<T> : BaseField<T>
    {
        public static readonly string textInputUssName = "unity-text-input";
        protected TextInputBaseField() { hierarchy.Add(new VisualElement { name = textInputUssName }); }
        public int maxLength { get; set; } = -1;
        public int cursorIndex { get; private set; }
        int selectIndex;
        public TextEditing textEdition { get; } = new();
        public void SelectRange(int cursorIndex, int selectionIndex) { this.cursorIndex = cursorIndex; selectIndex = selectionIndex; }
    }
    public class TextField : TextInputBaseField<string>
    {
        public TextField() { SetValueWithoutNotify(""); }
        protected override string Fit(string v) { v ??= ""; return maxLength >= 0 && v.Length > maxLength ? v[..maxLength] : v; }
    }
    public class SliderInt : BaseField<int>
    {
        readonly int lowValue, highValue;
        readonly SliderDirection direction;
        public float pageSize { get; set; }
        public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0)
        { lowValue = start; highValue = end; this.direction = direction; this.pageSize = pageSize; }
        protected override int Fit(int v) => Math.Clamp(v, Math.Min(lowValue, highValue), Math.Max(lowValue, highValue));
    }

    public class PanelSettings : ScriptableObject
    {
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; } = Color.clear;
        public RenderTexture targetTexture { get; set; }
    }

    /// <summary>Its rootVisualElement is a panel's root that fills the Screen.</summary>
    public class UIDocument : MonoBehaviour
    {
        VisualElement root;
        public PanelSettings panelSettings { get; set; }
        public VisualElement rootVisualElement
        {
            get
            {
                if (root != null) return root;
                root = new VisualElement { name = gameObject.name + "-container" };
                // Each UIDocument root gets a Panel of its own here. In Unity, documents that
                // share one PanelSettings share one panel, and so one focus controller.
                root.ownPanel = new Panel();
                return root;
            }
        }
    }
}
