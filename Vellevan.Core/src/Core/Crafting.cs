/*
 * Recipe and drop definitions, plus static helpers that check a recipe against what a player
 * holds: the hotbar and one worn item. Have counts one item across both, and the other helpers
 * build on it. Short lists what is missing, Times says how many jobs can be paid for, and
 * TakeNeeds removes the materials. TakeNeeds passes each change through Hotbar.With, keeps the
 * result, and clears the worn slot when the hotbar runs short. Keeps must be present but are never
 * consumed, and Pays are read through a counter callback rather than from the hotbar.
 */
using System;
using System.Collections.Generic;

namespace Vellevan.Core
{
    public sealed class RecipeDef
    {
        public const int MostNeeds = 6, MostKeeps = 4, MostTakesMs = 600000,
            MostAtOnce = 10, MostOfOne = 999;

        public int Id;
        public string Name = "";
        public int Count = 1;
        public byte Gives;
        public ushort At;
        public string Look = "";
        public int Title = -1;
        public RecipePart[] Needs = Array.Empty<RecipePart>();
        public byte[] Keeps = Array.Empty<byte>();
        public Cost[] Pays = Array.Empty<Cost>();
        public int TakesMs;
        public bool Known = true;
        public bool Alone;
        public string[] Pattern = Array.Empty<string>();
        public readonly Dictionary<char, byte[]> Keys = new Dictionary<char, byte[]>();
        public bool Mirror = true;
        public byte Repairs;
        public int Mends;

        public bool Patterned => Pattern.Length > 0;

        /// The look the recipe's answer is shown wearing: its own, else that
        /// of what it yields.
        public string ShownLook(Definitions defs)
        {
            // A recipe's own look wins; when the yielded item is missing or is a block, the empty
            // string comes back instead of that item's look.
            if (Look.Length > 0) return Look;
            var yielded = defs.Item(Gives);
            return yielded != null && yielded.Kind != ItemKind.Block ? yielded.ShownLook : "";
        }

        /// <summary>
        /// A zero or negative time gives 0 ticks without calling the conversion.
        /// </summary>
        public int Ticks(int tickRate) =>
            TakesMs > 0 ? ItemDef.Ticks(TakesMs, tickRate) : 0;
    }

    public sealed class DropDef
    {
        public const int MostDrops = 4;

        public byte Item;
        public int Least = 1;
        public int Most = 1;
        public double Chance = 1.0;
    }

    public static class Crafting
    {
        public static int Have(Hotbar h, byte worn, byte item, Definitions defs)
        {
            // Item 0 is never counted.
            if (item == 0) return 0;
            bool stacks = Inventory.Stacks(defs.Item(item)); int n = 0;
            // Stacking items add each slot's count, others add one per matching slot, and a
            // matching worn item adds one. Example: stackable slots of 5 and 3 plus the same item
            // worn gives 9.
            if (h != null) for (int i = 0; i < h.Size; i++) if (h.Item(i) == item)
                n += stacks ? h.Count(i) : 1;
            return n + (worn == item ? 1 : 0);
        }

        /// items: what the recipe needs that is not had (short by how many);
        /// owed: what would need paying per job that is not had.
        public static void Short(RecipeDef r, Hotbar h, byte worn,
                                 Func<int, int> counter, Definitions defs,
                                 List<RecipePart> items, List<Cost> owed)
        {
            items.Clear(); owed.Clear();
            foreach (var need in r.Needs) {
                int have = Have(h, worn, need.Item, defs);
                if (have < need.Count) items.Add(new RecipePart { Item = need.Item, Count = need.Count - have });
            }
            // A keep only has to be present once and is listed with count 1, unless it already
            // appears as a need.
            foreach (byte k in r.Keeps)
                if (Have(h, worn, k, defs) < 1 && !items.Exists(x => x.Item == k))
                    items.Add(new RecipePart { Item = k, Count = 1 });
            foreach (var p in r.Pays) {
                // The counter callback gives the current amount of that counter; any shortfall
                // goes to owed, not items.
                int had = counter(p.Counter);
                if (had < p.Amount) owed.Add(new Cost { Counter = p.Counter, Amount = p.Amount - had });
            }
        }

        /// = how many jobs at once (capped at <paramref name="most"/>).
        public static int Times(RecipeDef r, Hotbar h, byte worn,
                                Func<int, int> counter, Definitions defs, int most)
        {
            int times = most;
            foreach (var need in r.Needs)
                times = Math.Min(times, need.Count <= 0 ? most : Have(h, worn, need.Item, defs) / need.Count);
            // A single missing keep stops every job.
            foreach (byte k in r.Keeps) if (Have(h, worn, k, defs) < 1) times = 0;
            foreach (var p in r.Pays)
                times = Math.Min(times, p.Amount <= 0 ? most : counter(p.Counter) / p.Amount);
            // Keeps the result from going below 0, such as when a counter is negative.
            return Math.Max(0, times);
        }

        /// Takes <paramref name="times"/> jobs of the needs (never the keeps).
        public static Hotbar TakeNeeds(RecipeDef r, Hotbar h, ref byte worn, Definitions defs, int times = 1)
        {
            foreach (var need in r.Needs) {
                bool stacks = Inventory.Stacks(defs.Item(need.Item));
                int owed = need.Count * times;
                // Slots are drained from the last one back to the first until the owed amount is
                // covered.
                for (int i = h.Size - 1; i >= 0 && owed > 0; i--)
                    if (h.Item(i) == need.Item) {
                        // A non-stacking item takes a whole slot as one; a stackable slot with
                        // count 0 gives take 0 and is skipped.
                        int take = stacks ? Math.Min(owed, h.Count(i)) : 1;
                        if (!stacks || take > 0) {
                            int left = stacks ? h.Count(i) - take : 0;
                            // A slot that is emptied is set to item 0.
                            h = h.With(i, left > 0 ? need.Item : (byte)0, left); owed -= take;
                        }
                    }
                // When the hotbar could not cover the need, a matching worn item is used up. Have
                // counts the worn item as one, so it is cleared whatever the remaining shortfall.
                if (owed > 0 && worn == need.Item) worn = 0;
            }
            return h;
        }
    }
}
