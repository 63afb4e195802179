using System;
using System.Collections.Generic;
using Vellevan.Core;
using UnityEngine;
using Terrain = Vellevan.Core.Terrain;

namespace Vellevan
{
    public sealed partial class FarView
    {
        /// <summary>
        /// A ring's ground, worked out on a background task: a grid of cells <paramref name="step"/> blocks
        /// apart around <paramref name="at"/>, cut into tiles. Each corner stands on the ground's top, or on
        /// the water over it, lowered by <paramref name="lower"/>. Cells off the map or over no ground are left
        /// out, and so are cells wholly within <paramref name="skip"/> of the middle, which the ring inside
        /// covers. Null when the view is disposed meanwhile.
        /// </summary>
        private RingData Make(Terrain t, int sx, int sy, int sz, Vector2Int at, int step, float lower, float skip)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            int cells = UsedCells, across = TilesAcross, each = cells / across, corners = each + 1;
            // The corners and a border of one round them, which the slopes at the edge read.
            int side = cells + 3;
            int x0 = at.x - step * (cells / 2 + 1), z0 = at.y - step * (cells / 2 + 1);
            var height = new float[side * side];
            var ground = new float[side * side];
            var kind = new ushort[side * side];
            var water = new ushort[side * side];
            for (int j = 0; j < side; j++)
            {
                if (disposed) return null;
                for (int i = 0; i < side; i++)
                {
                    int x = x0 + i * step, z = z0 + j * step, n = i + j * side;
                    var (top, k) = x < 0 || z < 0 || x >= sx || z >= sz ? (0, (ushort)0) : t.TopAt(x, z);
                    // NaN marks a corner with no ground.
                    if (top <= 0) { height[n] = float.NaN; continue; }
                    ground[n] = Mathf.Min(sy, top / 16f);
                    int level = t.LiquidAt(x, z, out ushort liquid);
                    height[n] = liquid != 0 ? Mathf.Max(ground[n], level) : ground[n];
                    kind[n] = k;
                    water[n] = liquid;
                }
            }

            // The crowns' colour: the mean of the colours of the rules that grow trees.
            var crown = Color.clear;
            int crowns = 0;
            for (int g = 0; g < crownOf.Length; g++)
                if (t.Grows[g].Tree != null) { crown += crownOf[g]; crowns++; }
            if (crowns > 0) crown /= crowns;

            // A corner's kinds: its own for half, each of its four neighbours' for an eighth.
            int[] around = { 0, -1, 1, -side, side };
            Span<ushort> kinds = stackalloc ushort[around.Length];
            Span<float> shares = stackalloc float[around.Length];
            var tiles = new TileData[across * across];
            for (int b = 0; b < tiles.Length; b++)
            {
                if (disposed) return null;
                int ti = b % across * each, tj = b / across * each, count = corners * corners;
                var d = new TileData
                {
                    Positions = new Vector3[count], Normals = new Vector3[count], Colours = new Color[count],
                    Ground = new Vector4[count], SharesA = new Vector4[count], SharesB = new Vector4[count],
                    Coarse = new Vector4[count], Tints = new Vector4[count],
                };
                var low = Vector3.one * float.MaxValue;
                var high = Vector3.one * float.MinValue;
                for (int j = 0; j < corners; j++)
                for (int i = 0; i < corners; i++)
                {
                    int n = ti + i + 1 + (tj + j + 1) * side, v = i + j * corners;
                    int x = x0 + (ti + i + 1) * step, z = z0 + (tj + j + 1) * step;
                    float h = float.IsNaN(height[n]) ? 0f : height[n];
                    float H(int m) => float.IsNaN(height[m]) ? h : height[m];
                    var p = new Vector3(x - at.x, h - lower, z - at.y);
                    d.Positions[v] = p;
                    low = Vector3.Min(low, p);
                    high = Vector3.Max(high, p);
                    d.Normals[v] = new Vector3(H(n - 1) - H(n + 1), 2f * step, H(n - side) - H(n + side)).normalized;
                    // Where the next ring out has no corner, the height it shows there, to morph into.
                    bool oddX = (x / step & 1) != 0, oddZ = (z / step & 1) != 0;
                    float coarse = oddX && oddZ ? (H(n - 1 - side) + H(n + 1 - side) + H(n - 1 + side) + H(n + 1 + side)) / 4f
                        : oddX ? (H(n - 1) + H(n + 1)) / 2f : oddZ ? (H(n - side) + H(n + side)) / 2f : h;
                    d.Coarse[v] = new Vector4(coarse - lower, 0f, 0f, 0f);
                    d.Ground[v] = new Vector4(x, z, ground[n], h - ground[n]);
                    // Water covers the ground whole; the crowns of the trees round about shade it.
                    ushort liquid = water[n];
                    var cover = liquid != 0 && liquid < liquidOf.Length ? liquidOf[liquid] : crown;
                    cover.a = liquid != 0 ? 1f : crowns > 0 ? t.ShadeAt(Mathf.Clamp(x, 0, sx - 1), Mathf.Clamp(z, 0, sz - 1)) / 65536f : 0f;
                    d.Colours[v] = cover;
                    int mixed = 0;
                    for (int o = 0; o < around.Length; o++)
                    {
                        int m = n + around[o];
                        ushort k = float.IsNaN(height[m]) ? kind[n] : kind[m];
                        int f = 0;
                        while (f < mixed && kinds[f] != k) f++;
                        if (f == mixed) { kinds[mixed] = k; shares[mixed++] = 0f; }
                        shares[f] += o == 0 ? 0.5f : 0.125f;
                    }
                    Vector4 first = Vector4.zero, second = Vector4.zero;
                    for (int f = 0; f < mixed; f++)
                    {
                        int slot = kinds[f] < slotOf.Length ? slotOf[kinds[f]] : 0;
                        if (slot < 4) first[slot] += shares[f];
                        else second[slot - 4] += shares[f];
                    }
                    d.SharesA[v] = first;
                    d.SharesB[v] = second;
                    d.Tints[v] = manyKinds ? TrueTint(x, z, kinds, shares, mixed) : LandTint(x, z, kinds, shares, mixed);
                }

                var triangles = new List<int>();
                bool InHole(Vector3 p) => p.x * p.x + p.z * p.z < skip * skip;
                for (int j = 0; j < each; j++)
                for (int i = 0; i < each; i++)
                {
                    int n = ti + i + 1 + (tj + j + 1) * side, v = i + j * corners;
                    if (float.IsNaN(height[n]) || float.IsNaN(height[n + 1]) || float.IsNaN(height[n + side]) || float.IsNaN(height[n + side + 1]))
                        continue;
                    if (InHole(d.Positions[v]) && InHole(d.Positions[v + 1]) && InHole(d.Positions[v + corners]) && InHole(d.Positions[v + corners + 1]))
                        continue;
                    triangles.Add(v); triangles.Add(v + corners); triangles.Add(v + 1);
                    triangles.Add(v + 1); triangles.Add(v + corners); triangles.Add(v + corners + 1);
                }
                d.Triangles = triangles.ToArray();
                d.Bounds = new Bounds((low + high) * 0.5f, high - low);
                tiles[b] = d;
            }
            // Written from the background task.
            LastColumns = side * side;
            LastMadeMs = clock.Elapsed.TotalMilliseconds;
            return new RingData { Tiles = tiles };
        }
    }
}
