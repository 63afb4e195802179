using System.Collections.Generic;
using Vellevan.Core;
using Vellevan.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace Vellevan
{
    /// The open chest's slots and their bars, built for whatever block kind is open
    /// (0 hides the body). A kind whose one run has no name is a plain grid of slots; any other
    /// kind shows each run as a captioned row, with a flame bar beside the fuel run and a
    /// progress arrow after the input run when the kind works. The cells repaint every frame
    /// from the live view; the bars read the reported baselines plus the time since the report.
    public sealed class ChestSlots
    {
        static readonly Color Flame = new Color(1f, 0.55f, 0.12f);
        static readonly Color Arrow = new Color(0.95f, 0.95f, 0.85f);
        static readonly Color Track = new Color(1f, 1f, 1f, 0.12f);

        readonly Hud hud;
        public readonly VisualElement Root;
        readonly Label title;
        readonly VisualElement body;
        readonly List<VisualElement> cells = new List<VisualElement>();
        readonly List<VisualElement> pictures = new List<VisualElement>();
        readonly List<Label> counts = new List<Label>();
        readonly List<VisualElement> wears = new List<VisualElement>();
        VisualElement arrowFill, flameFill;
        int builtKind = -1;
        public int Hovered { get; private set; } = -1;

        public ChestSlots(Hud hud)
        {
            this.hud = hud;
            Root = new VisualElement { name = "chest-slots" };
            Root.style.alignItems = Align.Center;
            Root.style.alignSelf = Align.Stretch;
            title = Ui.Text("", 32, Ui.Paper, true, "chest-title");
            title.style.alignSelf = Align.FlexStart;
            title.style.marginBottom = 10;
            Root.Add(title);
            body = new VisualElement { name = "chest-body" };
            body.style.width = 900;
            Root.Add(body);
            // A divider under the slots.
            var line = new VisualElement();
            line.style.height = 3;
            line.style.alignSelf = Align.Stretch;
            line.style.backgroundColor = Ui.Line;
            line.style.marginTop = 6;
            line.style.marginBottom = 14;
            Root.Add(line);
            Root.style.display = DisplayStyle.None;
        }

        VisualElement Slot(int i)
        {
            // The slot index is captured by the callbacks below, so it must be the index used to
            // send clicks.
            var cell = InventoryScreen.SlotBox($"chest-slot-{i}");
            var picture = new VisualElement { pickingMode = PickingMode.Ignore };
            picture.style.position = Position.Absolute;
            picture.style.left = 10;
            picture.style.top = 10;
            picture.style.right = 10;
            picture.style.bottom = 10;
            cell.Add(picture);
            var count = InventoryScreen.Count();
            cell.Add(count);
            // The wear bar, as the backpack's.
            var wear = WearBar.Make($"chest-wear-{i}");
            wear.style.left = 10;
            wear.style.right = 10;
            wear.style.bottom = 7;
            cell.Add(wear);
            // Pointer callbacks on the cell, handed to the inventory's pointer.
            cell.RegisterCallback<PointerEnterEvent>(e =>
            {
                Hovered = i;
                hud.Inventory.Pointer.Entered(SlotPointer.Where.Chest, i, SlotPointer.Buttons(e));
            });
            cell.RegisterCallback<PointerLeaveEvent>(_ => { if (Hovered == i) Hovered = -1; });
            cell.RegisterCallback<PointerDownEvent>(e =>
            {
                // Stopped so the press does not reach elements behind the slot.
                e.StopPropagation();
                hud.Inventory.Pointer.Pressed(SlotPointer.Where.Chest, i, e.button, e.shiftKey);
            });
            // Pads the lists so slot i's pieces always sit at index i, whatever the order of
            // creation.
            while (cells.Count <= i) { cells.Add(null); pictures.Add(null); counts.Add(null); wears.Add(null); }
            cells[i] = cell;
            pictures[i] = picture;
            counts[i] = count;
            wears[i] = wear;
            return cell;
        }

        /// One slot's click, sent as a chest move: a left click, a right click, or shift.
        public void Click(int slot, bool right = false, bool shift = false)
        {
            // Shift wins over right, and right over left.
            var mode = shift ? InvMove.Shift : right ? InvMove.Half : InvMove.Click;
            hud.player.MoveInChest(new ChestMove(mode, slot));
            hud.Click();
        }

        void Build(BlockDef kind, Definitions defs)
        {
            body.Clear();
            // The lists are emptied with the body so Update never paints the old kind's cells.
            cells.Clear();
            pictures.Clear();
            counts.Clear();
            wears.Clear();
            arrowFill = flameFill = null;
            Hovered = -1; // a click after a kind change must not follow the dead slots
            title.text = ShopScreen.Shown(kind.Name).ToUpperInvariant();
            // A kind with one run that has no name is drawn as a plain grid.
            bool tank = kind.Holds.Count == 1 && kind.Holds[0].Name.Length == 0;
            int slot = 0;
            if (tank)
            {
                // One unnamed run: plain slots, no caption, no bars.
                body.style.flexDirection = FlexDirection.Row;
                body.style.flexWrap = Wrap.Wrap;
                body.style.justifyContent = Justify.FlexStart;
                // Slot numbers run across all runs in order, so they match the chest's item
                // arrays.
                for (int i = 0; i < kind.Holds[0].Size; i++) body.Add(Slot(slot++));
            }
            else
            {
                bool works = Chests.Works(kind, defs);
                body.style.flexDirection = FlexDirection.Row;
                body.style.flexWrap = Wrap.Wrap;
                body.style.justifyContent = Justify.Center;
                body.style.alignItems = Align.FlexEnd;
                foreach (var run in kind.Holds)
                {
                    var row = new VisualElement();
                    row.style.marginRight = 18;
                    row.style.alignItems = Align.FlexStart;
                    // Caption above its run.
                    var caption = Ui.Text(ShopScreen.Shown(run.Name), 22, Ui.Soft);
                    caption.style.marginBottom = 4;
                    row.Add(caption);
                    // This local hides the field of the same name; the field is still filled by
                    // Slot.
                    var cells = Ui.Row();
                    for (int i = 0; i < run.Size; i++) cells.Add(Slot(slot++));
                    // Bars exist only for kinds that work, so arrowFill and flameFill stay null
                    // otherwise and Update skips them.
                    if (run.Name == "fuel" && works)
                    {
                        // The flame bar: fills bottom to top.
                        var flame = Bar(18, 92, true, out flameFill, Flame);
                        flame.name = "chest-flame";
                        cells.Add(flame);
                    }
                    row.Add(cells);
                    body.Add(row);
                    if (run.Name == "input" && works)
                    {
                        // The progress bar: an arrow filling left to right.
                        var arrow = Bar(120, 18, false, out arrowFill, Arrow);
                        arrow.name = "chest-arrow";
                        arrow.style.marginRight = 18;
                        // Lifts the arrow so it sits beside the slots and not at the caption's
                        // height.
                        arrow.style.marginBottom = 46;
                        body.Add(arrow);
                    }
                }
            }
        }

        /// One bar: a track holding a fill that starts at its reading end and grows.
        static VisualElement Bar(float width, float height, bool vertical, out VisualElement fill, Color colour)
        {
            var track = new VisualElement { pickingMode = PickingMode.Ignore };
            track.style.width = width;
            track.style.height = height;
            track.style.backgroundColor = Track;
            Ui.Round(track, 5);
            fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.style.position = Position.Absolute;
            fill.style.left = 0;
            fill.style.bottom = 0;
            if (vertical)
            {
                fill.style.right = 0;
                // A vertical fill grows upward from the bottom; a horizontal one grows rightward
                // from the left.
                fill.style.height = Length.Percent(0);
            }
            else
            {
                fill.style.top = 0;
                fill.style.width = Length.Percent(0);
            }
            fill.style.backgroundColor = colour;
            Ui.Round(fill, 5);
            track.Add(fill);
            return track;
        }

        public void Update(GameClient client, int kind)
        {
            var defs = client.Defs;
            // Kind 0, kinds out of range and kinds that hold nothing hide the panel.
            bool shown = kind > 0 && kind < defs.Blocks.Count && defs.Blocks[kind].HoldsThings;
            Ui.Show(Root, shown);
            if (!shown)
            {
                Hovered = -1; // the dead slots must not follow a click
                // Reset so the next open rebuilds even if it is the same kind.
                builtKind = -1;
                return;
            }
            var spec = defs.Blocks[kind];
            // The body is rebuilt only when the kind changes, because a rebuild clears hover and
            // makes new elements.
            if (builtKind != kind)
            {
                builtKind = kind;
                Build(spec, defs);
            }
            var own = client.Own;
            // Another chest's view is shown empty, as its contents are not reported to us.
            bool mine = own.Chest == kind;
            for (int i = 0; i < cells.Count; i++)
            {
                if (cells[i] == null) continue;
                // Arrays shorter than the slot list read as empty slots.
                byte id = mine && i < own.ChestItems.Length ? own.ChestItems[i] : (byte)0;
                int c = mine && i < own.ChestCounts.Length ? own.ChestCounts[i] : 0;
                var item = c > 0 ? defs.Item(id) : null;
                hud.ItemPicture(pictures[i], item, defs, 1);
                // A count is shown for counted items, except a lone 1 of a kind that cannot stack.
                var label = item != null && item.Counted && (c != 1 || Inventory.Stacks(item)) ? c.ToString() : "";
                // The text is set only on change so unchanged labels do not repaint.
                if (counts[i].text != label) counts[i].text = label;
                WearBar.Show(wears[i], item, mine && own.ChestStates != null && i < own.ChestStates.Length ? own.ChestStates[i] : null);
                Ui.Border(cells[i], 3, i == Hovered ? Ui.Gold : new Color(1, 1, 1, 0.12f));
                cells[i].style.backgroundColor = i == Hovered ? InventoryScreen.SlotOver : InventoryScreen.SlotColour;
            }

            // The bars: the reported baselines plus the ticks since. A chest that is not ours
            // reports nothing, so its bars read empty.
            float into = mine && own.ChestWorking
                ? Mathf.Max(0f, client.RenderTick - own.ChestSince) : 0f;
            if (arrowFill != null)
            {
                float f = 0;
                if (mine && own.ChestMaking >= 0 && own.ChestMaking < defs.Recipes.Count)
                {
                    // At least 1 tick, so the division below never divides by zero.
                    int ticks = Mathf.Max(1, defs.Recipes[own.ChestMaking].Ticks(client.TickRate));
                    // With 40 ticks made, 10 since and 100 needed, the arrow is half full.
                    f = Mathf.Clamp01((own.ChestMadeTicks + into) / ticks);
                }
                arrowFill.style.width = Length.Percent(f * 100);
            }
            if (flameFill != null)
            {
                float f = mine && own.ChestBurnTotal > 0
                    ? Mathf.Clamp01((own.ChestBurnLeft - into) / own.ChestBurnTotal) : 0;
                flameFill.style.height = Length.Percent(f * 100);
            }
        }
    }
}
