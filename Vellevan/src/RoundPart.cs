/*
 * Builds a sphere mesh for a body part by cutting each of a cube's six faces into a Cuts-by-Cuts
 * grid and pushing every grid vertex out to radius r around the part's centre. The place callback
 * gives each face's pixel rectangle in a square skin of side pixels, which becomes that face's
 * UVs. Faces share no vertices, so each keeps its own UVs along the seams.
 */
using UnityEngine;

namespace Vellevan
{
    /// <summary>
    /// A round body part: each of the six faces is cut into a grid whose vertices are
    /// pushed out onto the sphere around the sub-box's centre, textured by the face's place
    /// in the skin.
    /// </summary>
    public static class RoundPart
    {
        public const int Cuts = 6;

        /// <summary><paramref name="place"/> gives each face's rectangle in the skin.</summary>
        public static Mesh Ball(string name, int wide, Vector3 middle, bool mirrored,
                                BoxBody.FacePlace place, int side, float unit)
        {
            // wide and middle are in pixels; unit scales them to mesh units, so the radius is half
            // the part's width.
            float r = wide * unit / 2f;
            var center = middle * unit;
            // With Cuts = 6 each face has 7 by 7 = 49 vertices and 36 quads, so index capacity is
            // 6 faces × 36 × 6 = 1296.
            int verts = (Cuts + 1) * (Cuts + 1);

            var V = new System.Collections.Generic.List<Vector3>(6 * verts);
            var N = new System.Collections.Generic.List<Vector3>(6 * verts);
            var U = new System.Collections.Generic.List<Vector2>(6 * verts);
            var T = new System.Collections.Generic.List<int>(6 * Cuts * Cuts * 6);

            (int id, Vector3 n, Vector3 u, Vector3 v)[] faces =
            {
                (0,  Vector3.forward, Vector3.left,    Vector3.up),
                (1,  Vector3.back,    Vector3.right,   Vector3.up),
                (3,  Vector3.right,   Vector3.forward, Vector3.up),
                (2,  Vector3.left,    Vector3.back,    Vector3.up),
                (4,  Vector3.up,      Vector3.left,    Vector3.back),
                (5,  Vector3.down,    Vector3.left,    Vector3.forward),
            };

            foreach (var f in faces)
            {
                // A mirrored part swaps faces 2 and 3 so each side takes the other side's skin
                // rectangle.
                int face = mirrored ? (f.id == 3 ? 2 : f.id == 2 ? 3 : f.id) : f.id;
                place(face, out int px, out int py, out int qx, out int qy);

                float u0 = (float)px / side, u1 = (float)(px + qx) / side;
                // Skin rows grow downward but v grows upward, so the rectangle's top maps to v1:
                // side 64, py 8, qy 8 gives v1 0.875 and v0 0.75.
                float v1 = 1 - (float)py / side, v0 = 1 - (float)(py + qy) / side;
                if (mirrored) (u0, u1) = (u1, u0);

                int baseI = V.Count;

                for (int j = 0; j <= Cuts; j++)
                    for (int i = 0; i <= Cuts; i++)
                    {
                        float s = i / (float)Cuts, t = j / (float)Cuts;
                        var dir = f.n + f.u * (2 * s - 1) + f.v * (2 * t - 1);
                        // Normalising the cube-face direction puts the vertex on the sphere; the
                        // same unit vector serves as its normal.
                        var outward = (center + dir * r - center).normalized;
                        V.Add(center + outward * r);
                        N.Add(outward);
                        U.Add(new Vector2(Mathf.Lerp(u0, u1, s), Mathf.Lerp(v0, v1, t)));
                    }

                for (int j = 0; j < Cuts; j++)
                    for (int i = 0; i < Cuts; i++)
                    {
                        // Rows hold Cuts + 1 vertices, so i2 is the vertex directly above i0.
                        int i0 = baseI + j * (Cuts + 1) + i, i1 = i0 + 1;
                        int i2 = i0 + Cuts + 1, i3 = i2 + 1;
                        T.Add(i0); T.Add(i2); T.Add(i3);
                        T.Add(i0); T.Add(i3); T.Add(i1);
                    }
            }

            var mesh = new Mesh { name = "Ball " + name, hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(V);
            mesh.SetNormals(N);
            mesh.SetUVs(0, U);
            mesh.SetTriangles(T, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
