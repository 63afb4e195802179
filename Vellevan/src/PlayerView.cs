using System;
using System.Collections.Generic;
using System.IO;
using Vellevan.Core;
using Vellevan.Net;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Vellevan
{
    /// <summary>
    /// The player you play: a camera and a keyboard standing in for the body the world knows
    /// as a point. <see cref="Begin"/> points it at a client once it has joined,
    /// and after that LateUpdate puts the camera at the eye of the body the world moved -
    /// the same eye the world resolves aim from, so what you see is what you touch.
    /// </summary>
    public sealed class PlayerView : MonoBehaviour
    {
        public const float DoubleTap = 0.35f;
        private const float ClickWaits = 0.15f;
        public const float RunWidens = 1.15f;
        public const float DrawNarrows = 0.15f;
        private const float HurtTilt = 14f;
        private const float HurtSeconds = 0.5f;
        public const float MountViewShare = 0.6f;
        public const float MountViewSeconds = 0.015f;
        private const float FlyTapSeconds = 0.35f;
        public const float LookBackAfter = 1f;
        public const float LookBackSpeed = 120f;
        private const int MostSlotMovesWaiting = 32;
        private const float MenuWaits = 1.5f;

        [Tooltip("Degrees of turn per pixel of mouse movement.")]
        public float sensitivity = 0.12f;
        [Tooltip("How far behind (or in front of) the player the camera sits in third person, in metres.")]
        public float thirdPersonDistance = 4.5f;
        [Tooltip("Seconds 'place' must be held before it starts repeating: longer than any click, so a click is one block.")]
        public float repeatAfter = 0.4f;
        [Tooltip("Seconds between blocks once it repeats (Minecraft's 0.2).")]
        public float placeEvery = 0.2f;

        public Game Game => game;
        Game game;

        /// <summary>The lens the world is seen through; its field of view widens with a run
        /// and narrows with a draw.</summary>
        Camera lens;

        InputActionMap map;
        InputAction move, look, jump, sneak, sprint, mine, place, pick, view, scroll, list;
        InputAction numbersKey, screenshotKey, fullScreenKey, inventoryKey, dropKey, craftKey, sheetKey, atlasKey;
        readonly InputAction[] slots = new InputAction[9];

        float yaw;
        float pitch;
        Viewpoint viewpoint;
        bool placeAsked;
        bool usingMark;
        bool attackAsked;
        bool running;
        bool forwardWas;
        bool pickAsked;
        float heldFor;
        float attackAskedAt;
        float tapWindow;
        float hurtLeft;
        int jumpSteps;
        int hurtsSeen;
        int tiltBlowsSeen;
        bool flyAsked;
        Vector3 ease;
        Vector3 lastShown;
        Vector3 lastFeet;
        int correctionsSeen;
        PlayerInput lastControls;
        float lookOff;
        float lookMovedAt;
        bool lookRiding;
        float sincePlaced = 10f;
        float widen = 1f;
        float jumpTappedAt = -10f;

        /// <summary>When set, the input each tick comes from here instead of the keys.</summary>
        public Func<PlayerInput> Override;
        public KeepersView keepers;
        public AnimalsView animals;
        public PlatformsView platforms;

        bool wasOver;
        byte pointSpent;
        byte characterPicked;
        byte keeperUsed;
        byte chooseMenu;
        byte choose;
        bool closeMenu;
        float openedAt;
        float craftOpenedAt;
        byte craftChoice;
        byte craftCount;
        byte craftTake;
        bool craftOpenAsked;
        bool craftClose;
        float chestOpenedAt;
        bool chestClose;
        int menuSerial = -1;
        int serialWhenOpened = -1;
        int craftSerial = -1;
        int craftSerialWhenOpened = -1;
        int chestSerial = -1;
        int chestSerialWhenOpened = -1;

        public static int FlySpeed;

        InputActionMap levelMap;
        int wheelRest;
        public float WheelTurned;
        Cell pickAt;
        bool pickWaiting;

        /// <summary>When set, the camera is held at this pose instead of following the body.</summary>
        public Pose? HeldAt;

        private readonly Queue<AtlasMarkInput> atlasMarks = new();
        private readonly Queue<SlotMove> slotMoves = new();
        private readonly Queue<EquipMove> equipMoves = new();
        private readonly List<ControlDef> keyless = new();

        /// <summary>The hotbar slot in hand.</summary>
        public int Chosen { get; private set; }

        /// <summary>Whether this world gives the player an inventory.</summary>
        public bool HasItems => game != null && game.Client != null && game.Client.State.Hotbar != null;

        /// <summary>Whether the bar shows the building palette instead of an inventory.</summary>
        public bool BlocksShown => !HasItems && game != null && game.Client != null && game.Client.Defs.World.Building;

        public int SlotCount => HasItems ? 9 : BlocksShown ? Blocks.Count : 0;

        /// <summary>The placeable blocks the palette offers where there is no inventory: the first nine.</summary>
        public readonly List<BlockDef> Blocks = new();

        public ItemDef ItemIn(int slot)
        {
            if (!HasItems) return null;
            return game.Client.Defs.Item(game.Client.State.Hotbar.Item(slot));
        }

        /// <summary>How many of a slot's item there are, or -1 for one that is not counted.
        /// Blocks while building never show fewer than the item's own count.</summary>
        public int CountIn(int slot)
        {
            ItemDef item = ItemIn(slot);
            if (item == null || !item.Counted) return -1;
            int count = game.Client.State.Hotbar.Count(slot);
            if (!game.Building || item.Kind != ItemKind.Block) return count;
            return Mathf.Max(count, item.Count);
        }

        public BlockDef BlockIn(int slot)
        {
            if (!HasItems)
            {
                if (!BlocksShown || slot < 0 || slot >= Blocks.Count) return null;
                return Blocks[slot];
            }
            ItemDef item = ItemIn(slot);
            if (item == null || item.Kind != ItemKind.Block) return null;
            return game.Client.Defs.Block(item.Block);
        }

        public BlockDef HeldBlock => CountIn(Chosen) != 0 ? BlockIn(Chosen) : null;

        public ItemDef HeldItem => ItemIn(Chosen);

        public int Swings { get; private set; }
        public int Clicks { get; private set; }
        public int Shots { get; private set; }
        public int Throws { get; private set; }
        public int Uses { get; private set; }
        public int Eaten { get; private set; }

        /// <summary>How far a bow is drawn or a meal eaten, from 0 to 1.</summary>
        public float Draw
        {
            get
            {
                ItemDef held = HeldItem;
                if (held == null || held.Kind != ItemKind.Bow && held.Kind != ItemKind.Food) return 0f;
                return Mathf.Clamp01((float)game.Client.State.Drawn / ItemDef.Ticks(held.DrawMs, game.Client.TickRate));
            }
        }

        public bool Eating
        {
            get
            {
                ItemDef held = HeldItem;
                return held != null && held.Kind == ItemKind.Food && game.Client.State.Drawn > 0;
            }
        }

        /// <summary>How far a slot's item has come back from its cooldown, from 0 to 1.</summary>
        public float CooledIn(int slot)
        {
            ItemDef item = ItemIn(slot);
            if (item == null || !item.HasUseCooldown) return 1f;
            GameClient client = game.Client;
            uint until = Cooldowns.Of(client.State.Cooldowns, item.Id);
            if (until == 0 || until <= client.Seq) return 1f;
            return 1f - Mathf.Clamp01((float)(until - client.Seq) / ItemDef.Ticks(item.CooldownMs, client.TickRate));
        }

        /// <summary>How ready the weapon in hand is to swing again, from 0 to 1.</summary>
        public float Ready
        {
            get
            {
                ItemDef held = HeldItem;
                PlayerState state = game.Client.State;
                if (held == null || held.Kind != ItemKind.Sword || state.ReadyAt == 0 || state.ReadyAt <= game.Client.Seq)
                    return 1f;
                return 1f - Mathf.Clamp01((float)(state.ReadyAt - game.Client.Seq) / ItemDef.Ticks(held.CooldownMs, game.Client.TickRate));
            }
        }

        public ItemDef Weapon
        {
            get
            {
                if (game == null || game.Client == null || game.Client.Defs == null) return null;
                return Weapons.Shown(ref game.Client.State, game.Client.Defs);
            }
        }

        public float Windup
        {
            get
            {
                PlayerState state = game.Client.State;
                ItemDef weapon = Weapon;
                if (state.Windup <= 0 || weapon == null || !weapon.Draws) return 0f;
                return Mathf.Clamp01((float)state.Windup / Weapons.Ticks(weapon.DrawMs, game.Client.TickRate, state.AttackSpeed));
            }
        }

        public float Readiness(out bool shows, out bool drawing)
        {
            ItemDef weapon = Weapon;
            shows = Weapons.ShowsReadiness(weapon);
            return Weapons.Readiness(ref game.Client.State, weapon, game.Client.Seq, game.Client.TickRate, out drawing);
        }

        /// <summary>Swings that met someone.</summary>
        public int Felt { get; private set; }

        public bool Aiming { get; private set; }
        public bool AimedPlatform { get; private set; }
        public Cell AimedBlock { get; private set; }
        public Cell AimedSpace { get; private set; }
        public Vector3 AimEye { get; private set; }
        public Vector3 AimLook { get; private set; }
        public Vector3 AimedPoint { get; private set; }
        public float AimedDistance { get; private set; }
        public Cell AimedFace { get; private set; }

        public bool ThirdPerson => viewpoint != Viewpoint.First;
        public Viewpoint View => viewpoint;
        public bool Running => running;
        public float Widened => widen;
        public float Tilt { get; private set; }
        public float MountRise { get; private set; }
        public int Placed { get; private set; }
        public bool Breaking { get; private set; }
        public Vector3 Feet { get; private set; }
        public float Yaw => yaw;
        public float Pitch => pitch;
        public float MarkHeldAt { get; private set; } = -100f;
        public int Watched { get; private set; } = -1;
        public bool Watching => Watched >= 0;
        public int ShopMenu { get; private set; } = -1;
        public int ShopKeeper { get; private set; } = -1;
        public int CraftAt { get; private set; } = -1;
        public int ChestAt { get; private set; } = -1;

        /// <summary>
        /// Turning while riding: the look is held within the mount's cone. Where the rider steers,
        /// the look is the steering; otherwise it eases back ahead once the mouse has rested.
        /// False when not riding, and the look is the player's own.
        /// </summary>
        private bool LookRiding(Vector2 turn)
        {
            GameClient client = game?.Client;
            RideState ride = client != null ? client.State.Ride : default;
            if (client == null || !ride.Riding || !client.SeatOn(ride.Mount, ride.Seat, out MotionState _, out ushort seatYaw))
            {
                lookRiding = false;
                return false;
            }
            RideRule rule = Riding.RuleOf(ref ride, client.Defs);
            int side = rule != null ? rule.LookSide : 100;
            int up = rule != null ? rule.LookUp : 60;
            int down = rule != null ? rule.LookDown : 50;
            // Seat and player yaw are sent as 4096 steps a turn; 1024 is 90 degrees, 2048 is 180.
            float ahead = seatYaw * 360f / 4096f;
            // The look is the steering only when this rider drives a mount that can be steered: a
            // ground model with GroundWay 1, or a flying model with hover or thrust.
            bool steers = ride.Drives && rule != null
                && (ride.Model == 0 && rule.GroundWay == 1 || ride.Model == 1 && (rule.Hover != null || rule.Thrust != null));
            // On the first riding frame the offset starts from where the player already looks,
            // clamped into the side cone, so mounting never snaps the view around.
            if (!lookRiding)
            {
                lookOff = Mathf.Clamp(Riding.DeltaDegrees(ahead, yaw), -side, side);
                lookMovedAt = Time.unscaledTime;
                lookRiding = true;
            }
            // Any real mouse motion restarts the rest timer that gates the ease back ahead.
            if (turn.sqrMagnitude > 1e-4f) lookMovedAt = Time.unscaledTime;
            if (steers)
            {
                (yaw, pitch) = Riding.InCone(yaw + turn.x, pitch + turn.y, ahead, side, up, down);
                // The offset is kept in step while steering, so a later switch to free looking
                // starts where the view is.
                lookOff = Riding.DeltaDegrees(ahead, yaw);
                return true;
            }
            // Without steering, yaw is held as an offset from the mount's heading, so the look
            // turns with the mount.
            lookOff = Mathf.Clamp(lookOff + turn.x, -side, side);
            if (Time.unscaledTime - lookMovedAt > LookBackAfter)
                lookOff = Mathf.MoveTowards(lookOff, 0f, LookBackSpeed * Mathf.Min(0.1f, Time.unscaledDeltaTime));
            yaw = Mathf.Repeat(ahead + lookOff, 360f);
            pitch = Mathf.Clamp(pitch + turn.y, -down, up);
            return true;
        }

        /// <summary>Whether numbers are drawn over creatures: a setting, kept with the others.</summary>
        public bool ShowNumbers { set => Settings.ShowNumbers = value; get => Settings.ShowNumbers; }

        /// <summary>Whether the player list is held up.</summary>
        public bool ListShown { get; private set; }

        /// <summary>The last screenshot's file name and how long it stays worth saying.</summary>
        public string SavedAs { get; private set; }
        public float SavedUntil { get; private set; }

        /// <summary>The extra room a third-person camera keeps from a mount.</summary>
        private static float MountRoom(GameClient client)
        {
            RideState ride = client.State.Ride;
            if (!ride.Riding || ride.Kind < 0 || ride.Kind >= client.Defs.Animals.Count) return 0f;
            AnimalDef animal = client.Defs.Animals[ride.Kind];
            // The larger of height and full width, plus a fifth: a mount 1.5 tall and 2 wide adds
            // 2.4 metres.
            return Mathf.Max(Fix.ToFloat(animal.Height), Fix.ToFloat(animal.HalfWidth) * 2f) * 1.2f;
        }

        /// <summary>A reach shortened to the first platform face in the way.</summary>
        private float PlatformWall(Vector3 from, Vector3 look, float reach, AimStops stops = AimStops.Solid)
        {
            if (!platforms || !platforms.Cast(from, look, reach, stops, out float wall)) return reach;
            return Mathf.Min(reach, wall);
        }

        /// <summary>Whether the inventory window is open.</summary>
        public bool InventoryOpen { get; private set; }

        /// <summary>Any full-screen window is open. These own the mouse and the keyboard, so the
        /// world under them must not act on the same movements.</summary>
        public bool ScreenOpen => InventoryOpen || ShopMenu >= 0 || CraftAt >= 0 || ChestAt >= 0 || Picking
            || SheetOpen || AtlasOpen;

        /// <summary>Whether the map is open; the client holds that.</summary>
        public bool AtlasOpen => game != null && game.Client != null && game.Client.AtlasOpen;

        /// <summary>A mark put on the map, sent with a later input.</summary>
        public void MarkAtlas(AtlasMarkInput mark)
        {
            // At most eight marks wait; any more are dropped, not queued.
            if (atlasMarks.Count < 8) atlasMarks.Enqueue(mark);
        }

        public void OpenAtlas()
        {
            GameClient c = game != null ? game.Client : null;
            // Nothing else closes when the client refuses to open the map.
            if (c == null || !c.SetAtlasOpen(true)) return;
            // The map is the full-screen window now: the rest of them step back.
            CloseInventory();
            if (ShopMenu >= 0) CloseShop();
            if (CraftAt >= 0) CloseCraft();
            if (ChestAt >= 0) CloseChest();
            if (SheetOpen) CloseSheet();
        }

        public void CloseAtlas()
        {
            GameClient c = game?.Client;
            c?.SetAtlasOpen(false);
        }

        /// <summary>Closes the topmost open window; false when none was open.</summary>
        public bool CloseScreen()
        {
            if (AtlasOpen) CloseAtlas();
            else if (ChestAt >= 0) CloseChest();
            else if (CraftAt >= 0) CloseCraft();
            else if (ShopMenu >= 0) CloseShop();
            else if (InventoryOpen) CloseInventory();
            else if (SheetOpen) CloseSheet();
            else return false;
            return true;
        }

        /// <summary>Whether the pointer is taken by the game.</summary>
        public bool MouseHeld { get; private set; }

        private void HoldMouse(bool held)
        {
            MouseHeld = held;
            // The flag still records the request in batch mode, but the cursor is never locked
            // there.
            held = held && !Application.isBatchMode;
            Cursor.lockState = held ? CursorLockMode.Locked : CursorLockMode.None;
        }

        /// <summary>The cell of the storage block whose window is open.</summary>
        public Cell ChestCellAt { get; private set; }

        /// <summary>Whether the character sheet is open.</summary>
        public bool SheetOpen { get; private set; }

        public void OpenSheet()
        {
            if (game == null || game.Client == null || !game.Client.Defs.Attributes.Sheet) return;
            // Its own window among the others: opening it puts the inventory away.
            CloseInventory();
            if (ShopMenu >= 0) CloseShop();
            if (CraftAt >= 0) CloseCraft();
            SheetOpen = true;
        }

        public void CloseSheet()
        {
            SheetOpen = false;
        }

        public void SpendPoint(int index)
        {
            // Zero means nothing spent, so index 0 goes out as 1; the byte is capped at 32.
            pointSpent = (byte)Mathf.Clamp(index + 1, 0, 32);
        }

        /// <summary>True while a character stands to be picked.</summary>
        public bool Picking => game != null && game.Client != null && game.Client.Picking;

        public void PickCharacter(int index)
        {
            // Zero means nothing picked.
            characterPicked = (byte)Mathf.Clamp(index + 1, 0, 32);
        }

        /// <summary>A piece to put on or take off, sent with a later input.</summary>
        public void Equip(EquipMove move)
        {
            if (equipMoves.Count < 16) equipMoves.Enqueue(move);
        }

        /// <summary>
        /// One press of the storage window, sent with a later input. Every press is kept and
        /// sent in order, so a fast player does not lose the tail of an exchange.
        /// </summary>
        public void MoveInChest(ChestMove move)
        {
            // Storage presses are only taken while a storage window is open, and the shared queue
            // is capped at 32 waiting moves.
            if (ChestAt >= 0 && slotMoves.Count < MostSlotMovesWaiting) slotMoves.Enqueue(new SlotMove { InChest = true, Chest = move });
        }

        public void CloseChest()
        {
            if (ChestAt < 0) return;
            ChestAt = -1;
            // Clearing the opened serial stops the timeout below from acting on a window that is
            // already shut.
            chestSerialWhenOpened = -1;
            // Presses left for this window would otherwise ride later inputs and land in whatever
            // window opened next.
            DropChestMoves();
            chestClose = true;
            GameClient c = game != null ? game.Client : null;
            // An item still held on the pointer is sent back to the inventory so it is not left
            // floating.
            if (c != null && c.State.Hotbar != null && c.State.Hotbar.CursorItem != 0)
                Move(new InvAction(InvMove.PutBack, 0, 0));
        }

        private void UseChest(ushort kind, Cell at)
        {
            CloseInventory();
            if (ShopMenu >= 0) CloseShop();
            if (CraftAt >= 0) CloseCraft();
            ChestAt = kind;
            ChestCellAt = at;
            // The serial at opening is what FollowChest compares against to tell a quiet refusal
            // from an answer.
            chestSerialWhenOpened = game.Client.Own.ChestSerial;
            chestOpenedAt = Time.unscaledTime;
        }

        /// <summary>
        /// Follows what the world says about the storage window: it opens it, closes it, or
        /// stays silent, in which case a window opened here is dropped after a wait.
        /// </summary>
        private void FollowChest(GameClient client)
        {
            OwnView own = client.Own;
            // A new serial is the world's answer; its window, or lack of one, wins over whatever
            // was opened here.
            if (own.ChestSerial != chestSerial)
            {
                chestSerial = own.ChestSerial;
                chestSerialWhenOpened = -1;
                if (own.Chest >= 0)
                {
                    // Setting the fields directly, not through the Close methods, opens the
                    // world's window without sending close requests for the others.
                    InventoryOpen = false;
                    ShopMenu = ShopKeeper = -1;
                    CraftAt = -1;
                    ChestAt = own.Chest;
                    ChestCellAt = own.ChestCell;
                }
                else if (ChestAt >= 0)
                {
                    ChestAt = -1;
                    DropChestMoves();
                    if (client.State.Hotbar != null && client.State.Hotbar.CursorItem != 0)
                        Move(new InvAction(InvMove.PutBack, 0, 0));
                }
            }
            // The world refuses quietly: a window opened here with no answer is closed after a wait.
            if (ChestAt >= 0 && chestSerialWhenOpened >= 0 && chestSerialWhenOpened == own.ChestSerial
                && Time.unscaledTime - chestOpenedAt > MenuWaits)
            {
                ChestAt = -1;
                chestSerialWhenOpened = -1;
            }
            // A player who is out cannot keep a storage window open.
            if (client.State.Out && ChestAt >= 0) CloseChest();
        }

        /// <summary>A rearrangement of the inventory, sent with a later input.</summary>
        public void Move(InvAction action)
        {
            if (slotMoves.Count < MostSlotMovesWaiting) slotMoves.Enqueue(new SlotMove { Inv = action });
        }

        /// <summary>
        /// Storage moves wait for an open window to take them: with none open they would sit
        /// in the queue until one did, and land on whatever that turned out to be.
        /// </summary>
        private void DropChestMoves()
        {
            int count = slotMoves.Count;
            // The loop runs exactly the starting count of times, so each move is looked at once
            // and inventory moves keep their order.
            for (int i = 0; i < count; i++)
            {
                SlotMove move = slotMoves.Dequeue();
                if (!move.InChest) slotMoves.Enqueue(move);
            }
        }

        /// <summary>Take a menu's offer, sent with the next input.</summary>
        public void Choose(int menu, int entry)
        {
            // Both are stored plus one, so zero can mean nothing chosen.
            chooseMenu = (byte)(menu + 1);
            choose = (byte)(entry + 1);
        }

        /// <summary>Open the inventory window: no effect without items or while out.</summary>
        public void OpenInventory()
        {
            if (!HasItems || game.Client.State.Out) return;
            // Its own window among the others: opening it puts the shop away.
            if (ShopMenu >= 0) CloseShop();
            if (CraftAt >= 0) CloseCraft();
            InventoryOpen = true;
        }

        /// <summary>A craft asked of the server with the next input.</summary>
        public void Craft(int recipe, int count)
        {
            craftChoice = (byte)(recipe + 1);
            // A craft count is sent as 1 to 10 whatever the caller asks.
            craftCount = (byte)Mathf.Clamp(count, 1, 10);
        }

        /// <summary>Take what the craft made: one or all of it.</summary>
        public void TakeCraft(bool all)
        {
            // 1 takes one, 2 takes all; 0 means no request.
            craftTake = (byte)(all ? 2 : 1);
        }

        /// <summary>Open the bare-hand crafting window, closing whichever one else is up.</summary>
        public void OpenCraft()
        {
            GameClient c = game.Client;
            if (c.State.Out || !c.Defs.MadeByHand) return;
            CloseInventory();
            if (ShopMenu >= 0) CloseShop();
            // Zero is the bare-hand window; stations use their block kind.
            CraftAt = 0;
            craftOpenAsked = true;
            craftSerialWhenOpened = c.Own.CraftSerial;
            craftOpenedAt = Time.unscaledTime;
        }

        public void CloseCraft()
        {
            if (CraftAt < 0) return;
            CraftAt = -1;
            craftSerialWhenOpened = -1;
            craftClose = true;
            craftTake = 0;
            GameClient c = game != null ? game.Client : null;
            if (c != null && c.State.Hotbar != null && c.State.Hotbar.CursorItem != 0)
                Move(new InvAction(InvMove.PutBack, 0, 0));
        }

        /// <summary>Open a station's crafting window.</summary>
        private void UseStation(ushort kind)
        {
            CloseInventory();
            if (ShopMenu >= 0) CloseShop();
            CraftAt = kind;
            craftSerialWhenOpened = game.Client.Own.CraftSerial;
            craftOpenedAt = Time.unscaledTime;
        }

        /// <summary>The station or storage block under the crosshair and in reach, or 0.</summary>
        public ushort StationAimed()
        {
            GameClient c = game != null ? game.Client : null;
            if (c == null || !c.Joined || game.Building) return 0;
            TakeAim(c.World, c.State.Motion);
            if (!Aiming) return 0;
            ushort kind = c.World.Get(AimedBlock);
            // A kind that is neither a station nor holds things gives 0, which is also what no aim
            // gives.
            return c.Defs.IsStation(kind) || c.Defs.Blocks[kind].HoldsThings ? kind : (ushort)0;
        }

        /// <summary>The cell a storage block's contents belong to: the lower half of a two-tall one.</summary>
        private static Cell ChestCellOf(World w, Cell c)
        {
            // The upper half of a two-tall block redirects to the cell below it, so both halves
            // open the same contents.
            return w.Inside(c) && w.FormIn(c).Upper ? c.Offset(0, -1, 0) : c;
        }

        public void CloseInventory()
        {
            if (!InventoryOpen) return;
            InventoryOpen = false;
            // Something still on the pointer goes back where it came from.
            if (game != null && game.Client != null && game.Client.State.Hotbar != null
                && game.Client.State.Hotbar.CursorItem != 0)
                Move(new InvAction(InvMove.PutBack, 0, 0));
        }

        public void CloseShop()
        {
            if (ShopMenu < 0) return;
            ShopMenu = ShopKeeper = -1;
            closeMenu = true;
        }

        public void UseKeeper(int keeper)
        {
            World w = game.Client.World;
            if (keeper < 0 || keeper >= w.Keepers.Count) return;
            // Its own window among the others: opening it puts the inventory away.
            CloseInventory();
            ShopMenu = w.Keepers[keeper].Menu;
            ShopKeeper = keeper;
            // Sent plus one so zero can mean no keeper.
            keeperUsed = (byte)(keeper + 1);
            // How the window knows its answer has come: the world talks back with a new serial.
            serialWhenOpened = game.Client.Own.MenuSerial;
            openedAt = Time.unscaledTime;
        }

        /// <summary>Whether a slot's key was pressed this frame.</summary>
        public bool SlotKeyPressed(int slot)
        {
            // Slot keys beyond the nine bound ones read as not pressed, not out of range.
            return slot >= 0 && slot < 9 && slots[slot].WasPressedThisFrame();
        }

        /// <summary>Whether the drop key was pressed this frame.</summary>
        public bool DropKeyPressed => dropKey.WasPressedThisFrame();

        /// <summary>Control, or Command on a Mac.</summary>
        public static bool CtrlHeld => Keyboard.current != null
            && (Keyboard.current.ctrlKey.isPressed || Keyboard.current.leftMetaKey.isPressed);

        /// <summary>Follows what the world says about the shop window, then the crafting and
        /// storage ones.</summary>
        private void FollowMenu(GameClient client)
        {
            OwnView own = client.Own;
            if (own.MenuSerial != menuSerial)
            {
                // The serial changes whenever the world opens or closes a menu, so a repeat of the
                // same state is ignored.
                menuSerial = own.MenuSerial;
                serialWhenOpened = -1;
                if (own.Menu >= 0)
                {
                    InventoryOpen = false;
                    ShopMenu = own.Menu;
                    ShopKeeper = own.Keeper;
                }
                else if (ShopMenu >= 0)
                {
                    ShopMenu = ShopKeeper = -1;
                }
            }
            // The world refuses quietly: a menu opened here with no answer is closed after a wait.
            if (ShopMenu >= 0 && serialWhenOpened >= 0 && serialWhenOpened == own.MenuSerial
                && Time.unscaledTime - openedAt > MenuWaits)
            {
                ShopMenu = ShopKeeper = -1;
                serialWhenOpened = -1;
            }
            if (client.State.Out)
            {
                CloseInventory();
                if (ShopMenu >= 0) CloseShop();
            }
            // Crafting and storage are followed after the shop so a newer answer for them can take
            // the screen.
            FollowCraft(client);
            FollowChest(client);
        }

        /// <summary>Follows what the world says about the crafting window.</summary>
        private void FollowCraft(GameClient client)
        {
            OwnView own = client.Own;
            if (own.CraftSerial != craftSerial)
            {
                craftSerial = own.CraftSerial;
                craftSerialWhenOpened = -1;
                if (own.Craft >= 0)
                {
                    InventoryOpen = false;
                    ShopMenu = ShopKeeper = -1;
                    CraftAt = own.Craft;
                }
                else if (CraftAt >= 0)
                {
                    CraftAt = -1;
                    craftTake = 0;
                    if (client.State.Hotbar != null && client.State.Hotbar.CursorItem != 0)
                        Move(new InvAction(InvMove.PutBack, 0, 0));
                }
            }
            // Only one window can be on screen: an open shop wins.
            if (own.Menu >= 0 && ShopMenu >= 0 && CraftAt >= 0) CraftAt = -1;
            // The same rule as the shop: a window opened here with no answer is closed after a wait.
            if (CraftAt >= 0 && craftSerialWhenOpened >= 0 && craftSerialWhenOpened == own.CraftSerial
                && Time.unscaledTime - craftOpenedAt > MenuWaits)
            {
                CraftAt = -1;
                craftSerialWhenOpened = -1;
            }
            if (client.State.Out && CraftAt >= 0) CloseCraft();
        }

        private void Pending(ref PlayerInput input)
        {
            // One waiting move rides each input.
            if (slotMoves.Count > 0)
            {
                SlotMove moved = slotMoves.Peek();
                // One move per input, and only when its slot in the input is still empty; the next
                // one waits a tick, keeping the order they were made in.
                if (moved.InChest ? input.Chest.Move == InvMove.None : input.Inv.Move == InvMove.None)
                {
                    slotMoves.Dequeue();
                    if (moved.InChest) input.Chest = moved.Chest; else input.Inv = moved.Inv;
                }
            }
            // A pick waiting for the server is only sent on an input not already carrying a use of
            // its own.
            if (pickWaiting && !input.Interact)
            {
                input.Interact = true;
                input.InteractAt = pickAt;
                pickWaiting = false;
            }
            if (keeperUsed != 0) { input.Keeper = keeperUsed; keeperUsed = 0; }
            if (choose != 0)
            {
                input.ChooseMenu = chooseMenu;
                input.Choose = choose;
                chooseMenu = choose = 0;
            }
            if (closeMenu) { input.CloseMenu = true; closeMenu = false; }
            if (craftOpenAsked) { input.CraftOpen = true; craftOpenAsked = false; }
            if (craftChoice != 0)
            {
                input.Craft = craftChoice;
                input.CraftCount = craftCount;
                craftChoice = 0;
            }
            if (craftTake != 0)
            {
                input.CraftTake = craftTake;
                craftTake = 0;
            }
            if (craftClose) { input.CraftClose = true; craftClose = false; }
            // Equipment and map marks also go one per input, first in, first out.
            if (equipMoves.Count > 0 && !input.Equip.Any) input.Equip = equipMoves.Dequeue();
            if (atlasMarks.Count > 0 && !input.Mark.Any) input.Mark = atlasMarks.Dequeue();
            if (chestClose) { input.ChestClose = true; chestClose = false; }
            if (characterPicked != 0) { input.Pick = characterPicked; characterPicked = 0; }
            if (pointSpent != 0) { input.Spend = pointSpent; pointSpent = 0; }
        }

        /// <summary>Where the camera stands: at the eye, behind the body, or in front of it looking back.</summary>
        public enum Viewpoint { First, Behind, Front }

        public void SetThirdPerson(bool on)
        {
            viewpoint = on ? Viewpoint.Behind : Viewpoint.First;
        }

        public void SetView(Viewpoint v)
        {
            viewpoint = v;
        }

        public void Choose(int slot)
        {
            if (slot >= 0 && slot < SlotCount)
                Chosen = slot;
        }

        /// <summary>The player's bindable keys, shared with whatever draws the controls.</summary>
        public InputActionMap Map => map;

        /// <summary>The level's own controls, each bound to a key.</summary>
        public InputActionMap LevelMap => levelMap;

        /// <summary>
        /// Whether the pick button is also one of the level's controls, which then takes it
        /// instead of picking a block.
        /// </summary>
        public bool PickGivesWay => KeyBindings.LevelWith(levelMap,
            KeyBindings.PathOf(map, KeyBindings.Find("pick"))) >= 0;

        /// <summary>
        /// Wheel ticks bound to a level control, handed to <see cref="LevelHeld"/> one at a time.
        /// </summary>
        private readonly Queue<int> wheelTaps = new();

        /// <summary>
        /// A wheel turn: it steps through the bar unless the level binds the wheel, in which case
        /// the tick is queued as a press of that control.
        /// </summary>
        private void TurnWheel(float wheel, int slots, bool locked)
        {
            int up = KeyBindings.LevelWith(levelMap, "<Mouse>/wheelUp");
            int down = KeyBindings.LevelWith(levelMap, "<Mouse>/wheelDown");
            if (up < 0 && down < 0)
            {
                // Wheel down (negative) moves one slot right; up adds slots - 1, one slot left,
                // wrapping: with 9 slots, slot 0 goes to slot 8.
                if (slots > 0) Chosen = (Chosen + (wheel < 0 ? 1 : slots - 1)) % slots;
                return;
            }
            int step = wheel > 0 ? up : down;
            // At most TickRate/12 wheel ticks may wait: 5 at 60 ticks a second; never fewer than
            // one.
            int limit = Mathf.Max(1, game.Client.TickRate / 12);
            // Only ticks for the first sixteen controls are queued, the bits LevelHeld can send,
            // and only while the mouse is held.
            if (step >= 0 && step < 16 && locked && wheelTaps.Count < limit) wheelTaps.Enqueue(step);
        }

        void Awake()
        {
            lens = GetComponent<Camera>();

            map = new InputActionMap("Play");
            move = map.AddAction("Move");
            // Mode 1 makes the composite a digital normalized vector, so diagonal keys give a
            // unit-length move like the stick.
            move.AddCompositeBinding("2DVector(mode=1)")
                .With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
            move.AddBinding("<Gamepad>/leftStick");

            look = map.AddAction("Look", binding: "<Mouse>/delta");
            jump = Button("Jump", "<Keyboard>/space", "<Gamepad>/buttonSouth");
            sneak = Button("Sneak", "<Keyboard>/leftShift", "<Gamepad>/rightStickPress");
            // Address the key, not the character it produces: leftCtrl reads the same whatever
            // the layout.
            sprint = Button("Sprint", "<Keyboard>/leftCtrl", "<Gamepad>/leftStickPress");
            mine = Button("Attack", "<Mouse>/leftButton", "<Gamepad>/rightTrigger");
            place = Button("Use", "<Mouse>/rightButton", "<Gamepad>/leftTrigger");
            pick = Button("Pick", "<Mouse>/middleButton");
            view = Button("View", "<Keyboard>/f5", "<Gamepad>/dpad/up");
            view.AddBinding("<Keyboard>/v");
            list = Button("Players", "<Keyboard>/tab", "<Gamepad>/select");
            numbersKey = Button("Numbers", "<Keyboard>/f3");
            screenshotKey = Button("Screenshot", "<Keyboard>/f2");
            fullScreenKey = Button("FullScreen", "<Keyboard>/f11");
            scroll = map.AddAction("Scroll", binding: "<Mouse>/scroll/y");

            for (int i = 0; i < 9; i++)
                slots[i] = Button("Slot" + (i + 1), "<Keyboard>/" + (i + 1));

            inventoryKey = Button("Inventory", "<Keyboard>/e", "<Gamepad>/buttonNorth");
            dropKey = Button("Drop", "<Keyboard>/q");
            craftKey = Button("Craft", "<Keyboard>/c");
            sheetKey = Button("Sheet", "<Keyboard>/k");
            atlasKey = Button("Atlas", "<Keyboard>/m");

            // Saved bindings are loaded before the map is enabled so the player's keys replace the
            // defaults from the start.
            KeyBindings.Load(map);
            map.Enable();

            gameObject.AddComponent<AimView>().player = this;
            gameObject.AddComponent<MovingLightsView>().player = this;
        }

        /// <summary>One button action: a key, plus an optional second binding.</summary>
        private InputAction Button(string name, string binding, string second = null)
        {
            InputAction a = map.AddAction(name, InputActionType.Button, binding);
            if (second != null) a.AddBinding(second);
            return a;
        }

        void OnDestroy()
        {
            map?.Disable();
            levelMap?.Dispose();
        }

        private void BindLevelKeys(Game g)
        {
            // Begin can run again for a new world, so the last level map is released before a new
            // one is built.
            levelMap?.Dispose();
            wheelTaps.Clear();
            wheelRest = 0;
            levelMap = KeyBindings.MakeLevel(g.Client.Defs, map, keyless);
            // Same keys, same words: the tooltip and the bar are one source.
            g.Client.ControlKey = index =>
            {
                string path = KeyBindings.LevelPathOf(levelMap, index);
                return path == null ? null : KeyBindings.Name(path);
            };
            // Controls that got no key are listed so the player can bind them; nothing is said
            // when none are missing.
            if (keyless.Count == 0 || g.online == null) return;
            // Said on the screen as well as the log.
            List<string> words = keyless.ConvertAll(c => KeyBindings.LevelWords(g.Client.Defs, c));
            g.online.Say(words.Count == 1
                ? words[0] + " has no key: give it one in Settings, Keys."
                : string.Join(", ", words.GetRange(0, words.Count - 1)) + " and " + words[words.Count - 1]
                + " have no key: give them one in Settings, Keys.", 9f);
        }

        private ushort LevelHeld()
        {
            if (levelMap == null) return 0;
            int mask = 0;
            // The held mask is a ushort, so only the first sixteen level controls can be sent.
            int n = Mathf.Min(levelMap.actions.Count, 16);
            for (int k = 0; k < n; k++) if (levelMap.actions[k].IsPressed()) mask |= 1 << k;
            // Queued wheel ticks are let out one at a time, with a gap between them.
            if (wheelRest > 0) wheelRest--;
            else if (wheelTaps.Count > 0)
            {
                int key = wheelTaps.Dequeue();
                if (key < n) mask |= 1 << key;
                // Two quiet calls follow each released tick, so the server sees separate presses
                // and not one long hold.
                wheelRest = 2;
            }
            return (ushort)mask;
        }

        /// <summary>Set once when the stage is built.</summary>
        public void Begin(Game g)
        {
            game = g;
            BindLevelKeys(g);
            // Turn to face what the world says we face, so the first frame needs no assumption.
            yaw = g.Client.State.Yaw * 360f / 4096f;
            pitch = 0f;
            Chosen = 0;
            running = false;
            CloseScreens();
            widen = 1f;
            // Counters are taken as they are now so older hurts and blows do not tilt the first
            // frame.
            hurtsSeen = g.Client.Hurts;
            tiltBlowsSeen = g.Client.Blows;
            // The palette, once the world is here to say what it holds.
            Blocks.Clear();
            foreach (BlockDef d in g.Client.Defs.Blocks)
                if (d.Placeable && Blocks.Count < 9) Blocks.Add(d);
            lastShown = SceneOrigin.Of(g.Client.State.Motion);
            lastFeet = lastShown;
            wasOver = false;
            HoldMouse(true);
            g.Client.Swung += () =>
            {
                Swings++;
                // Which weapon swung is judged from the last input sent, the one the swing
                // answers.
                ItemDef melee = Weapons.MeleeOf(ref g.Client.State, ref lastControls, g.Client.Defs);
                if (melee != null && SwingMeets(g.Client, lastControls, melee.Reach)) Felt++;
            };
            g.Client.Shot += () => Shots++;
            g.Client.Threw += _ => Throws++;
            g.Client.Used += _ => Uses++;
            g.Client.Ate += _ => Eaten++;
        }

        /// <summary>
        /// Stands this view back up at a body after a respawn: the world has moved it to a
        /// spawn the view's own frame never crossed, so the displayed point must jump with it
        /// rather than ease across.
        /// </summary>
        public void Rejoined(Game g)
        {
            yaw = g.Client.State.Yaw * 360f / 4096f;
            pitch = 0f;
            CloseScreens();
            Arrived(g);
        }

        /// <summary>
        /// Takes a crossing's turn into the view: the look turns with it, open windows are
        /// closed, and the displayed point jumps to the new place.
        /// </summary>
        public void Crossed(Game g, Crossing through)
        {
            // Each turn of the crossing is a quarter turn; Repeat keeps yaw in 0 to 360.
            yaw = Mathf.Repeat(yaw + 90 * through.Turns, 360f);
            CloseScreens();
            Arrived(g);
        }

        private void Arrived(Game g)
        {
            lastShown = SceneOrigin.Of(g.Client.State.Motion);
            lastFeet = lastShown;
            // Any easing from before belongs to the old place and would slide the camera across
            // the jump.
            ease = Vector3.zero;
            // A correction counted before arrival must not be eased over afterwards.
            correctionsSeen = g.Client.Corrections;
        }

        /// <summary>
        /// Closes every window and drops whatever was waiting to be sent for them.
        /// </summary>
        private void CloseScreens()
        {
            Watched = -1;
            InventoryOpen = false;
            ShopMenu = ShopKeeper = -1;
            menuSerial = serialWhenOpened = -1;
            CraftAt = -1;
            craftSerial = craftSerialWhenOpened = -1;
            craftChoice = craftCount = 0;
            craftOpenAsked = craftClose = false;
            ChestAt = -1;
            chestSerial = chestSerialWhenOpened = -1;
            chestClose = false;
            atlasMarks.Clear();
            slotMoves.Clear();
            keeperUsed = chooseMenu = choose = 0;
            closeMenu = false;
            pickWaiting = false;
        }

        private static Vector3 Position(in MotionState m) =>
            new(Fix.ToFloat(m.X), Fix.ToFloat(m.Y), Fix.ToFloat(m.Z));

        /// <summary>Carry the displayed point along with the world's own rebase.</summary>
        private void OriginMoved(Vector3 shift)
        {
            lastShown += shift;
            lastFeet += shift;
            Feet += shift;
            // The camera moves with the rebase too, so it does not appear to jump for a frame.
            transform.position += shift;
        }

        private void OnEnable() => SceneOrigin.Moved += OriginMoved;

        private void OnDisable() => SceneOrigin.Moved -= OriginMoved;

        private Vector3 Forward =>
            Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;

        private void Update()
        {
            if (screenshotKey.WasPressedThisFrame()) Screenshot();
            if (fullScreenKey.WasPressedThisFrame()) Settings.FullScreen = !Settings.FullScreen;

            if (game == null || game.Client == null || !game.Client.Joined) return;

            ListShown = list.IsPressed();

            // Pause-style screens must not lock the mouse: the menu's buttons need a free cursor.
            bool over = game.MenuOpen || game.SettingsOpen || Picking || ScreenOpen;
            // The mouse is taken back only as the last window closes, and only while the game
            // window has focus.
            if (wasOver && !over && (Application.isFocused || Application.isBatchMode))
                HoldMouse(true);
            wasOver = over;

            if (game.MenuOpen || game.SettingsOpen)
            {
                HoldMouse(false);
                // Clicks made in a menu are dropped, not kept to act once it closes.
                placeAsked = attackAsked = pickAsked = false;
                Breaking = false;
                return;
            }

            // The world's word on windows is followed before the keys, so a key acts on the screen
            // that is up.
            FollowMenu(game.Client);

            // A video owns the whole window: nothing below may act on the same keys.
            if (VideoScreen.Showing)
            {
                placeAsked = attackAsked = pickAsked = false;
                Breaking = false;
                return;
            }

            if (Picking)
            {
                HoldMouse(false);
                placeAsked = attackAsked = pickAsked = false;
                Breaking = false;
                return;
            }

            if (inventoryKey.WasPressedThisFrame())
            {
                // The inventory key closes the topmost window first and opens the inventory only
                // when none was open.
                if (AtlasOpen) CloseAtlas();
                else if (ChestAt >= 0) CloseChest();
                else if (CraftAt >= 0) CloseCraft();
                else if (ShopMenu >= 0) CloseShop();
                else if (InventoryOpen) CloseInventory();
                else OpenInventory();
            }
            else if (craftKey.WasPressedThisFrame())
            {
                // Only one window at a time: opening one puts the others away.
                if (SheetOpen) CloseSheet();
                if (CraftAt >= 0) CloseCraft(); else OpenCraft();
            }
            else if (sheetKey.WasPressedThisFrame())
            {
                if (SheetOpen) CloseSheet(); else OpenSheet();
            }
            else if (atlasKey.WasPressedThisFrame())
            {
                if (AtlasOpen) CloseAtlas(); else OpenAtlas();
            }

            // A full-screen window owns the mouse and keys: the world under it stays frozen.
            if (ScreenOpen)
            {
                HoldMouse(false);
                placeAsked = attackAsked = pickAsked = false;
                Breaking = false;
                return;
            }

            // Q drops one of what is in hand, Ctrl+Q the whole stack.
            if (dropKey.WasPressedThisFrame() && HasItems
                && game.Client.Defs.World.Drop)
                Move(new InvAction(CtrlHeld ? InvMove.DropAll : InvMove.Drop, Chosen, 0));

            // Any click while the cursor is free locks it back again: that same click still falls
            // through to the actions below.
            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame
                && Cursor.lockState != CursorLockMode.Locked && !Application.isBatchMode)
                HoldMouse(true);

            // In batch mode no cursor is locked, so input is treated as locked there.
            bool locked = Cursor.lockState == CursorLockMode.Locked || Application.isBatchMode;
            if (locked)
            {
                Vector2 turn = Turn(look.ReadValue<Vector2>());
                if (!LookRiding(turn))
                {
                    yaw = Mathf.Repeat(yaw + turn.x, 360f);
                    pitch = Mathf.Clamp(pitch + turn.y, -89f, 89f);
                }
            }

            if (view.WasPressedThisFrame())
            {
                // The view cycles first, behind, in front, and back to first.
                viewpoint = (Viewpoint)(((int)viewpoint + 1) % 3);
            }

            // The fly speed steps up and down while flying.
            Keyboard board = Keyboard.current;
            if (board != null && game.Client != null && game.Client.State.Motion.Flying && !game.MenuOpen)
            {
                if (board.equalsKey.wasPressedThisFrame || board.numpadPlusKey.wasPressedThisFrame)
                    FlySpeed = Mathf.Min(FlySpeed + 1, Motion.FlySpeeds.Length - 1);
                if (board.minusKey.wasPressedThisFrame || board.numpadMinusKey.wasPressedThisFrame)
                    FlySpeed = Mathf.Max(FlySpeed - 1, 0);
            }

            if (numbersKey.WasPressedThisFrame()) ShowNumbers = !ShowNumbers;

            if (place.WasPressedThisFrame())
            {
                placeAsked = true;
            }

            // Middle picks up what the block under the cursor is, unless a level control has that button.
            if (pick.WasPressedThisFrame() && !PickGivesWay)
                pickAsked = true;

            // Space: jumps for a short while; a double tap where flying is allowed asks to fly.
            if (jump.WasPressedThisFrame())
            {
                // A tap holds jump for enough ticks to cover one 20 Hz step: 3 ticks at 60.
                jumpSteps = StepsATick(game.Client.TickRate);
                if (game.Client.Defs.World.Flying && Time.unscaledTime - jumpTappedAt <= DoubleTap)
                {
                    flyAsked = true;
                    // The tap time is pushed far back so a third tap starts a new pair instead of
                    // asking again.
                    jumpTappedAt = -10f;
                }
                else jumpTappedAt = Time.unscaledTime;
            }

            // attackAsked latches this press until a swing can take it.
            bool mineClicked = mine.WasPressedThisFrame() && locked;
            if (mineClicked)
            {
                attackAsked = true;
                attackAskedAt = Time.unscaledTime;
                Clicks++;
            }

            // Watch also runs with no click to keep the watched player valid as others leave.
            Watch(mineClicked);

            int held = SlotCount;
            for (int i = 0; i < 9; i++)
            {
                // Keys past the bar's length are ignored, so a short palette cannot choose an
                // empty slot.
                if (slots[i].WasPressedThisFrame() && i < held) Chosen = i;
            }

            // Wheel turns reported from elsewhere are added in and cleared so each is used once.
            float wheel = scroll.ReadValue<float>() + WheelTurned;
            WheelTurned = 0f;
            if (wheel != 0) TurnWheel(wheel, held, locked);

            if (pickAsked)
            {
                pickAsked = false;
                PickBlock();
            }

            sincePlaced += Time.unscaledDeltaTime;
            // Time held restarts at zero each time the use key is let go.
            heldFor = place.IsPressed() ? heldFor + Time.unscaledDeltaTime : 0f;
            TakeAim(game.Client.World, game.Client.State.Motion);

            // Weapons and bows break nothing, so the crack is only shown for what would.
            ItemDef inHand = HeldItem;
            // Whether a crack shows is checked with the same rule as the server, one tick ahead.
            Breaking = mine.IsPressed() && Aiming && Cursor.lockState == CursorLockMode.Locked
                && (inHand == null || inHand.Kind != ItemKind.Sword && inHand.Kind != ItemKind.Bow)
                && Player.CanBreak(ref game.Client.State, game.Client.World, AimedBlock, Chosen,
                    game.Client.Seq + 1) == EditResult.Ok;
        }

        /// <summary>
        /// A mouse drag's travel into the angle it turns by, with this player's speed and inversion.
        /// </summary>
        public Vector2 Turn(Vector2 moved)
        {
            // MouseSpeed is a percentage: at 100 a pixel turns by exactly sensitivity degrees.
            float s = sensitivity * Settings.MouseSpeed / 100f;
            return new Vector2(moved.x * s, (Settings.InvertMouse ? -moved.y : moved.y) * s);
        }

        /// <summary>How many ticks of held jump a tap is worth at this tick rate.</summary>
        private static int StepsATick(int rate) => (rate + 20 - 1) / 20;

        /// <summary>
        /// Which player the camera watches while out for good: the next one on each click,
        /// among everyone or only the player's own team, as the world rules.
        /// </summary>
        private void Watch(bool next)
        {
            GameClient c = game.Client;
            if (!c.OutForGood || c.Defs.World.Watch == WatchRule.None)
            {
                Watched = -1;
                return;
            }
            List<int> living = new();
            foreach (byte id in c.Others.Keys)
                if (c.Defs.World.Watch == WatchRule.All || TeamOf(c, id) == c.State.Team) living.Add(id);
            if (living.Count == 0) { Watched = -1; return; }
            // Sorting by id keeps the order of the cycle steady from frame to frame.
            living.Sort();
            int at = living.IndexOf(Watched);
            // A watched player who is gone falls back to the lowest id rather than ending the
            // watch.
            if (at < 0) Watched = living[0];
            else if (next) Watched = living[(at + 1) % living.Count];
        }

        /// <summary>Start watching the next player.</summary>
        public void WatchNext() => Watch(true);

        private static int TeamOf(GameClient client, int id)
        {
            foreach (RosterEntry entry in client.Roster)
                if (entry.Id == id) return entry.Team;
            // -2 matches no team, so a player with no roster entry is never counted as a teammate.
            return -2;
        }

        /// <summary>
        /// Chooses the block under the crosshair: from the bar when it is there, from the
        /// inventory when building, or else asks the server for it.
        /// </summary>
        private void PickBlock()
        {
            GameClient c = game.Client;
            TakeAim(c.World, c.State.Motion);
            if (!Aiming) return;

            ushort id = c.World.Get(AimedBlock);
            // A block already in the hotbar is chosen there.
            for (int i = 0; i < SlotCount; i++)
                if (BlockIn(i) is { } held && held.Id == id) { Chosen = i; return; }
            if (!game.Building || !HasItems) return;
            Hotbar bar = c.State.Hotbar;
            // The first nine slots are the bar checked above, so the search goes on from slot 9.
            for (int i = 9; i < bar.Size; i++)
            {
                ItemDef def = c.Defs.Item(bar.Item(i));
                if (def != null && def.Kind == ItemKind.Block && def.Block == id && bar.Count(i) > 0)
                {
                    // The stack is moved into the slot in hand, so the picked block is chosen with
                    // no further step.
                    Move(new InvAction(InvMove.Number, i, Chosen));
                    return;
                }
            }
            // Asked of the server with the next input.
            pickAt = AimedBlock;
            pickWaiting = true;
        }

        /// <summary>
        /// Saved into a Screenshots folder beside the game and named down to the second.
        /// </summary>
        private void Screenshot()
        {
            string folder = Path.GetFullPath(Path.Combine(
                Application.isEditor ? Path.Combine(Application.dataPath, "..")
                : Application.platform == RuntimePlatform.OSXPlayer ? Path.Combine(Application.dataPath, "..", "..")   // the .app
                : Path.Combine(Application.dataPath, ".."),                                                  // beside the game data folder
                "Screenshots"));
            Directory.CreateDirectory(folder);
            // Named to the second: two shots in the same second share a name.
            string file = $"Vellevan {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png";
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, file));
            SavedAs = file;
            SavedUntil = Time.unscaledTime + 3f;
            Debug.Log($"[Vellevan] screenshot saved: {Path.Combine(folder, file)}");
        }

        /// <summary>Turn the look by the given amount, the way a mouse does.</summary>
        public void TurnBy(float across, float up)
        {
            Vector2 turn = new(across, up);
            if (!LookRiding(turn))
            {
                yaw = Mathf.Repeat(yaw + turn.x, 360f);
                pitch = Mathf.Clamp(pitch + turn.y, -89f, 89f);
            }
        }

        /// <summary>How far the look is turned off a mount's heading; zero when not riding.</summary>
        public float LookOff => lookRiding ? lookOff : 0f;

        /// <summary>Turns the look toward a point given in blocks.</summary>
        public void LookAt(Vector3 point)
        {
            Vector3 from = SceneOrigin.OfBlocks(point) - (Feet + Vector3.up * 1.6f);
            // With a point at the eye the direction is undefined, so the look is left as it is.
            if (from.sqrMagnitude < 1e-4f) return;   // Already looking through it.
            yaw = Mathf.Repeat(Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg, 360f);
            pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(from.normalized.y, -1f, 1f)) * Mathf.Rad2Deg, -89f, 89f);
        }

        /// <summary>
        /// Everything the player asks of the world this tick, in the form the server
        /// checks against the world again.
        /// </summary>
        public PlayerInput Controls()
        {
            PlayerInput c = Hands();
            // Queued requests are put on after the hands so they ride whichever input goes out.
            Pending(ref c);
            // Kept to judge the swing the world later reports.
            lastControls = c;
            return c;
        }

        private PlayerInput Hands()
        {
            // A driven player's input, straight through.
            if (Override != null)
            {
                PlayerInput replay = Override();
                // A replayed slot past the bar is not chosen, but the input still goes out
                // unchanged.
                if (replay.Slot < SlotCount) Chosen = replay.Slot;
                running = replay.Move.Sprint;
                return replay;
            }
            GameClient client = game.Client;

            // While a menu, window or video is up only the facing is sent.
            if (game.MenuOpen || game.SettingsOpen || ScreenOpen || VideoScreen.Showing)
            {
                running = false;
                // Wheel ticks queued before the window opened are dropped so they do not fire
                // after it closes.
                wheelTaps.Clear();
                return new PlayerInput
                {
                    Move = new MoveInput { Yaw = (ushort)(Mathf.RoundToInt(yaw / 360f * 4096f) & 4095) },
                    Pitch = (short)Mathf.RoundToInt(pitch / 360f * 4096f),
                    Slot = (byte)Chosen,
                };
            }

            Vector2 lateral = move.ReadValue<Vector2>();
            bool sneaking = sneak.IsPressed();
            PlayerInput input = new()
            {
                Move = new MoveInput
                {
                    MoveX = (sbyte)Mathf.Clamp(Mathf.RoundToInt(lateral.x * 127f), -127, 127),
                    MoveZ = (sbyte)Mathf.Clamp(Mathf.RoundToInt(lateral.y * 127f), -127, 127),
                    Yaw = (ushort)(Mathf.RoundToInt(yaw / 360f * 4096f) & 4095),
                    Jump = jump.IsPressed() || jumpSteps > 0,
                    Sneak = sneaking,
                    Fly = flyAsked,
                    FlySpeed = (byte)FlySpeed,
                },
                Pitch = (short)Mathf.RoundToInt(pitch / 360f * 4096f),
                Slot = (byte)Chosen,
            };
            if (jumpSteps > 0) jumpSteps--;
            // A fly request goes out on one input only.
            flyAsked = false;

            ItemDef held = HeldItem;
            bool locked = Cursor.lockState == CursorLockMode.Locked || Application.isBatchMode;
            input.AttackKey = locked && mine.IsPressed();
            input.UseKey = locked && place.IsPressed();
            input.Held = LevelHeld();
            bool drawing = held != null && held.Kind == ItemKind.Bow && place.IsPressed() && locked && !usingMark
                && Player.ArrowsFor(client.State.Hotbar, Chosen, held, client.Defs) > 0;
            if (held != null && held.Kind == ItemKind.Food && place.IsPressed() && locked && !usingMark
                && Player.CanEat(client.State.Hotbar, Chosen, client.Defs))
                drawing = true;
            ItemDef off = client.State.OffHand != 0 ? client.Defs.Item(client.State.OffHand) : null;
            bool offHandUse = off != null && off.Kind == ItemKind.Shield && place.IsPressed() && locked && !usingMark
                && (held == null || !Player.UsesTheUseKey(held.Kind));

            // Drawing or using the off hand counts as drawing here, so it blocks or ends a run.
            Sprint(ref input, client, sneaking, drawing || offHandUse);

            // Let go, the use key may build again; held, a use from an earlier press keeps it from
            // placing.
            if (!place.IsPressed()) usingMark = false;

            bool keeperClose = keepers != null && client.World.Keepers.Count > 0 && !game.Building;
            bool animalClose = animals != null && animals.Count > 0 && (held == null || held.Kind != ItemKind.Bow);
            // Riding: the use key feeds the mount what is in hand, when it eats it.
            RideState ride = client.State.Ride;
            if (placeAsked && ride.Riding && held != null && ride.Kind >= 0
                && ride.Kind < client.Defs.Animals.Count
                && client.Defs.Animals[ride.Kind].Food(held.Id) != null)
            {
                input.Animal = ride.Mount;
                usingMark = true;
                placeAsked = false;
                return input;
            }

            // A keeper or animal under the crosshair takes the use key, whichever is nearer.
            if (placeAsked && !sneaking && keeperClose | animalClose)
            {
                Vector3 eye = Position(client.State.Motion) + Vector3.up * Fix.ToFloat(client.Defs.Tuning.EyeHeight);
                Vector3 look = Forward;
                float reach = Fix.ToFloat(Edits.ReachOf(client.Defs, client.State.ReachBoost));
                // A block in the way ends the cast, so nothing behind a wall is used through it.
                if (Aim.Cast(client.World, new(eye.x, eye.y, eye.z), new(look.x, look.y, look.z), reach, out _, out _, out float hit))
                    reach = Mathf.Min(reach, hit);
                reach = PlatformWall(eye, look, reach, AimStops.Solid);
                float keeperAt = reach, animalAt = reach;
                int keeper = keeperClose ? KeepersView.Aimed(client.World, eye, look, reach, out keeperAt) : -1;
                ushort animal = animalClose ? animals.Aimed(eye, look, reach, out animalAt) : (ushort)0;
                // An animal wins only when nearer than the keeper found, or when there is none.
                if (animal != 0 && (keeper < 0 || animalAt < keeperAt))
                {
                    input.Animal = animal;
                    usingMark = true;
                    placeAsked = false;
                    return input;
                }
                if (keeper >= 0)
                {
                    UseKeeper(keeper);
                    usingMark = true;
                    placeAsked = false;
                    return input;
                }
            }
            // A mark, storage block, station or usable block under the crosshair is used rather than built on.
            if (placeAsked && !sneaking)
            {
                TakeAim(client.World, client.State.Motion);
                Mark mark = Aiming ? client.World.MarkAt(AimedBlock) : null;
                ushort aimedKind = Aiming ? client.World.Get(AimedBlock) : (ushort)0;
                // A block with a mark is used through the mark, never as storage or station;
                // nothing of this opens while building.
                bool atChest = mark == null && Aiming && !game.Building && client.Defs.Blocks[aimedKind].HoldsThings;
                bool atStation = !atChest && mark == null && Aiming && !game.Building && client.Defs.IsStation(aimedKind);
                bool interact = mark != null
                    ? mark.Usable && client.World.Standing(mark)
                    : Aiming && (client.Defs.Blocks[aimedKind].Usable || atStation || atChest);
                // The window opens here at once; the world's answer or its silence then decides
                // whether it stays.
                if (atChest) UseChest(aimedKind, ChestCellOf(client.World, AimedBlock));
                if (atStation) UseStation(aimedKind);
                if (interact)
                {
                    input.Interact = true;
                    input.InteractAt = AimedBlock;
                    usingMark = true;
                    placeAsked = false;
                }
            }

            // A weapon in hand swings and never builds.
            if (held != null && held.Kind == ItemKind.Sword)
            {
                placeAsked = false;
                input.Use = offHandUse;
                if (held.Auto || held.Draws)
                {
                    Held(ref input, client, held, locked);
                    return input;
                }
                // A click is kept only 0.15 s; one older than that while the weapon recovers is
                // dropped, not swung late.
                if (attackAsked && Time.unscaledTime - attackAskedAt > ClickWaits) attackAsked = false;
                PlayerState live = client.State;
                // Ready one tick ahead counts as free, since this input is for the next tick.
                bool free = live.ReadyAt == 0 || !(live.ReadyAt > client.Seq + 1);
                if (attackAsked && free && !live.AttackDown)
                {
                    attackAsked = false;
                    input.Attack = true;
                    input.Met = SwingMeets(client, input, held);
                    // A swing that meets someone ends the run.
                    if (input.Met && Motion.Sprinting(ref input.Move)) running = false;
                }
                return input;
            }

            // Drawing a bow or eating uses the hands, so no punch goes out and the click is
            // dropped.
            if (client.Defs.World.Punch && !drawing) Punch(ref input, client);
            else attackAsked = false;

            if (held != null && held.Kind == ItemKind.Bow)
            {
                input.Use = place.IsPressed() && locked && !usingMark;
                placeAsked = false;
                return input;
            }
            if (usingMark)
            {
                placeAsked = false;
                return input;
            }
            if (offHandUse) input.Use = true;

            // Items used with the use key are used, not placed.
            bool usesKey = held != null && (held.Kind == ItemKind.Throw || held.Kind == ItemKind.Use || held.Kind == ItemKind.Food);
            if (usesKey)
            {
                input.Use = place.IsPressed() && locked;
                placeAsked = false;
            }

            TakeAim(client.World, client.State.Motion);
            // The first press places on the press alone; holding repeats after repeatAfter, every
            // placeEvery.
            bool placing = ShouldPlace(placeAsked, place.IsPressed(), Aiming, heldFor, sincePlaced, repeatAfter, placeEvery);
            placeAsked = false;

            // Breaking wins over placing when both buttons are down.
            if (mine.IsPressed() && Aiming)
            {
                input.Edit = EditKind.Mine;
                input.Target = AimedBlock;
                input.Slot = (byte)Chosen;
                if (game.Building && client.World.MarkAt(AimedBlock) != null) MarkHeldAt = Time.unscaledTime;
            }
            else if (placing && SlotCount > 0 && !usesKey && !AimedPlatform)
            {
                // With an inventory the slot says what is placed, so no block is named.
                ushort block = HasItems ? (ushort)0 : Blocks[Chosen].Id;
                // With nothing aimed at, the block goes under the leading foot.
                Cell target = Aiming ? AimedSpace : UnderFoot(client.State.Motion);
                // Placed counts only edits the world would accept, checked one tick ahead.
                if (Player.CanPlace(ref client.State, client.World, target, Chosen, block, client.Seq + 1, out _) == EditResult.Ok)
                {
                    input.Edit = EditKind.Place;
                    input.Target = target;
                    input.Block = block;
                    input.Slot = (byte)Chosen;
                    sincePlaced = 0f;
                    Placed++;
                }
            }
            return input;
        }

        private void Sprint(ref PlayerInput input, GameClient client, bool sneaking, bool drawing)
        {
            // 102 of 127 is about 80 percent: a stick pushed less than that does not count as
            // forward.
            bool forward = input.Move.MoveZ >= 102;
            // The double-tap window is counted down per tick, not per frame.
            if (tapWindow > 0) tapWindow -= 1f / client.TickRate;
            // Only the moment forward begins counts as a tap, and only on the ground.
            if (client.State.Motion.Grounded && forward && !forwardWas && !sneaking && !running && !drawing)
            {
                // A second forward tap inside the window, or the sprint key, starts a run.
                if (tapWindow > 0 || sprint.IsPressed()) running = true;
                else tapWindow = DoubleTap;
            }
            if (!running && forward && sprint.IsPressed() && !sneaking && !drawing) running = true;   // A held key becomes a run straight away.
            // Letting go of forward, sneaking, drawing or being bumped ends the run.
            if (running && (!forward || sneaking || drawing || client.Bumped != 0)) running = false;
            forwardWas = forward;
            input.Move.Sprint = running;
        }

        /// <summary>
        /// The bare hand's swing: a click is remembered for a short while, and swung as soon as
        /// the last swing has recovered.
        /// </summary>
        private void Punch(ref PlayerInput input, GameClient client)
        {
            ItemDef fist = Weapons.FistOf(ref client.State, client.Defs);
            if (fist.Auto || fist.Draws)
            {
                Held(ref input, client, fist, Cursor.lockState == CursorLockMode.Locked || Application.isBatchMode);
                return;
            }
            if (attackAsked && Time.unscaledTime - attackAskedAt > ClickWaits) attackAsked = false;
            PlayerState live = client.State;
            bool free = live.ReadyAt == 0 || !(live.ReadyAt > client.Seq + 1);
            if (!attackAsked || !free || live.AttackDown) return;
            attackAsked = false;
            input.Attack = true;
            input.Met = SwingMeets(client, input, fist.Reach);
            if (input.Met && Motion.Sprinting(ref input.Move)) running = false;
        }

        /// <summary>A held attack: repeats while the key is down, once a drawn weapon is fully drawn.</summary>
        private void Held(ref PlayerInput input, GameClient client, ItemDef weapon, bool locked)
        {
            // A click still latched counts as a press even when the key was let go before the
            // tick.
            input.Attack = mine.IsPressed() && locked || attackAsked;
            attackAsked = false;
            if (!input.Attack) return;
            PlayerState live = client.State;
            bool free = live.ReadyAt == 0 || !(live.ReadyAt > client.Seq + 1);
            if (weapon.Auto && free
                && (!weapon.Draws || live.Windup + 1 >= Weapons.Ticks(weapon.DrawMs, client.TickRate, live.AttackSpeed)))
            {
                input.Met = SwingMeets(client, input, weapon.Reach);
                if (input.Met && Motion.Sprinting(ref input.Move)) running = false;
            }
        }

        private static bool SwingMeets(GameClient client, in PlayerInput input, ItemDef sword)
        {
            return SwingMeets(client, input, sword.Reach);
        }

        /// <summary>Whether a swing at this reach meets any other player not on this player's team.</summary>
        private static bool SwingMeets(GameClient client, in PlayerInput input, int reach)
        {
            foreach (byte other in client.Others.Keys)
            {
                if (client.State.Team >= 0 && TeamOf(client, other) == client.State.Team) continue;
                if (!client.SampleOther(other, out System.Numerics.Vector3 at, out _, out _, out _, out _)) continue;
                // Positions go to 16.16 fixed point, as the combat check takes them: 1.5 blocks is
                // 98304.
                int x = (int)Math.Round((double)(at.X * 65536f));
                int y = (int)Math.Round((double)(at.Y * 65536f));
                int z = (int)Math.Round((double)(at.Z * 65536f));
                // Any reach at zero or more counts as a hit.
                if (Combat.SwingReaches(client.World, ref client.State.Motion, input.Move.Yaw, input.Pitch, reach, x, y, z) >= 0d)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether a block goes down now: on a click, and while held once it has been held long
        /// enough and the last one went down long enough ago. Held with nothing aimed at, it
        /// places every frame.
        /// </summary>
        public static bool ShouldPlace(bool clicked, bool held, bool aiming, float heldFor, float sincePlaced, float repeatAfter, float placeEvery)
        {
            if (clicked) return true;
            if (!held) return false;
            // The 1 ms slack keeps frame timing from pushing a repeat one frame late.
            return !aiming || heldFor >= repeatAfter - 0.001f && sincePlaced >= placeEvery - 0.001f;
        }

        /// <summary>Casts from the eye along the look, and records what it met.</summary>
        private void TakeAim(World world, in MotionState motion)
        {
            Definitions defs = world.Defs;
            Vector3 eye = Position(motion) + Vector3.up * Fix.ToFloat(defs.Tuning.EyeHeight);
            Vector3 forward = Forward;
            float reach = Fix.ToFloat(Edits.ReachOf(defs, game != null && game.Client != null ? game.Client.State.ReachBoost : 0));
            Aiming = Aim.Cast(world, new(eye.x, eye.y, eye.z), new(forward.x, forward.y, forward.z),
                reach, AimStops.Solid, out Cell cell, out Cell face, out float dist, out System.Numerics.Vector3 point);
            float platformDist = reach;
            // A platform face nearer than the block met takes the aim.
            AimedPlatform = platforms != null
                && platforms.Cast(eye, forward, Aiming ? dist : reach, AimStops.Solid, out platformDist)
                && (!Aiming || platformDist < dist);
            if (AimedPlatform)
            {
                // Aiming at a platform is not aiming at a block, so nothing is built or broken
                // there.
                Aiming = false;
                dist = platformDist;
                point = new(eye.x + forward.x * platformDist, eye.y + forward.y * platformDist, eye.z + forward.z * platformDist);
            }
            AimedBlock = cell;
            AimEye = eye;
            AimLook = forward.normalized;
            AimedPoint = new Vector3(point.X, point.Y, point.Z);
            AimedDistance = dist;
            AimedFace = face;
            // A plant cell is replaced by a placed block, not built onto.
            AimedSpace = world.Plant(cell) ? cell : cell.Offset(face.X, face.Y, face.Z);
        }

        /// <summary>The cell below and one step ahead of the feet, along the facing's main axis.</summary>
        private Cell UnderFoot(in MotionState m)
        {
            float turn = yaw * Mathf.Deg2Rad;
            float sin = Mathf.Sin(turn);
            float cos = Mathf.Cos(turn);
            // Only the larger of the two facing components steps, so the cell is always straight
            // ahead, never diagonal.
            int dx = Mathf.Abs(sin) >= Mathf.Abs(cos) ? sin > 0f ? 1 : -1 : 0;
            int dz = dx == 0 ? cos > 0f ? 1 : -1 : 0;
            return new Cell(Fix.Cell(m.X) + dx, Fix.Cell(m.Y) - 1, Fix.Cell(m.Z) + dz);
        }

        /// <summary>
        /// Puts the camera where it belongs this frame: at a held pose, behind a watched player,
        /// or at the body's eye (eased over corrections and steps), in first or third person.
        /// </summary>
        private void LateUpdate()
        {
            if (game == null || game.Client == null || !game.Client.Joined) return;
            if (HeldAt is Pose pose)
            {
                transform.SetPositionAndRotation(SceneOrigin.OfBlocks(pose.position), pose.rotation);
                return;
            }
            GameClient client = game.Client;
            float dt = Time.unscaledDeltaTime;

            // The view widens with a run and narrows with a draw.
            float wide = 1f;
            if (Settings.ViewEffects && !client.State.Out)
            {
                if (running && client.State.Motion.Across > 1d) wide *= RunWidens;
                float drawn = Eating ? 0f : Draw;
                wide *= 1f - DrawNarrows * drawn * drawn;
            }
            // Eases towards the target width: about a tenth of the gap per 60 Hz frame.
            widen += (wide - widen) * (1f - Mathf.Exp(-10f * dt));
            // The field of view is capped at 170 degrees.
            if (lens) lens.fieldOfView = Mathf.Min(170f, Settings.FieldOfView * widen);

            // A hurt tilts the view for a moment, unless the blow was blocked.
            if (client.Hurts != hurtsSeen)
            {
                hurtsSeen = client.Hurts;
                // A blocked hurt tilts only when no new blow came with it.
                if (!client.BlowBlocked || client.Blows == tiltBlowsSeen) hurtLeft = HurtSeconds;
            }
            tiltBlowsSeen = client.Blows;
            hurtLeft = Mathf.Max(0f, hurtLeft - dt);
            float left = hurtLeft / HurtSeconds;
            // The tilt peaks when about 84 percent of the time is left, then fades; 14 degrees at
            // most.
            Tilt = -HurtTilt * Mathf.Sin(left * left * left * left * Mathf.PI);

            if (client.OutForGood)
            {
                if (Watched >= 0 && client.SampleOther((byte)Watched, out System.Numerics.Vector3 sample, out float theirYaw,
                        out float theirPitch, out _, out bool crouched))
                {
                    // The watched player's pitch is capped at 60 degrees and halved in part, then
                    // 12 degrees down so the camera looks at them from above.
                    Quaternion turn = Quaternion.Euler(-Mathf.Clamp(theirPitch, -60f, 60f) * MountViewShare + 12f, theirYaw, 0f);
                    Vector3 eye = new Vector3(sample.X, sample.Y, sample.Z)
                        + Vector3.up * (Fix.ToFloat(client.Defs.Tuning.EyeHeight) - (crouched ? 0.3f : 0f));
                    Vector3 back = turn * Vector3.back;
                    float distance = thirdPersonDistance;
                    float room = distance + 0.3f;
                    if (Aim.Cast(client.World, new(eye.x, eye.y + 0.3f, eye.z), new(back.x, back.y, back.z), room, out _, out _, out float hit))
                        room = hit;
                    room = PlatformWall(eye + Vector3.up * 0.3f, back, room, AimStops.Solid);
                    // The camera stays 0.3 m in front of a wall, and never nearer than 0.4 m.
                    if (room < distance + 0.3f) distance = Mathf.Max(0.4f, room - 0.3f);
                    transform.SetPositionAndRotation(SceneOrigin.OfBlocks(eye + Vector3.up * 0.3f + back * distance), turn);
                }
                return;
            }

            Vector3 feet;
            if (client.PassengerNow(out MotionState seat)) feet = SceneOrigin.Of(seat);
            else feet = Vector3.Lerp(SceneOrigin.Of(game.Before.Motion), SceneOrigin.Of(client.State.Motion), game.Blend);

            // A correction from the server is eased over rather than jumped, when it is small.
            if (client.Corrections != correctionsSeen)
            {
                correctionsSeen = client.Corrections;
                Vector3 gap = lastShown - feet;
                // A gap of 2 blocks or more is jumped, not eased.
                ease = gap.sqrMagnitude < 4f ? gap : Vector3.zero;
            }
            // A step up on shaped ground is eased too.
            float rise = feet.y - lastFeet.y;
            lastFeet = feet;
            // A step up on shaped ground is eased only from ground to ground, off platforms, and
            // only up to one step.
            if (rise > 0.01f && client.State.Motion.Grounded && game.Before.Motion.Grounded && client.World.AnyShaped
                && client.State.Motion.OnPlatform == 0 && game.Before.Motion.OnPlatform == 0
                && rise <= Fix.ToFloat(Motion.StepHeight(client.Defs.Tuning, client.World)) + 0.05f)
                ease.y -= rise;
            // The easing halves about every 58 ms.
            ease *= Mathf.Exp(-12f * dt);
            feet += ease;
            lastShown = feet;
            Feet = feet;

            Vector3 eyeAt = feet + Vector3.up * Fix.ToFloat(client.Defs.Tuning.EyeHeight);
            // Riding, the first-person eye follows part of the drawn seat's motion.
            float mountRise = 0f;
            RideState ride = client.State.Ride;
            if (ride.Riding && Settings.MountView && animals != null)
            {
                FigureBody body = animals.BodyOf(ride.Mount);
                if (body != null && body.SeatDrawn(ride.Seat, out Vector3 seatAt, out Vector3 restAt, out _))
                    mountRise = (seatAt.y - restAt.y) * MountViewShare;
            }
            // With MountViewSeconds at 0.015 the eye rise follows the seat almost at once.
            MountRise += (mountRise - MountRise) * (1f - Mathf.Exp(-dt / MountViewSeconds));

            Quaternion facing = Quaternion.Euler(-pitch, yaw, 0f);
            Vector3 cameraAt = viewpoint == Viewpoint.First ? eyeAt + Vector3.up * MountRise : eyeAt;
            Quaternion turned = facing;
            if (viewpoint != Viewpoint.First)
            {
                // Pulled in when a wall or platform is closer than the set distance.
                Vector3 away = viewpoint == Viewpoint.Behind ? facing * Vector3.back : facing * Vector3.forward;
                float distance = thirdPersonDistance + MountRoom(client);
                // The wall cast works in world blocks, so the eye is taken out of scene space
                // first.
                Vector3 inWorld = SceneOrigin.ToWorld(eyeAt);
                System.Numerics.Vector3 from = new(inWorld.x, inWorld.y + 0.3f, inWorld.z);
                float room = distance + 0.3f;
                if (Aim.Cast(client.World, from, new(away.x, away.y, away.z), room, out _, out _, out float hit))
                    room = hit;
                room = PlatformWall(new Vector3(from.X, from.Y, from.Z), away, room, AimStops.Solid);
                if (room < distance + 0.3f) distance = Mathf.Max(0.4f, room - 0.3f);
                cameraAt = eyeAt + Vector3.up * 0.3f + away * distance;
                if (viewpoint == Viewpoint.Front)
                    turned = Quaternion.LookRotation(eyeAt + Vector3.up * 0.3f - cameraAt, Vector3.up);
            }
            // The hurt tilt rolls the view about its own forward axis.
            transform.SetPositionAndRotation(cameraAt, turned * Quaternion.Euler(0f, 0f, Tilt));
        }

        /// <summary>One waiting move: of the inventory, or of the open storage window.</summary>
        private struct SlotMove
        {
            public bool InChest;
            public InvAction Inv;
            public ChestMove Chest;
        }
    }
}
