using System.Collections.Generic;
using Vellevan.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Vellevan
{
    /// The character pictures the menu shows. The characters stand on a stage far out of the
    /// world, on a layer of their own, and are drawn by one Camera.Render of their own into a
    /// picture of CellWidth x CellHeight per character.
    public sealed class CharacterStage : MonoBehaviour
    {
        public const int CellWidth = 220;
        public const int CellHeight = 300;
        const float Across = 1.6f;
        const float Up = 2.1818182f;
        const int Layer = 31;
        static readonly Vector3 Place = new Vector3(0, -5000, 0);
        static readonly int LampId = Shader.PropertyToID("_Lamp");
        static readonly int ColourId = Shader.PropertyToID("_Color");
        static readonly int SkyId = Shader.PropertyToID("_Sky");
        static readonly int HueId = Shader.PropertyToID("_LampColor");
        const float TurnsASecond = 0.18f;

        Camera lens;
        RenderTexture picture;
        readonly List<BoxBody> bodies = new List<BoxBody>();
        float turned;
        public RenderTexture Picture => picture;
        public int Columns { get; private set; }
        public int Rows { get; private set; }
        public bool Showing;

        /// One body per character, in the given order, in a grid of up to eight columns.
        /// `ownLook` is used for a character with no look of its own. `along` moves the whole
        /// stage sideways, so a second stage can stand beside the first.
        public static CharacterStage Make(Skins skins, IList<CharacterDef> characters, string ownLook, float along = 0f)
        {
            var host = new GameObject("Character stage");
            host.transform.position = Place + new Vector3(along, 0, 0);
            var stage = host.AddComponent<CharacterStage>();
            stage.Build(skins, characters, ownLook);
            return stage;
        }

        void Build(Skins skins, IList<CharacterDef> characters, string ownLook)
        {
            // With no characters the grid still has one cell, so the picture and camera never get
            // a zero size.
            int count = Mathf.Max(1, characters.Count);
            Columns = Mathf.Min(count, 8);
            // Rounds up: 9 characters in 8 columns give 2 rows.
            Rows = (count + Columns - 1) / Columns;
            for (int i = 0; i < characters.Count; i++)
            {
                string look = characters[i].Look.Length > 0 ? characters[i].Look : ownLook;
                var body = new BoxBody(characters[i].Name, transform, skins ? skins.Of(look) : null, false);
                // Each body stands at the middle of its cell and sits 0.12 of a cell above the
                // cell's bottom edge, since rows go downward from the stage's origin.
                body.Root.localPosition = new Vector3((i % Columns + 0.5f) * Across, -(i / Columns + 1) * Up + 0.12f * Up, 0);
                body.Light(1, Color.white);
                body.Sky(1, Color.white);
                SetLayer(body.Root);
                bodies.Add(body);
            }
            picture = new RenderTexture(Columns * CellWidth, Rows * CellHeight, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = "Characters", antiAliasing = 4,
            };
            var rig = new GameObject("Character stage camera");
            rig.transform.SetParent(transform, false);
            // The camera looks at the grid's centre from 10 units in front, inside its 0.1 to 20
            // clip range.
            rig.transform.localPosition = new Vector3(Columns * Across / 2f, -Rows * Up / 2f, -10);
            lens = rig.AddComponent<Camera>();
            // Disabled so the pipeline never draws it by itself; LateUpdate renders it only while
            // Showing.
            lens.enabled = false;
            lens.orthographic = true;
            // Half the grid's height, so each row spans exactly CellHeight pixels of the picture.
            lens.orthographicSize = Rows * Up / 2f;
            // Width over height of the picture, so a cell's world width of Across maps to
            // CellWidth pixels.
            lens.aspect = (float)(Columns * CellWidth) / (Rows * CellHeight);
            lens.nearClipPlane = 0.1f;
            lens.farClipPlane = 20f;
            lens.clearFlags = CameraClearFlags.SolidColor;
            // Clear alpha lets the menu show through around the characters.
            lens.backgroundColor = new Color(0, 0, 0, 0);
            // Only the stage's own layer is drawn, and the main cameras must leave layer 31 out
            // for the stage to stay hidden.
            lens.cullingMask = 1 << Layer;
            lens.targetTexture = picture;
            var extra = rig.AddComponent<UniversalAdditionalCameraData>();
            extra.renderPostProcessing = false;
            extra.renderShadows = false;
        }

        public BoxBody Figure(int i) => i >= 0 && i < bodies.Count ? bodies[i] : null;

        /// Puts extra pieces on the stage: full, white lighting of their own instead of the
        /// world's, no LampLit behaviours, no shadows, and the stage's layer.
        public void Stage(List<GameObject> pieces)
        {
            // The same block is shared by every renderer and replaces any block a renderer already
            // had.
            var lit = new MaterialPropertyBlock();
            lit.SetFloat(LampId, 1);
            lit.SetColor(ColourId, Color.white);
            lit.SetFloat(SkyId, 1);
            lit.SetColor(HueId, Color.white);
            foreach (var piece in pieces)
            {
                if (!piece) continue;
                // LampLit behaviours are removed so nothing swaps in the world's light over the
                // white block.
                foreach (var flame in piece.GetComponentsInChildren<LampLit>()) Destroy(flame);
                foreach (var r in piece.GetComponentsInChildren<Renderer>())
                {
                    r.SetPropertyBlock(lit);
                    r.shadowCastingMode = ShadowCastingMode.Off;
                }
                SetLayer(piece.transform);
            }
        }

        static void SetLayer(Transform t)
        {
            t.gameObject.layer = Layer;
            // Recursive, so pieces added under a body later need SetLayer again.
            for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i));
        }

        void LateUpdate()
        {
            if (!Showing || !lens) return;
            // Unscaled time keeps the characters turning while the game is paused.
            turned += Time.unscaledDeltaTime * TurnsASecond * 360f;
            for (int i = 0; i < bodies.Count; i++)
                bodies[i].Root.localRotation = Quaternion.Euler(0, 180 + turned + i * 24f, 0);
            lens.Render();
        }

        void OnDestroy()
        {
            // The texture is released and destroyed by hand because destroying the stage does not
            // free it.
            if (picture) { picture.Release(); Destroy(picture); }
        }
    }
}
