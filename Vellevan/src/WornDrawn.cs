using System.Collections.Generic;
using Vellevan.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Vellevan
{
    /// <summary>
    /// Dresses a box body in what it wears: the worn armour as plates (<see cref="Puppets.Dress"/>), and each item
    /// in a box as a layer a little bigger than the limbs of its slot's place, drawn with the item's skin picture,
    /// or for armour without one, in the colour of its picture.
    /// </summary>
    public static class WornDrawn
    {
        // The body's six parts as BoxBody builds them: the skin part, the mesh's middle in pixels, mirrored.
        static readonly (string Name, int Skin, Vector3 Middle, bool Mirrored)[] Limbs =
        {
            ("Head", 0, new Vector3(0f, 4f, 0f), false), ("Body", 1, new Vector3(0f, 5f, 0f), false),
            ("Right arm", 2, new Vector3(0f, -3.5f, 0f), false), ("Left arm", 2, new Vector3(0f, -3.5f, 0f), true),
            ("Right leg", 3, new Vector3(0f, -5f, 0f), false), ("Left leg", 3, new Vector3(0f, -5f, 0f), true),
        };
        const int Layers = 4;
        static readonly Mesh[] meshes = new Mesh[Limbs.Length * Layers];

        /// <summary>The item in each box of a dress; none for no dress.</summary>
        public static byte[] Boxes(Equipped equipped)
        {
            var boxes = new byte[equipped?.Size ?? 0];
            for (var i = 0; i < boxes.Length; i++) boxes[i] = equipped.Item(i);
            return boxes;
        }

        /// <summary>What is worn, as a word that changes only when it does.</summary>
        public static string Key(byte worn, byte[] boxes) => worn + ":" + (boxes == null ? "" : string.Join(",", boxes));

        public static void Dress(BoxBody body, Definitions defs, byte worn, byte[] boxes, Skins skins,
            PictureModels models, Game game, List<GameObject> pieces)
        {
            if (body == null || defs == null || !skins) return;
            var armourBox = Equipment.ArmourBox(defs);
            var layer = 0;
            var armour = defs.Item(worn);
            if (armour != null && armour.Skin.Length > 0)
                Layer(body, armour, Equipment.SlotOf(defs, armourBox, out _)?.Body ?? -1, layer++, skins, models, game, pieces);
            else if (armour != null)
            {
                var colour = Colour(armour, models);
                Puppets.Dress(body, skins.Plain(colour), skins.Plain(colour * 0.7f), game, pieces);
            }
            for (var box = 0; boxes != null && box < boxes.Length; box++)
            {
                // The armour box is worn through worn, never through the boxes.
                var item = box == armourBox ? null : defs.Item(boxes[box]);
                if (item == null || item.Skin.Length == 0 && item.Kind != ItemKind.Armour) continue;
                Layer(body, item, Equipment.SlotOf(defs, box, out _)?.Body ?? -1, layer++, skins, models, game, pieces);
            }
        }

        static Color Colour(ItemDef item, PictureModels models)
        {
            var c = Skins.ColourOf(models ? models.Picture(item.ShownLook) : null);
            c.a = 1f;
            return c;
        }

        /// <summary>One item laid over the limbs of a place (head, chest, legs, feet, hands, back; any other: all),
        /// each later item a little further out.</summary>
        static void Layer(BoxBody body, ItemDef item, int place, int layer, Skins skins, PictureModels models, Game game,
            List<GameObject> pieces)
        {
            var material = item.Skin.Length > 0 ? skins.Layer(item.Skin) : null;
            if (!material) material = skins.Plain(Colour(item, models));
            var limbs = place switch { 0 => 0b1, 1 => 0b1110, 2 or 3 => 0b110000, 4 => 0b1100, 5 => 0b10, _ => 0b111111 };
            var on = new[] { body.Head, body.Body, body.ArmRight, body.ArmLeft, body.LegRight, body.LegLeft };
            layer = Mathf.Min(layer, Layers - 1);
            for (var i = 0; i < Limbs.Length; i++)
            {
                if ((limbs & 1 << i) == 0) continue;
                var l = Limbs[i];
                var mesh = meshes[i * Layers + layer];
                if (!mesh) mesh = meshes[i * Layers + layer] = BoxBody.Box("Worn " + l.Name, l.Skin, l.Middle, l.Mirrored, BoxBody.S * (0.5f + 0.25f * layer));
                var g = new GameObject(item.Name + " (" + l.Name + ")");
                g.transform.SetParent(on[i], false);
                g.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = g.AddComponent<MeshRenderer>();
                r.sharedMaterial = material;
                r.shadowCastingMode = ShadowCastingMode.On;
                g.AddComponent<LampLit>().game = game;
                pieces.Add(g);
            }
        }
    }
}
