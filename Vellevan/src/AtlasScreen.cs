/*
 * Draws a full-screen map that can be opened and closed, plus a round minimap, and turns clicks on
 * the map into marker requests. Update is the per-frame entry point: it rebuilds the AtlasMap,
 * labels, palette and frame whenever the client, its definitions or its world object changes, then
 * draws whichever view is visible. Wheel, drag and click handlers on the large view move its
 * centre and scale, and a click that never moved goes to ClickAt. Icon and Colour are shared
 * between the palette buttons, ClickAt and the highlight drawing in Update.
 */
namespace Vellevan
{
    public sealed class AtlasScreen
    {
        private readonly Hud hud;
        public readonly UnityEngine.UIElements.VisualElement Root;
        public readonly UnityEngine.UIElements.VisualElement Mini;
        private readonly UnityEngine.UIElements.VisualElement card;
        private readonly UnityEngine.UIElements.VisualElement palette;
        private readonly UnityEngine.UIElements.VisualElement frame;
        private readonly AtlasView view;
        private readonly AtlasView mini;
        private readonly UnityEngine.UIElements.Label title;
        private readonly UnityEngine.UIElements.Label hint;
        /// <summary>
        /// Built for the client, definitions and world held in the next three fields; Update
        /// compares against them by reference to decide when to rebuild.
        /// </summary>
        private AtlasMap map;
        private Vellevan.Net.GameClient mapOf;
        private Vellevan.Core.Definitions defsOf;
        private Vellevan.Core.World worldOf;
        /// <summary>
        /// Open state from the previous Update, so the first open frame can recentre on the player.
        /// </summary>
        private bool wasOpen;
        /// Drag to move; a drag that never moved counts as a click instead.
        private bool dragging;
        private bool moved;
        private UnityEngine.Vector2 downAt;
        private UnityEngine.Vector2 centreAtDown;
        /// <summary>
        /// Map labels cached from Labels for the current game; passed to the large view only.
        /// </summary>
        private System.Collections.Generic.List<(UnityEngine.Vector2 at, string text)> labels;
        /// <summary>
        /// Minimap diameter in pixels; MiniBlocks caps how many world blocks that diameter spans.
        /// </summary>
        public const float MiniSize = 200f;
        public const float MiniBlocks = 96f;
        /// <summary>
        /// Also the margin of the minimap from the screen edge and the argument passed to the card
        /// panel.
        /// </summary>
        public const float MiniTop = 18f;
        /// <summary>
        /// Pixel width the frame texture's border is scaled to; also the minimap's icon size.
        /// </summary>
        public const float FrameWidth = 22f;

        /// What the next click in the atlas puts down.
        public int Icon { get; private set; }
        public int Colour { get; private set; }
        private readonly System.Collections.Generic.List<UnityEngine.UIElements.VisualElement> iconButtons = new System.Collections.Generic.List<UnityEngine.UIElements.VisualElement>();
        private readonly System.Collections.Generic.List<UnityEngine.UIElements.VisualElement> colourButtons = new System.Collections.Generic.List<UnityEngine.UIElements.VisualElement>();

        /// Zoom multiplies the fit. Reset to the opening factor whenever the atlas opens.
        private const float DefaultZoom = 2f;
        private float zoom = DefaultZoom;
        /// <summary>
        /// Zoom is clamped to the atlas limits only when definitions exist. Update replaces zoom
        /// and centre on the first frame the atlas is open, so a call made while it is closed is
        /// overridden when it opens.
        /// </summary>
        public void Look(float factor, float x, float z)
        {
            var d = Client?.Defs.Atlas;
            zoom = d != null ? UnityEngine.Mathf.Clamp(factor, d.ZoomLeast, d.ZoomMost) : factor;
            view.CentreX = x;
            view.CentreZ = z;
            Fit();
        }

        public AtlasScreen(Hud hud)
        {
            this.hud = hud;
            Root = new UnityEngine.UIElements.VisualElement { name = "atlas" };
            // Root covers the whole screen with a 35% black wash and starts hidden.
            Root.style.position = UnityEngine.UIElements.Position.Absolute;
            Root.style.left = 0f; Root.style.right = 0f; Root.style.top = 0f; Root.style.bottom = 0f;
            Root.style.backgroundColor = new UnityEngine.Color(0f, 0f, 0f, 0.35f);
            Root.style.display = UnityEngine.UIElements.DisplayStyle.None;

            card = Ui.Panel("atlas-card", MiniTop);
            card.style.position = UnityEngine.UIElements.Position.Absolute;
            card.style.left = UnityEngine.UIElements.Length.Percent(7f);
            card.style.right = UnityEngine.UIElements.Length.Percent(7f);
            card.style.top = UnityEngine.UIElements.Length.Percent(5f);
            card.style.bottom = UnityEngine.UIElements.Length.Percent(5f);
            card.style.backgroundColor = new UnityEngine.Color(0.42f, 0.31f, 0.2f, 0.98f);
            Root.Add(card);
            title = Ui.Text("MAP", 32f, AtlasMap.Parchment, true, "atlas-title");
            title.style.marginBottom = 10f;
            card.Add(title);

            frame = new UnityEngine.UIElements.VisualElement { name = "atlas-frame" };
            frame.style.flexGrow = 1f;
            card.Add(frame);
            view = new AtlasView(hud, "atlas-view", true);
            view.style.flexGrow = 1f;
            Ui.Round(view, 8f);
            frame.Add(view);

            palette = Ui.Row();
            palette.name = "atlas-palette";
            palette.style.marginTop = 12f;
            palette.style.alignItems = UnityEngine.UIElements.Align.Center;
            card.Add(palette);

            hint = Ui.Text("", 20f, AtlasMap.Parchment, false, "atlas-hint");
            hint.style.marginTop = 8f;
            hint.style.unityTextAlign = UnityEngine.TextAnchor.MiddleCenter;
            card.Add(hint);

            /// Scroll zooms about the cursor.
            view.RegisterCallback<UnityEngine.UIElements.WheelEvent>(e =>
            {
                if (map == null) return;
                // Keeps the world point under the cursor fixed: it is read before and after
                // rescaling, and the centre shifts by the difference. A wheel delta of zero or
                // below zooms in by 1.25; above zero zooms out by 0.8. Without atlas definitions
                // the range falls back to 1 to 8.
                var at = view.ToWorld(e.localMousePosition);
                zoom = UnityEngine.Mathf.Clamp(zoom * (e.delta.y > 0 ? 0.8f : 1.25f),
                    Client?.Defs.Atlas?.ZoomLeast ?? 1, Client?.Defs.Atlas?.ZoomMost ?? 8);
                Fit();
                var now = view.ToWorld(e.localMousePosition);
                view.CentreX += at.x - now.x;
                view.CentreZ += at.y - now.y;
                Clamp();
                e.StopPropagation();
            });
            view.RegisterCallback<UnityEngine.UIElements.PointerDownEvent>(e =>
            {
                dragging = true;
                moved = false;
                downAt = e.localPosition;
                // Centre at press time, so each move applies the total drag offset instead of
                // adding up steps.
                centreAtDown = new UnityEngine.Vector2(view.CentreX, view.CentreZ);
                // Capturing keeps move and up events coming to the view while the pointer is
                // outside it.
                UnityEngine.UIElements.PointerCaptureHelper.CapturePointer(view, e.pointerId);
            });
            view.RegisterCallback<UnityEngine.UIElements.PointerMoveEvent>(e =>
            {
                if (!dragging) return;
                var delta = (UnityEngine.Vector2)e.localPosition - downAt;
                // Once moved is set it stays set until release, so dragging back near the start
                // still pans rather than clicking.
                if (delta.sqrMagnitude > 25f) moved = true;    /// 5 px: a click that wobbles is still a click.
                if (!moved) return;
                // Pixel offset divided by Scale gives world blocks.
                view.CentreX = centreAtDown.x - delta.x / view.Scale;
                view.CentreZ = centreAtDown.y + delta.y / view.Scale;   /// North up.
                Clamp();
            });
            view.RegisterCallback<UnityEngine.UIElements.PointerUpEvent>(e =>
            {
                if (!dragging) return;
                dragging = false;
                UnityEngine.UIElements.PointerCaptureHelper.ReleasePointer(view, e.pointerId);
                if (!moved) ClickAt(e.localPosition);
            });

            Mini = new AtlasView(hud, "atlas-mini", false) { IconSize = FrameWidth };
            Mini.style.position = UnityEngine.UIElements.Position.Absolute;
            Mini.style.right = MiniTop;
            Mini.style.top = MiniTop;
            Mini.style.width = MiniSize;
            Mini.style.height = MiniSize;
            Ui.Round(Mini, 100f);
            Ui.Border(Mini, 4f, new UnityEngine.Color(0.42f, 0.31f, 0.2f, 0.95f));
            // Picking is ignored, so pointer input passes through the minimap to whatever lies
            // beneath.
            Mini.pickingMode = UnityEngine.UIElements.PickingMode.Ignore;
            Mini.style.display = UnityEngine.UIElements.DisplayStyle.None;
            // Mini is exposed as a plain VisualElement; this typed reference gives access to
            // AtlasView members.
            mini = (AtlasView)Mini;
        }

        /// <summary>
        /// Null whenever the HUD has no game.
        /// </summary>
        private Vellevan.Net.GameClient Client => hud.game?.Client;

        /// A click on the map: on one of your own markers, take it away; otherwise put a new marker down inside the world, when the world has icons.
        public void ClickAt(UnityEngine.Vector2 at)
        {
            var client = Client;
            var def = client?.Defs.Atlas;
            if (def == null) return;
            var world = view.ToWorld(at);
            // Only unmoved, owner-matching, non-game markers can be hit; a marker's hit point is
            // the centre of its cell, and a click within 0.7 icon sizes of it removes the first
            // such marker and stops.
            foreach (var m in view.Drawn)
            {
                if (m.Game || m.Owner != client.Id) continue;
                if (UnityEngine.Vector2.Distance(view.ToView(m.X + 0.5f, m.Z + 0.5f, map.SizeZ), at) > view.IconSize * 0.7f) continue;
                hud.player.MarkAtlas(new Vellevan.Core.AtlasMarkInput { Remove = true, Id = m.Id });
                hud.Click();
                return;
            }
            // Placement is ignored when the atlas offers no icons or the point lies outside the
            // map. The world position is truncated to a whole block, and Icon is a palette index
            // clamped into def.Icons.
            if (def.Icons.Length == 0 || world.x < 0 || world.y < 0 || world.x >= map.SizeX || world.y >= map.SizeZ) return;
            hud.player.MarkAtlas(new Vellevan.Core.AtlasMarkInput { Put = true, Icon = def.Icons[UnityEngine.Mathf.Clamp(Icon, 0, def.Icons.Length - 1)], Colour = (byte)Colour, X = (int)world.x, Z = (int)world.y });
            hud.Click();
        }

        public void Choose(int icon, int colour)
        {
            // Icon is only floored here; ClickAt clamps it against the current atlas's icon list.
            Icon = UnityEngine.Mathf.Max(0, icon);
            Colour = UnityEngine.Mathf.Clamp(colour, 0, Core.Atlas.Colours.Length - 1);
        }

        public AtlasView View => view;
        public AtlasMap Map => map;

        /// Fit the whole map in the frame, then multiply by the zoom.
        private void Fit()
        {
            if (map == null) return;
            var w = view.layout.width; var h = view.layout.height;
            if (float.IsNaN(w) || w < 2f) return;
            // Scale in pixels per block at which the whole map just fits; for example an 800 by
            // 600 view of a 400 by 200 map gives min(2, 3) = 2, and zoom 2 makes Scale 4. Nothing
            // happens until layout has given the view a real width.
            var fit = UnityEngine.Mathf.Min(w / map.SizeX, h / map.SizeZ);
            view.Scale = fit * zoom;
        }

        private void Clamp()
        {
            if (map == null) return;
            // The centre may sit anywhere up to the map edge, so up to half the view can show
            // space beyond the map.
            view.CentreX = UnityEngine.Mathf.Clamp(view.CentreX, 0f, map.SizeX);
            view.CentreZ = UnityEngine.Mathf.Clamp(view.CentreZ, 0f, map.SizeZ);
        }

        private void Frame(Core.AtlasDef a)
        {
            var tex = string.IsNullOrEmpty(a.Frame) ? null : hud.game?.Art?.Picture(a.Frame);
            frame.style.backgroundImage = tex != null ? new UnityEngine.UIElements.StyleBackground(tex) : new UnityEngine.UIElements.StyleBackground(UnityEngine.UIElements.StyleKeyword.None);
            // Nine-slice borders are a quarter of the texture width, at least 1, and scaled so
            // they draw FrameWidth pixels wide: a 128-pixel texture gives slices of 32 and a scale
            // of 22/32 = 0.6875. Padding of the same width keeps the view inside the border.
            // Without a texture the image, slices and padding are cleared.
            int sl = tex != null ? UnityEngine.Mathf.Max(1, tex.width / 4) : 0;
            frame.style.unitySliceLeft = sl; frame.style.unitySliceRight = sl; frame.style.unitySliceTop = sl; frame.style.unitySliceBottom = sl;
            frame.style.unitySliceScale = tex != null ? FrameWidth / sl : 1f;
            float p = tex != null ? FrameWidth : 0f;
            frame.style.paddingLeft = p; frame.style.paddingRight = p; frame.style.paddingTop = p; frame.style.paddingBottom = p;
        }

        /// The icons this atlas offers, then one swatch per colour. Rebuilt per game.
        private void BuildPalette(Core.AtlasDef a)
        {
            palette.Clear();
            iconButtons.Clear();
            colourButtons.Clear();
            for (int i = 0; i < a.Icons.Length; i++)
            {
                // Copied per iteration so each button's handler keeps its own index. Icon stores
                // this palette position, while a.Icons[i] indexes Core.Atlas.Icons.
                int which = i;
                var slot = Slot("atlas-icon-" + Core.Atlas.Icons[a.Icons[i]], () => { Icon = which; hud.Click(); });
                // Update later reads the first child of each icon slot as this AtlasIcon, so it
                // has to remain the first child.
                slot.Add(new AtlasIcon(34f) { style = { position = UnityEngine.UIElements.Position.Absolute, left = 6f, top = 6f } });
                palette.Add(slot);
                iconButtons.Add(slot);
            }
            // Colour swatches are only offered when there are icons to colour.
            if (a.Icons.Length > 0)
            {
                var gap = new UnityEngine.UIElements.VisualElement();
                gap.style.width = 24f;
                palette.Add(gap);
                for (int c = 0; c < Core.Atlas.Colours.Length; c++)
                {
                    int which = c;
                    var slot = Slot("atlas-colour-" + Core.Atlas.ColourNames[c], () => { Colour = which; hud.Click(); });
                    var swatch = new UnityEngine.UIElements.VisualElement { pickingMode = UnityEngine.UIElements.PickingMode.Ignore };
                    swatch.style.position = UnityEngine.UIElements.Position.Absolute;
                    swatch.style.left = 10f; swatch.style.top = 10f; swatch.style.right = 10f; swatch.style.bottom = 10f;
                    swatch.style.backgroundColor = Rgb(Core.Atlas.Colours[c]);
                    Ui.Round(swatch, 13f);
                    slot.Add(swatch);
                    palette.Add(slot);
                    colourButtons.Add(slot);
                }
            }
            palette.Add(Ui.Grow());
        }

        /// <summary>
        /// Unpacks 0xRRGGBB into a colour; for example 0xFF8000 gives (1, 0.502, 0).
        /// </summary>
        private static UnityEngine.Color Rgb(int rgb) => new UnityEngine.Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);

        /// A cream well that takes its click for itself, so it never reaches the map.
        private static UnityEngine.UIElements.VisualElement Slot(string name, System.Action click)
        {
            var slot = new UnityEngine.UIElements.VisualElement { name = name };
            slot.style.width = 46f; slot.style.height = 46f;
            slot.style.marginRight = 6f;
            slot.style.backgroundColor = new UnityEngine.Color(0.86f, 0.79f, 0.63f, 0.9f);
            Ui.Round(slot, 8f);
            slot.RegisterCallback<UnityEngine.UIElements.PointerDownEvent>(e => { e.StopPropagation(); click(); });
            return slot;
        }

        /// Region names, at their set point or the centre of their cells, and the atlas's named sites. Built once per game.
        private System.Collections.Generic.List<(UnityEngine.Vector2 at, string text)> Labels(Vellevan.Net.GameClient client)
        {
            var list = new System.Collections.Generic.List<(UnityEngine.Vector2 at, string text)>();
            var shows = client.Defs.Atlas.Shows;
            var terrain = client.World.Recipe?.Terrain;
            // Bit value 4 of Shows turns on region labels and bit value 2 turns on site labels.
            if (((int)shows & 4) != 0 && terrain?.Regions != null)
            {
                var regions = terrain.Regions;
                var sums = new UnityEngine.Vector3[regions.Count];     /// x sum, z sum, count
                if (regions.Map != null)
                {
                    var map = regions.Map;
                    for (int cz = 0; cz < map.Height; cz++)
                        for (int cx = 0; cx < map.Width; cx++)
                        {
                            // Cells are stored row by row; a cell's centre times map.Scale gives
                            // world units. Region 0 and out-of-range ids are skipped. For example,
                            // cells (0,0) and (1,0) at scale 4 add (2,2) and (6,2), so the label
                            // lands at their average, (4,2).
                            int r = map.Cells[cx + cz * map.Width];
                            if (r <= 0 || r >= sums.Length) continue;
                            sums[r] += new UnityEngine.Vector3((cx + 0.5f) * map.Scale, (cz + 0.5f) * map.Scale, 1f);
                        }
                }
                for (int r = 1; r < regions.Count; r++)
                {
                    var def = regions[r];
                    if (def.Text == null) continue;
                    int t = client.Defs.TextIndex(def.Text);
                    if (t < 0) continue;
                    UnityEngine.Vector2 at;
                    // A shaped region uses its own point; otherwise the cell average, and a region
                    // with no cells, no text or an unknown text index gets no label.
                    if (def.Shaped) at = new UnityEngine.Vector2(def.X, def.Z);
                    else if (sums[r].z > 0) at = new UnityEngine.Vector2(sums[r].x / sums[r].z, sums[r].y / sums[r].z);
                    else continue;
                    // Region names are upper-cased; site names are shown as they are.
                    list.Add((at, client.Shown(new Core.Text(t)).ToUpperInvariant()));
                }
            }
            if (((int)shows & 2) != 0)
                foreach (var site in client.Defs.Atlas.Sites)
                    list.Add((new UnityEngine.Vector2(site.X, site.Z), client.Shown(new Core.Text(site.Text))));
            return list;
        }

        public void Update(Vellevan.Net.GameClient client, bool open, bool playing)
        {
            var def = client?.Defs.Atlas;
            // Without atlas definitions both the full map and the minimap are hidden and nothing
            // else runs.
            if (def == null) { Ui.Show(Root, false); Ui.Show(Mini, false); return; }
            if (mapOf != client || defsOf != client.Defs || worldOf != client.World)
            {
                // The old map is disposed before being replaced. Clearing wasOpen makes the next
                // open frame recentre and reset zoom for the new game.
                map?.Dispose();
                map = new AtlasMap(client, hud.game?.Art);
                mapOf = client; defsOf = client.Defs; worldOf = client.World;
                client.AtlasSeen.AllTouched = true;
                labels = Labels(client);
                BuildPalette(def);
                Frame(def);
                wasOpen = false;
            }
            // Runs every frame, whether or not either view is visible.
            map.Update(client);
            Ui.Show(Root, open);
            if (open)
            {
                if (!wasOpen)
                {
                    /// Opens at the player, at the opening zoom.
                    var m = client.State.Motion;
                    zoom = UnityEngine.Mathf.Clamp(DefaultZoom, def.ZoomLeast, def.ZoomMost);
                    view.CentreX = Vellevan.Core.Fix.ToFloat(m.X);
                    view.CentreZ = Vellevan.Core.Fix.ToFloat(m.Z);
                }
                // Re-fitted every open frame, since the view's size can change and Fit waits until
                // layout is known.
                Fit();
                view.Draw(client, map, labels);
                for (int i = 0; i < iconButtons.Count; i++)
                {
                    ((AtlasIcon)iconButtons[i][0]).Set(def.Icons[i], i == Icon ? Rgb(Core.Atlas.Colours[Colour]) : new UnityEngine.Color(0.35f, 0.3f, 0.25f), false);
                    Ui.Border(iconButtons[i], 3f, i == Icon ? Ui.Gold : new UnityEngine.Color(0f, 0f, 0f, 0f));
                }
                for (int i = 0; i < colourButtons.Count; i++)
                    Ui.Border(colourButtons[i], 3f, i == Colour ? Ui.Gold : new UnityEngine.Color(0f, 0f, 0f, 0f));
                var text = (def.Icons.Length > 0 ? "Click: put a marker   ·   Click your marker: take it away   ·   " : "") + "Wheel: zoom   ·   Drag: move   ·   M or Esc: close";
                // Assigned only on change, so the label is not rewritten every frame.
                if (hint.text != text) hint.text = text;
            }
            wasOpen = open;
            /// The round minimap below the compass, turned with the player when the setting says so.
            bool show = def.Minimap && playing && !open && !client.State.Out;
            Ui.Show(Mini, show);
            if (show)
            {
                /// Below the compass once its layout is known.
                var c = hud.CompassBox;
                float under = MiniTop;
                if (c != null && !float.IsNaN(c.layout.height) && c.layout.height > 1f)
                    under = UnityEngine.Mathf.Max(under, c.layout.yMax + 10f);
                if (UnityEngine.Mathf.Abs(Mini.resolvedStyle.top - under) > 0.5f)
                    Mini.style.top = under;
                var m = client.State.Motion;
                mini.CentreX = Vellevan.Core.Fix.ToFloat(m.X);
                mini.CentreZ = Vellevan.Core.Fix.ToFloat(m.Z);
                // Yaw uses 4096 units per full turn, so 1024 becomes 90 degrees.
                mini.Turn = Settings.MinimapTurns ? client.State.Yaw * 360f / 4096f : 0f;
                // 200 pixels span the larger map side or at most 96 blocks: a 64 by 40 map gives
                // 3.125 pixels per block, a 500-block map 200/96 ≈ 2.08. The minimap is drawn
                // without labels.
                mini.Scale = MiniSize / UnityEngine.Mathf.Min(MiniBlocks, UnityEngine.Mathf.Max(map.SizeX, map.SizeZ));
                mini.Draw(client, map, null);
            }
        }
    }
}
