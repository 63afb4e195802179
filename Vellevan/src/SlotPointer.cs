using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Vellevan.Core;

namespace Vellevan
{
    // Pointer handling for item slots. A double click gathers a stack; with a
    // stackable item on the cursor, pressing and dragging across slots puts
    // one item into each slot the pointer enters. Used by the player's pack,
    // the chest and the grid.
    public sealed class SlotPointer
    {
        /// <summary>
        /// Seconds, in unscaled time, between two left presses on the same slot for the second to
        /// count as a double click.
        /// </summary>
        public const float DoubleClick = 0.35f;

        public enum Where : byte { Inventory, Chest, Grid }

        readonly Hud hud;
        readonly InventoryScreen screen;
        /// <summary>
        /// Set only when a plain left press lands while a stackable item with a count above zero is
        /// on the cursor.
        /// </summary>
        bool holding;                  // the button was pressed on a stack and is still down
        bool moved;                    // it wandered off, so the click became a drag
        Where pressedWhere;
        int pressedAt;
        /// <summary>
        /// Slot of the last plain left press; -1 means no press is waiting to become a double
        /// click.
        /// </summary>
        Where lastWhere;
        float lastTime;
        int lastAt = -1;

        public SlotPointer(Hud hud, InventoryScreen screen)
        {
            this.hud = hud;
            this.screen = screen;
        }

        public bool Holding => holding;

        public void Pressed(Where where, int at, int button = 0, bool shift = false)
        {
            float now = Time.unscaledTime;
            if (button == 0 && !shift)
            {
                // The second press of a double click gathers instead of starting a hold, and
                // clearing lastAt keeps a third press from gathering again.
                if (lastAt == at && lastWhere == where && now - lastTime <= DoubleClick)
                {
                    lastAt = -1;
                    holding = false;
                    Gather(where, at);
                    return;
                }
                lastWhere = where;
                lastAt = at;
                lastTime = now;

                // With no game or client the press falls through to an ordinary click.
                var h = hud.game?.Client;
                var hot = h?.State.Hotbar;
                if (hot != null && hot.CursorItem != 0 && hot.CursorCount > 0
                    && Inventory.Stacks(h.Defs.Item(hot.CursorItem)))
                {
                    holding = true;
                    moved = false;
                    pressedWhere = where;
                    pressedAt = at;
                    return;
                }
            }
            else lastAt = -1;

            holding = false;
            screen.ClickAt(where, at, button == 1, shift);
        }

        // The event's pressed buttons, with bit 0 also set while the mouse's
        // left button is held.
        public static int Buttons(IPointerEvent e)
        {
            int held = e.pressedButtons;
            // Mouse.current is null when no mouse is attached; then only the event's own buttons
            // count.
            int left = Mouse.current != null && Mouse.current.leftButton.isPressed ? 1 : 0;
            return held | left;
        }

        // While holding, each slot the pointer enters gets one item; once the
        // pointer first leaves the pressed slot, that slot gets its one too.
        // If the main button is no longer down, the hold ends instead.
        public void Entered(Where where, int at, int pressedButtons = 1)
        {
            if (!holding) return;
            // Re-entering the pressed slot before leaving it gives no item, so a press that stays
            // put can still end as a click.
            if (!moved && where == pressedWhere && at == pressedAt) return;
            // A release that happened outside any slot is only seen here, so the hold ends without
            // dropping an item.
            if ((pressedButtons & 1) == 0) { holding = false; return; }
            if (!moved)
            {
                moved = true;
                // Once dragging, the press can no longer pair with a later one as a double click.
                lastAt = -1;
                // The pressed slot gets its item only now, when the drag is certain, so a plain
                // click never spends one.
                One(pressedWhere, pressedAt);
            }
            One(where, at);
        }

        // A press that never moved off its slot is an ordinary click there.
        public void Released()
        {
            if (!holding) return;
            holding = false;
            // A drag already placed its items, so only an unmoved press falls back to a click.
            if (!moved)
                screen.ClickAt(pressedWhere, pressedAt, false, false);
        }

        public void Reset()
        {
            holding = false;
            lastAt = -1;
        }

        void One(Where where, int at)
        {
            switch (where)
            {
                case Where.Inventory:
                    hud.player.Move(new InvAction(InvMove.One, at));
                    break;
                case Where.Chest:
                    hud.player.MoveInChest(new ChestMove(InvMove.One, at));
                    break;
                case Where.Grid:
                    // Grid slots follow the 36 pack slots in the player's move numbering.
                    hud.player.Move(new InvAction(InvMove.One, 36 + at));
                    break;
            }
            hud.Click();
        }

        void Gather(Where where, int at)
        {
            switch (where)
            {
                case Where.Inventory:
                    // With a chest open, pack gathering goes through the chest move, where pack
                    // slots follow the 64 chest slots.
                    if (hud.player.ChestAt >= 0)
                        hud.player.MoveInChest(new ChestMove(InvMove.Gather, 64 + at));
                    else
                        hud.player.Move(new InvAction(InvMove.Gather, at));
                    break;
                case Where.Chest:
                    hud.player.MoveInChest(new ChestMove(InvMove.Gather, at));
                    break;
                case Where.Grid:
                    hud.player.Move(new InvAction(InvMove.Gather, 36 + at));
                    break;
            }
            hud.Click();
        }
    }
}
