/*
 * Builds the equipment boxes and the dressed player figure, then keeps them current as Update is
 * called. The constructor sets up a hidden row of left column holder, figure and right column
 * holder; Update shows or hides it, rebuilds the boxes through Build when the definitions or box
 * count change, then repaints each box and calls Figure. The box, picture, ghost and label lists
 * are filled together in Build, so one index names one box in all of them. Pointer callbacks on
 * each box update Hovered and send equip moves through Click.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Vellevan.Core;
using Vellevan.Net;

namespace Vellevan
{
    // The worn-item boxes beside the character figure. The boxes are built
    // from the world's definitions, four to a row, with the rows alternating
    // between the left and right side of the figure; the figure is the
    // player's model dressed in what is worn.
    public sealed class SlotsPanel
    {
        const float Box = 80f;
        const float Gap = 8f;
        const float FigureWidth = 200f;
        const float FigureHeight = 272.72726f;
        const int PerColumn = 4;

        public readonly VisualElement Root;
        private readonly Hud hud;
        private readonly VisualElement leftSide;
        private readonly VisualElement rightSide;
        private readonly VisualElement figure;
        /// <summary>
        /// Holds the key of the definitions and box count the boxes were last built for; a mismatch
        /// in Update triggers Build.
        /// </summary>
        private string built;                                 // what the boxes were laid out for
        /// <summary>
        /// Key of the worn items and box map the figure was last dressed for; null forces the next
        /// Figure call to redress.
        /// </summary>
        private string dressed;
        private CharacterStage stage;

        /// <summary>
        /// These four lists are parallel, index i being box i, and are cleared and refilled
        /// together only in Build.
        /// </summary>
        private readonly List<VisualElement> boxes = new List<VisualElement>();
        private readonly List<VisualElement> pictures = new List<VisualElement>();
        private readonly List<VisualElement> ghosts = new List<VisualElement>();
        private readonly List<Label> names = new List<Label>();
        private readonly List<GameObject> pieces = new List<GameObject>();

        public SlotsPanel(Hud hud)
        {
            this.hud = hud;
            Root = new VisualElement { name = "slots" };
            Root.style.flexDirection = FlexDirection.Row;
            Root.style.alignItems = Align.Center;
            Root.style.alignSelf = Align.Center;
            Root.style.marginBottom = 12;
            // Starts hidden; Update decides visibility each time it runs.
            Root.style.display = DisplayStyle.None;

            leftSide = new VisualElement { name = "slots-left" };
            // RowReverse makes the first column added sit next to the figure and later left
            // columns stack outward, mirroring the right side.
            leftSide.style.flexDirection = FlexDirection.RowReverse;

            figure = new VisualElement { name = "slots-figure", pickingMode = PickingMode.Ignore };
            figure.style.width = FigureWidth;
            figure.style.height = FigureHeight;
            figure.style.marginLeft = 18;
            figure.style.marginRight = 18;

            rightSide = new VisualElement { name = "slots-right" };
            rightSide.style.flexDirection = FlexDirection.Row;

            Root.Add(leftSide);
            Root.Add(figure);
            Root.Add(rightSide);
        }

        // The box's label: the slot's text when it has one, else its name,
        // numbered when the slot has more than one box.
        private static string NameOf(GameClient client, SlotDef slot, int n)
        {
            // A Title outside the text table falls back to formatting the raw slot name.
            string name = slot.Title >= 0 && slot.Title < client.Defs.Texts.Count
                ? client.Shown(new Text(slot.Title))
                : ShopScreen.Shown(slot.Name);
            // For example, a slot with Count 2 labels its second box (n = 1) as the name followed
            // by 2.
            return slot.Count <= 1 ? name : $"{name} {n + 1}";
        }

        private void Build(GameClient client)
        {
            leftSide.Clear();
            rightSide.Clear();
            boxes.Clear(); pictures.Clear(); ghosts.Clear(); names.Clear();

            var defs = client.Defs;
            int count = Equipment.Boxes(defs);
            var rows = new List<VisualElement>();
            int n = 0;
            // Column index is box / 4, and even columns go left, odd right: box 5 lands in column
            // 1 on the right, box 9 in column 2 on the left, outside column 0.
            for (int box = 0; box < count; box++)
            {
                int row = box / PerColumn;
                // Boxes arrive in order, so at most one new column is created per box.
                while (rows.Count <= row)
                {
                    var r = new VisualElement();
                    r.style.flexDirection = FlexDirection.Column;
                    r.style.marginLeft = r.style.marginRight = 6;
                    (rows.Count % 2 == 0 ? leftSide : rightSide).Add(r);
                    rows.Add(r);
                }

                // The callbacks below need their own copy, because a closure over the for variable
                // would see its final value.
                int box_index = box;
                // SlotOf sets n to this box's number within its slot.
                var slot = Equipment.SlotOf(defs, box, out n);

                var cell = new VisualElement();
                cell.style.alignItems = Align.Center;
                cell.style.marginBottom = 4;

                var b = InventoryScreen.SlotBox("slot-" + box);
                b.RemoveFromClassList("inventory-slot");        // same plank, different size
                b.AddToClassList("equip-slot");
                b.style.width = Box; b.style.height = Box;
                b.style.marginRight = 0; b.style.marginBottom = 0;

                // A faint picture of what would fit the box while it is empty.
                var ghost = new VisualElement { name = "slot-" + box + "-ghost", pickingMode = PickingMode.Ignore };
                ghost.style.position = Position.Absolute;
                ghost.style.left = 12; ghost.style.top = 12;
                ghost.style.right = 12; ghost.style.bottom = 12;
                b.Add(ghost);

                var picture = new VisualElement { name = "slot-" + box + "-picture", pickingMode = PickingMode.Ignore };
                picture.style.position = Position.Absolute;
                picture.style.left = picture.style.top = picture.style.right = picture.style.bottom = 9;
                b.Add(picture);

                // Hovering marks the box; a press puts on, or with shift takes off.
                b.RegisterCallback<PointerEnterEvent>(_ => { Hovered = box_index; });
                b.RegisterCallback<PointerLeaveEvent>(_ => { if (Hovered == box_index) Hovered = -1; });
                // Stopping propagation keeps the press from also reaching handlers on parent
                // elements.
                b.RegisterCallback<PointerDownEvent>(e => { e.StopPropagation(); Click(box_index, e.shiftKey); });
                cell.Add(b);

                var name = Ui.Text(slot != null ? NameOf(client, slot, n) : "", 16f, Ui.Soft,
                    false, "slot-" + box + "-name");
                name.style.unityTextAlign = TextAnchor.MiddleCenter;
                // Labels may spread past the 80 unit box into the gaps, up to 96 units.
                name.style.maxWidth = Box + 2 * Gap;
                cell.Add(name);

                rows[row].Add(cell);
                boxes.Add(b); pictures.Add(picture); ghosts.Add(ghost); names.Add(name);
            }
        }

        public int Hovered { get; private set; } = -1;

        public void Click(int box, bool shift = false)
        {
            hud.player.Equip(new EquipMove(shift ? EquipMoveKind.Shift : EquipMoveKind.Click, box));
            hud.Click();
        }

        // Marks a box as hovered and points the inventory screen at it.
        public void PointAt(int box)
        {
            Hovered = box;
            // An index out of range, such as -1, points the inventory screen at nothing.
            hud.Inventory.PointAtBox(box >= 0 && box < boxes.Count ? boxes[box] : null);
        }

        /// <summary>
        /// Item 0 means no item, so it is rejected before any definition lookup.
        /// </summary>
        public static bool Wearable(GameClient client, byte item) =>
            item != 0 && Equipment.Wearable(client.Defs, client.Defs.Item(item));

        // What the box is for, when there is nothing in it: the first item
        // that fits its slot.
        private static ItemDef WhatFits(Definitions defs, SlotDef slot)
        {
            if (slot == null) return null;
            // Order of the item definitions decides which item is suggested, since the first fit
            // wins.
            foreach (var def in defs.Items)
                if (Equipment.Fits(defs, def, slot)) return def;
            return null;
        }

        public void Update(GameClient client, bool open)
        {
            // The panel only shows when it is open and the world defines at least one box.
            bool have = client != null && Equipment.Boxes(client.Defs) > 0;
            Ui.Show(Root, open && have);
            if (stage) stage.Showing = open && have;
            // Clearing Hovered here stops a box from staying marked after the panel closes.
            if (!open || !have) { Hovered = -1; return; }

            var defs = client.Defs;
            // The shape key changes when a different definitions object arrives or the box count
            // differs, and rebuilding also clears dressed so the figure is redressed.
            string shape = $"{defs.GetHashCode()}:{Equipment.Boxes(defs)}";
            if (built != shape) { built = shape; dressed = null; Build(client); }

            int n = 0;
            for (int i = 0; i < boxes.Count; i++)
            {
                // ItemIn gives the item byte in box i, and a null definition means the box is
                // empty, as the ghost check below relies on.
                var def = defs.Item(Equipment.ItemIn(ref client.State, defs, i));
                hud.ItemPicture(pictures[i], def, defs, 1f);
                var slot = Equipment.SlotOf(defs, i, out n);
                // Ghosts are drawn only for empty boxes, at one fifth opacity.
                var suggested = def == null ? WhatFits(defs, slot) : null;
                hud.ItemPicture(ghosts[i], suggested, defs, 0.2f);
                // Border is gold when hovered, pale blue when something is worn, and a faint white
                // when empty.
                Ui.Border(boxes[i], 3f, i == Hovered ? Ui.Gold
                    : def != null ? new Color(0.55f, 0.85f, 1f, 0.7f) : new Color(1, 1, 1, 0.12f));
                boxes[i].style.backgroundColor = i == Hovered ? InventoryScreen.SlotOver : InventoryScreen.SlotColour;
            }
            Figure(client);
        }

        // The player's model dressed in what is worn. Redressed only when the
        // worn items or the equipped boxes change.
        void Figure(GameClient client)
        {
            var skins = Object.FindFirstObjectByType<Skins>();
            if (!stage)
            {
                // The stage is made once, on the first visible update, and its render texture
                // becomes the figure's background.
                string look = PlayerLooks.Look(client, client.Id, skins);
                stage = CharacterStage.Make(
                    skins, new List<CharacterDef> { new CharacterDef { Name = "You", Look = "" } }, look, 40f);
                figure.style.backgroundImage = Background.FromRenderTexture(stage.Picture);
                stage.Showing = true;
                // A fresh stage has nothing on it, so the dressing key is cleared to force
                // dressing below.
                dressed = null;
            }
            var worn = client.State.Worn;
            var map = WornDrawn.Boxes(client.State.Equipped);
            string key = WornDrawn.Key(worn, map);
            // Redressing is skipped while the worn items and box map produce the same key.
            if (dressed == key) return;
            dressed = key;

            // Pieces from the previous dressing are destroyed first; the truth test skips ones
            // Unity has already destroyed.
            foreach (var piece in pieces) if (piece) Object.Destroy(piece);
            pieces.Clear();
            var body = stage.Figure(0);
            // The key is already stored, so without a body no retry happens until the worn items
            // or map change.
            if (body == null) return;
            // Dress adds each created object to pieces, which are then handed to the stage and
            // destroyed on the next redress.
            WornDrawn.Dress(body, client.Defs, worn, map, skins,
                Object.FindFirstObjectByType<PictureModels>(), hud.game, pieces);
            stage.Stage(pieces);
        }

        // Every piece the server put on the figure, for those who inspect a scene.
        public List<string> FigurePieces()
        {
            var names = new List<string>();
            // Destroyed pieces are left out, so the list holds only live object names.
            foreach (var piece in pieces) if (piece) names.Add(piece.name);
            return names;
        }
    }
}
