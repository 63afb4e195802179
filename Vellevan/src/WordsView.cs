using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Vellevan.Core;
using Vellevan.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace Vellevan
{
    /// <summary>
    /// Puts the simulation's words where the simulation said they go.
    /// </summary>
    public sealed class WordsView
    {
        /// <summary>How tall a label's letters are in the world, in blocks, before the label's own size scales them.</summary>
        public const float LetterHeight = 0.4f;

        /// <summary>Floor and ceiling on a label's font size, in px.</summary>
        public const float SmallestPx = 14f;
        public const float LargestPx = 96f;

        /// <summary>Labels are kept in 32 m patches (one shift by <see cref="PatchShift"/>), so a frame only looks
        /// at the patches around the eye.</summary>
        private const int PatchShift = 5;

        /// <summary>How far in from the screen's sides, top and bottom a marker is pinned when its point is off screen.</summary>
        public const float EdgeSide = 56f, EdgeTop = 128f, EdgeBottom = 178f;

        private const float DiamondSize = 32f, ArrowWidth = 22f, ArrowHeight = 18f;

        private readonly VisualElement names, lines, compass;
        private readonly VisualElement labelLayer, markerLayer, amountLayer;
        private readonly List<Label> labelPool = new();
        private readonly List<int> labelShows = new();
        private readonly List<Text> labelTexts = new();
        private readonly Dictionary<long, List<int>> patches = new();
        private readonly List<(float Distance, int Label)> near = new();
        private readonly Stopwatch clock = new();
        private readonly Dictionary<byte, Label> heads = new();
        private readonly List<byte> headsGone = new();
        private readonly Marker[] markers = new Marker[2];
        private readonly VisualElement[] compassMarks = new VisualElement[2];
        private readonly List<Amount> amounts = new();

        public WordsView(VisualElement names, VisualElement lines, VisualElement compass)
        {
            this.names = names;
            this.lines = lines;
            this.compass = compass;
            labelLayer = Layer("word-labels");
            // Index 0 puts place labels under everything else added to names.
            names.Insert(0, labelLayer);
            markerLayer = Layer("word-markers");
            names.Add(markerLayer);
            // Above the markers, so a number is never behind a word or a marker.
            amountLayer = Layer("damage-numbers");
            names.Add(amountLayer);
            // Slot 0 is the shared marker and slot 1 is the player's own; Late, Place and
            // MarkerNow rely on that order.
            for (int i = 0; i < 2; i++)
            {
                markers[i] = new Marker(i == 0 ? "marker" : "marker-own");
                markerLayer.Add(markers[i].Root);
                VisualElement tick = new() { name = i == 0 ? "compass-marker" : "compass-marker-own", pickingMode = PickingMode.Ignore };
                tick.style.position = Position.Absolute;
                tick.style.width = 6;
                tick.style.height = 12;
                tick.style.top = 16;
                Ui.Round(tick, 2);
                Ui.Border(tick, 1, new Color(0, 0, 0, 0.6f));
                tick.style.display = DisplayStyle.None;
                compass.Add(tick);
                compassMarks[i] = tick;
            }
        }

        private static VisualElement Layer(string name) => new()
        {
            name = name,
            pickingMode = PickingMode.Ignore,
            style = { position = Position.Absolute, left = 0, right = 0, top = 0, bottom = 0 },
        };

        /// <summary>Word labels drawn last frame, and how many labels were looked at to choose them.</summary>
        public int LabelsShown       { get; private set; }
        public int LabelsLookedAt    { get; private set; }

        /// <summary>How long the labels took last frame, in milliseconds.</summary>
        public double LabelsMs       { get; private set; }

        /// <summary>The label layer, so tests can ask about this frame's labels.</summary>
        public VisualElement LabelLayer => labelLayer;

        /// <summary>Damage numbers that have ever been shown, and whether the last one was a crit.</summary>
        public int  AmountsShown        { get; private set; }
        public bool LastAmountCritical  { get; private set; }

        /// <summary>Damage numbers on screen right now.</summary>
        public int AmountsOnScreen
        {
            // Only numbers currently displayed are counted; pooled and expired ones are not.
            get { int n = 0; foreach (Amount a in amounts) if (a.Text.style.display == DisplayStyle.Flex) n++; return n; }
        }

        /// <summary>Hides every label, head word, marker and compass tick, and drops the own lines, so the next frame
        /// builds them again.</summary>
        public void Clear()
        {
            for (int i = 0; i < labelPool.Count; i++)
            {
                labelPool[i].style.display = DisplayStyle.None;
                labelShows[i] = -1;
                labelTexts[i] = null;
            }
            LabelsShown = 0;
            foreach (Label l in heads.Values) l.RemoveFromHierarchy();
            heads.Clear();
            foreach (Marker m in markers) m.Hide();
            foreach (VisualElement mark in compassMarks) mark.style.display = DisplayStyle.None;
            foreach (Label l in ownLines) l.RemoveFromHierarchy();
            ownLines.Clear();
            watchChip?.RemoveFromHierarchy();
            // MaxValue is taken as a version that has not been shown, so the next Own call
            // rebuilds the rows.
            ownShown = uint.MaxValue;
            patchesOf = null;
        }

        /// <summary>Places the labels, the words over other players' heads, both markers and the damage numbers for
        /// this frame. With no world, no camera or no laid-out screen, everything is cleared instead.</summary>
        public void Late(GameClient client, Camera eye, Puppets puppets, PlayerView player)
        {
            Vector2 size = names.layout.size;
            // The layout size is NaN until UI Toolkit has laid the panel out once, and nothing can
            // be placed before that.
            if (client?.World == null || !eye || float.IsNaN(size.x) || size.x <= 0)
            {
                Clear();
                return;
            }

            Labels(client, eye, size);
            Heads(client, eye, puppets, size);

            MotionState me = client.State.Motion;
            // While watching, distances are taken from the camera; otherwise they are taken from
            // the player's own simulated position.
            Vector3 from = player && player.Watching ? eye.transform.position : SceneOrigin.Of(me.X, me.Y, me.Z);
            // The shared marker, then your own.
            Place(markers[0], compassMarks[0], client.View.Marker, client, eye, puppets, size, from);
            Place(markers[1], compassMarks[1], client.Own.Marker, client, eye, puppets, size, from);
            Amounts(eye, size);
        }

        /// <summary>A damage number at a world point, rising a little and fading (<see cref="AmountLife"/>).
        /// <paramref name="critical"/> is a crit: bigger, and gold where the rest are white.</summary>
        public void ShowAmount(Vector3 at, int tenths, bool critical)
        {
            Amount a = null;
            // An expired number is reused first, then the pool grows to MostAmounts, and only then
            // is the oldest live one taken over.
            foreach (Amount x in amounts) if (Time.time - x.Born >= AmountLife) { a = x; break; }
            if (a == null && amounts.Count < MostAmounts)
            {
                Label t = new() { name = $"damage-number-{amounts.Count}", pickingMode = PickingMode.Ignore };
                t.enableRichText = false;
                t.style.position = Position.Absolute;
                // Shifting by -50% and -100% puts the bottom centre of the number on the hit
                // point.
                t.style.translate = new Translate(Length.Percent(-50), Length.Percent(-100));
                t.style.unityFontStyleAndWeight = FontStyle.Bold;
                t.style.unityTextAlign = TextAnchor.MiddleCenter;
                t.style.whiteSpace = WhiteSpace.NoWrap;
                t.style.textShadow = new TextShadow { offset = new Vector2(0, 2), blurRadius = 3, color = new Color(0, 0, 0, 0.85f) };
                t.style.display = DisplayStyle.None;
                amountLayer.Add(t);
                amounts.Add(a = new Amount { Text = t });
            }
            if (a == null)                              // bounded: the oldest makes way, never piles up
            {
                a = amounts[0];
                foreach (Amount x in amounts) if (x.Born < a.Born) a = x;
            }
            a.At = at;
            a.Born = Time.time;
            a.Critical = critical;
            Label l = a.Text;
            // Tenths are shown without a decimal when whole: 120 gives "12" and 125 gives "12.5".
            // The invariant culture keeps the point as a dot in every locale.
            l.text = tenths % 10 == 0 ? $"{tenths / 10}" : (tenths / 10f).ToString("0.0", CultureInfo.InvariantCulture);
            l.style.color = critical ? new Color(1, 0.82f, 0.25f) : Color.white;
            l.style.fontSize = critical ? 38 : 28;
            LastAmountCritical = critical;
            AmountsShown++;
        }

        /// <summary>Moves each number up and fades it, and hides it once its life is over.</summary>
        private void Amounts(Camera eye, Vector2 size)
        {
            foreach (Amount a in amounts)
            {
                float age = Time.time - a.Born;
                Label l = a.Text;
                if (age >= AmountLife) { if (l.style.display != DisplayStyle.None) l.style.display = DisplayStyle.None; continue; }
                // The number rises linearly, reaching AmountRise (0.8 m) at the end of its 0.9 s
                // life.
                Vector3 v = eye.WorldToViewportPoint(a.At + Vector3.up * (AmountRise * age / AmountLife));
                // A point behind the camera has z ≤ 0 and would land mirrored on screen, so it is
                // hidden.
                if (v.z <= 0) { l.style.display = DisplayStyle.None; continue; }
                l.style.left = v.x * size.x;
                l.style.top = (1f - v.y) * size.y;
                // The number fades over the last third of its life. At age 0.75 it has 0.15 / 0.3
                // = 0.5 opacity.
                l.style.opacity = Mathf.Clamp01((AmountLife - age) / (AmountLife / 3f));
                // A crit starts 1.4 times as big and shrinks to normal over the first 1/6 s.
                l.style.scale = new Scale(Vector2.one * (a.Critical ? Mathf.Lerp(1.4f, 1f, Mathf.Clamp01(age * 6)) : 1f));
                l.style.display = DisplayStyle.Flex;
            }
        }

        private void Labels(GameClient client, Camera eye, Vector2 size)
        {
            clock.Restart();
            World w = client.World;
            List<MapLabel> all = w.Labels;
            // The patches are built once for each world object, compared by reference, and reused
            // every frame after that. Clear drops the reference so the next frame rebuilds them.
            if (!ReferenceEquals(patchesOf, w))
            {
                patches.Clear();
                for (int i = 0; i < all.Count; i++)
                {
                    // The key is made from the same patch coordinates the lookup below uses, so a
                    // label is only found if both agree.
                    long key = PatchKey(Fix.Small(all[i].X >> 21), Fix.Small(all[i].Z >> 21));
                    if (!patches.TryGetValue(key, out List<int> held)) patches[key] = held = new List<int>();
                    held.Add(i);
                }
                patchesOf = w;
            }
            Vector3 o = eye.transform.position, f = eye.transform.forward;
            near.Clear();
            int seen = 0;

            // Only the patches around the eye, in whole patches.
            float far = LargestPx;
            Vector3 world = SceneOrigin.ToWorld(o);
            // With the 96 px ceiling this is 3, so the eye's patch and 3 patches on every side are
            // searched, 7 x 7 in all. A label farther than that is never looked at, whatever its
            // reach.
            int span = Mathf.CeilToInt(far / 32f);
            // Flooring and then shifting right by 5 is floor division by 32, and it stays correct
            // below zero: -1 m gives patch -1, not 0. This must match how the patches were keyed
            // when they were built.
            int pwx = Mathf.FloorToInt(world.x) >> PatchShift, pwz = Mathf.FloorToInt(world.z) >> PatchShift;
            if (all.Count > 0)
                for (int dz = -span; dz <= span; dz++)
                    for (int dx = -span; dx <= span; dx++)
                        if (patches.TryGetValue(PatchKey(pwx + dx, pwz + dz), out List<int> held))
                            foreach (int i in held)
                            {
                                seen++;
                                MapLabel m = all[i];
                                if (!m.Shown) continue;     // not shown: nothing to draw
                                Vector3 at = SceneOrigin.Of(m.X, m.Y, m.Z);
                                float d = Vector3.Distance(at, o);
                                if (d >= m.Reach) continue;     // out of its reach
                                // A label must be ahead of the near plane along the view
                                // direction; otherwise WorldToViewportPoint would mirror it onto
                                // the screen.
                                if (Vector3.Dot(at - o, f) <= eye.nearClipPlane) continue;
                                near.Add((d, i));
                            }

            near.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            // At most 48 labels, the nearest ones, are drawn; the pool only grows to the most that
            // were ever needed at once.
            int show = Mathf.Min(near.Count, 48);
            while (labelPool.Count < show) NewLabel();

            // This is the pixels one metre covers at one metre away. At a 60° field of view and
            // 1080 px tall, it is 1080 / (2 * 0.577) ≈ 935.
            float px = size.y / (2 * Mathf.Tan(eye.fieldOfView * 0.5f * Mathf.Deg2Rad));
            int shown = 0;
            for (int n = 0; n < show; n++)
            {
                (float d, int k) = near[n];
                MapLabel m = all[k];
                // The nearest label goes in the highest pool slot, which is later in the layer and
                // so drawn last, on top of the farther ones.
                int row = show - 1 - n;                 // a taller label on top of a shorter one: the sort's order
                Label l = labelPool[row];
                // The text is made again only when this slot now holds a different label, the
                // label's text object changed, or the roster was replaced; otherwise the last
                // string is kept, so a still frame builds no strings.
                if (labelShows[row] != k || labelTexts[row] != m.Text || !ReferenceEquals(rosterSeen, client.Roster))
                {
                    l.text = client.Shown(m.Text);
                    l.style.color = Colour(m.Rgb, 1f);
                    labelShows[row] = k;
                    labelTexts[row] = m.Text;
                }
                if (l.text.Length == 0) { l.style.display = DisplayStyle.None; continue; }      // nothing heard yet

                Vector3 at = SceneOrigin.Of(m.X, m.Y, m.Z);
                Vector3 v = eye.WorldToViewportPoint(at);
                // px is how many pixels one metre takes one metre away, so the letters' height at d is px / d times
                // their height in the world, scaled by the label's own size and held between the floor and the ceiling.
                float h = Mathf.Clamp(px / Mathf.Max(0.5f, d) * LetterHeight * m.Size / 10, SmallestPx, LargestPx);
                l.style.fontSize = h;
                l.style.paddingLeft = l.style.paddingRight = h * 0.35f;
                l.style.paddingTop = l.style.paddingBottom = h * 0.08f;
                Ui.Round(l, h * 0.3f);
                l.style.left = v.x * size.x;
                l.style.top = (1f - v.y) * size.y;
                // The label fades over the last quarter of its reach. With a reach of 100 and d =
                // 90, the opacity is 10 / 25 = 0.4, and it is fully opaque inside 75.
                l.style.opacity = Mathf.Clamp01((m.Reach - d) / (m.Reach * 0.25f));
                l.style.display = DisplayStyle.Flex;
                shown++;
            }
            // Slots past this frame's count are hidden and forgotten. The check skips the style
            // writes for slots that are already idle.
            for (int n = show; n < labelPool.Count; n++)
                if (labelShows[n] != -1 || labelPool[n].style.display != DisplayStyle.None)
                {
                    labelPool[n].style.display = DisplayStyle.None;
                    labelShows[n] = -1;
                    labelTexts[n] = null;
                }
            rosterSeen = client.Roster;
            LabelsShown = shown;
            LabelsLookedAt = seen;
            LabelsMs = clock.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// The x patch goes in the high 32 bits and z in the low 32; z is cast to uint first so a
        /// negative z does not sign-extend over x. For example, (1, -1) gives 0x1_FFFFFFFF, and
        /// that is distinct from (0, -1).
        /// </summary>
        private static long PatchKey(int px, int pz) => ((long)px << 32) | (uint)pz;

        private void NewLabel()
        {
            Label l = new() { name = $"word-label-{labelPool.Count}", pickingMode = PickingMode.Ignore };
            l.enableRichText = false;
            l.AddToClassList("word-label");
            l.style.position = Position.Absolute;
            l.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
            l.style.unityFontStyleAndWeight = FontStyle.Bold;
            l.style.unityTextAlign = TextAnchor.MiddleCenter;
            l.style.whiteSpace = WhiteSpace.NoWrap;
            l.style.backgroundColor = new Color(Ui.Ink.r, Ui.Ink.g, Ui.Ink.b, 0.5f);
            l.style.textShadow = new TextShadow { offset = new Vector2(0, 2), blurRadius = 4, color = new Color(0, 0, 0, 0.7f) };
            Ui.NoMargin(l);
            l.style.display = DisplayStyle.None;
            labelLayer.Add(l);
            labelPool.Add(l);
            labelShows.Add(-1);
            labelTexts.Add(null);
        }

        // ----------------------------------------------------------------- what each other player is saying

        /// <summary>One small label at the crown of every other player within reach, placed at
        /// <see cref="Puppets.NameSpot"/>.</summary>
        private void Heads(GameClient client, Camera eye, Puppets puppets, Vector2 size)
        {
            headsGone.Clear();
            // Ids are gathered first because a dictionary cannot be changed while its keys are
            // being enumerated.
            foreach (byte id in heads.Keys) if (!client.Others.ContainsKey(id)) headsGone.Add(id);
            foreach (byte id in headsGone) { heads[id].RemoveFromHierarchy(); heads.Remove(id); }

            Vector3 o = eye.transform.position, f = eye.transform.forward;
            const float reach = 40f, near = 8f;
            foreach (RosterEntry e in client.Roster)
            {
                if (e.Id == client.Id || !client.Others.ContainsKey(e.Id)) continue;    // gone is gone
                heads.TryGetValue(e.Id, out Label l);
                if (e.Words == null || !puppets || !puppets.NameSpot(e.Id, out Vector3 at)
                    || Vector3.Distance(at, o) >= reach || Vector3.Dot(at - o, f) <= eye.nearClipPlane)
                {
                    if (l != null) l.style.display = DisplayStyle.None;     // unheard yet or too far: they had nothing to say
                    continue;                           // unheard yet, too far, or behind the eye: none shown
                }
                if (l == null) heads[e.Id] = l = NewHead(e.Id);
                // The entry's reference is the test: a replaced entry is taken as new words, even
                // when the text is equal.
                if (!ReferenceEquals(l.userData, e)) { l.text = client.Shown(e.Words); l.userData = e; }       // a new entry is a new word
                if (l.text.Length == 0) { l.style.display = DisplayStyle.None; continue; }      // nothing heard yet
                // The call is made again because `at` from the condition above is not definitely
                // assigned after the short-circuited || chain.
                puppets.NameSpot(e.Id, out at);
                Vector3 v = eye.WorldToViewportPoint(at);
                l.style.left = v.x * size.x;
                l.style.top = (1f - v.y) * size.y;
                // Words fade over the last 8 m before the 40 m reach. At 36 m the opacity is 4 / 8
                // = 0.5.
                l.style.opacity = Mathf.Clamp01((reach - Vector3.Distance(at, o)) / near);  // never exactly 0, so never gone from the tree
                l.style.display = DisplayStyle.Flex;
            }
        }

        private Label NewHead(byte id)
        {
            Label l = new() { name = $"words-{id}", pickingMode = PickingMode.Ignore };
            l.enableRichText = false;
            l.AddToClassList("head-words");
            l.style.position = Position.Absolute;
            l.style.translate = new Translate(Length.Percent(-50), 2);      // just above the head, nothing of the body
            l.style.fontSize = 15f;
            l.style.unityFontStyleAndWeight = FontStyle.Bold;
            l.style.color = Ui.Gold;                                        // somebody else is <em>saying</em> it
            l.style.backgroundColor = new Color(Ui.Ink.r, Ui.Ink.g, Ui.Ink.b, 0.78f);
            l.style.whiteSpace = WhiteSpace.NoWrap;
            Ui.NoMargin(l);
            Ui.Pad(l, 1, 8);
            Ui.Round(l, 8);
            // Inserting at the marker layer's index puts the word above the labels and below the
            // markers and numbers.
            names.Insert(names.IndexOf(markerLayer), l);    // under the markers: a word is never on top of a marker
            return l;
        }

        // ------------------------------------------------------------------- where the two points are (a diamond), plus the compass
        /// <summary>Resolves a marker's aim to a point in the scene: <paramref name="spot"/> is where the marker sits,
        /// <paramref name="ground"/> what its distance is measured to. False when there is nothing to point at.</summary>
        private static bool Spot(in MarkerAim aim, GameClient client, Puppets puppets, out Vector3 spot, out Vector3 ground)
        {
            spot = ground = default;
            switch (aim.Kind)
            {
                case MarkerAimKind.Player:
                    // The player's own id is never marked; a player that is not known as another
                    // also yields no marker.
                    if (aim.Id == client.Id || !client.Others.TryGetValue((byte)aim.Id, out RemoteState p)) return false;
                    if (!puppets || !puppets.NameSpot((byte)aim.Id, out spot)) return false;
                    spot += Vector3.up * 0.75f;          // a little above the head
                    ground = SceneOrigin.Of(p.X, p.Y, p.Z);
                    return true;

                case MarkerAimKind.Animal:
                    AnimalState an = default;
                    // The kind is range-checked before indexing the animal definitions, so a bad
                    // kind hides the marker instead of throwing.
                    if (!client.AnimalNow((ushort)aim.Id, out an) || an.Kind < 0 || an.Kind >= client.Defs.Animals.Count) return false;
                    ground = SceneOrigin.Of(an.X, an.Y, an.Z);
                    spot = ground + Vector3.up * (Fix.ToFloat(client.Defs.Animals[an.Kind].Height) + 0.5f);
                    return true;

                case MarkerAimKind.Thing:
                    if (!client.Things.TryGetValue((ushort)aim.Id, out ThingState t)) return false;
                    if (!t.Carried)
                    {
                        ground = SceneOrigin.Of(t.X, t.Y, t.Z);
                        spot = ground + Vector3.up * 1.1f;      // where it's hovering, not where it rests
                        return true;
                    }
                    // In somebody's hands, point at <em>them</em>.
                    if (t.Carrier == client.Id || !client.Others.TryGetValue(t.Carrier, out RemoteState holder)) return false;
                    if (!puppets || !puppets.NameSpot(t.Carrier, out Vector3 atHead)) return false;
                    spot = atHead + Vector3.up * 1.15f;                  // a little above the head
                    ground = SceneOrigin.Of(holder.X, holder.Y, holder.Z);
                    return true;

                case MarkerAimKind.Place:
                    ground = SceneOrigin.Of(aim.X, aim.Y, aim.Z);
                    spot = ground + Vector3.up * 0.6f;
                    return true;
            }
            return false;
        }

        /// <summary>Shows one marker: a diamond on its point with the distance under it, an arrow pinned at the
        /// screen's edge when the point is off screen, and a tick on the compass.</summary>
        private void Place(Marker m, VisualElement mark, in MarkerAim aim, GameClient client, Camera eye, Puppets puppets,
                           Vector2 size, Vector3 from)
        {
            if (!Spot(aim, client, puppets, out Vector3 spot, out Vector3 ground))
            {
                m.Hide();
                mark.style.display = DisplayStyle.None;
                return;
            }
            Color colour = Colour(aim.Rgb, 1f);
            m.Diamond.Fill = colour;
            m.Arrow.Fill = colour;

            // The distance is measured from the player, or from the eye while watching, to the
            // ground point, not to the raised spot above it.
            int blocks = Mathf.RoundToInt(Vector3.Distance(from, ground));
            if (blocks != m.Blocks)         // a label allocates, and this runs every frame
            {
                m.Blocks = blocks;
                m.Distance.text = $"{blocks} m";
            }

            Vector3 ahead = eye.transform.InverseTransformPoint(spot);
            Vector3 v = eye.WorldToViewportPoint(spot);
            float left = WordsView.EdgeSide, right = size.x - WordsView.EdgeSide, top = WordsView.EdgeTop, bottom = size.y - WordsView.EdgeBottom;
            Vector2 at = new(v.x * size.x, (1f - v.y) * size.y);
            // "On" means ahead of the near plane and inside the inset rectangle, so a point close
            // to the screen's rim is already pinned and arrowed.
            bool on = ahead.z > eye.nearClipPlane && at.x >= left && at.x <= right && at.y >= top && at.y <= bottom;

            if (!on)
            {
                // Off screen: pinned in from the edge, with an arrow pointing the way. Behind the eye, the sideways
                // part is pushed out so a point straight behind does not land in the centre.
                Vector2 dir = new(ahead.x, ahead.y);
                // Behind the eye, x is pushed out to at least the depth behind, so a point
                // straight behind still points to one side instead of collapsing to the centre.
                if (ahead.z <= 0) dir.x = (dir.x >= 0 ? 1 : -1) * Mathf.Max(Mathf.Abs(dir.x), -ahead.z);
                // When the point is dead ahead or dead behind there is no direction at all, so it
                // falls back to straight down.
                if (dir.sqrMagnitude < 1e-8f) dir = Vector2.down;
                // y is flipped because screen y grows downward while camera y grows upward.
                Vector2 way = new(dir.x, -dir.y);
                way.Normalize();
                Vector2 centre = new((left + right) * 0.5f, (top + bottom) * 0.5f);
                // Each t is how far the ray from the centre travels to reach the inset side it is
                // heading for. An axis with no movement gets MaxValue so that it never wins.
                float tx = way.x > 1e-6f ? (right - centre.x) / way.x : way.x < -1e-6f ? (left - centre.x) / way.x : float.MaxValue;
                float ty = way.y > 1e-6f ? (bottom - centre.y) / way.y : way.y < -1e-6f ? (top - centre.y) / way.y : float.MaxValue;
                // The smaller t is the side the ray meets first, so the marker lands on the inset
                // rectangle's border.
                at = centre + way * Mathf.Min(tx, ty);
                // A heading of 0° is when way points up the screen (way.y is negative), which
                // matches the arrow shape drawn pointing up.
                float heading = Mathf.Atan2(way.x, -way.y) * Mathf.Rad2Deg;
                // The arrow sits 1.3 arrow-widths out from the point toward the edge, centred on
                // that spot by the half-size offsets.
                m.Arrow.style.left = way.x * (ArrowWidth * 1.3f) - ArrowWidth * 0.5f;
                m.Arrow.style.top = way.y * (ArrowWidth * 1.3f) - ArrowHeight * 0.5f;
                m.Arrow.style.rotate = new Rotate(new Angle(heading));
            }
            m.Arrow.style.display = on ? DisplayStyle.None : DisplayStyle.Flex;

            m.Root.style.left = at.x;
            m.Root.style.top = at.y;
            m.Root.style.display = DisplayStyle.Flex;
            m.At = at;
            m.Edge = !on;
            m.Shown = true;

            // The compass tick, only when this world has a compass and the compass is showing.
            Definitions rules = client.Defs;
            bool tick = rules != null && rules.World.Compass && compass.resolvedStyle.display != DisplayStyle.None;
            if (tick)
            {
                Vector3 head = eye.transform.forward;
                float yaw = Mathf.Atan2(head.x, head.z) * Mathf.Rad2Deg;        // compass yaw grows clockwise from north, like this forward
                Vector3 away = ground - eye.transform.position;
                float bearing = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;
                // Doubling gives 2 px per degree, so the 126 px cut below keeps bearings within
                // ±63° of the view.
                float along = Mathf.DeltaAngle(yaw, bearing) * 2f;
                // A target straight above or below has no horizontal bearing and gets no tick.
                tick = Mathf.Abs(along) < 126f && new Vector2(away.x, away.z).sqrMagnitude > 0.01f;
                if (tick)
                {
                    // The tick's place is 130 px from the compass's left plus the offset, minus
                    // half its 6 px width so it is centred.
                    mark.style.left = 130f + along - 3f;
                    mark.style.backgroundColor = colour;
                }
            }
            mark.style.display = tick ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>A marker's currently placed point, for tests: where it is on screen, whether it's pinned at an
        /// edge, and its distance text.</summary>
        public bool MarkerNow(bool own, out Vector2 at, out bool edge, out string distance)
        {
            Marker m = markers[own ? 1 : 0];
            at = m.At;
            edge = m.Edge;
            distance = m.Distance.text;
            return m.Shown;
        }

        /// <summary>The world the patches were built for, and the roster the label texts were made with.</summary>
        private World patchesOf;
        private List<RosterEntry> rosterSeen;

        // ------------------------------------------------------------------ own recent action, in the world
        /// <summary>The version of the own view last shown.</summary>
        private uint ownShown = uint.MaxValue;
        private VisualElement watchChip;
        private Label watchText;
        private readonly List<Label> ownLines = new();

        /// <summary>Your own recent action as lines on the HUD, in this world's words, and the stopwatch while it
        /// is not blank.</summary>
        public void Own(GameClient client)
        {
            OwnView v = client.Own;
            // Rebuilt when the view changed, or when the rows were taken out of the HUD.
            bool parentLost = ownLines.Count > 0 && ownLines[0].parent != lines
                || (watchChip != null && watchChip.parent != lines && v.Watch != WatchState.None);
            if (v.Version != ownShown || parentLost)
            {
                ownShown = v.Version;
                foreach (Label l in ownLines) l.RemoveFromHierarchy();
                ownLines.Clear();
                foreach (Text t in v.Lines)
                {
                    string shown = client.Shown(t);
                    if (shown.Length == 0) continue;            // nothing yet to say about it
                    Label l = Hud.Shadowed(new Label(shown) { name = $"own-line-{ownLines.Count}", pickingMode = PickingMode.Ignore },
                        22, Ui.Paper);
                    l.AddToClassList("hud-line");
                    l.AddToClassList("own-line");
                    l.style.backgroundColor = new Color(Ui.Ink.r, Ui.Ink.g, Ui.Ink.b, 0.55f);
                    Ui.Pad(l, 4, 14);
                    Ui.Round(l, 12);
                    l.style.marginBottom = 6;
                    lines.Add(l);
                    ownLines.Add(l);
                }
                // The stopwatch chip, after the lines.
                watchChip?.RemoveFromHierarchy();
                if (v.Watch != WatchState.None)
                {
                    if (watchChip == null)
                    {
                        watchChip = new VisualElement { name = "stopwatch", pickingMode = PickingMode.Ignore };
                        watchChip.style.flexDirection = FlexDirection.Row;
                        watchChip.style.alignItems = Align.Center;
                        watchChip.style.backgroundColor = new Color(Ui.Ink.r, Ui.Ink.g, Ui.Ink.b, 0.8f);
                        Ui.Pad(watchChip, 3, 14);
                        Ui.Round(watchChip, 12);
                        watchChip.style.marginBottom = 6;
                        Shape face = new(Shape.Kind.Watch) { name = "stopwatch-face" };
                        face.style.width = face.style.height = 22;
                        face.style.marginRight = 8;
                        face.Fill = Ui.Gold;
                        watchChip.Add(face);
                        watchText = Hud.Shadowed(new Label { name = "stopwatch-time", pickingMode = PickingMode.Ignore }, 28, Ui.Gold);
                        watchChip.Add(watchText);
                    }
                    lines.Add(watchChip);
                }
            }
            // The time moves on between changes of the view, so the stopwatch's text is brought up to date every call.
            if (v.Watch != WatchState.None && watchText != null)
            {
                string sw = WorldWords.Shown(WorldWords.Seconds(v.Watch, v.WatchTick, client.RenderTick + 2.5f, client.TickRate));
                if (watchText.text != sw) watchText.text = sw;
                watchText.style.color = v.Watch == WatchState.Running ? Ui.Gold : Ui.Paper;
            }
        }

        /// <summary>Own-action rows in the tree right now.</summary>
        public int OwnLinesShown => ownLines.Count;

        /// <summary>The stopwatch's text as shown, or empty when it isn't.</summary>
        public string StopwatchShown => watchChip == null || watchChip.parent == null || watchText == null ? "" : watchText.text;

        /// <summary>A packed 0xRRGGBB colour with the given alpha.</summary>
        private static Color Colour(int rgb, float alpha) => new(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, alpha);

        /// <summary>At most this many damage numbers at once; past it, the oldest is reused.</summary>
        private const int MostAmounts = 12;

        /// <summary>How long and how far a number gets on screen, from the point of the hit.</summary>
        private const float AmountLife = 0.9f, AmountRise = 0.8f;

        /// <summary>One damage number, and where and when it went up.</summary>
        private sealed class Amount { public Label Text; public Vector3 At; public float Born; public bool Critical; }

        /// <summary>A marker's elements and its last placement: written by <see cref="Place"/> and read by <see cref="MarkerNow"/>.</summary>
        private sealed class Marker
        {
            public readonly VisualElement Root;
            public readonly Shape Diamond, Arrow;
            public readonly Label Distance;
            public Vector2 At;
            public bool Edge, Shown;
            public int Blocks = -1;

            public Marker(string name)
            {
                Root = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
                Root.style.position = Position.Absolute;
                // A zero-size root makes its children's offsets relative to the point itself.
                Root.style.width = Root.style.height = 0;
                Diamond = new Shape(Shape.Kind.Diamond) { name = name + "-diamond" };
                Diamond.style.position = Position.Absolute;
                Diamond.style.width = Diamond.style.height = DiamondSize;
                Diamond.style.left = -DiamondSize * 0.5f;         // centred on the root, which is on the point
                Diamond.style.top = -DiamondSize * 0.5f;
                Root.Add(Diamond);
                Distance = Hud.Shadowed(new Label { name = name + "-distance", pickingMode = PickingMode.Ignore }, 17, Ui.Paper);
                Distance.style.position = Position.Absolute;
                Distance.style.width = 90;
                Distance.style.left = -45;                       // centred under the point
                Distance.style.top = DiamondSize * 0.5f;
                Root.Add(Distance);
                Arrow = new Shape(Shape.Kind.Arrow) { name = name + "-arrow" };
                Arrow.style.position = Position.Absolute;
                Arrow.style.width = ArrowWidth;
                Arrow.style.height = ArrowHeight;
                Root.Add(Arrow);
                Root.style.display = DisplayStyle.None;
            }

            public void Hide()
            {
                Shown = false;
                Root.style.display = DisplayStyle.None;
            }
        }

        /// <summary>A marker glyph drawn with Painter2D in its content box: a diamond, a triangle for an off-screen
        /// arrow, or a stopwatch face for your own clock.</summary>
        private sealed class Shape : VisualElement
        {
            public enum Kind { Diamond, Arrow, Watch }

            private readonly Kind kind;

            public Shape(Kind kind)
            {
                this.kind = kind;
                pickingMode = PickingMode.Ignore;
                generateVisualContent += Draw;
            }

            public Color Fill
            {
                get => fill;
                set
                {
                    // Setting the same colour is ignored, so a per-frame set does not force a
                    // repaint.
                    if (fill == value) return;
                    fill = value;
                    MarkDirtyRepaint();     // else it paints once and never again, whatever it's set to next
                }
            }

            private Color fill = Color.white;

            private void Draw(MeshGenerationContext ctx)
            {
                Rect r = contentRect;
                float w = r.width, h = r.height, inset = 2f;
                // A box no larger than twice the inset has no room to draw, so nothing is drawn.
                if (w <= inset * 2 || h <= inset * 2) return;
                Painter2D p = ctx.painter2D;
                p.lineWidth = 2;
                p.lineJoin = LineJoin.Round;
                p.fillColor = fill;
                p.strokeColor = new Color(0.05f, 0.07f, 0.1f, 0.85f);
                if (kind == Kind.Watch)
                {
                    // A round face, a stem on top, and one hand from its middle.
                    Vector2 face = new(w * 0.5f, h * 0.56f);
                    float strike = Mathf.Min(w, h) * 0.42f;
                    p.BeginPath();
                    p.Arc(face, strike, 0f, 360f, ArcDirection.Clockwise);
                    p.Fill();
                    p.Stroke();
                    p.BeginPath();
                    p.MoveTo(new Vector2(w * 0.5f, face.y - strike));       // the stem, up from the top of the face
                    p.LineTo(new Vector2(w * 0.5f, inset * 0.5f));
                    p.MoveTo(face);
                    p.LineTo(face + new Vector2(strike * 0.45f, -strike * 0.55f));  // the hand, up and to the right
                    p.Stroke();
                    return;
                }
                p.BeginPath();
                if (kind == Kind.Arrow)
                {
                    p.MoveTo(new Vector2(w * 0.5f, inset));
                    p.LineTo(new Vector2(w - inset, h - inset));
                    p.LineTo(new Vector2(inset, h - inset));
                }
                else
                {
                    p.MoveTo(new Vector2(w * 0.5f, inset));
                    p.LineTo(new Vector2(w - inset, h * 0.5f));
                    p.LineTo(new Vector2(w * 0.5f, h - inset));
                    p.LineTo(new Vector2(inset, h * 0.5f));
                }
                p.ClosePath();
                p.Fill();
                p.Stroke();
            }
        }
    }
}
