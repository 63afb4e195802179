/*
 * Builds and refreshes the inventory overlay, where slot boxes, a carried-item cursor and a hint
 * line sit on one card with chest, crafting and worn-slot panels. The constructor lays out the
 * fixed parts once, and Build makes one box per hotbar slot whenever the slot count changes. Each
 * frame, Update reads the client's hotbar state and repaints pictures, counts, wear bars and
 * borders. Presses on boxes go through the shared SlotPointer, which calls back into ClickAt, and
 * ClickAt forwards to this screen, the chest or the crafting grid. Keys read during Update send
 * number and drop moves for the hovered slot.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Vellevan.Core;
using Vellevan.Net;

namespace Vellevan
{
	/// <summary>
	/// The inventory: the backpack rows, a rule, and the hotbar underneath as the same slots it always was,
	/// with the chest, the crafting grid and the worn slots above them when they apply. Each box knows its own
	/// slot, so a click, a drop or a digit needs only the index it was on.
	/// </summary>
	public sealed class InventoryScreen
	{
		/// <summary>
		/// Side of a slot box in pixels; the cursor and the worn box use the same size so a carried
		/// item matches the slots.
		/// </summary>
		public const float Cell = 92f;
		public const float Gap = 8f;

		public static readonly Color Solid = new Color(0.07f, 0.12f, 0.19f, 0.98f);
		public static readonly Color SlotColour = new Color(0.15f, 0.21f, 0.30f);
		public static readonly Color SlotOver = new Color(0.24f, 0.31f, 0.42f);

		public const string Moves = "Click: pick up and put down   ·   Double click: all of a kind   ·   Hold and drag: one in each   ·   Right click: half";

		readonly Hud hud;

		public readonly VisualElement Root;
		public readonly SlotPointer Pointer;
		/// <summary>
		/// Slot index under the pointer, or -1; Update uses it for the highlight and for number and
		/// drop keys.
		/// </summary>
		public int Hovered { get; private set; } = -1;

		readonly VisualElement card;
		readonly VisualElement backpack;
		readonly VisualElement hotbar;
		readonly VisualElement have;
		readonly VisualElement cursor;
		readonly VisualElement cursorPicture;
		readonly VisualElement wearing;
		readonly VisualElement wearingPicture;
		readonly ChestSlots chest;
		readonly CraftScreen craft;
		readonly SlotsPanel wornSlots;
		readonly Label cursorCount;
		readonly Label hint;
		/// <summary>
		/// Layout key of the last Build; a different key makes Update rebuild every box.
		/// </summary>
		string built;
		/// <summary>
		/// Cursor position in Root's local space, taken from the last pointer move or from PointAt
		/// and PointAtBox.
		/// </summary>
		Vector2 pointer;
		/// <summary>
		/// False until something has set a position, so the cursor stays hidden instead of showing
		/// at the origin.
		/// </summary>
		bool pointed;
		/// <summary>
		/// Slot that PointAt chose, or -1; a real pointer move clears it so the mouse takes over
		/// again.
		/// </summary>
		int pointedAt = -1;
		VisualElement pointedBox;
		/// <summary>
		/// Definitions that anyWorn was worked out for; a different reference makes Wears scan
		/// again.
		/// </summary>
		Definitions wearsOf;
		bool anyWorn;

		/// <summary>
		/// These four lists are indexed by slot number, not by build order, and hold null where no
		/// box exists.
		/// </summary>
		readonly List<VisualElement> slots = new();
		readonly List<VisualElement> pictures = new();
		readonly List<Label> counts = new();
		readonly List<VisualElement> wears = new();

		public InventoryScreen(Hud hud)
		{
			this.hud = hud;
			Pointer = new SlotPointer(hud, this);

			Root = new VisualElement { name = "inventory" };
			Root.style.position = Position.Absolute;
			Root.style.left = 0; Root.style.right = 0; Root.style.top = 0; Root.style.bottom = 0;
			Root.style.backgroundColor = new Color(0, 0, 0, 0.35f);
			Root.style.display = DisplayStyle.None;
			// Bubble-phase handler, so it also sees moves over child boxes; it drops any PointAt
			// or PointAtBox target.
			Root.RegisterCallback<PointerMoveEvent>(e => { pointer = e.localPosition; pointed = true; pointedAt = -1; pointedBox = null; }, TrickleDown.NoTrickleDown);
			// Only a press on the bare backdrop drops the carried stack, because slot boxes stop
			// their own presses.
			Root.RegisterCallback<PointerDownEvent>(e => { if (e.target == Root) hud.player.Move(new InvAction(InvMove.DropCursor, 0, 0)); }, TrickleDown.NoTrickleDown);
			// Trickle-down, so the release reaches the pointer even when a child box stops the
			// event.
			Root.RegisterCallback<PointerUpEvent>(e => { if (e.button == 0) Pointer.Released(); }, TrickleDown.TrickleDown);

			card = Ui.Panel("inventory-card", 28f);
			card.style.backgroundColor = Solid;
			card.style.position = Position.Absolute;
			card.style.left = Length.Percent(50);
			card.style.top = Length.Percent(50);
			// Vertical shift of -52% rather than -50% lifts the card slightly above true centre.
			card.style.translate = new Translate(Length.Percent(-50), Length.Percent(-52));
			card.style.alignItems = Align.Center;
			Root.Add(card);

			VisualElement head = Ui.Row();
			head.style.alignSelf = Align.Stretch; head.style.marginBottom = 14;
			head.Add(Ui.Text("INVENTORY", 40f, Ui.Paper, bold: true));

			// What is worn, set apart from the slots so it is never mistaken for one of them.
			wearing = new VisualElement { name = "inventory-armour", pickingMode = PickingMode.Ignore };
			wearing.style.flexDirection = FlexDirection.Row;
			wearing.style.alignItems = Align.Center;
			wearing.style.marginLeft = 28;

			VisualElement worn = new VisualElement { pickingMode = PickingMode.Ignore };
			worn.style.width = Cell; worn.style.height = Cell;
			worn.style.backgroundColor = SlotColour;
			Ui.Round(worn, 10);
			Ui.Border(worn, 3, new Color(0.55f, 0.85f, 1f, 0.7f));
			wearingPicture = new VisualElement { name = "inventory-armour-picture", pickingMode = PickingMode.Ignore };
			wearingPicture.style.position = Position.Absolute;
			wearingPicture.style.left = 8; wearingPicture.style.top = 8; wearingPicture.style.right = 8; wearingPicture.style.bottom = 8;
			worn.Add(wearingPicture);
			wearing.Add(worn);

			Label worn_label = Ui.Text("Wearing", 24f, Ui.Soft);
			worn_label.style.marginLeft = 10;
			wearing.Add(worn_label);
			head.Add(wearing);
			head.Add(Ui.Grow());
			have = Ui.Row();
			have.name = "inventory-have";
			head.Add(have);
			card.Add(head);

			wornSlots = new SlotsPanel(hud);
			card.Add(wornSlots.Root);

			chest = new ChestSlots(hud);
			card.Add(chest.Root);
			craft = new CraftScreen(hud);
			card.Add(craft.Root);

			backpack = new VisualElement { name = "inventory-backpack" };
			backpack.style.flexDirection = FlexDirection.Row;
			backpack.style.flexWrap = Wrap.Wrap;
			backpack.style.width = 900;
			card.Add(backpack);

			VisualElement rule = new VisualElement();
			rule.style.height = 3; rule.style.alignSelf = Align.Stretch;
			rule.style.backgroundColor = Ui.Line;
			rule.style.marginTop = 10; rule.style.marginBottom = 14;
			card.Add(rule);

			hotbar = new VisualElement { name = "inventory-hotbar" };
			hotbar.style.flexDirection = FlexDirection.Row;
			hotbar.style.width = 900;
			card.Add(hotbar);

			// One line of what you can do here.
			hint = Ui.Text("", 22f, Ui.Soft, name: "inventory-hint");
			hint.style.marginTop = 16;
			hint.style.whiteSpace = WhiteSpace.Normal;
			hint.style.maxWidth = 900;
			hint.style.unityTextAlign = TextAnchor.MiddleCenter;
			card.Add(hint);

			// The thing carried, above the screen so it is never under a pointer that is over it.
			cursor = new VisualElement { name = "inventory-cursor", pickingMode = PickingMode.Ignore };
			cursor.style.position = Position.Absolute;
			cursor.style.width = Cell; cursor.style.height = Cell;
			// Centres the cursor box on the pointer position written to left and top.
			cursor.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
			cursorPicture = new VisualElement { pickingMode = PickingMode.Ignore };
			cursorPicture.style.position = Position.Absolute;
			cursorPicture.style.left = 8; cursorPicture.style.top = 8; cursorPicture.style.right = 8; cursorPicture.style.bottom = 8;
			cursor.Add(cursorPicture);
			cursorCount = Count();
			cursorCount.name = "inventory-cursor-count";
			cursor.Add(cursorCount);
			cursor.style.display = DisplayStyle.None;
			// Added last to Root, so it draws over the card.
			Root.Add(cursor);
		}

		/// <summary>One empty slot box of the inventory.</summary>
		internal static VisualElement SlotBox(string name)
		{
			VisualElement box = new VisualElement { name = name };
			box.AddToClassList("inventory-slot");
			box.style.width = Cell; box.style.height = Cell;
			box.style.marginRight = Gap; box.style.marginBottom = Gap;
			box.style.backgroundColor = SlotColour;
			Ui.Round(box, 10);
			Ui.Border(box, 3, new Color(1, 1, 1, 0.12f));
			return box;
		}

		/// <summary>The count in the corner of a slot, with the shadow that lets it be read over anything.</summary>
		internal static Label Count()
		{
			Label count = new Label { pickingMode = PickingMode.Ignore };
			count.enableRichText = false;
			count.style.position = Position.Absolute;
			count.style.right = 6; count.style.bottom = 2;
			count.style.fontSize = 28;
			count.style.unityFontStyleAndWeight = FontStyle.Bold;
			count.style.color = Ui.Paper;
			count.style.textShadow = new TextShadow { offset = new Vector2(0, 2), blurRadius = 4, color = new Color(0, 0, 0, 0.9f) };
			Ui.NoMargin(count);
			return count;
		}

		/// <summary>
		/// Clears both rows and all four lists, then makes one box per slot and places it in its
		/// row.
		/// </summary>
		void Build(Hotbar h)
		{
			backpack.Clear();
			hotbar.Clear();
			slots.Clear(); pictures.Clear(); counts.Clear(); wears.Clear();

			for (int i = 0; i < h.Size; i++)
			{
				// Backpack entries come first in build order but take slots from 9 up, and the
				// rest map to slots from 0. With Size 36 and Backpack 27, i = 0 becomes slot 9, i
				// = 26 becomes slot 35, and i = 27 becomes slot 0.
				int slot = i < h.Backpack ? 9 + i : i - h.Backpack;
				VisualElement box = SlotBox($"inventory-slot-{slot}");

				VisualElement picture = new VisualElement { pickingMode = PickingMode.Ignore };
				picture.style.position = Position.Absolute;
				picture.style.left = 10; picture.style.top = 10; picture.style.right = 10; picture.style.bottom = 10;
				box.Add(picture);

				if (slot < 9)
				{
					// Labels show slot + 1, so slot 0 reads "1", matching the 1–9 keys.
					Label number = Ui.Text((slot + 1).ToString(), 18f, Ui.Soft);
					number.pickingMode = PickingMode.Ignore;
					number.style.position = Position.Absolute;
					number.style.left = 7; number.style.top = 3;
					box.Add(number);
				}

				Label count = Count();
				box.Add(count);
				VisualElement wear = WearBar.Make($"inventory-wear-{slot}");
				wear.style.left = 10; wear.style.right = 10; wear.style.bottom = 7;
				box.Add(wear);

				// Records the hover and tells the pointer about the entry along with the buttons
				// held, which lets a drag act on each box it passes.
				box.RegisterCallback<PointerEnterEvent>(e => { Hovered = slot; Pointer.Entered(SlotPointer.Where.Inventory, slot, SlotPointer.Buttons(e)); });
				// Clears only if the hover is still this slot, so entering the next box before
				// this leave arrives is not undone.
				box.RegisterCallback<PointerLeaveEvent>(e => { if (Hovered == slot) Hovered = -1; });
				// Stopped here so that pressing on nothing is what drops what the cursor holds.
				box.RegisterCallback<PointerDownEvent>(e => { e.StopPropagation(); Pointer.Pressed(SlotPointer.Where.Inventory, slot, e.button, e.shiftKey); });

				(i < h.Backpack ? backpack : hotbar).Add(box);
				// Pads with nulls up to the slot, since slots are not built in index order.
				while (slots.Count <= slot) { slots.Add(null); pictures.Add(null); counts.Add(null); wears.Add(null); }
				slots[slot] = box; pictures[slot] = picture; counts[slot] = count; wears[slot] = wear;
			}

			// With no backpack, the row is hidden, so only the hotbar and the rule show.
			backpack.style.display = h.Backpack > 0 ? DisplayStyle.Flex : DisplayStyle.None;
		}

		/// <summary>
		/// Shift with a chest open moves into or out of the chest, and inventory slot n is sent as
		/// 64 + n in chest numbering. Shift with no grid open on a wearable item puts it on. Every
		/// other case is a plain inventory move: shift, half on right click, or click.
		/// </summary>
		public void Click(int slot, bool right = false, bool shift = false)
		{
			GameClient client = hud.game?.Client;
			if (shift && hud.player.ChestAt >= 0) hud.player.MoveInChest(new ChestMove(InvMove.Shift, 64 + slot));
			else if (shift && hud.player.CraftAt < 0 && client?.State.Hotbar != null && SlotsPanel.Wearable(client, client.State.Hotbar.Item(slot)))
				hud.player.Equip(new EquipMove(EquipMoveKind.Wear, slot));
			else hud.player.Move(new InvAction(shift ? InvMove.Shift : right ? InvMove.Half : InvMove.Click, slot, 0));
			hud.Click();
		}

		/// <summary>Routed by where the press landed, as the inventory and the chest share one cursor.</summary>
		internal void ClickAt(SlotPointer.Where where, int at, bool right, bool shift)
		{
			switch (where)
			{
				case SlotPointer.Where.Inventory: Click(at, right, shift); break;
				case SlotPointer.Where.Chest: chest.Click(at, right, shift); break;
				case SlotPointer.Where.Grid: craft.ClickBox(at, right, shift); break;
			}
		}

		public ChestSlots Chest => chest;
		public CraftScreen Craft => craft;
		public SlotsPanel Slots => wornSlots;

		/// <summary>
		/// Moves the highlight and cursor to a slot without a mouse; a negative slot hides the
		/// cursor.
		/// </summary>
		public void PointAt(int slot)
		{
			Hovered = slot;
			pointedAt = slot;
			pointed = slot >= 0;
		}

		/// <summary>
		/// Same as PointAt, but for any element, such as a chest or grid box; null hides the
		/// cursor.
		/// </summary>
		public void PointAtBox(VisualElement box)
		{
			pointedBox = box;
			pointedAt = -1;
			pointed = box != null;
		}

		/// <summary>
		/// Checks whether any defined item is wearable, cached per Definitions instance so the item
		/// list is scanned only when that instance changes.
		/// </summary>
		bool Wears(Definitions defs)
		{
			if (wearsOf != defs) { wearsOf = defs; anyWorn = defs.Items.Exists(i => Equipment.Wearable(defs, i)); }
			return anyWorn;
		}

		/// <summary>
		/// Call once per frame. When closed, it resets hover, pointer and sub-panels and returns
		/// early, so keys are not read.
		/// </summary>
		public void Update(GameClient client, bool open)
		{
			Ui.Show(Root, open);
			if (!open)
			{
				Hovered = -1;
				Pointer.Reset();
				chest.Update(client, -1);
				craft.Update(client, false);
				wornSlots.Update(client, false);
				return;
			}
			chest.Update(client, hud.player.ChestAt);
			craft.Update(client, hud.player.CraftAt >= 0);
			// Worn slots appear only when neither a chest nor the crafting grid is open.
			wornSlots.Update(client, hud.player.ChestAt < 0 && hud.player.CraftAt < 0);
			Hotbar h = client.State.Hotbar;
			// No hotbar yet means no boxes can be built, so the rest of the refresh waits.
			if (h == null) return;
			Definitions defs = client.Defs;

			string layout = $"{h.Size}";
			if (built != layout) { built = layout; Build(h); }

			for (int i = 0; i < slots.Count; i++)
			{
				if (slots[i] == null) continue;
				ItemDef def = defs.Item(h.Item(i));
				// Items this slot can't use are drawn at 30% opacity.
				bool usable = Inventory.Holds(h, i, defs);
				hud.ItemPicture(pictures[i], def, defs, usable ? 1f : 0.3f);
				// A counted item shows its number unless it is a single of a kind that doesn't
				// stack. A count of 3 shows "3", while one non-stacking item shows nothing.
				string text = def != null && def.Counted && (h.Count(i) != 1 || Inventory.Stacks(def)) ? h.Count(i).ToString() : "";
				// Assigned only on change, so an unchanged frame leaves the label alone.
				if (counts[i].text != text) counts[i].text = text;
				WearBar.Show(wears[i], def, h.State(i));

				bool pick = i == hud.player.Chosen;
				// Hover wins over the chosen slot: gold when hovered, dim gold when chosen, faint
				// white otherwise.
				Ui.Border(slots[i], 3f, i == Hovered ? Ui.Gold : pick ? new Color(1f, 0.78f, 0.18f, 0.55f) : new Color(1, 1, 1, 0.12f));
				slots[i].style.backgroundColor = i == Hovered ? SlotOver : SlotColour;
			}

			// Beside the thing that was pointed at, not under the pointer, so the click that follows lands on
			// the same box rather than on the icon above it.
			if (pointedBox != null)
			{
				var b = pointedBox.worldBound;
				// Puts the cursor 22% of the width right and 18% of the height below the target's
				// centre. For a 92-pixel slot, that is about 20 px right and 17 px down.
				pointer = Root.WorldToLocal(new Vector2(b.center.x + b.width * 0.22f, b.center.y + b.height * 0.18f));
			}
			else if (pointedAt >= 0 && pointedAt < slots.Count && slots[pointedAt] != null)
			{
				var b = slots[pointedAt].worldBound;
				pointer = Root.WorldToLocal(new Vector2(b.center.x + b.width * 0.22f, b.center.y + b.height * 0.18f));
			}
			ItemDef carried = defs.Item(h.CursorItem);
			// The carried item shows only after a position is known; its picture and count are
			// still kept current while hidden.
			cursor.style.display = carried != null && pointed ? DisplayStyle.Flex : DisplayStyle.None;
			if (carried != null)
			{
				hud.ItemPicture(cursorPicture, carried, defs, 1f);
				// Same count rule as the slots, applied to the carried stack.
				string text = carried.Counted && (h.CursorCount != 1 || Inventory.Stacks(carried)) ? h.CursorCount.ToString() : "";
				if (cursorCount.text != text) cursorCount.text = text;
				cursor.style.left = pointer.x; cursor.style.top = pointer.y;
			}

			hud.ShowHave(have, client, true);

			ItemDef body = client.State.Worn != 0 ? defs.Item(client.State.Worn) : null;
			wearing.style.display = DisplayStyle.None;
			if (body != null) hud.ItemPicture(wearingPicture, body, defs, 1f);

			// The base hint is chosen by priority: crafting grid first, then chest, then the
			// backpack layout, then the hotbar alone.
			string extend = hud.player.CraftAt >= 0 ? "Recipe: lay it out (Shift: all you have)   ·   Result: make it (Shift: all)   ·   Click: pick up and put down   ·   Double click: all of a kind   ·   Hold and drag: one in each   ·   Right click: half (held and dragged over boxes: shared out)   ·   Shift + click: into the grid or out"
				: hud.player.ChestAt >= 0 ? "Click: pick up and put down   ·   Double click: all of a kind   ·   Hold and drag: one in each   ·   Right click: half   ·   Shift + click: into or out of it   ·   1–9: to the hotbar"
				: h.Backpack > 0 ? "Click: pick up and put down   ·   Double click: all of a kind   ·   Hold and drag: one in each   ·   Right click: half   ·   Shift + click: move across, put on or take off   ·   1–9: to the hotbar"
				: "Click: pick up and put down   ·   Double click: all of a kind   ·   Hold and drag: one in each   ·   Right click: half   ·   1–9: to that slot";
			// Adds the wear hint only where the backpack hint lacks it and some item can be worn.
			if (hud.player.ChestAt < 0 && hud.player.CraftAt < 0 && h.Backpack == 0 && Wears(defs)) extend += "   ·   Shift + click: put on or take off";
			if (defs.World.Drop) extend += "   ·   Q: drop";
			// The crafting screen lists only Esc.
			extend += hud.player.CraftAt >= 0 ? "   ·   Esc: close" : "   ·   E or Esc: close";
			if (hint.text != extend) hint.text = extend;

			// A number key puts the hovered slot into that slot of the hotbar.
			if (Hovered >= 0)
			{
				// Each number key pressed this frame sends a move of the hovered slot to hotbar
				// slot i, so two keys in one frame send two moves.
				for (int i = 0; i < 9; i++)
					if (hud.player.SlotKeyPressed(i))
						hud.player.Move(new InvAction(InvMove.Number, Hovered, i));
				// Q on a slot drops one of it, and ctrl + Q the whole slot.
				if (hud.player.DropKeyPressed && defs.World.Drop)
					hud.player.Move(new InvAction(PlayerView.CtrlHeld ? InvMove.DropAll : InvMove.Drop, Hovered, 0));
			}
		}
	}
}
