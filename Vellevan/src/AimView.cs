using UnityEngine;

namespace Vellevan
{
    /// <summary>
    /// The aimed block's marker: the edges of the block the player's aim meets, drawn a little
    /// outside it, while the player plays and aims at a block within reach.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class AimView : MonoBehaviour
    {
        public PlayerView player;

        /// <summary>How far the marker stands out of the block, so its edges are not hidden in the faces.</summary>
        const float Out = 0.004f;

        GameObject marker;
        Mesh edges;
        Material look;

        void Awake()
        {
            edges = new Mesh { name = "Aimed block" };
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = new Vector3(i & 1, i >> 1 & 1, i >> 2 & 1) * (1f + 2f * Out) - Vector3.one * Out;
            edges.vertices = corners;
            // The twelve edges: the corners that differ in one bit.
            edges.SetIndices(new[] { 0, 1, 2, 3, 4, 5, 6, 7, 0, 2, 1, 3, 4, 6, 5, 7, 0, 4, 1, 5, 2, 6, 3, 7 }, MeshTopology.Lines, 0);
            look = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = "Aimed block" };
            look.SetColor("_BaseColor", new Color(0f, 0f, 0f, 0.6f));
            marker = new GameObject("Aimed block");
            marker.AddComponent<MeshFilter>().sharedMesh = edges;
            var r = marker.AddComponent<MeshRenderer>();
            r.sharedMaterial = look;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            marker.SetActive(false);
        }

        void LateUpdate()
        {
            var game = player ? player.Game : null;
            bool shown = game != null && game.Playing && !game.MenuOpen && player.Aiming && player.HeldAt == null;
            if (marker.activeSelf != shown) marker.SetActive(shown);
            if (!shown) return;
            var c = player.AimedBlock;
            marker.transform.position = SceneOrigin.OfBlocks(c.X, c.Y, c.Z);
        }

        void OnDestroy()
        {
            if (marker) Destroy(marker);
            if (edges) Destroy(edges);
            if (look) Destroy(look);
        }
    }
}
