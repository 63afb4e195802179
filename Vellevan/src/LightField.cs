using System.Collections.Generic;
using Vellevan.Core;
using UnityEngine;

namespace Vellevan
{
    /// <summary>
    /// The blocks' own light: a lamp block lights the cells round it, one level less a step through
    /// what is not opaque, and a beam lights the cells in its cone. A column's lamps are taken in
    /// when the view first comes to draw near it. Levels read 0 to 1; colours are linear, times
    /// the level, and a flickering beam's part of them is apart (waver).
    /// </summary>
    public sealed class LightField
    {
        /// <summary>The colour of a lamp that gives none of its own: warm white.</summary>
        public static readonly Color Warm = ColourOf(MovingLight.WarmWhite);
        /// <summary>How far a lamp's light goes, in steps, and a beam's at most.</summary>
        public const int Reach = BlockDef.MostLight;

        /// <summary>A beam of light: where it starts and its way, in world blocks, and its lamp.</summary>
        public readonly record struct Beam(Vector3 At, Vector3 Way, float Cone, float Reach, int Colour, float Brightness, float Flicker);

        struct Lit { public float Level; public Vector3 Steady, Waver; }
        struct Lamp { public int Level; public Vector3 Colour; }

        readonly World world;
        readonly bool anyLamps;
        readonly Dictionary<long, Lit> lit = new Dictionary<long, Lit>();
        readonly Dictionary<long, Lamp> lamps = new Dictionary<long, Lamp>();
        readonly Dictionary<long, Beam> blockBeams = new Dictionary<long, Beam>();
        readonly List<Beam> given = new List<Beam>();
        readonly HashSet<long> taken = new HashSet<long>();
        readonly HashSet<long> reached = new HashSet<long>();
        readonly Queue<(long, int)> queue = new Queue<(long, int)>();
        static readonly Vector3 WarmLinear = Linear(MovingLight.WarmWhite);
        bool stale, anyColour;

        public LightField(World world)
        {
            this.world = world;
            anyLamps = world.Defs.Blocks.Exists(b => b.Light > 0 || b.Beam != null || b.States.Exists(s => s.Light > 0));
            // A column the world lets go is taken in again when it is drawn again.
            world.ColumnDropped += (cx, cz) =>
            {
                if (!taken.Remove(Worlds.ColumnKey(cx, cz))) return;
                foreach (var k in new List<long>(lamps.Keys)) if (In(k, cx, cz)) lamps.Remove(k);
                foreach (var k in new List<long>(blockBeams.Keys)) if (In(k, cx, cz)) blockBeams.Remove(k);
                stale = true;
            };
        }

        public bool Any { get { Ready(); return lit.Count > 0; } }
        /// <summary>Whether any light here is other than warm white, or flickers.</summary>
        public bool AnyColour { get { Ready(); return anyColour; } }
        /// <summary>The lamps and beams lighting the field.</summary>
        public int Sources => lamps.Count + blockBeams.Count + given.Count;

        /// <summary>The level at a cell in x (0 to 1).</summary>
        public Vector2 At(int x, int y, int z) => new Vector2(LitAt(x, y, z).Level, 0f);
        public float At(Vector3 at) => LitAt(Mathf.FloorToInt(at.x), Mathf.FloorToInt(at.y), Mathf.FloorToInt(at.z)).Level;

        /// <summary>The steady and the flickering colour at a cell (the face is the cell's any side).</summary>
        public void ColourAtFace(int x, int y, int z, int face, out Vector3 steady, out Vector3 waver)
        {
            var l = LitAt(x, y, z);
            steady = l.Steady;
            waver = l.Waver;
        }

        /// <summary>The coloured light at a place and the way it comes from; false where none is.</summary>
        public bool Colour(Vector3 at, out Color coloured, out Vector3 way)
        {
            int x = Mathf.FloorToInt(at.x), y = Mathf.FloorToInt(at.y), z = Mathf.FloorToInt(at.z);
            var l = LitAt(x, y, z);
            var all = l.Steady + l.Waver;
            coloured = new Color(all.x, all.y, all.z);
            way = Vector3.zero;
            if (!anyColour || l.Level <= 0f) return false;
            // It comes from where the level rises.
            for (int f = 0; f < 6; f++)
            {
                var n = Step(f);
                way += (Vector3)n * (LitAt(x + n.x, y + n.y, z + n.z).Level - l.Level);
            }
            way = way.normalized;
            return true;
        }

        /// <summary>The beams lighting the field now: the blocks' own and those given.</summary>
        public void BeamsNow(List<Beam> into)
        {
            into.AddRange(blockBeams.Values);
            into.AddRange(given);
        }

        /// <summary>Beams from outside the blocks (a still animal's lamps), in place of those given before.</summary>
        public void Give(List<Beam> beams)
        {
            given.Clear();
            given.AddRange(beams);
            stale = true;
        }

        /// <summary>Takes in the lamps of a column once.</summary>
        public void Take(int cx, int cz)
        {
            if (!anyLamps || cx < 0 || cz < 0 || cx << 4 >= world.SizeX || cz << 4 >= world.SizeZ
                || !taken.Add(Worlds.ColumnKey(cx, cz))) return;
            world.MakeColumn(cx, cz);
            for (int py = 0; py << 4 < world.SizeY; py++)
            {
                if (world.PieceEmpty(cx, py, cz)) continue;
                for (int y = py << 4; y < (py + 1) << 4 && y < world.SizeY; y++)
                for (int z = cz << 4; z < (cz + 1) << 4 && z < world.SizeZ; z++)
                for (int x = cx << 4; x < (cx + 1) << 4 && x < world.SizeX; x++)
                    Found(x, y, z, true);
            }
        }

        /// <summary>A block changed: true if the light round it changes too.</summary>
        public bool Changed(int x, int y, int z)
        {
            if (!taken.Contains(Worlds.ColumnKey(x >> 4, z >> 4))) return false;
            long k = Key(x, y, z);
            bool was = lamps.Remove(k) | blockBeams.Remove(k);
            bool near = Found(x, y, z, false) || was || lit.ContainsKey(k);
            for (int f = 0; f < 6 && !near; f++)
            {
                var n = Step(f);
                near = lit.ContainsKey(Key(x + n.x, y + n.y, z + n.z));
            }
            if (near) stale = true;
            return near;
        }

        bool Found(int x, int y, int z, bool spread)
        {
            var f = world.FormIn(x, y, z);
            if (f.Def == null || f.Light <= 0 && (f.Def.Beam == null || !f.Def.BeamIn(f.State))) return false;
            long k = Key(x, y, z);
            if (f.Light > 0)
            {
                var lamp = lamps[k] = new Lamp { Level = f.Light, Colour = Linear(f.Def.LightColourOf(f.State)) };
                if (spread && !stale) Spread(k, lamp);
            }
            if (f.Def.Beam != null && f.Def.BeamIn(f.State))
            {
                var l = f.Def.Beam;
                var beam = blockBeams[k] = new Beam(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f),
                    Quaternion.Euler(-f.Def.BeamTilt, f.Def.BeamTurn, 0f) * Vector3.forward,
                    l.Cone, l.Reach, l.ColourAt(0), l.Brightness, l.Flicker);
                if (spread && !stale && GraphicsItems.Beams) Bake(beam);
            }
            return true;
        }

        /// <summary>After lamps went out or the way light goes changed, the whole field again.</summary>
        void Ready()
        {
            if (!stale) return;
            stale = false;
            lit.Clear();
            anyColour = false;
            foreach (var lamp in lamps) Spread(lamp.Key, lamp.Value);
            if (!GraphicsItems.Beams) return;
            foreach (var beam in blockBeams.Values) Bake(beam);
            foreach (var beam in given) Bake(beam);
        }

        /// <summary>A lamp's light, breadth first, one level less each step, into all but opaque cells.</summary>
        void Spread(long from, Lamp lamp)
        {
            reached.Clear();
            reached.Add(from);
            queue.Enqueue((from, lamp.Level));
            while (queue.Count > 0)
            {
                var (k, level) = queue.Dequeue();
                Add(k, level / (float)Reach, lamp.Colour, false);
                if (level <= 1) continue;
                int x = (int)(k & 0x1FFFFF), z = (int)(k >> 21 & 0x1FFFFF), y = (int)(k >> 42);
                for (int f = 0; f < 6; f++)
                {
                    var n = Step(f);
                    int nx = x + n.x, ny = y + n.y, nz = z + n.z;
                    if (!world.Inside(nx, ny, nz) || world.Opaque(nx, ny, nz) || !reached.Add(Key(nx, ny, nz))) continue;
                    queue.Enqueue((Key(nx, ny, nz), level - 1));
                }
            }
        }

        /// <summary>A beam's light into the open cells of its cone (all round with no cone), fading to its reach.</summary>
        void Bake(Beam b)
        {
            var colour = Linear(b.Colour);
            var way = b.Way.normalized;
            float least = b.Cone > 0f ? Mathf.Cos(b.Cone * Mathf.Deg2Rad) : -1f;
            int r = Mathf.Min(Reach, Mathf.CeilToInt(b.Reach));
            int bx = Mathf.FloorToInt(b.At.x), by = Mathf.FloorToInt(b.At.y), bz = Mathf.FloorToInt(b.At.z);
            for (int dy = -r; dy <= r; dy++)
            for (int dz = -r; dz <= r; dz++)
            for (int dx = -r; dx <= r; dx++)
            {
                var d = new Vector3(dx, dy, dz);
                float far = d.magnitude;
                if (far > r || far > 0f && Vector3.Dot(d / far, way) < least) continue;
                int x = bx + dx, y = by + dy, z = bz + dz;
                if (!world.Inside(x, y, z) || world.Opaque(x, y, z)) continue;
                Add(Key(x, y, z), Mathf.Clamp01(b.Brightness * (1f - far / b.Reach)), colour, b.Flicker > 0f);
            }
        }

        void Add(long k, float level, Vector3 colour, bool waver)
        {
            if (level <= 0f) return;
            lit.TryGetValue(k, out var l);
            l.Level = Mathf.Max(l.Level, level);
            if (waver) l.Waver += colour * level; else l.Steady += colour * level;
            lit[k] = l;
            anyColour |= waver || colour != WarmLinear;
        }

        Lit LitAt(int x, int y, int z)
        {
            Ready();
            lit.TryGetValue(Key(x, y, z), out var l);
            return l;
        }

        static Vector3Int Step(int f) => f switch
        {
            0 => Vector3Int.right, 1 => Vector3Int.left, 2 => Vector3Int.up,
            3 => Vector3Int.down, 4 => new Vector3Int(0, 0, 1), _ => new Vector3Int(0, 0, -1),
        };

        static long Key(int x, int y, int z) => (long)y << 42 | (long)(z & 0x1FFFFF) << 21 | (long)(x & 0x1FFFFF);
        static bool In(long k, int cx, int cz) => (int)(k & 0x1FFFFF) >> 4 == cx && (int)(k >> 21 & 0x1FFFFF) >> 4 == cz;
        static Color ColourOf(int rgb) => new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
        static Vector3 Linear(int rgb)
        {
            var c = ColourOf(rgb < 0 ? MovingLight.WarmWhite : rgb).linear;
            return new Vector3(c.r, c.g, c.b);
        }
    }
}
