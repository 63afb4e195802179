/*
 * Runs a player's crafting, item drops, worn equipment and animal feeding inside a match room. A
 * craft is checked with Ready, started with Begin (which takes the needs for one piece and sets a
 * finish tick), and finished by Making on each tick; that finish may start the next queued piece.
 * StopMaking hands back what Begin recorded. Ready shares the shortItems and shortCounters lists,
 * and SendCraftAnswer and WriteDigs share one writer buffer. Drops use one random source per room,
 * seeded from the room's Id, and leftovers that no one can take are laid on the ground by Lay.
 */
using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;
using LiteNetLib;

namespace Vellevan.Server
{
	public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch, IEquipMatch, IHoldingMatch, IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
	{
		// --- what running a recipe costs, step by step ---

		static RecipePart[] Taken(CraftGrid before, CraftGrid after)
		{
			// Sums what each item lost between two grids, one entry per item. For example, slot 0
			// holds item 5 with 3 before and item 5 with 1 after, and slot 2 holds item 5 with 2
			// before and item 7 after: slot 0 spends 2 and slot 2 spends 2, so the result is a
			// single entry for item 5 with 4.
			List<RecipePart> taken = new List<RecipePart>();
			for (int i = 0; i < before.Size; i++)
			{
				// When the item in a slot changed, the whole earlier count counts as spent.
				int spent = before.Count(i) -
				            (after.Item(i) == before.Item(i) ? after.Count(i) : 0);
				// Empty slots, and slots that kept or gained items, add nothing.
				if (before.Item(i) == 0 || spent <= 0) continue;
				int at = taken.FindIndex(t => t.Item == before.Item(i));
				if (at >= 0) taken[at] = new RecipePart { Item = before.Item(i), Count = taken[at].Count + spent };
				else taken.Add(new RecipePart { Item = before.Item(i), Count = spent });
			}
			return taken.ToArray();
		}

		/// <summary>Whether a recipe can be made now; if not, the answer says why.</summary>
		bool Ready(Session s, RecipeDef r, ref CraftAnswer answer)
		{
			// Crafting.Short fills the shared shortItems and shortCounters lists, which become the
			// reply below.
			Crafting.Short(r, s.State.Hotbar, s.State.Worn, c => s.Counters[c], Defs, shortItems, shortCounters);
			// A repair recipe also needs a copy of the item that has some use on it, and MostWorn
			// gives -1 when there is none.
			if (r.Repairs != 0 && MostWorn(s, r.Repairs) < 0)
				shortItems.Add(new RecipePart { Item = r.Repairs, Count = 1 });
			if (shortItems.Count > 0 || shortCounters.Count > 0)
			{
				answer.Result = CraftResult.Missing;
				answer.Short = shortItems.ToArray();
				answer.Owed = shortCounters.ToArray();
				return false;
			}
			// This tries the craft for one piece only and throws the outputs away, so the session
			// is not changed.
			if (!Fits(s, r, 1, out _, out _))
			{
				// A worn result that is no better than what is on is reported as WearBetter rather
				// than as a full hotbar.
				answer.Result = Wears(Defs.Item(r.Gives)) ? CraftResult.WearBetter : CraftResult.Full;
				return false;
			}
			return true;
		}

		/// <summary>Whether what the recipe gives has somewhere to go once its needs are taken.</summary>
		bool Fits(Session s, RecipeDef r, int times, out Hotbar after, out byte wornAfter)
		{
			// Fits works on a copy of Worn and never writes to the session; Make and Begin apply
			// its out values.
			byte worn = s.State.Worn;
			after = Crafting.TakeNeeds(r, s.State.Hotbar ?? Hotbar.Empty, ref worn, Defs, times);
			wornAfter = worn;
			// Mending adds no new item, so a repair always fits.
			if (r.Repairs != 0) return true;
			ItemDef gives = Defs.Item(r.Gives);
			if (gives == null || r.Count <= 0) return true;
			if (gives.Kind == ItemKind.Armour)
				return worn == 0 || gives.Protection > (Defs.Item(worn)?.Protection ?? 0d);
			if (gives.Kind == ItemKind.Shield) return BetterShield(s, gives);
			// For other items it tries adding Count times the number of crafts to the hotbar left
			// after the needs are taken.
			return Given(after, gives, r.Count * times).left == 0;
		}

		/// <summary>The hotbar with the items added, and how many did not fit.</summary>
		(Hotbar hotbar, int left) Given(Hotbar h, ItemDef def, int count)
		{
			// A stackable item goes in with one Add of the whole count.
			if (Inventory.Stacks(def))
			{
				Hotbar added = Inventory.Add(h, def.Id, count, Defs, false, out int over);
				return (added, over);
			}
			int left = count;
			// Other items go in one piece at a time, counted ammo as a full def.Count each. For
			// example, with 3 pieces and room for 2, the third Add overflows, the loop stops, and
			// left is 1.
			for (; left > 0; left--)
			{
				Hotbar next = Inventory.Add(h, def.Id, def.Kind == ItemKind.Ammo && def.Counted ? def.Count : 1, Defs, false, out int over);
				if (over > 0) break;
				h = next;
			}
			return (h, left);
		}

		/// <summary>Gives a player what was made; returns how many they could not take.</summary>
		int GiveMade(Session s, byte item, int count)
		{
			// The result counts pieces, not ammo rounds. A caller lays whatever is returned on the
			// ground.
			ItemDef def = Defs.Item(item);
			if (def == null || count <= 0) return 0;
			// A worn item is put on only when Better allows it, and then just one is used.
			if (Wears(def))
			{
				if (!Better(s, def)) return count;
				PutOn(s, def);
				return count - 1;
			}
			// A player with no hotbar takes nothing.
			if (s.State.Hotbar == null) return count;
			(Hotbar after, int left) = Given(s.State.Hotbar, def, count);
			s.State.Hotbar = after;
			return left;
		}

		/// <summary>
		/// Applies the needs for every piece at once, pays each counter times over, and then gives.
		/// The bool from Fits is ignored; only its outputs are used.
		/// </summary>
		void Make(Session s, RecipeDef r, int times)
		{
			Fits(s, r, times, out Hotbar after, out byte wornAfter);
			if (s.State.Hotbar != null) s.State.Hotbar = after;
			s.State.Worn = wornAfter;
			foreach (Cost cost in r.Pays)
				AddCount(s, cost.Counter, -cost.Amount * times);
			Give(s, r, times);
		}

		/// <summary>The hotbar slot holding the most used of an item, or -1.</summary>
		int MostWorn(Session s, byte item)
		{
			Hotbar h = s.State.Hotbar;
			if (h == null) return -1;
			int most = -1;
			int used = 0;
			for (int i = 0; i < h.Size; i++)
			{
				if (h.Item(i) != item) continue;
				// The comparison is strictly greater and starts from 0, so a copy with no use is
				// never picked, and in a tie the first slot wins.
				if ((h.State(i)?.Used ?? 0) > used)
				{
					used = h.State(i).Used;
					most = i;
				}
			}
			return most;
		}

		void Mend(Session s, RecipeDef r)
		{
			int at = MostWorn(s, r.Repairs);
			if (at < 0) return;
			Hotbar h = s.State.Hotbar;
			ItemDef def = Defs.Item(r.Repairs);
			ItemState state = h.State(at);
			// Used drops by Mends but not below 0. For example, Used 7 with Mends 5 becomes 2. A
			// Mends of 0 or less sets Used to 0.
			int used = r.Mends > 0 ? Math.Max(0, (state != null ? state.Used : 0) - r.Mends) : 0;
			s.State.Hotbar = h.WithState(at, ItemState.WithUsed(state, def, used));
			Say($"{s.Name} mended {def.Name}: {ItemState.Left(s.State.Hotbar.State(at), def)} uses left");
		}

		void Give(Session s, RecipeDef r, int times)
		{
			if (r.Repairs != 0)
			{
				Mend(s, r);
				return;
			}
			if (r.Gives == 0 || r.Count <= 0) return;
			// A worn item is given once whatever times is.
			int count = Wears(Defs.Item(r.Gives)) ? 1 : r.Count * times;
			int left = GiveMade(s, r.Gives, count);
			if (left > 0)
				Lay(r.Gives, left, s.State.Motion.X, s.State.Motion.Y + 32768L, s.State.Motion.Z);
		}

		/// <summary>Takes what one piece needs and starts making it; the rest follow one by one.</summary>
		void Begin(Session s, RecipeDef r, int count)
		{
			// Only the first piece's needs and counter costs are taken now; Making starts each
			// later piece through Ready and Begin.
			Fits(s, r, 1, out Hotbar after, out byte wornAfter);
			if (s.State.Hotbar != null) s.State.Hotbar = after;
			s.State.Worn = wornAfter;
			foreach (Cost cost in r.Pays)
				AddCount(s, cost.Counter, -cost.Amount);
			// Clones of the recipe's Needs and Pays are what StopMaking hands back.
			s.MakingTook = (RecipePart[])r.Needs.Clone();
			s.MakingPaid = (Cost[])r.Pays.Clone();
			s.Making = r.Id;
			s.MakingEnds = Tick + (uint)r.Ticks(TickRate);
			// A count of 3 leaves 2 queued, and a count of 0 or 1 leaves none.
			s.MakingLeft = Math.Max(0, count - 1);
			s.OwnDirty = true;
		}

		/// <summary>Stops what is being made and gives back what it took.</summary>
		void StopMaking(Session s, bool tell)
		{
			// Items are given back through GiveMade, so a worn item may be put on again, and
			// anything that does not fit is laid at the player's feet.
			if (s.Making < 0) return;
			int recipe = s.Making;
			if (s.MakingTook != null)
				foreach (RecipePart part in s.MakingTook)
				{
					int left = GiveMade(s, part.Item, part.Count);
					if (left > 0)
						Lay(part.Item, left, s.State.Motion.X, s.State.Motion.Y + 32768L, s.State.Motion.Z);
				}
			if (s.MakingPaid != null)
				foreach (Cost cost in s.MakingPaid)
					AddCount(s, cost.Counter, cost.Amount);
			s.MakingTook = null;
			s.MakingPaid = null;
			// The recipe is kept in a local first because the message below needs it after Making
			// is reset. Clearing MakingLeft drops any queued pieces.
			s.Making = -1;
			s.MakingLeft = 0;
			s.OwnDirty = true;
			Say(s.Name + " stopped making " + Defs.Recipes[recipe].Name);
			if (tell)
			{
				CraftAnswer answer = new CraftAnswer { Recipe = recipe, Result = CraftResult.Stopped, Reason = -1 };
				SendCraftAnswer(s, in answer);
			}
		}

		/// <summary>What the mod says of a craft; -2 if it failed to answer.</summary>
		int AskRules(Session s, RecipeDef r)
		{
			// -2 tells a mod that threw apart from any answer the mod gave.
			try
			{
				return Mod.CraftAsked(this, s, r);
			}
			catch (Exception e)
			{
				log.Warn("[" + Id + "] " + Info.Id + ": craft try failed: " + e.Message);
				return -2;
			}
		}

		/// <summary>Once a tick: closes crafting that can no longer go on and finishes what is done.</summary>
		void Making()
		{
			if (Defs.Recipes.Count == 0) return;
			// It loops over a snapshot because CloseCraft, TakeResult and Dispatch may change
			// sessions, and each session is checked again before use.
			foreach (Session s in sessions.ToArray())
			{
				if (!sessions.Contains(s)) continue;
				if (s.Craft >= 0 && (Phase != MatchPhase.Playing || s.State.Out || !StationHere(s)))
					CloseCraft(s);
				// The wait is one choice period in ticks, at least 1. For example, a TickRate of
				// 20 with 4 ChoicesASecond waits 5 ticks after CraftChoseAt.
				if (s.TakeWaiting != 0 && s.Craft >= 0 &&
				    Tick - s.CraftChoseAt >= (uint)Math.Max(1d, Math.Round(TickRate / ChoicesASecond)))
					TakeResult(s, s.TakeWaiting == 2);
				if (!sessions.Contains(s)) continue;
				if (s.Making >= 0 && (Phase != MatchPhase.Playing || s.State.Out))
					StopMaking(s, true);
				if (s.Making < 0 || Tick < s.MakingEnds) continue;

				RecipeDef r = Defs.Recipes[s.Making];
				// The queue is read before the session is reset, so Give runs with no craft marked
				// as in progress.
				int more = s.MakingLeft;
				s.MakingTook = null;
				s.MakingPaid = null;
				s.Making = -1;
				s.MakingLeft = 0;
				s.OwnDirty = true;
				Give(s, r, 1);
				Say(s.Name + " made " + r.Name + " x1");
				CraftAnswer made = new CraftAnswer { Recipe = r.Id, Result = CraftResult.Made, Made = 1, Reason = -1 };
				SendCraftAnswer(s, in made);
				Raise("craft", () => Mod.Crafted(this, s, r, 1));
				if (more > 0)
				{
					CraftAnswer next = new CraftAnswer { Recipe = r.Id, Reason = -1 };
					// Each queued piece must pass Ready again; if it fails, the reason is sent and
					// the queue ends.
					if (Ready(s, r, ref next)) Begin(s, r, more);
					else SendCraftAnswer(s, in next);
				}
				Dispatch();
			}
		}

		void SendCraftAnswer(Session s, in CraftAnswer answer)
		{
			// Listeners hear every answer, but it goes on the wire only to a welcomed session that
			// has a peer.
			CraftAnswered?.Invoke(s, answer);
			if (!s.Welcomed || s.Peer == null) return;
			writer.Reset();
			writer.Byte((byte)Msg.Event);
			writer.Byte((byte)EventKind.Craft);
			Codec.WriteCraftAnswer(writer, in answer);
			s.Peer.Send(writer.Buffer, 0, writer.Length, 0, DeliveryMethod.ReliableOrdered);
		}

		void OwnCraft(Session s, OwnView o)
		{
			if (Defs.Recipes.Count == 0) return;
			o.Craft = s.Craft;
			o.CraftSerial = s.CraftSerial;
			// Knows is cloned so the view does not share the room's array.
			o.Knows = (bool[])KnownBy(s).Clone();
			o.Making = s.Making;
			o.MakingEnds = s.MakingEnds;
			o.MakingLeft = s.MakingLeft;
		}

		// --- drops ---

		System.Random DropChance => dropChance ?? (dropChance = new System.Random(SeedOf(Id)));

		/// <summary>
		/// This is 32-bit FNV-1a over the characters, masked to a non-negative seed, so rooms with
		/// the same Id get the same run of drops.
		/// </summary>
		static int SeedOf(string text)
		{
			uint hash = 2166136261u;
			foreach (char c in text ?? "")
			{
				hash ^= c;
				hash *= 16777619u;
			}
			return (int)hash & int.MaxValue;
		}

		/// <summary>How many of a drop come out this time.</summary>
		int Roll(DropDef d)
		{
			// A Chance of 1 or more always drops. For example, Least 1 and Most 3 add Next(3), a
			// value from 0 to 2, so the roll gives 1 to 3.
			if (d.Chance < 1d && DropChance.NextDouble() >= d.Chance) return 0;
			if (d.Most <= d.Least) return d.Least;
			return d.Least + DropChance.Next(d.Most - d.Least + 1);
		}

		/// <summary>
		/// When gives is false nothing drops. What a player cannot take is laid at the middle of
		/// the cell.
		/// </summary>
		void BlockDrops(Session s, ushort block, Cell at, bool gives)
		{
			BlockDef def = Defs.Block(block);
			if (def.Drops.Count == 0 || !gives) return;
			foreach (DropDef drop in def.Drops)
			{
				int count = Roll(drop);
				if (count <= 0) continue;
				int left = GiveMade(s, drop.Item, count);
				if (count > left)
					Say($"{s.Name} got {Defs.Item(drop.Item)?.Name} x{count - left}");
				if (left > 0)
					Lay(drop.Item, left, Fix.MiddleOf(at.X), Fix.MiddleOf(at.Y), Fix.MiddleOf(at.Z));
			}
		}

		void AnimalDrops(Animal a)
		{
			// Animal drops skip the player and go straight to the ground, and none fall once the
			// match is over.
			if (a.Def.ItemDrops.Count == 0 || Phase == MatchPhase.Over) return;
			foreach (DropDef drop in a.Def.ItemDrops)
			{
				int count = Roll(drop);
				if (count > 0)
					Lay(drop.Item, count, a.Motion.X, a.Motion.Y + 32768L, a.Motion.Z);
			}
		}

		/// <summary>Puts items on the ground below a point, for a while.</summary>
		void Lay(byte item, int count, long x, long y, long z)
		{
			ItemDef def = Defs.Item(item);
			// Nothing is laid if Ground finds no floor below the point.
			if (def == null || count <= 0 || !Ground(x, y, z, out long floor)) return;
			bool stacks = Inventory.Stacks(def);
			// A stackable item is one thing carrying the whole count. Other items are laid as one
			// thing per piece, up to 16, so a count of 20 lays 16.
			int pieces = stacks ? 1 : Math.Min(count, 16);
			for (int i = 0; i < pieces; i++)
			{
				// At the limit, the first thing that will expire and is not carried is removed to
				// make room; if there is none, laying stops.
				if (Lying() >= MostThingsLying)
				{
					Thing lying = things.Find(t => t.GoesAt != 0u && !t.State.Carried);
					if (lying == null) return;
					Remove(lying);
				}
				Thing laid = NewThing(-1, item, stacks ? count : def.Kind == ItemKind.Ammo && def.Counted ? def.Count : 1, x, floor, z);
				laid.TakeableAt = Tick;
				laid.GoesAt = Tick + (uint)Math.Round(DroppedLasts * TickRate);
			}
			Say($"{def.Name} x{count} lies at {Fix.Cell(x)}, {Fix.Cell(floor)}, {Fix.Cell(z)}");
		}

		/// <summary>Who else a player sees digging, and how far along they are.</summary>
		void WriteDigs(Session s)
		{
			// digs is a shared list that is cleared on each call, and the result is written into
			// the shared writer.
			digs.Clear();
			foreach (Session other in sessions)
			{
				// It skips the viewer, players who are out, players who are not digging and
				// players the viewer cannot see.
				if (other == s || other.State.Out || other.State.MineTicks <= 0 || !Sees(s, other)) continue;
				PlayerState state = other.State;
				ushort block = World.Get(state.MineCell);
				if (block == 0) continue;
				int ticks = Tools.BreakTicks(ref state, Defs, state.Held, block, TickRate);
				// Progress is sent in sixteenths of the ticks needed to break the block with the
				// digger's held tool.
				digs.Add(new DigNews { Id = other.Id, Cell = state.MineCell, Sixteenths = DigCodec.SixteenthsOf(state.MineTicks, ticks) });
			}
			DigCodec.Write(writer, digs);
		}

		// --- equipment ---

		/// <summary>Whether the mod lets an item go on or come off; always while set by hand or restoring.</summary>
		bool WearAllowed(Session s, ItemDef item, int box, bool on)
		{
			// A mod that throws counts as a refusal.
			if (ByHand || restoring || item == null) return true;
			SlotDef slot = Equipment.SlotOf(Defs, box, out _);
			try
			{
				return Mod.WearAsked(this, s, item, slot?.Name ?? "", on);
			}
			catch (Exception e)
			{
				log.Warn("[" + Id + "] " + Info.Id + ": " + (on ? "wear" : "unwear") + " failed: " + e.Message);
				return false;
			}
		}

		/// <summary>
		/// Every move checks the mod for the item coming off and the item going on before anything
		/// changes.
		/// </summary>
		void EquipInput(Session s, EquipMove m)
		{
			if (s.State.Out || s.State.Hotbar == null || Phase == MatchPhase.Over) return;
			int boxes = Equipment.Boxes(Defs);
			Hotbar h = s.State.Hotbar;
			switch (m.Move)
			{
				case EquipMoveKind.Click:
				{
					int box = m.At;
					if (box >= boxes) return;
					byte worn = Equipment.ItemIn(ref s.State, Defs, box);
					ItemState wornState = Equipment.StateIn(ref s.State, Defs, box);
					byte held = h.CursorItem;
					if (held == 0)
					{
						if (worn == 0 || !WearAllowed(s, Defs.Item(worn), box, false)) return;
						Equipment.Put(ref s.State, Defs, box, 0, null);
						s.State.Hotbar = h.WithCursor(worn, 1, wornState);
						return;
					}
					ItemDef def = Defs.Item(held);
					if (!Equipment.Fits(Defs, def, Equipment.SlotOf(Defs, box, out _))) return;
					if (worn != 0 && !WearAllowed(s, Defs.Item(worn), box, false)) return;
					if (!WearAllowed(s, def, box, true)) return;
					// Only one piece of the cursor stack is put on. The item state goes with it
					// only when it was the last piece.
					int left = h.CursorCount - 1;
					Equipment.Put(ref s.State, Defs, box, held, left > 0 ? null : h.CursorState);
					if (left > 0)
					{
						h = h.WithCursor(held, left);
						// When pieces remain on the cursor, the item taken off goes to the hotbar
						// through Back; otherwise it swaps onto the cursor.
						if (worn != 0) h = Back(s, h, worn, wornState);
					}
					else
						h = worn != 0 ? h.WithCursor(worn, 1, wornState) : h.WithCursor(0, 0);
					s.State.Hotbar = h;
					return;
				}

				case EquipMoveKind.Shift:
				{
					int box = m.At;
					if (box >= boxes) return;
					byte worn = Equipment.ItemIn(ref s.State, Defs, box);
					if (worn == 0) return;
					ItemState state = Equipment.StateIn(ref s.State, Defs, box);
					// The hotbar add is tried before the mod is asked, and nothing changes unless
					// both succeed.
					Hotbar after = Inventory.Add(h, worn, 1, state, Defs, false, out int over);
					if (over > 0 || !WearAllowed(s, Defs.Item(worn), box, false)) return;
					Equipment.Put(ref s.State, Defs, box, 0, null);
					s.State.Hotbar = after;
					return;
				}

				case EquipMoveKind.Wear:
				{
					int at = m.At;
					if (at >= h.Size || h.CursorItem != 0 || !Inventory.Holds(h, at, Defs)) return;
					ItemDef def = Defs.Item(h.Item(at));
					int box = Equipment.BoxFor(ref s.State, Defs, def, null, 0);
					if (box < 0) return;
					byte worn = Equipment.ItemIn(ref s.State, Defs, box);
					ItemState wornState = Equipment.StateIn(ref s.State, Defs, box);
					if (worn != 0 && !WearAllowed(s, Defs.Item(worn), box, false)) return;
					if (!WearAllowed(s, def, box, true)) return;
					int count = h.Count(at);
					ItemState state = h.State(at);
					h = count > 1 ? h.With(at, def.Id, count - 1) : h.With(at, 0, 0);
					if (worn != 0)
						h = count > 1 ? Back(s, h, worn, wornState) : h.With(at, worn, 1, wornState);
					Equipment.Put(ref s.State, Defs, box, def.Id, count > 1 ? null : state);
					s.State.Hotbar = h;
					return;
				}

				default:
					return;
			}
		}

		/// <summary>Puts an item back in the hotbar, dropping what does not fit.</summary>
		Hotbar Back(Session s, Hotbar h, byte item, ItemState state)
		{
			// Whatever overflows is dropped for the player with its state.
			h = Inventory.Add(h, item, 1, state, Defs, false, out int over);
			if (over > 0) DropItem(s, item, over, state);
			return h;
		}

		/// <summary>
		/// Throws unless the player is a Session in this room.
		/// </summary>
		Session EquipSession(IMatchPlayer p)
		{
			Session s = p as Session;
			if (s == null || !sessions.Contains(s))
				throw new ArgumentException("that player is not in the match");
			return s;
		}

		/// <summary>
		/// It puts the item on without asking the mod, and gives false when BoxFor finds no box.
		/// </summary>
		public bool WearIn(IMatchPlayer p, ItemDef item, string slot, int n)
		{
			Session owner = EquipSession(p);
			Hotbar h = HotbarOf(owner);
			int box = Equipment.BoxFor(ref owner.State, Defs, item, slot, n);
			if (box < 0) return false;
			Equipment.Put(ref owner.State, Defs, box, item.Id, null);
			return true;
		}

		public void Unwear(IMatchPlayer p, string slot, int n)
		{
			Session owner = EquipSession(p);
			SlotDef named = Equipment.Named(Defs, slot) ??
			                throw new ArgumentException("the level has no slot \"" + slot + "\"");
			// n counts from 1, and 0 clears every box of the slot. An n out of range clears
			// nothing.
			for (int i = 1; i <= named.Count; i++)
				if (n == 0 || n == i)
					Equipment.Put(ref owner.State, Defs, named.First + i - 1, 0, null);
		}

		public ItemDef WornIn(IMatchPlayer p, string slot, int n)
		{
			Session owner = EquipSession(p);
			SlotDef named = Equipment.Named(Defs, slot) ??
			                throw new ArgumentException("the level has no slot \"" + slot + "\"");
			// n counts from 1; out of range it gives null, not an error.
			if (n < 1 || n > named.Count) return null;
			return Defs.Item(Equipment.ItemIn(ref owner.State, Defs, named.First + n - 1));
		}

		public List<(string slot, int n, ItemDef item)> WornAll(IMatchPlayer p)
		{
			Session owner = EquipSession(p);
			List<(string slot, int n, ItemDef item)> located = new List<(string, int, ItemDef)>();
			foreach ((int one, byte item, ItemState _) in Equipment.All(owner.State, Defs))
			{
				// SlotOf gives the index within the slot from 0, so it is reported plus 1.
				SlotDef named = Equipment.SlotOf(Defs, one, out int index);
				if (named != null && Defs.Item(item) != null)
					located.Add((named.Name, index + 1, Defs.Item(item)));
			}
			return located;
		}

		/// <summary>Takes every worn one of an item off; whether any was worn.</summary>
		bool TakeWorn(Session s, ItemDef item)
		{
			// Every box holding this item is cleared, not just the first.
			Equipped worn = s.State.Equipped;
			if (worn == null) return false;
			bool took = false;
			for (int i = 0; i < worn.Size; i++)
				if (worn.Item(i) == item.Id)
				{
					Equipment.Put(ref s.State, Defs, i, 0, null);
					took = true;
				}
			return took;
		}

		/// <summary>What a player has put on, as defs, leaving out the armour box.</summary>
		IEnumerable<ItemDef> EquippedDefs(Session s)
		{
			// It yields lazily, so it reads the boxes when iterated, not when called.
			Equipped worn = s.State.Equipped;
			if (worn == null) yield break;
			int armour = Equipment.ArmourBox(Defs);
			for (int i = 0; i < worn.Size; i++)
			{
				if (i == armour) continue;
				ItemDef item = Defs.Item(worn.Item(i));
				if (item != null) yield return item;
			}
		}

		static bool CountsWorn(ItemDef def) =>
			def.When == ItemWhen.Worn || def.When == ItemWhen.Carried;

		/// <summary>What each thing the level gave a player says happens to it the moment they leave.</summary>
		void EquippedOnOut(Session s, Action<byte, int, ItemState> drop)
		{
			// The drop callback gets each dropped item with its state, and then the box is
			// cleared.
			Equipped worn = s.State.Equipped;
			if (worn == null) return;
			for (int i = 0; i < worn.Size; i++)
			{
				ItemDef def = Defs.Item(worn.Item(i));
				if (def == null) continue;
				switch (RuleFor(def))
				{
					case ItemOnOut.Keep: continue;

					case ItemOnOut.Lose:
						Equipment.Put(ref s.State, Defs, i, 0, null);
						continue;

					case ItemOnOut.Drop:
						drop(def.Id, 1, worn.State(i));
						Equipment.Put(ref s.State, Defs, i, 0, null);
						continue;

					case ItemOnOut.Lower:
						// What it becomes where the level allows it there; nothing if not.
						ItemDef low = Defs.Item(def.LowerTo);
						// The state is not carried over to the lowered item.
						Equipment.Put(ref s.State, Defs, i,
							low != null && Equipment.Fits(Defs, low, Equipment.SlotOf(Defs, i, out _)) ? low.Id : (byte)0, null);
						continue;

					default:
						continue;
				}
			}
		}

		/// <summary>What is worn, to the save: named, with what it was.</summary>
		void EquippedToSave(Session s, SavePlayer p)
		{
			Equipped worn = s.State.Equipped;
			if (worn == null) return;
			int armour = Equipment.ArmourBox(Defs);
			for (int i = 0; i < worn.Size; i++)
			{
				ItemDef def = Defs.Item(worn.Item(i));
				SlotDef named = Equipment.SlotOf(Defs, i, out int index);
				if (def == null || named == null || i == armour) continue;
				// The EquippedOwn key is the entry's index in Equipped before the add, which
				// EquippedFromSave reads back as i.
				if (worn.State(i) != null) p.EquippedOwn[p.Equipped.Count] = SaveItem(worn.State(i), def);
				p.Equipped.Add((named.Name, index + 1, def.Name));
			}
		}

		/// <summary>What was worn, back where the level puts it.</summary>
		void EquippedFromSave(Session s, SavePlayer p)
		{
			for (int i = 0; i < p.Equipped.Count; i++)
			{
				(string slot, int n, string item) = p.Equipped[i];
				ItemDef def = Defs.Item(item);
				SlotDef named = Equipment.Named(Defs, slot);
				// Entries with an unknown item or slot, an n out of range, or an item that does
				// not fit the slot are skipped.
				if (def == null || named == null || n < 1 || n > named.Count) continue;
				if (!Equipment.Fits(Defs, def, named)) continue;
				Equipment.Put(ref s.State, Defs, named.First + n - 1, def.Id,
					p.EquippedOwn.TryGetValue(i, out SavedItem them) ? LoadItem(them, def) : null);
			}
		}

		/// <summary>Feeds an animal what the player holds, if it eats it.</summary>
		bool Feed(Session s, Animal a)
		{
			// It gives true whenever the animal eats the item, even if the mod refuses; a refusal
			// takes nothing from the hotbar.
			ItemDef food = Held(s);
			FoodRule rule = food == null ? null : a.Def.Food(food.Id);
			if (rule == null) return false;
			FeedAnswer answer = AskFeed(s, a, food);
			if (answer != null && answer.Refused) return true;
			Hotbar h = HotbarOf(s);
			int was = s.State.Held;
			// Counted food with more than one loses one piece; otherwise the held slot is emptied.
			s.State.Hotbar = food.Counted && h.Count(was) > 1
				? h.With(was, food.Id, h.Count(was) - 1)
				: h.With(was, 0, 0);
			Say($"{s.Name} fed {food.Name} to animal {a.Id}");
			Fed(a, rule, answer);
			return true;
		}

		/// <summary>Feeds an animal an item as its kind's rules say, for the mod.</summary>
		public void FeedByRules(Animal a, int item)
		{
			// It throws when the kind does not eat the item, and names the item only for ids 1 to
			// 255.
			CheckAnimal(a);
			FoodRule rule = a.Def.Food(item);
			if (rule == null) throw new ArgumentException("a " + a.Def.Name + " does not eat " +
				((item > 0 && item < 256 ? Defs.Item((byte)item)?.Name : null) ?? "that") + ": what it eats is its kind's eats = { ... }");
			Fed(a, rule, null);
		}
	}
}
