/*
 * Draws the making screen and carries its clicks out as requests through hud.player. Each frame
 * Update rebuilds the recipe book only when the set of recipes known at this place changes, and
 * rebuilds the grid only when its side changes. It then repaints tiles, boxes, faint ghosts of a
 * laid-out recipe, the result box and the answer line from the client's state. The callbacks and
 * Update share the hover, shown, laid and drag fields, so what a click sets is drawn on the next
 * frame. A right-click drag gathers boxes into a bit mask, and EndDrag turns that mask into either
 * one spread or one single put-down.
 */
using System;
using System.Collections.Generic;
using Vellevan.Core;
using Vellevan.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace Vellevan
{
    /// <summary>
    /// Making things. A book of what is known on the left, the grid things are laid out in, and what
    /// the grid makes on the right.
    ///
    /// Pick a recipe and its ingredients are laid out in the grid, or it is asked for straight away where
    /// it cannot be laid out. Boxes of the grid take clicks like any inventory slot; a right click with
    /// something in hand puts one down, and a held right drag shares one out over each box passed.
    /// </summary>
    public sealed class CraftScreen
    {
        const float Tile = 76f;               // the size of a recipe's tile
        const float Gap = 8f;
        /// <summary>
        /// Tiles per row of the book. The side column is (Tile + Gap) * Across = (76 + 8) * 4 = 336
        /// wide, so four tiles fit in each row.
        /// </summary>
        const int Across = 4;

        /// <summary>How many times a recipe is asked for when it is picked with shift.</summary>
        public const int WithShift = 10;

        /// <summary>The controls of this screen, said once.</summary>
        public const string Hint = "Recipe: lay it out (Shift: all you have)   ·   Result: make it (Shift: all)   ·   Click: pick up and put down   ·   Double click: all of a kind   ·   Hold and drag: one in each   ·   Right click: half (held and dragged over boxes: shared out)   ·   Shift + click: into the grid or out";

        public int Hovered { get; private set; } = -1;          // the recipe under your mouse
        public int Shown { get; private set; } = -1;            // the recipe whose details are shown
        public int Laid { get; private set; } = -1;             // the recipe laid out right now
        public int Result { get; private set; } = -1;           // the recipe the grid makes, -1 for none
        public int Rounds { get; private set; }                 // how many it would make at once
        public int HoveredBox { get; private set; } = -1;       // the box under the mouse

        readonly Hud hud;
        public readonly VisualElement Root;
        private readonly VisualElement book, gridBox, resultBox, resultPicture;
        private readonly Label where, title, answer, empty, detailName, detailNote, resultCount;
        readonly List<VisualElement> tiles = new List<VisualElement>();
        readonly List<VisualElement> bars = new List<VisualElement>();
        readonly List<int> tileRecipe = new List<int>();
        readonly List<VisualElement> boxes = new List<VisualElement>();
        readonly List<VisualElement> boxPictures = new List<VisualElement>();
        readonly List<VisualElement> ghosts = new List<VisualElement>();
        readonly List<VisualElement> boxWears = new List<VisualElement>();
        readonly List<Label> boxCounts = new List<Label>();
        /// <summary>
        /// The side the grid was last built for. It starts at -1, so the first open always builds
        /// it; after that it is rebuilt only when Side gives a different value.
        /// </summary>
        int builtSide = -1;
        /// <summary>
        /// The key of the book last built, as "place:index,index,…", for example "3:1,4". The book
        /// is rebuilt only when this key changes.
        /// </summary>
        string built;
        /// <summary>
        /// When the answer line may be cleared, in Time.unscaledTime seconds. SayShort sets it 6 s
        /// ahead, and an answer from the server sets it 4 s ahead.
        /// </summary>
        float answerUntil;
        bool dragging;                          // held and dragging: one down each box passed over
        /// <summary>
        /// One bit per grid box, bit i for box i, set for each box a right-click drag has touched.
        /// EndDrag clears it.
        /// </summary>
        uint dragMask;

        /// <summary>
        /// Builds the whole screen once and hidden. Its contents are filled in by Update, and the
        /// book and the grid are built lazily there.
        /// </summary>
        public CraftScreen(Hud hud)
        {
            this.hud = hud;
            Root = new VisualElement { name = "craft" };
            Root.style.alignSelf = Align.Stretch;
            Root.style.marginBottom = 10;
            Root.style.display = DisplayStyle.None;
            // Let go anywhere, and the drag ends; leave the screen while dragging, and it ends too.
            Root.RegisterCallback<PointerUpEvent>(_ => EndDrag());
            // A leave event whose position is still inside the screen's bounds does not end the
            // drag. This keeps moving between boxes from cutting a drag short.
            Root.RegisterCallback<PointerLeaveEvent>(e => { if (dragging && !Root.worldBound.Contains(e.position)) EndDrag(); });

            var header = Ui.Row();
            header.style.alignItems = Align.Center;
            title = Ui.Text("Make things", 34, Ui.Paper, true, "craft-title");
            where = Ui.Text("", 22, Ui.Gold, true, "craft-where");
            where.style.marginLeft = 16;
            header.Add(title);
            header.Add(where);
            header.Add(Ui.Grow());
            // Closing goes through hud.player.CloseCraft. Update then sees the screen as closed
            // and resets hover, laid and drag state.
            header.Add(Ui.Button("craft-close", "Close  (Esc)", () => { hud.Click(); hud.player.CloseCraft(); }, Ui.Kind.Quiet, 20f));
            Root.Add(header);

            var body = Ui.Row();
            body.style.alignItems = Align.FlexStart;
            body.style.marginTop = 8;

            // The book: what can be made here, and what it is.
            var side = new VisualElement();
            // Wide enough for Across tiles with their right margins.
            side.style.width = (Tile + Gap) * Across;
            book = new VisualElement { name = "craft-recipes" };
            book.style.flexDirection = FlexDirection.Row;
            book.style.flexWrap = Wrap.Wrap;
            book.style.alignContent = Align.FlexStart;
            // Room for three rows of tiles, so twelve tiles at most are visible. Overflow is
            // hidden, so any tiles past the twelfth are cut off rather than scrolled.
            book.style.maxHeight = (Tile + Gap) * 3;
            book.style.overflow = Overflow.Hidden;
            side.Add(book);

            detailName = Ui.Text("", 26, Ui.Paper, true, "craft-detail-name");
            detailName.style.whiteSpace = WhiteSpace.Normal;
            detailName.style.marginTop = 4;
            side.Add(detailName);
            detailNote = Ui.Text("", 20, Ui.Soft, false, "craft-detail-note");
            detailNote.style.whiteSpace = WhiteSpace.Normal;
            side.Add(detailNote);
            empty = Ui.Text("", 22, Ui.Soft, false, "craft-empty");
            empty.style.whiteSpace = WhiteSpace.Normal;
            side.Add(empty);
            body.Add(side);

            // The grid, and over it what it is laying out.
            gridBox = new VisualElement { name = "craft-grid" };
            gridBox.style.flexDirection = FlexDirection.Row;
            gridBox.style.flexWrap = Wrap.Wrap;
            gridBox.style.marginLeft = 30;
            body.Add(gridBox);

            var arrow = Ui.Text("→", 64, Ui.Soft, true, "craft-arrow");
            arrow.style.marginLeft = 18;
            arrow.style.marginRight = 18;
            arrow.style.alignSelf = Align.Center;
            body.Add(arrow);

            // The result box borrows the inventory slot's look but swaps its class for craft-box,
            // so it is styled like a grid box.
            resultBox = InventoryScreen.SlotBox("craft-result");
            resultBox.RemoveFromClassList("inventory-slot");
            resultBox.AddToClassList("craft-box");
            resultBox.style.width = 115;
            resultBox.style.height = 115;
            resultBox.style.alignSelf = Align.Center;
            Ui.Border(resultBox, 3, new Color(1f, 0.78f, 0.18f, 0.6f));
            resultPicture = new VisualElement { name = "craft-result-picture", pickingMode = PickingMode.Ignore };
            resultPicture.style.position = Position.Absolute;
            resultPicture.style.left = resultPicture.style.top = resultPicture.style.right = resultPicture.style.bottom = 12;
            resultBox.Add(resultPicture);
            resultCount = InventoryScreen.Count();
            resultCount.name = "craft-result-count";
            resultBox.Add(resultCount);
            // Stops the press here so it does not go on up past the result box. A press does
            // nothing when the grid makes nothing, because TakeResult returns when Result < 0.
            resultBox.RegisterCallback<PointerDownEvent>(e => { e.StopPropagation(); TakeResult(e.shiftKey); });
            body.Add(resultBox);
            Root.Add(body);

            // The answer line holds both what SayShort finds missing and what the server says
            // back. Its minimum height keeps the layout from jumping when it is empty.
            answer = Ui.Text("", 26, Ui.Paper, true, "craft-answer");
            answer.style.marginTop = 4;
            answer.style.minHeight = 34;
            answer.style.unityTextAlign = TextAnchor.MiddleCenter;
            answer.style.whiteSpace = WhiteSpace.Normal;
            Root.Add(answer);
            var rule = new VisualElement();
            rule.style.height = 3;
            rule.style.alignSelf = Align.Stretch;
            rule.style.backgroundColor = Ui.Line;
            rule.style.marginTop = 6;
            Root.Add(rule);
        }

        // ---------------------------------------------------------------- The book.

        public static string NameOf(GameClient client, RecipeDef r, bool count = true)
        {
            // A title text takes precedence. It is used only when its index falls inside
            // defs.Texts; otherwise the name comes from the item the recipe gives.
            Definitions defs = client.Defs;
            if (r.Title >= 0 && r.Title < defs.Texts.Count)
                return client.Shown(new Text(r.Title));
            ItemDef made = defs.Item(r.Gives);
            if (made is null)
                return "";
            // With count on and more than one made, the count is appended after two spaces, for
            // example "Name  ×4". Without an item to give, the name is "".
            return count && r.Count > 1 ? $"{ShopScreen.Shown(made.Name)}  ×{r.Count}" : ShopScreen.Shown(made.Name);
        }

        /// <summary>
        /// Underscores become spaces, so "stone_axe" reads "stone axe". A null item gives "".
        /// </summary>
        static string Plain(ItemDef item) => item is null ? "" : item.Name.Replace('_', ' ').Trim();

        /// <summary>What the recipe looks like where it has a look of its own, or else what it makes.</summary>
        private void Picture(VisualElement box, RecipeDef r, Definitions defs, float opacity)
        {
            // Opacity is set before the cache check, so a tile still dims or brightens when its
            // look is already drawn.
            if (r.Look.Length > 0)
            {
                box.style.opacity = opacity;
                string key = "look:" + r.Look;
                // The box's userData remembers which look it holds. Update calls this every frame,
                // and the picture is only redrawn when the key changes.
                if ((string)box.userData == key)
                    return;
                box.userData = key;
                // Clears any item picture the box held before, so the look is not drawn over an
                // old background.
                box.style.backgroundImage = StyleKeyword.None;
                hud.EntryPicture(box, new MenuEntry { Look = r.Look }, defs);
                return;
            }
            // Recipes with no look of their own fall back to the picture of the item they give.
            hud.ItemPicture(box, defs.Item(r.Gives), defs, opacity);
        }

        /// <summary>
        /// Clears and rebuilds every tile. tiles, bars and tileRecipe stay index-aligned, so entry
        /// i of each belongs to the same recipe.
        /// </summary>
        private void BuildBook(GameClient client, List<int> recipes)
        {
            book.Clear();
            tiles.Clear();
            bars.Clear();
            tileRecipe.Clear();
            Definitions defs = client.Defs;
            foreach (int index in recipes)
            {
                RecipeDef r = defs.Recipes[index];
                // A copy of the loop variable for the callbacks below to capture.
                int recipe = index;

                var tile = new VisualElement { name = $"craft-recipe-{index}" };
                tile.AddToClassList("craft-recipe");
                tile.style.width = Tile;
                tile.style.height = Tile;
                tile.style.marginRight = Gap;
                tile.style.marginBottom = Gap;
                tile.style.backgroundColor = InventoryScreen.SlotColour;
                Ui.Round(tile, 10);
                Ui.Border(tile, 3, new Color(1, 1, 1, 0.12f));

                var look = new VisualElement { name = $"craft-recipe-{index}-picture", pickingMode = PickingMode.Ignore };
                look.style.position = Position.Absolute;
                look.style.left = look.style.top = look.style.right = look.style.bottom = 9;
                tile.Add(look);

                // The count badge is only shown for recipes that make more than one at a time.
                if (r.Count > 1)
                {
                    var howMany = Ui.Text(r.Count.ToString(), 22, Ui.Paper, true);
                    howMany.pickingMode = PickingMode.Ignore;
                    howMany.style.position = Position.Absolute;
                    howMany.style.right = 6;
                    howMany.style.bottom = 2;
                    howMany.style.textShadow = new TextShadow
                    { offset = new Vector2(0, 2), blurRadius = 4, color = new Color(0, 0, 0, 0.9f) };
                    tile.Add(howMany);
                }

                // The progress bar starts at zero width. Update widens it only for the recipe in
                // own.Making.
                var progress = new VisualElement { name = $"craft-recipe-{index}-bar", pickingMode = PickingMode.Ignore };
                progress.style.position = Position.Absolute;
                progress.style.left = 6;
                progress.style.bottom = 4;
                progress.style.height = 6;
                progress.style.width = 0;
                progress.style.backgroundColor = Ui.Gold;
                Ui.Round(progress, 3);
                tile.Add(progress);

                // Entering a tile both hovers it and makes it the recipe whose details are shown.
                // Leaving only clears the hover, so the details stay.
                tile.RegisterCallback<PointerEnterEvent>(_ => { Hovered = recipe; Shown = recipe; });
                tile.RegisterCallback<PointerLeaveEvent>(_ => { if (Hovered == recipe) Hovered = -1; });
                // A shift press asks for many: WithShift times when sent straight to the server,
                // or all you have when laid out (see Make).
                tile.RegisterCallback<PointerDownEvent>(e => { e.StopPropagation(); Make(recipe, e.shiftKey); });
                book.Add(tile);
                tiles.Add(tile);
                bars.Add(progress);
                tileRecipe.Add(index);
            }
            // If the shown recipe is no longer in the book, the first recipe is shown instead, or
            // -1 when the book is empty.
            if (!recipes.Contains(Shown))
                Shown = recipes.Count > 0 ? recipes[0] : -1;
        }

        // ---------------------------------------------------------------- The grid.

        /// <summary>The grid, sized to what it is opened as.</summary>
        private void BuildGrid(int side)
        {
            gridBox.Clear();
            boxes.Clear();
            boxPictures.Clear();
            ghosts.Clear();
            boxCounts.Clear();
            boxWears.Clear();
            // Boxes shrink as the grid grows: 92 for a side of 2 or less, 84 for 3, 70 for 4, and
            // 58 beyond that.
            float box = side <= 2 ? 92 : side == 3 ? 84 : side == 4 ? 70 : 58;
            // Sets the width so that rows wrap after side boxes. For side 3 that is 3 * (84 + 8) =
            // 276.
            gridBox.style.width = side * (box + Gap);
            for (int i = 0; i < side * side; i++)
            {
                int index = i;
                var slot = InventoryScreen.SlotBox($"craft-box-{i}");
                slot.RemoveFromClassList("inventory-slot");
                slot.AddToClassList("craft-box");
                slot.style.width = box;
                slot.style.height = box;

                var ghost = new VisualElement { name = $"craft-box-{i}-ghost", pickingMode = PickingMode.Ignore };
                ghost.style.position = Position.Absolute;
                ghost.style.left = ghost.style.top = ghost.style.right = ghost.style.bottom = 10;
                // The ghost is tinted red. It shows what a laid-out recipe still wants in an empty
                // box.
                ghost.style.unityBackgroundImageTintColor = new Color(1f, 0.35f, 0.3f);
                slot.Add(ghost);

                var look = new VisualElement { pickingMode = PickingMode.Ignore };
                look.style.position = Position.Absolute;
                look.style.left = look.style.top = look.style.right = look.style.bottom = 10;
                slot.Add(look);

                var count = InventoryScreen.Count();
                slot.Add(count);

                var worn = WearBar.Make($"craft-wear-{i}");
                worn.style.left = worn.style.right = 10; worn.style.bottom = 7;
                slot.Add(worn);

                // Boxes are numbered row by row from 0, so on a side of 3 the middle box is 4.
                slot.RegisterCallback<PointerEnterEvent>(e =>
                {
                    HoveredBox = index;
                    // Held and dragged: each box passed over is one more down.
                    if (dragging)
                        dragMask |= 1u << index;
                    // The pointer tracker is told of every entry with the buttons held. It still
                    // hears of it during a right-click drag.
                    hud.Inventory.Pointer.Entered(SlotPointer.Where.Grid, index, SlotPointer.Buttons(e));
                });
                slot.RegisterCallback<PointerLeaveEvent>(_ => { if (HoveredBox == index) HoveredBox = -1; });
                // StopPropagation keeps the press from going further up the screen.
                slot.RegisterCallback<PointerDownEvent>(e =>
                {
                    e.StopPropagation();
                    Hotbar mine = hud.game?.Client?.State.Hotbar;
                    // Only a right click with something on the cursor and no shift starts a drag.
                    // Any other press, including a shift right click, goes to the pointer tracker.
                    if (e.button == 1 && mine != null && mine.CursorItem != 0 && !e.shiftKey)
                    {
                        // A right click with something in hand starts a drag that puts one down in each
                        // box passed over.
                        dragging = true;
                        // The pressed box is the drag's first box, so a press with no movement
                        // ends with one bit set.
                        dragMask = 1u << index;
                    }
                    else
                        hud.Inventory.Pointer.Pressed(SlotPointer.Where.Grid, index, e.button, e.shiftKey);
                });
                // Ends the drag here and stops the event, so Root's own PointerUp handler is not
                // reached. A second EndDrag would do nothing anyway, since it returns once
                // dragging is false.
                slot.RegisterCallback<PointerUpEvent>(e => { if (dragging) { e.StopPropagation(); EndDrag(); } });
                gridBox.Add(slot);

                boxes.Add(slot);
                boxPictures.Add(look);
                ghosts.Add(ghost);
                boxCounts.Add(count);
                boxWears.Add(worn);
            }
        }

        /// <summary>Lets go of a drag: shared out over every box passed over, or, over a single box, one
        /// put down there.</summary>
        private void EndDrag()
        {
            // Both Root and the boxes call this, so a repeated call has to be a no-op.
            if (!dragging) return;
            dragging = false;
            int boxes = 0;
            // Counts the set bits by clearing the lowest one each pass. A mask of 0b1010 goes to
            // 0b1000 and then to 0, giving 2.
            for (uint rest = dragMask; rest != 0; rest &= rest - 1) boxes++;
            // Two or more boxes are sent as one spread over the whole mask. One box is sent as a
            // single right click on it.
            if (boxes > 1)
            {
                hud.player.Move(InvAction.Spreading(dragMask));
                hud.Click();
            }
            else
                // A still right click: one down.
                for (int index = 0; index < 32; index++)
                    if ((dragMask & (1u << index)) != 0)
                    {
                        // Only the lowest set bit is used. With exactly one bit set, that bit is
                        // the pressed box.
                        ClickBox(index, right: true);
                        break;
                    }
            // The mask is cleared after use, so Update stops drawing the drag border on these
            // boxes.
            dragMask = 0;
        }

        /// <summary>A box of the grid has been pressed.</summary>
        public void ClickBox(int box, bool right = false, bool shift = false)
        {
            // Shift takes precedence over right. Grid boxes are sent offset by 36, so box 0 goes
            // out as 36 and box 4 as 40.
            hud.player.Move(new InvAction(shift ? InvMove.Shift : right ? InvMove.One : InvMove.Click, 36 + box, 0));
            hud.Click();
        }

        /// <summary>Shares out what is in hand over each listed box at once.</summary>
        public void Spread(params int[] over)
        {
            // Builds the same bit mask a drag would. Boxes 0 and 2 give 0b101, which is 5.
            uint mask = 0;
            foreach (int box in over)
                mask |= 1u << box;
            hud.player.Move(InvAction.Spreading(mask));
            hud.Click();
        }

        /// <summary>A recipe has been asked for. One that cannot be laid out in this grid is asked of the
        /// server straight away; any other lays out its ingredients. With shift, as many times as
        /// <see cref="WithShift"/>, or all you have when laying out.</summary>
        public void Make(int recipe, bool many = false)
        {
            // Without a client, or with an index outside the recipe list, nothing is sent.
            GameClient client = hud.game?.Client;
            if (client is null || recipe < 0 || recipe >= client.Defs.Recipes.Count)
                return;
            RecipeDef r = client.Defs.Recipes[recipe];
            var layout = Grids.Layout(r, Side(client), client.Defs);
            // A recipe goes straight to the server when it has no boxes in this grid's layout. An
            // unpatterned recipe also goes straight there when its layout has fewer boxes than it
            // has needs.
            if (layout.Count == 0 || (!r.Patterned && layout.Count < r.Needs.Length))
            {
                // Nothing to lay out here: the server makes it, or says why not.
                hud.player.Craft(recipe, many ? WithShift : 1);
                Shown = recipe;
                hud.Click();
                return;
            }
            // Otherwise the lay-out is asked for as a move. Laid keeps the recipe so Update can
            // draw its ghosts until the grid matches it.
            hud.player.Move(InvAction.Laying(recipe, many));
            Laid = recipe;
            Shown = recipe;
            // Says right away what is short for laying it out, without waiting for the server.
            SayShort(client, client.Defs.Recipes[recipe]);
            hud.Click();
        }

        /// <summary>Takes what the grid makes. With shift, takes all of it.</summary>
        public void TakeResult(bool all = false)
        {
            // Nothing is sent while the grid makes nothing.
            if (Result < 0)
                return;
            hud.player.TakeCraft(all);
            hud.Click();
        }

        /// <summary>A recipe is being pointed at; its details follow it.</summary>
        public void PointAt(int recipe)
        {
            // A negative recipe clears the hover but leaves the shown details as they were.
            Hovered = recipe;
            if (recipe >= 0)
                Shown = recipe;
        }

        /// <summary>Says what is missing for a recipe being laid out, if anything.</summary>
        private void SayShort(GameClient client, RecipeDef r)
        {
            Definitions defs = client.Defs;
            Hotbar h = client.State.Hotbar;
            CraftGrid g = client.State.Grid;
            // Counts an item held, through Crafting.Have, plus what already sits in the grid. A
            // stacking item adds its box's count, and any other adds 1 per box holding it.
            int Has(byte item)
            {
                int n = Crafting.Have(h, client.State.Worn, item, defs);
                if (g is not null)
                    for (int box = 0; box < g.Size; box++)
                        if (g.Item(box) == item)
                            n += Inventory.Stacks(defs.Item(item)) ? g.Count(box) : 1;
                return n;
            }
            var parts = new List<string>();
            // A patterned recipe is checked key by key, as the shape needs it, rather than by its
            // list of needs.
            if (r.Patterned)
            {
                foreach (KeyValuePair<char, byte[]> key in r.Keys)
                {
                    // One needed per cell of the pattern holding this key's letter. Rows "##" and
                    // "##" give 4 cells for '#'.
                    int cells = 0;
                    foreach (string row in r.Pattern)
                        foreach (char ins in row)
                            if (ins == key.Key) cells++;
                    int have = 0;
                    foreach (byte item in key.Value)
                        have += Has(item);
                    // Any of the key's items count toward it, but the shortfall is named by its
                    // first item. Needing 4 with 1 at hand says "3 more …".
                    if (have < cells)
                        parts.Add($"{cells - have} more {Plain(defs.Item(key.Value[0]))}");
                }
            }
            else
            {
                foreach (RecipePart need in r.Needs)
                {
                    int have = Has(need.Item);
                    if (have < need.Count)
                        parts.Add($"{need.Count - have} more {Plain(defs.Item(need.Item))}");
                }
            }
            // A kept item must be held or worn; unlike ingredients, boxes in the grid are not
            // counted for it.
            foreach (byte keep in r.Keeps)
                if (Crafting.Have(h, client.State.Worn, keep, defs) < 1)
                    parts.Add("a " + Plain(defs.Item(keep)) + " to hold");
            // Counter costs are checked against what the player owns, through client.Own.Count.
            foreach (Cost cost in r.Pays)
            {
                int have = client.Own.Count(cost.Counter);
                if (have < cost.Amount)
                    parts.Add($"{cost.Amount - have} more {defs.Counters[cost.Counter].Name.Replace('_', ' ')}");
            }
            // When nothing is missing, the line is cleared and the timer is left alone.
            if (parts.Count == 0)
            {
                answer.text = "";
                return;
            }
            answer.text = "You need " + string.Join(" and ", parts);
            answer.style.color = new Color(1f, 0.5f, 0.42f);
            // A shortfall stays up for 6 seconds of unscaled time, so it is unaffected by the time
            // scale.
            answerUntil = Time.unscaledTime + 6f;
        }

        // ---------------------------------------------------------------- Every frame.

        public void Update(GameClient client, bool open)
        {
            // Called every frame whether open or not. Closing resets hover, lay-out and drag
            // state, so a drag cannot outlive the screen; the mask is left for EndDrag to clear.
            Ui.Show(Root, open);
            if (!open)
            {
                Hovered = -1;
                HoveredBox = -1;
                Laid = -1;
                dragging = false;
                return;
            }

            Definitions defs = client.Defs;
            OwnView own = client.Own;
            int here = hud.player.CraftAt;

            // The book: every recipe known here, in the order they are defined.
            var recipes = new List<int>();
            for (int i = 0; i < defs.Recipes.Count; i++)
                if (defs.Recipes[i].At == here && !defs.Recipes[i].Alone && own.Knew(i))
                    recipes.Add(i);
            // The key covers the place and the known recipes, so learning a recipe or moving to
            // another block rebuilds the book.
            var key = $"{here}:" + string.Join(",", recipes);
            if (built != key)
            {
                built = key;
                BuildBook(client, recipes);
            }
            // A block index inside defs.Blocks gives that block's name in capitals. Anything else,
            // including 0 or below, reads "BY HAND".
            string place = here > 0 && here < defs.Blocks.Count ? ShopScreen.Shown(defs.Block(here).Name).ToUpperInvariant() : "BY HAND";
            if (where.text != place) where.text = place;
            // The empty note is only shown when nothing is known here, and its wording depends on
            // whether this is a block or by hand.
            string none = recipes.Count > 0 ? ""
                : here > 0 ? "You know nothing to make here yet." : "You know nothing to make by hand yet.";
            if (empty.text != none) empty.text = none;

            // The thing itself, whether you have what it takes and how far along it is.
            Hotbar mine = client.State.Hotbar;
            for (int i = 0; i < tiles.Count; i++)
            {
                int recipe = tileRecipe[i];
                RecipeDef r = defs.Recipes[recipe];
                // A tile counts as ready when the grid already makes it, or when what is held is
                // enough for at least one round.
                bool ready = recipe == Result || Crafting.Times(r, mine, client.State.Worn, own.Count, defs, 1) >= 1;
                // Tiles without what they need are drawn at 0.35 picture opacity and 0.6 tile
                // opacity.
                Picture(tiles[i].Q($"craft-recipe-{recipe}-picture"), r, defs, ready ? 1f : 0.35f);
                tiles[i].style.opacity = ready ? 1f : 0.6f;
                // Hover takes precedence over shown for the border: full gold when hovered, half
                // gold when only shown, faint white otherwise.
                Ui.Border(tiles[i], 3, recipe == Hovered ? Ui.Gold
                    : recipe == Shown ? new Color(1f, 0.78f, 0.18f, 0.5f) : new Color(1f, 1f, 1f, 0.12f));
                tiles[i].style.backgroundColor = recipe == Hovered ? InventoryScreen.SlotOver : InventoryScreen.SlotColour;
                // Only the recipe being made gets a bar, at least 4 wide so it is visible at the
                // start. Halfway through it is (76 - 12) * 0.5 = 32.
                bars[i].style.width = own.Making == recipe ? Mathf.Max(4, (Tile - 12) * Progress(client, r)) : 0;
            }

            // The recipe shown below the book: what it is called and what is said of it.
            if (Shown >= 0 && Shown < defs.Recipes.Count)
            {
                RecipeDef r = defs.Recipes[Shown];
                string name = NameOf(client, r);
                if (detailName.text != name) detailName.text = name;
                var stays = new List<string>();
                // The detail parts are joined with dots, for example "Made at an Anvil   ·   Takes
                // 5 s". Any part that does not apply is left out.
                if (r.At > 0)
                    stays.Add("Made at " + Article(defs.Block(r.At).Name));
                if (r.TakesMs > 0)
                    stays.Add("Takes " + Seconds(r.TakesMs));
                if (r.Patterned)
                    stays.Add("Laid out in its shape");
                string note = string.Join("   ·   ", stays);
                if (detailNote.text != note) detailNote.text = note;
            }

            // The grid: what is in it, and where this is going if it has been laid out.
            CraftGrid g = client.State.Grid;
            // The grid is rebuilt only when its side changes; otherwise its boxes are just
            // repainted.
            int side = Side(client);
            if (builtSide != side)
            {
                builtSide = side;
                BuildGrid(side);
            }
            // The lay-out of the laid recipe, for its ghosts, worked out for the current side. It
            // is null when no recipe is laid.
            var laying = Laid >= 0 && Laid < defs.Recipes.Count ? Grids.Layout(defs.Recipes[Laid], side, defs) : null;
            for (int i = 0; i < boxes.Count; i++)
            {
                // With no grid in the state, every box reads as empty item 0.
                byte item = g?.Item(i) ?? 0;
                ItemDef there = defs.Item(item);
                hud.ItemPicture(boxPictures[i], there, defs, 1f);
                // A single item that does not stack shows no count. A stack of one shows "1", and
                // any other count shows its number.
                string count = there is not null && there.Counted && (g.Count(i) != 1 || Inventory.Stacks(there))
                    ? g.Count(i).ToString() : "";
                if (boxCounts[i].text != count) boxCounts[i].text = count;
                WearBar.Show(boxWears[i], there, g?.State(i));
                ItemDef show = null;
                // Ghosts only appear in empty boxes. Each takes the first item listed for that box
                // in the lay-out.
                if (item == 0 && laying is not null)
                    foreach (var (box, items, _, _) in laying)
                        if (box == i)
                        {
                            show = defs.Item(items[0]);
                            break;
                        }
                hud.ItemPicture(ghosts[i], show, defs, 0.45f);
                // A ghost is hidden whenever nothing is due there, and not left as an empty
                // picture.
                ghosts[i].style.display = show != null ? DisplayStyle.Flex : DisplayStyle.None;
                // Hover takes precedence; otherwise boxes already passed in a running drag get a
                // gold border.
                Ui.Border(boxes[i], 3, i == HoveredBox ? Ui.Gold
                    : dragging && (dragMask & (1u << i)) != 0 ? new Color(1f, 0.78f, 0.18f, 0.7f) : new Color(1f, 1f, 1f, 0.12f));
                boxes[i].style.backgroundColor = i == HoveredBox ? InventoryScreen.SlotOver : InventoryScreen.SlotColour;
            }

            // What the grid makes, and how many times over.
            int rounds = 0;
            // Match gives the matching recipe's index, or a negative value, and how many rounds
            // the grid holds.
            int found = Grids.Match(g, defs, here, out rounds);

            // One that is not known is nothing, unless the world lets unknown recipes be made.
            if (found >= 0 && !defs.World.CraftUnknown && !own.Knew(found))
                found = -1;
            // Result and Rounds are public, and also gate TakeResult.
            Result = found;
            Rounds = found >= 0 ? rounds : 0;
            if (found >= 0)
                Picture(resultPicture, defs.Recipes[found], defs, 1f);
            else
                hud.ItemPicture(resultPicture, null, defs, 1f);
            // The result box shows how many one round makes, not how many rounds there are.
            string many = found >= 0 && defs.Recipes[found].Count > 1 ? defs.Recipes[found].Count.ToString() : "";
            if (resultCount.text != many) resultCount.text = many;
            resultBox.style.opacity = found >= 0 ? 1f : 0.55f;
            // Once the grid matches the laid recipe, Laid is cleared and its ghosts stop being
            // drawn from the next frame.
            if (found >= 0 && Laid == found)
                Laid = -1;          // laid out, and now ready: no need to show it any longer

            // What was said when the judgement has come back.
            foreach (CraftAnswer said in client.TakeCraftAnswers())
                if (said.Recipe >= 0 && said.Recipe < defs.Recipes.Count)
                {
                    // Each answer overwrites the line. If several come in one frame, the last
                    // valid one stays, for 4 seconds.
                    Said(client, said);
                    answerUntil = Time.unscaledTime + 4f;
                }
            // The line is never cleared while something is being made.
            if (answer.text.Length > 0 && Time.unscaledTime > answerUntil && own.Making < 0)
                answer.text = "";
            // With an empty line and a making under way, progress is shown instead. For example,
            // with 2 queued it reads "Making …  (2 more after it)".
            if (own.Making >= 0 && own.Making < defs.Recipes.Count && answer.text.Length == 0)
                answer.text = $"Making {NameOf(client, defs.Recipes[own.Making], count: false)}…" +
                              (own.MakingLeft > 0 ? $"  ({own.MakingLeft} more after it)" : "");
        }

        /// <summary>The size of the grid: what it is opened as, 2 by hand and 3 at a block that says nothing
        /// else.</summary>
        private int Side(GameClient client)
        {
            // An open grid's own side takes precedence over the place's.
            if (client.State.Grid is not null)
                return client.State.Grid.Side;
            int here = hud.player.CraftAt;
            Definitions defs = client.Defs;
            // By hand, or at a block index outside defs.Blocks, the side is 2. A block with Grid 0
            // gives 3, and any other block gives its Grid.
            return here <= 0 || here >= defs.Blocks.Count ? 2 : defs.Block(here).Grid == 0 ? 3 : defs.Block(here).Grid;
        }

        /// <summary>How far through the recipe a making is, from 0 to 1.</summary>
        static float Progress(GameClient client, RecipeDef r)
        {
            // A recipe with no ticks counts as already done.
            int ticks = r.Ticks(client.TickRate);
            if (ticks <= 0) return 1;
            // Ticks left until the making ends, against the tick being drawn. With 100 ticks and
            // 25 left, this gives 0.75; clamping keeps a late or early tick within 0 to 1.
            float left = client.Own.MakingEnds - client.RenderTick;
            return Mathf.Clamp01(1f - left / ticks);
        }

        /// <summary>A thing prefixed with its article: "an Axe", "a Stone Axe".</summary>
        static string Article(string name)
        {
            // A null name becomes "", which gets "a ". The vowel test is on the first letter only,
            // so "Axe" gets "an Axe".
            string word = (name ?? "").Replace('_', ' ').Trim();
            return word.Length > 0 && "aeiou".IndexOf(char.ToLowerInvariant(word[0])) >= 0 ? "an " + word : "a " + word;
        }

        /// <summary>A time in seconds: "5 s", "0.6 s".</summary>
        static string Seconds(int ms) => ms % 1000 == 0
            ? $"{ms / 1000} s"
            : (ms / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " s";

        /// <summary>What was said when a recipe has been tried.</summary>
        private void Said(GameClient client, CraftAnswer a)
        {
            Definitions defs = client.Defs;
            RecipeDef r = defs.Recipes[a.Recipe];
            var bad = new Color(1f, 0.5f, 0.42f);
            // Every case except Started sets a colour and plays a sound. Stopped and Started are
            // silent, and Made plays "buy" while the failures play "nope".
            switch (a.Result)
            {
                case CraftResult.Made:
                    ItemDef made = defs.Item(r.Gives);
                    // The total made is the recipe's count times the rounds done. 4 per round over
                    // 3 rounds reads "×12".
                    int count = r.Count * a.Made;
                    answer.text = made is not null
                        ? $"You made {ShopScreen.Shown(made.Name)}" + (count > 1 ? $"  ×{count}" : "") + "!"
                        : "Done: " + NameOf(client, r, count: false) + "!";
                    answer.style.color = Ui.Green;
                    hud.Sound("buy");
                    break;
                case CraftResult.Started:
                    answer.text = "Making " + NameOf(client, r, count: false) + "…";
                    answer.style.color = Ui.Gold;
                    break;
                case CraftResult.Missing:
                    var parts = new List<string>();
                    // Short and Owed may be null and are then taken as empty. With both empty, the
                    // fixed line is used.
                    foreach (RecipePart part in a.Short ?? Array.Empty<RecipePart>())
                        parts.Add($"{part.Count} more {Plain(defs.Item(part.Item))}");
                    foreach (Cost cost in a.Owed ?? Array.Empty<Cost>())
                        parts.Add($"{cost.Amount} more {defs.Counters[cost.Counter].Name.Replace('_', ' ')}");
                    answer.text = parts.Count > 0 ? "You need " + string.Join(" and ", parts)
                        : "You do not have what it needs";
                    answer.style.color = bad;
                    hud.Sound("nope");
                    break;
                case CraftResult.Full:
                    // The wording depends only on whether the hotbar reports a backpack.
                    answer.text = client.State.Hotbar != null && client.State.Hotbar.Backpack > 0
                        ? "No room in your backpack" : "No room in your hotbar";
                    answer.style.color = bad;
                    hud.Sound("nope");
                    break;
                case CraftResult.NotHere:
                    // A reason is shown when its index falls inside defs.Texts; any other gives
                    // the fixed line.
                    answer.text = a.Reason >= 0 && a.Reason < defs.Texts.Count
                        ? client.Shown(new Text(a.Reason)) : "You may not make that";
                    answer.style.color = bad;
                    hud.Sound("nope");
                    break;
                case CraftResult.Busy:
                    answer.text = "Something is being made already: wait for it";
                    answer.style.color = bad;
                    hud.Sound("nope");
                    break;
                // Stopped is shown in red but plays no sound.
                case CraftResult.Stopped:
                    answer.text = "Stopped: what it used is back with you";
                    answer.style.color = bad;
                    break;
                case CraftResult.WearBetter:
                    answer.text = "You already wear armour as good as that, or better";
                    answer.style.color = bad;
                    hud.Sound("nope");
                    break;
                default:
                    answer.text = "You cannot make that here";
                    answer.style.color = bad;
                    hud.Sound("nope");
                    break;
            }
        }
    }
}
