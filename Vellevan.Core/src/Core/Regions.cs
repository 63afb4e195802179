/*
 * Lays the world out into lands and works out how much of each land covers a point. Regions keeps
 * the lands in order, with region 0 as the whole world. LandWeights starts from the map's weights
 * (or all world), then layers each shaped land placed before the first formula land on top, later
 * lands covering earlier ones. RegionMap holds one land byte per cell, builds a box-blurred copy
 * cached by edge width and land count, and turns it into weights by bilinear interpolation. Pick
 * rolls one land from the weights, Fingerprint folds the settings into a hash, and Squares and
 * FromSquares write and read the grid as a quadtree in one walk order.
 */
using System;
using System.Collections.Generic;

namespace Vellevan.Core
{
    /// A stretch of the world, with the ground it lays, its tints, and the
    /// mood, background, music and text that go with it.
    public sealed class Region
    {
        public string Name = "";
        public int Colour = -1;
        public bool Shaped;
        public int X, Z, Radius, Ragged;
        public TerrainFormula Where;      // where this land is laid
        public TerrainFormula Height;     // where it stamps height
        public List<GroundRule> Rules;    // null: not used
        public ushort Under;
        public int UnderDepth = 3;
        public ushort Deep;
        public RegionTint[] Tints = Array.Empty<RegionTint>();
        public bool OwnGrows;
        public MoodChange Air;
        public string Background;
        public string Music;
        public string Text;
        public bool Banner = true;

        public int TintOf(ushort kind)
        {
            // The first tint for the kind wins; -2 means no tint lists the kind.
            foreach (var t in Tints) if (t.Kind == kind) return t.Colour;
            return -2;
        }

        public bool Without(ushort kind)
        {
            // A tint with a negative colour marks its kind as left out of this land.
            foreach (var t in Tints) if (t.Kind == kind && t.Colour < 0) return true;
            return false;
        }

        public bool AnyWithout
        {
            get { foreach (var t in Tints) if (t.Colour < 0) return true; return false; }
        }
    }

    /// The regions of the world. Region 0 is the world; the rest are lands
    /// laid over it.
    public sealed class Regions
    {
        public const int ContentLevel = 57;
        public const int Most = 64, MostScale = 1024, MostEdge = 4096,
            MostRagged = 1024, UsualEdge = 64, UsualScale = 16;
        /// <summary>
        /// One is 1.0 in 16.16 fixed point; weights and distances here use it.
        /// </summary>
        private const long One = 65536;

        /// <summary>
        /// A land's index here is also its bit in the ulong masks. The constructor puts the world
        /// in at index 0.
        /// </summary>
        public readonly List<Region> All;
        public RegionMap Map;
        public int Edge;
        public uint Seed;
        /// <summary>
        /// Holds -1 until FirstFormula first runs; after that the value is kept.
        /// </summary>
        private int firstFormula = -1;

        public Regions()
        {
            All = new List<Region> { new Region() };
            Edge = UsualEdge;
        }

        public int Count => All.Count;
        public Region this[int i] => All[i];

        public int IndexOf(string name)
        {
            for (int i = 0; i < All.Count; i++) if (All[i].Name == name) return i;
            return -1;
        }

        /// The first land laid by formula; the lands before it are laid by
        /// the map and by their shapes.
        public int FirstFormula
        {
            get
            {
                // The result is the index of the first land with Where set, or Count when there is
                // none. Example: five lands with Where first set at index 3 gives 3.
                if (firstFormula < 0) {
                    int n = All.Count;
                    for (int i = 1; i < All.Count; i++)
                        if (All[i].Where != null) { n = i; break; }
                    firstFormula = n;
                }
                return firstFormula;
            }
        }

        /// The bits of the lands, shaped or formula-given, that the test does
        /// not hold for.
        public ulong Overlays(Func<Region, bool> says)
        {
            ulong overlays = 0;
            // Index 0 is never included, and indexes stop below Most so every bit fits in the
            // ulong.
            for (int i = 1; i < All.Count && i < Most; i++)
                if ((All[i].Shaped || All[i].Where != null) && !says(All[i]))
                    overlays |= 1UL << i;
            return overlays;
        }

        public ulong Formulas
        {
            get
            {
                ulong formulas = 0;
                for (int i = 1; i < All.Count && i < Most; i++)
                    if (All[i].Where != null) formulas |= 1UL << i;
                return formulas;
            }
        }

        public bool AnyHeight
        {
            get { foreach (var r in All) if (r.Height != null) return true; return false; }
        }

        public ulong LandsNear(int x0, int z0, int x1, int z1)
        {
            // All bits are returned when the lands overflow a ulong or any formula land exists,
            // since those cannot be narrowed by area.
            if (Count > Most || FirstFormula < Count) return ulong.MaxValue;
            // Without a map only the world bit starts set.
            ulong lands = Map != null ? Map.CellsNear(this, x0, z0, x1, z1) : 1;
            for (int i = 1; i < Count; i++) {
                var r = All[i];
                if (!r.Shaped) continue;
                // The reach covers the radius, the ragged wander, half the edge fade and a margin
                // of 2.
                long reach = r.Radius + r.Ragged + Edge / 2 + 2;
                // The centre is clamped into the box to find its closest point. Example: box x
                // 0..10 with centre x 15 gives dx 5.
                long dx = Math.Max(x0, Math.Min(x1, r.X)) - r.X, dz = Math.Max(z0, Math.Min(z1, r.Z)) - r.Z;
                if (dx * dx + dz * dz <= reach * reach) lands |= 1UL << i;
            }
            return lands;
        }

        /// How much of each land is at (x, z), in 65536-ths, into
        /// <paramref name="w"/>. <paramref name="unlaid"/>: the shaped lands
        /// to leave out.
        public void LandWeights(int x, int z, Span<long> w, ulong unlaid = 0)
        {
            w.Clear();
            if (Map != null) Map.Weights(this, x, z, w);
            else w[0] = One;
            int formulas = FirstFormula;
            // Only shaped lands before the first formula land are laid, in index order, so a later
            // land covers an earlier one.
            for (int i = 1; i < formulas; i++) {
                var r = All[i];
                if (!r.Shaped || (unlaid & 1UL << i) != 0) continue;
                long share = ShapeShare(r, i, x, z);
                if (share > 0) Layer(w, i, share);
            }
        }

        private long ShapeShare(Region r, int k, int x, int z)
        {
            // Offsets are in 16.16 so they can go to TerrainFormula.
            long dx = (long)(x - r.X) * One, dz = (long)(z - r.Z) * One;
            long reach = (r.Radius + r.Ragged + Edge / 2 + 1) * One;
            // Points outside the square around the reach are rejected before the distance is
            // worked out.
            if (dx >= reach || dx <= -reach || dz >= reach || dz <= -reach) return 0;
            long d = TerrainFormula.Distance(dx, dz);
            // The seed is offset by the land's index so each land's edge wanders its own way.
            if (r.Ragged > 0) d += Wander(Seed + 4000 + (uint)(k * 31), x, z, r.Ragged);
            long core = (long)r.Radius * One;
            // With no edge width the border is hard: full inside the radius, nothing outside.
            if (Edge <= 0) return d < core ? One : 0;
            long half = Edge * One / 2;
            // The distance past core - half, as a fraction of Edge, goes through Fade and is taken
            // from One. Example: Radius 100 and Edge 64 give a fraction of 0 at distance 68 and 1
            // at distance 132.
            return One - TerrainFormula.Fade(TerrainFormula.Div(d - (core - half), Edge * One));
        }

        /// Up to <paramref name="ragged"/> blocks either way: uneven, and the
        /// same whenever asked.
        public static long Wander(uint seed, int x, int z, int ragged)
        {
            // The noise period is 8 blocks per block of raggedness, at least 32. Example: ragged
            // 10 gives 80.
            long period = Math.Max(32, 8 * ragged) * One;
            long n = TerrainFormula.Fractal(seed, x * One, z * One, period, 131072, 32768);
            // Doubling n and taking One away centres it on zero; the result is then scaled by
            // ragged blocks in 16.16.
            return TerrainFormula.Mul(2 * n - One, ragged * One);
        }

        /// Lays <paramref name="k"/> over what is there with the given share.
        public static void Layer(Span<long> w, int k, long share)
        {
            if (share <= 0) return;
            // A share above One is capped at One.
            if (share > One) share = One;
            long keep = One - share;
            // Every weight is scaled by One - share before k gets the share, so a set summing to
            // One still sums to One apart from truncation. Example: [One] with share 16384 laid as
            // land 2 gives w[0] 49152 and w[2] 16384.
            for (int i = 0; i < w.Length; i++) w[i] = (w[i] * keep) >> 16;
            w[k] += share;
        }

        /// The land with the most weight.
        public static int Strongest(ReadOnlySpan<long> w)
        {
            int best = 0;
            // Ties go to the lower index.
            for (int i = 1; i < w.Length; i++) if (w[i] > w[best]) best = i;
            return best;
        }

        /// Which land a point rolls where several share it, by weight; where
        /// the slope is gentle the roll is mixed with a hash of the point.
        public int Pick(ReadOnlySpan<long> w, int x, int z, long slope = 0)
        {
            // only stays -1 when no weight is positive, holds the index when exactly one is, and
            // becomes -2 once a second appears.
            int only = -1;
            for (int i = 0; i < w.Length; i++)
                if (w[i] > 0) { if (only >= 0) { only = -2; break; } only = i; }
            if (only >= 0) return only;
            // When no weight is positive, the world is returned.
            if (only == -1) return 0;

            long roll = TerrainFormula.Noise(Seed + 303, x * One, z * One, 393216);
            long shade = roll;
            // On gentle slopes the roll is three parts noise to one part of the low 16 bits of a
            // hash of the point.
            if (slope <= One) shade = (3 * roll + (Terrain.GrowHash(Seed, x, z, 7777) & 65535)) >> 2;
            long total = 0;
            for (int i = 0; i < w.Length; i++) total += Math.Max(0, w[i]);
            if (total <= 0) return 0;
            // The shade is scaled onto the summed weights and walked cumulatively. Example: land 0
            // at 40000 and land 3 at 25536 with shade 49152 gives left 49152, which passes 40000
            // and picks land 3.
            long left = (shade * total) >> 16;
            long at = 0;
            for (int i = 0; i < w.Length; i++) {
                if (w[i] <= 0) continue;
                at += w[i];
                if (left < at) return i;
            }
            // This is reached only when left is not below the full total, and it falls back to the
            // heaviest land.
            return Strongest(w);
        }

        public uint Fingerprint(uint h)
        {
            // Every setting is folded into h in a fixed order; the '|' marks keep the Where and
            // Height texts of neighbouring lands apart.
            h = Fix.Hash(Fix.Hash(h, Edge), (int)Seed);
            foreach (var r in All) {
                foreach (char c in r.Name) h = Fix.Hash(h, c);
                h = Fix.Hash(Fix.Hash(h, r.Colour), r.Shaped ? 1 : 0);
                if (r.Shaped) h = Fix.Hash(Fix.Hash(Fix.Hash(Fix.Hash(h, r.X), r.Z), r.Radius), r.Ragged);
                if (r.Where != null) foreach (char c in r.Where.Text) h = Fix.Hash(h, c);
                h = Fix.Hash(h, '|');
                if (r.Height != null) foreach (char c in r.Height.Text) h = Fix.Hash(h, c);
                h = Fix.Hash(h, '|');
                if (r.Rules != null) foreach (var rule in r.Rules) {
                    h = Fix.Hash(h, (byte)rule.Test);
                    // Only the bits of a rule's Height above the lowest 8 enter the hash.
                    h = Fix.Hash(h, rule.Height >> 8);
                    h = Fix.Hash(h, rule.Kind);
                    if (rule.Where != null) foreach (char c in rule.Where.Text) h = Fix.Hash(h, c);
                }
                h = Fix.Hash(Fix.Hash(Fix.Hash(h, r.Under), r.Deep), r.UnderDepth);
                h = Fix.Hash(h, r.OwnGrows ? 1 : 0);
                foreach (var t in r.Tints) h = Fix.Hash(Fix.Hash(h, t.Kind), t.Colour);
            }
            // With a map, its size, scale, raggedness and cells are folded in as well.
            if (Map != null) h = Map.Fingerprint(h);
            return h;
        }
    }

    /// Where each land is, over the whole world.
    public sealed class RegionMap
    {
        public readonly int Width, Height, Scale, Ragged;
        public readonly byte[] Cells;       // = the land there, one byte a pixel

        /// <summary>
        /// The blurred grid is cached by edge and land count, and gate lets only one caller build
        /// it at a time.
        /// </summary>
        private Blurred blurred;
        private int blurredEdge = -1;
        private readonly object gate = new object();
        /// <summary>
        /// The quadtree list is built on the first call to Squares and then reused.
        /// </summary>
        private List<int> squares;

        public RegionMap(int width, int height, int scale, int ragged, byte[] cells)
        {
            if (width < 1 || height < 1 || cells == null || cells.Length != width * height)
                throw new ArgumentException("a map of regions needs a region for every pixel");
            Width = width; Height = height;
            // Scale is kept within 1..MostScale and raggedness within 0..MostRagged.
            Scale = Math.Max(1, Math.Min(Regions.MostScale, scale));
            Ragged = Math.Max(0, Math.Min(Regions.MostRagged, ragged));
            Cells = cells;
        }

        public int CellAt(int px, int pz) =>
            px < 0 || pz < 0 || px >= Width || pz >= Height ? 0 : Cells[px + pz * Width];

        private sealed class Blurred
        {
            /// <summary>
            /// These sizes count padded cells; Full is the number of cells in a (2·Radius+1)-square
            /// window.
            /// </summary>
            public int Radius, Pad, W, H, Count, Full;
            /// <summary>
            /// Pure holds a land index where the window is all that land; a negative value is the
            /// bitwise complement of the cell's row in Mixed.
            /// </summary>
            public int[] Pure;
            /// <summary>
            /// Mixed holds Count shares per fringe cell, each a count out of Full.
            /// </summary>
            public ushort[] Mixed;
            public long Sharpen;
        }

        /// The bits of the lands that could reach into a span, the blur and
        /// the raggedness counted in.
        public ulong CellsNear(Regions regions, int x0, int z0, int x1, int z1)
        {
            // This half is the same blur radius that Make uses, and r adds 3 cells plus the
            // raggedness in cells, rounded up. Example: Edge 64, Scale 16 and Ragged 20 give half
            // 1 and r 6.
            int half = Math.Max(0, Math.Min(127,
                (int)Math.Round(regions.Edge / (2.0 * Scale) - 1, MidpointRounding.AwayFromZero)));
            int r = half + 3 + (Ragged + Scale - 1) / Scale;
            long px0 = FloorDiv(x0, Scale) - r, pz0 = FloorDiv(z0, Scale) - r;
            long px1 = FloorDiv(x1, Scale) + r, pz1 = FloorDiv(z1, Scale) + r;
            ulong got = 0;
            // A window that runs past the map includes the world.
            if (px0 < 0 || pz0 < 0 || px1 >= Width || pz1 >= Height) got |= 1UL;
            px0 = Math.Max(0, px0); pz0 = Math.Max(0, pz0);
            px1 = Math.Min(Width - 1, px1); pz1 = Math.Min(Height - 1, pz1);
            for (long pz = pz0; pz <= pz1; pz++)
                for (long px = px0; px <= px1; px++) {
                    int k = Cells[px + pz * Width];
                    // A cell holding a value of Most or more makes every bit set.
                    got |= k >= 0 && k < Regions.Most ? 1UL << k : ulong.MaxValue;
                }
            return got;
        }

        private Blurred Blur(int edge, int count)
        {
            var done = blurred;
            if (done != null && blurredEdge == edge && blurredCount == count) return done;
            lock (gate) {
                // The check is repeated under the lock so callers waiting on it reuse the copy
                // just built.
                if (blurred != null && blurredEdge == edge && blurredCount == count) return blurred;
                done = Make(edge, count);
                blurred = done; blurredEdge = edge; blurredCount = count;
                return done;
            }
        }

        private int blurredCount = -1;

        private Blurred Make(int edge, int count)
        {
            // The blur radius is edge / (2·Scale) - 1 cells, rounded away from zero and kept
            // within 0..127. Example: edge 64 and scale 4 give 7.
            int radius = Math.Max(0, Math.Min(127,
                (int)Math.Round(edge / (2.0 * Scale) - 1, MidpointRounding.AwayFromZero)));
            var b = new Blurred { Radius = radius, Pad = radius + 1, Count = count,
                                  Full = (2 * radius + 1) * (2 * radius + 1) };
            // The grid is padded by radius + 1 on each side so windows reaching past the map still
            // have cells.
            b.W = Width + 2 * b.Pad; b.H = Height + 2 * b.Pad;
            long half = (2 * radius + 2) * (long)Scale;
            // When the edge is narrower than the blur span (2r+2)·Scale, weights are later
            // steepened by span / edge in 16.16. Example: edge 10 and scale 16 give radius 0, span
            // 32 and Sharpen 209715, about 3.2.
            b.Sharpen = edge > 0 && edge < half ? half * 65536 / edge : 65536;

            int n = b.W * b.H;
            b.Pure = new int[n];
            for (int i = 0; i < n; i++) b.Pure[i] = -1;
            var fringe = new bool[n];
            // only the kinds that ARE there — a world of few kinds pays less.
            var has = new bool[count]; has[0] = true;
            // Land 0 is always included; cell values of count or more are ignored.
            foreach (byte k in Cells) if (k < count) has[k] = true;
            var rows = new int[n];
            var box = new int[n];
            for (int k = 0; k < count; k++) {
                if (!has[k]) continue;
                // In the first pass, a full window marks the cell pure and a partial one marks it
                // fringe.
                Box(b, k, rows, box);
                for (int i = 0; i < n; i++) {
                    int share = Share(b, i, k, box[i]);
                    if (share == b.Full) b.Pure[i] = k;
                    else if (share > 0) fringe[i] = true;
                }
            }
            int mixed = 0;
            // Fringe cells are numbered in order and stored as the complement of that number, so
            // any negative Pure points into Mixed.
            for (int i = 0; i < n; i++) if (fringe[i]) b.Pure[i] = ~mixed++;
            b.Mixed = new ushort[mixed * count];
            for (int k = 0; k < count; k++) {
                if (!has[k]) continue;
                // Box reuses its arrays, so it is run again for each land while Mixed is filled.
                Box(b, k, rows, box);
                for (int i = 0; i < n; i++)
                    if (b.Pure[i] < 0) b.Mixed[~b.Pure[i] * count + k] = (ushort)Share(b, i, k, box[i]);
            }
            return b;
        }

        /// How many cells of the window around cell <c>i</c> count for kind
        /// <paramref name="k"/>, <paramref name="inMap"/> being its count in
        /// the part of the window inside the map: inside the map, scaled up
        /// to a whole window; outside it, the part beyond the map counts for
        /// the world (kind 0).
        private int Share(Blurred b, int i, int k, int inMap)
        {
            // Converts a padded index back into map cell coordinates.
            int px = i % b.W - b.Pad, pz = i / b.W - b.Pad;
            int r = b.Radius;
            // bw and bh are the overlap of the window with the map.
            int bw = Math.Max(0, Math.Min(px + r, Width - 1) - Math.Max(px - r, 0) + 1);
            int bh = Math.Max(0, Math.Min(pz + r, Height - 1) - Math.Max(pz - r, 0) + 1);
            int beyond = bw * bh;
            if (px >= 0 && pz >= 0 && px < Width && pz < Height)
                return beyond > 0 ? (int)((long)inMap * b.Full / beyond) : 0;
            return inMap + (k == 0 ? b.Full - beyond : 0);
        }

        private void Box(Blurred b, int k, int[] rows, int[] box)
        {
            int r = b.Radius, pad = b.Pad, w = b.W, h = b.H;
            // Cells off the map never match, not even land 0; Share adds the world's part.
            bool Is(int px, int pz) => px >= 0 && pz >= 0 && px < Width && pz < Height && Cells[px + pz * Width] == k;
            // rows outside the padded map count for nothing.
            int Row(int qz, int qx) => qz < 0 || qz >= h ? 0 : rows[qz * w + qx];
            // The first pass gives each padded row a sliding count across the window width, adding
            // the cell that enters and dropping the one that leaves.
            for (int z = 0; z < h; z++) {
                int count = 0, row = z * w;
                for (int dx = -r; dx <= r; dx++) if (Is(dx - pad, z - pad)) count++;
                rows[row] = count;
                for (int x = 1; x < w; x++) {
                    if (Is(x + r - pad, z - pad)) count++;
                    if (Is(x - r - 1 - pad, z - pad)) count--;
                    rows[row + x] = count;
                }
            }
            // The second pass slides the same way down each column over the row counts.
            for (int x = 0; x < w; x++) {
                int count = 0;
                for (int dz = -r; dz <= r; dz++) count += Row(dz, x);
                box[x] = count;
                for (int z = 1; z < h; z++) {
                    count += Row(z + r, x) - Row(z - r - 1, x);
                    box[z * w + x] = count;
                }
            }
        }

        /// <summary>
        /// Rounds toward negative infinity for a positive b. Example: FloorDiv(-17, 16) is -2 and
        /// FloorDiv(-16, 16) is -1.
        /// </summary>
        private static long FloorDiv(long a, long b) => a < 0 ? -((-a + b - 1) / b) : a / b;

        /// = how much of each land is at one world position, in 65536-ths
        /// summing to 65536: wandered by the seed where the map is ragged,
        /// and interpolated between the blurred cells. w: one long a land.
        public void Weights(Regions regions, int x, int z, Span<long> w)
        {
            // The block's centre in 16.16.
            long px = x * 65536L + 32768;
            long pz = z * 65536L + 32768;
            if (Ragged > 0) {
                px += Regions.Wander(regions.Seed + 101, x, z, Ragged);
                pz += Regions.Wander(regions.Seed + 202, x, z, Ragged);
            }
            long range = Scale * 65536L;
            bool inMap = x >= 0 && z >= 0 && x < (long)Width * Scale && z < (long)Height * Scale;
            // Inside the map the wandered point is clamped so raggedness cannot push it off the
            // map.
            if (inMap) {
                px = Math.Max(0, Math.Min(Width * range - 1, px));
                pz = Math.Max(0, Math.Min(Height * range - 1, pz));
            }
            if (regions.Edge <= 0) {
                // With no edge, the cell under the point takes all the weight, and a land beyond w
                // counts as the world.
                int k = CellAt((int)FloorDiv(px, range), (int)FloorDiv(pz, range));
                w[k < w.Length ? k : 0] = 65536;
                return;
            }
            var b = Blur(regions.Edge, Math.Min(w.Length, regions.Count));
            // Subtracting half a cell puts cell centres at whole grid positions; gx0 is the floor
            // and fx the 16.16 fraction toward gx1.
            long gxp = FloorDiv(px * 65536, range) - 32768;
            long gzp = FloorDiv(pz * 65536, range) - 32768;
            long gx0 = FloorDiv(gxp, 65536), gz0 = FloorDiv(gzp, 65536);
            long fx = gxp - gx0 * 65536, fz = gzp - gz0 * 65536;
            long gx1 = gx0 + 1, gz1 = gz0 + 1;
            if (inMap) {
                // Inside the map, neighbours past the edge are clamped to the edge cells.
                gx0 = Math.Max(0, Math.Min(Width - 1, gx0));
                gx1 = Math.Max(0, Math.Min(Width - 1, gx1));
                gz0 = Math.Max(0, Math.Min(Height - 1, gz0));
                gz1 = Math.Max(0, Math.Min(Height - 1, gz1));
            }
            int b00 = At(b, gx0, gz0), b10 = At(b, gx1, gz0),
                b01 = At(b, gx0, gz1), b11 = At(b, gx1, gz1);
            // When all four corners are the same pure land, that land takes all the weight.
            if (b00 >= 0 && b00 == b10 && b00 == b01 && b00 == b11) { w[b00] = 65536; return; }

            int count = b.Count;
            long total = 0;
            for (int k = 0; k < count; k++) {
                long a = Share(b, b00, k), c = Share(b, b10, k),
                     dd = Share(b, b01, k), e = Share(b, b11, k);
                if (a == 0 && c == 0 && dd == 0 && e == 0) continue;
                // Bilinear interpolation in 16.16. Example: a 65536, c 0 and fx 16384 give top
                // 49152.
                long top = a + ((c - a) * fx >> 16);
                long bot = dd + ((e - dd) * fx >> 16);
                long v = top + ((bot - top) * fz >> 16);
                if (b.Sharpen != 65536)
                    v = Math.Max(0, Math.Min(65536, 32768 + ((v - 32768) * b.Sharpen >> 16)));
                v = TerrainFormula.Fade(v);
                w[k] = v; total += v;
            }
            if (total <= 0) {
                // nothing left after fading: to whichever land has most of the four cells.
                int best = 0; long bestShare = -1;
                for (int k = 0; k < count; k++) {
                    long share = Share(b, b00, k) + Share(b, b10, k) + Share(b, b01, k) + Share(b, b11, k);
                    if (share > bestShare) { bestShare = share; best = k; }
                }
                w[best] = 65536;
                return;
            }
            // Rescales so the weights sum to 65536, apart from integer truncation.
            if (total != 65536)
                for (int k = 0; k < count; k++) if (w[k] != 0) w[k] = w[k] * 65536 / total;
        }

        private static int At(Blurred b, long px, long pz)
        {
            long x = px + b.Pad, z = pz + b.Pad;
            // Outside the padded grid the answer is the world, whole.
            return x < 0 || z < 0 || x >= b.W || z >= b.H ? 0 : b.Pure[z * b.W + x];
        }

        /// A land's share of a blurred cell: whole where the cell is all
        /// one land, else its mixed share.
        private static long Share(Blurred b, int say, int k)
        {
            if (say >= 0) return say == k ? 65536 : 0;
            // A mixed count is turned into 65536-ths of Full.
            return (long)(b.Mixed[~say * b.Count + k] * 65536UL) / b.Full;
        }

        public uint Fingerprint(uint h)
        {
            h = Fix.Hash(Fix.Hash(Fix.Hash(Fix.Hash(h, Width), Height), Scale), Ragged);
            foreach (byte k in Cells) h = Fix.Hash(h, k);
            return h;
        }

        /// The map as squares, walked the same way each time: a square all
        /// one land is that land, else -1 followed by its four quarters.
        public List<int> Squares()
        {
            // The list is built once and the same list is handed to every caller.
            if (squares != null) return squares;
            var into = new List<int>();
            // side is the smallest power of two covering both dimensions. Example: a 5×3 map gives
            // 8.
            int side = 1;
            while (side < Width || side < Height) side *= 2;
            Square(into, 0, 0, side);
            squares = into;
            return into;
        }

        private void Square(List<int> into, int x0, int z0, int side)
        {
            // A one-cell square is written as a single value; past the map it reads 0.
            if (side == 1) { into.Add(CellAt(x0, z0)); return; }
            int first = CellAt(x0, z0);
            bool all = true;
            int ex = Math.Min(Width, x0 + side), ez = Math.Min(Height, z0 + side);
            // past the map, the square reads as land 0.
            if (x0 + side > Width || z0 + side > Height) { if (first != 0) all = false; }
            for (int z = z0; z < ez && all; z++)
                for (int x = x0; x < ex; x++)
                    if (Cells[x + z * Width] != first) { all = false; break; }
            if (all) { into.Add(first); return; }
            // -1 is followed by the four quarters in the order (x0,z0), (x0+h,z0), (x0,z0+h),
            // (x0+h,z0+h), which is the same order FromSquares reads.
            into.Add(-1);
            int h = side / 2;
            Square(into, x0, z0, h); Square(into, x0 + h, z0, h);
            Square(into, x0, z0 + h, h); Square(into, x0 + h, z0 + h, h);
        }

        /// Null if what is read doesn't make a map (or doesn't fit).
        public static RegionMap FromSquares(int width, int height, int scale, int ragged,
                                            Func<int> next, int regions)
        {
            if (width < 1 || height < 1 || width > Regions.MostEdge || height > Regions.MostEdge)
                return null;
            var cells = new byte[width * height];
            int side = 1;
            while (side < width || side < height) side *= 2;
            bool ok = true;
            void Read(int x0, int z0, int s) {
                if (!ok) return;
                int v = next();
                // A -1 read for a one-cell square falls through and fails the range check.
                if (v == -1 && s > 1) {
                    int h = s / 2;
                    Read(x0, z0, h); Read(x0 + h, z0, h); Read(x0, z0 + h, h); Read(x0 + h, z0 + h, h);
                    return;
                }
                // Any value outside 0..regions-1 clears ok, and every later Read returns at once.
                if (v < 0 || v >= regions) { ok = false; return; }
                // Parts of a square lying past the map are not stored.
                int ex = Math.Min(width, x0 + s), ez = Math.Min(height, z0 + s);
                for (int z = z0; z < ez; z++)
                    for (int x = x0; x < ex; x++) cells[x + z * width] = (byte)v;
            }
            Read(0, 0, side);
            // The constructor clamps scale and raggedness as usual.
            return ok ? new RegionMap(width, height, scale, ragged, cells) : null;
        }
    }
}
