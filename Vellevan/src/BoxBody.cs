/*
 * Builds a jointed six-part box figure and poses it from a BoxPose value. The constructor creates
 * a transform tree (whole, hips, body, neck, arms, legs, hands) and puts one mesh from a shared
 * static set on each part. Pose layers walking, flying, sitting, attack, drawing and eating on top
 * of each other, then lets a written MovePose override any part. Light and Sky write into one
 * shared property block and push it to every part renderer only when a value really changes. Box
 * builds the skin-mapped cuboid meshes.
 */
using Vellevan.Core;
using UnityEngine;

namespace Vellevan
{
    // Box figure built from skin pieces. Callers feed it pose values each frame.
    public sealed class BoxBody
    {
        // One skin pixel in world units.
        public const float S = 0.0625f;
        public const float Height = 1.75f;
        public const float SneakHeight = 1.65625f;
        public const float SitForward = 52f;
        public const float SitApart = 34f;
        public const float BenchForward = 84f;
        const float SneakLean = 26f;
        const float SneakLegs = 13f;
        /// <summary>
        /// Distance the hips move back at full sneak.
        /// </summary>
        const float SneakBack = 0.1375f;
        /// <summary>
        /// Height of the hips above the whole joint. The neck is placed the same distance above the
        /// body joint.
        /// </summary>
        const float Hips = 0.625f;
        const float Neck = 1.25f;
        const float Shoulder = 1.15625f;
        /// <summary>
        /// Equals the neck's rest height, since the neck sits Hips (0.625) above a body joint that
        /// is itself 0.625 up.
        /// </summary>
        public const float NeckHeight = 1.25f;
        public const float MostHeadPitch = 70f;
        public const float MostHeadYaw = 85f;
        const float ArmOut = 0.34375f;
        const float LegOut = 0.125f;
        /// <summary>
        /// Part indices into MovePose arrays. Index Parts (6) is the slot for the whole figure,
        /// read near the end of Pose.
        /// </summary>
        public const int HeadPart = 0;
        public const int BodyPart = 1;
        public const int ArmRightPart = 2;
        public const int ArmLeftPart = 3;
        public const int LegRightPart = 4;
        public const int LegLeftPart = 5;
        public const int Parts = 6;
        /// <summary>
        /// Head is the neck joint itself.
        /// </summary>
        public readonly Transform Root, Head, Body, HandRight, HandLeft;
        readonly Transform whole, hips, neck;
        readonly Transform armRight, armLeft, legRight, legLeft;
        public Transform ArmRight => armRight;
        public Transform ArmLeft => armLeft;
        public Transform LegRight => legRight;
        public Transform LegLeft => legLeft;
        public Transform Whole => whole;

        /// <summary>
        /// Every part renderer, in creation order. Wear, Light and Sky change all of them, and Worn
        /// reads the first one.
        /// </summary>
        readonly System.Collections.Generic.List<MeshRenderer> renderers = new System.Collections.Generic.List<MeshRenderer>();
        /// <summary>
        /// Shared by Light and Sky, so each push carries the latest lamp, tint, mark, sky, hue and
        /// direction together.
        /// </summary>
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// Starts at -1 so the first Light call with a lamp value from 0 to 1 is never skipped as
        /// unchanged.
        /// </summary>
        float lamp = -1f;
        Color tint = Color.white, mark = Color.clear;
        static readonly int LampId = Shader.PropertyToID("_Lamp");
        static readonly int ColourId = Shader.PropertyToID("_Color");
        static readonly int MarkId = Shader.PropertyToID("_Mark");

        public const float FlyPaddle = 7f;
        public const float HoldingSwing = 0.35f;
        /// <summary>
        /// Shared by every body and built on the first construction.
        /// </summary>
        static Mesh[] meshes;

        // Builds the six body parts under one root.
        public BoxBody(string name, Transform parent, Material skin, bool shadows = true)
        {
            if (meshes == null) meshes = Meshes();
            Root = new GameObject(name).transform;
            Root.SetParent(parent, false);
            whole = Joint("Whole", Root, Vector3.zero);
            hips = Joint("Hips", whole, new Vector3(0f, Hips, 0f));
            Body = Joint("Body", hips, Vector3.zero);
            Part("Body mesh", Body, meshes[0], skin, shadows);
            neck = Joint("Neck", Body, new Vector3(0f, Hips, 0f));
            Head = neck;
            Part("Head mesh", neck, meshes[1], skin, shadows);
            armRight = Joint("Right arm", Body, new Vector3(ArmOut, 0.53125f, 0f));
            Part("Right arm mesh", armRight, meshes[2], skin, shadows);
            armLeft = Joint("Left arm", Body, new Vector3(-ArmOut, 0.53125f, 0f));
            Part("Left arm mesh", armLeft, meshes[3], skin, shadows);
            legRight = Joint("Right leg", hips, new Vector3(LegOut, 0f, 0f));
            Part("Right leg mesh", legRight, meshes[4], skin, shadows);
            legLeft = Joint("Left leg", hips, new Vector3(-LegOut, 0f, 0f));
            Part("Left leg mesh", legLeft, meshes[5], skin, shadows);
            // Hands sit ArmOut + 0.125 = 0.46875 below the shoulder joint and half a skin pixel
            // forward.
            HandRight = Joint("Right hand", armRight, new Vector3(0f, -ArmOut - 0.125f, 0.5f * S));
            HandLeft = Joint("Left hand", armLeft, new Vector3(0f, -ArmOut - 0.125f, 0.5f * S));
            Pose(default);
        }

        static Transform Joint(string name, Transform parent, Vector3 at)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = at;
            return t;
        }

        void Part(string name, Transform parent, Mesh mesh, Material skin, bool shadows)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = skin;
            r.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = shadows;
            r.renderingLayerMask = 9u;
            renderers.Add(r);
        }

        // Puts one material on every part.
        public void Wear(Material skin)
        {
            foreach (var r in renderers) r.sharedMaterial = skin;
        }

        /// <summary>
        /// Null when there are no renderers or the first one has been destroyed.
        /// </summary>
        public Material Worn => renderers.Count == 0 || !renderers[0] ? null : renderers[0].sharedMaterial;
        public Color Marked => mark;

        public void Light(float lampLight, Color colour) => Light(lampLight, colour, mark);

        public void Light(float lampLight, Color colour, Color marked)
        {
            // Skips the push when the lamp moved less than 0.01 and both colours are unchanged, so
            // it costs little to call this every frame.
            if (Mathf.Abs(lampLight - lamp) < 0.01f && colour == tint && marked == mark) return;
            lamp = lampLight;
            tint = colour;
            mark = marked;
            block.SetFloat(LampId, lamp);
            block.SetColor(ColourId, tint);
            // A mark with alpha at or below zero becomes transparent white; any other mark is sent
            // fully opaque. For example, (1,0,0,0.5) becomes (1,0,0,1).
            block.SetColor(MarkId, mark.a <= 0f ? new Color(1f, 1f, 1f, 0f) : new Color(mark.r, mark.g, mark.b, 1f));
            foreach (var r in renderers) if (r) r.SetPropertyBlock(block);
        }

        float skyLight = 1f;
        Color lampHue = LightField.Warm;
        Vector3 lampWay = Vector3.zero;
        static readonly int SkyId = Shader.PropertyToID("_Sky");
        static readonly int HueId = Shader.PropertyToID("_LampColor");
        static readonly int WayId = Shader.PropertyToID("_LampWay");

        // Sky light, lamp colour and lamp direction go through the same property block.
        public void Sky(float sky, Color hue) => Sky(sky, hue, Vector3.zero);
        public void Sky(float sky, Color hue, Vector3 way)
        {
            // A squared distance of 0.0004 means the direction must move at least 0.02 before the
            // block is pushed again.
            if (Mathf.Abs(sky - skyLight) < 0.01f && hue == lampHue && (way - lampWay).sqrMagnitude < 0.0004f) return;
            skyLight = sky;
            lampHue = hue;
            lampWay = way;
            block.SetFloat(SkyId, skyLight);
            block.SetColor(HueId, lampHue);
            block.SetVector(WayId, lampWay);
            foreach (var r in renderers) if (r) r.SetPropertyBlock(block);
        }

        /// <summary>
        /// Inputs are clamped to 0..1 and applied in layers: stride, fly, sit, attack, draw, eat,
        /// then a written pose. Later layers lerp over earlier ones, so this order sets which
        /// motion wins.
        /// </summary>
        public void Pose(in BoxPose p)
        {
            var fly = Mathf.Clamp01(p.Fly);
            var along = Mathf.Clamp01(p.Along);
            var sneak = Mathf.Clamp01(p.Sneak);
            // Flying cancels the air pose, and being in the air damps the swing by up to 60%. For
            // example, air 1 leaves 0.4 of the swing.
            var air = Mathf.Clamp01(p.Air) * (1f - fly);
            var swing = Mathf.Clamp01(p.Swing) * (1f - 0.6f * air);
            var s = Mathf.Sin(p.Stride);
            // With full swing and Stride at π/2, the legs tilt 48° in opposite directions.
            var stride = s * 48f * swing;
            var lean = SneakLean * sneak;
            var toe = SneakLegs * sneak;
            // The hips drop by the cosine of the leg tilt. At full sneak the tilt is 13°, giving a
            // hip height of about 0.609, and they shift 0.1375 back.
            hips.localPosition = new Vector3(0f, Hips * Mathf.Cos(toe * Mathf.Deg2Rad), -SneakBack * sneak);
            legRight.localRotation = Quaternion.Euler(-stride - 12f * air - toe, 0f, 0f);
            legLeft.localRotation = Quaternion.Euler(stride + 16f * air - toe, 0f, 0f);
            // A slow leg paddle that fades out as along reaches 1.
            var trail = Mathf.Sin(p.Time * 1.7f) * FlyPaddle * (1f - along);
            if (fly > 0f)
            {
                legRight.localRotation = Quaternion.Slerp(legRight.localRotation,
                    Quaternion.Euler(Mathf.Lerp(4f + trail, 6f, along), 0f, Mathf.Lerp(3f, 1f, along)), fly);
                legLeft.localRotation = Quaternion.Slerp(legLeft.localRotation,
                    Quaternion.Euler(Mathf.Lerp(10f - trail, 14f, along), 0f, Mathf.Lerp(-3f, -1f, along)), fly);
            }
            var sit = Mathf.Clamp01(p.Sit);
            if (sit > 0f)
            {
                var apart = p.Astride ? SitApart : 4f;
                var foreLeg = p.Astride ? SitForward : BenchForward;
                legRight.localRotation = Quaternion.Slerp(legRight.localRotation, Quaternion.Euler(-foreLeg, 0f, apart), sit);
                legLeft.localRotation = Quaternion.Slerp(legLeft.localRotation, Quaternion.Euler(-foreLeg, 0f, -apart), sit);
            }
            // Only attack values in [0,1) count; anything else becomes -1 and means no attack. The
            // body twist peaks at 14° when attack is 0.5.
            var attack = p.Attack >= 0f && p.Attack < 1f ? p.Attack : -1f;
            var arc = attack >= 0f ? Mathf.Sin(attack * Mathf.PI) * 14f : 0f;
            var bodyRot = Quaternion.Euler(lean - 9f * p.Flinch, -arc, 0f);
            Body.localRotation = bodyRot;
            var headRot = Quaternion.Euler(-Mathf.Clamp(p.HeadPitch, -MostHeadPitch, MostHeadPitch), Mathf.Clamp(p.HeadYaw, -MostHeadYaw, MostHeadYaw), 0f);
            // Removes the body's rotation so the head keeps its clamped pitch and yaw whatever the
            // body leans, flinches or twists.
            neck.localRotation = Quaternion.Inverse(bodyRot) * headRot;
            var walk = Mathf.Sin(p.Time * 1.9f) * 1.6f;
            var reach = s * 36f * swing;
            var right = new Vector3(reach - lean * 0.6f, 0f, 4f + walk + 14f * air);
            var left = new Vector3(-reach - lean * 0.6f, 0f, -4f - walk - 14f * air);
            if (sit > 0f)
            {
                right = Vector3.Lerp(right, new Vector3(-34f, -10f, 6f), sit);
                left = Vector3.Lerp(left, new Vector3(-34f, 10f, -6f), sit);
            }
            if (fly > 0f)
            {
                right = Vector3.Lerp(right, Vector3.Lerp(new Vector3(trail * 1.4f, 0f, 22f + walk), new Vector3(18f, 0f, 6f), along), fly);
                left = Vector3.Lerp(left, Vector3.Lerp(new Vector3(-trail * 1.4f, 0f, -22f - walk), new Vector3(18f, 0f, -6f), along), fly);
            }
            var mend = 0f;
            if (attack >= 0f)
            {
                // Region rises from 0 to 1 over the first 0.2 and falls back to 0 at 1. Times
                // three and clamped, the arm is fully in the swing from about 0.067 until about
                // 0.733.
                var region = attack < 0.2f ? attack / 0.2f : 1f - (attack - 0.2f) / 0.8f;
                var motion = Mathf.Sin(Mathf.Clamp01(attack / 0.75f) * Mathf.PI);
                mend = Mathf.Clamp01(region * 3f);
                // The arm starts raised to -118° and sweeps forward on a smoothstep between attack
                // 0.15 and 0.75, ending at -22°.
                right = Vector3.Lerp(right, new Vector3(-118f + 96f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((attack - 0.15f) / 0.6f)), -18f * motion, 6f), mend);
            }
            var draw = Mathf.Clamp01(p.Draw);
            if (draw > 0f)
            {
                // Both arms follow the aim pitch, with the right arm 12° lower and turned 38° in.
                var pitch = -(90f + p.AimPitch) - lean;
                left = Vector3.Lerp(left, new Vector3(pitch, 8f, 0f), draw);
                right = Vector3.Lerp(right, new Vector3(pitch + 12f, -38f, 0f), draw);
            }
            var dine = Mathf.Clamp01(p.Eat);
            if (dine > 0f)
            {
                right = Vector3.Lerp(right, new Vector3(-104f - 8f * p.Bob - lean, -34f, 0f), dine);
            }
            // A written pose is used only when it has content and covers exactly Parts (6) parts;
            // otherwise the coded pose stands.
            var held = p.Written != null && p.Written.Any && p.Written.Whole == Parts ? p.Written : null;
            if (held == null)
            {
                armRight.localRotation = Quaternion.Euler(right);
                armLeft.localRotation = Quaternion.Euler(left);
                // The whole joint is reset only when a written pose has moved it.
                if (whole.localRotation != Quaternion.identity || whole.localPosition != Vector3.zero)
                    whole.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            }
            else
            {
                armRight.localRotation = Written(held, ArmRightPart, Quaternion.Euler(right), reach * HoldingSwing - lean * 0.6f);
                // During an attack, mend pulls the right arm back toward the coded swing on top of
                // the written pose.
                if (mend > 0f) armRight.localRotation = Quaternion.Slerp(armRight.localRotation, Quaternion.Euler(right), mend);
                armLeft.localRotation = Written(held, ArmLeftPart, Quaternion.Euler(left), -reach * HoldingSwing - lean * 0.6f);
                neck.localRotation = Written(held, HeadPart, neck.localRotation, 0f);
                Body.localRotation = Written(held, BodyPart, Body.localRotation, lean);
                legRight.localRotation = Written(held, LegRightPart, legRight.localRotation, 0f);
                legLeft.localRotation = Written(held, LegLeftPart, legLeft.localRotation, 0f);
                // The whole-figure weight is capped at 1. The shift is in skin pixels, which is
                // why it is scaled by S.
                var means = held.Weight[Parts];
                var turn = means > 0f ? Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(held.TurnX[Parts], held.TurnY[Parts], held.TurnZ[Parts]), Mathf.Min(1f, means)) : Quaternion.identity;
                var push = means > 0f ? new Vector3(held.ShiftX[Parts], held.ShiftY[Parts], held.ShiftZ[Parts]) * (S * Mathf.Min(1f, means)) : Vector3.zero;
                whole.SetLocalPositionAndRotation(push, turn);
            }
        }

        /// <summary>
        /// A weight at or below zero keeps the coded rotation, a weight of one or more takes the
        /// written one, and anything between slerps. addX is added to the written X turn so the
        /// stride swing or lean still shows through.
        /// </summary>
        static Quaternion Written(MovePose w, int part, Quaternion code, float addX)
        {
            var m = w.Weight[part];
            if (m <= 0f) return code;
            var blend = Quaternion.Euler(w.TurnX[part] + addX, w.TurnY[part], w.TurnZ[part]);
            return m >= 1f ? blend : Quaternion.Slerp(code, blend, m);
        }
        /// <summary>
        /// The constructor takes these by index: 0 body, 1 head, 2 and 3 arms, 4 and 5 legs. The
        /// left limbs are mirrored copies.
        /// </summary>
        static Mesh[] Meshes()
        {
            return new[]
            {
                Box("Body", 1, new Vector3(0f, 5f, 0f), false),
                Box("Head", 0, new Vector3(0f, 4f, 0f), false),
                Box("Right arm", 2, new Vector3(0f, -3.5f, 0f), false),
                Box("Left arm", 2, new Vector3(0f, -3.5f, 0f), mirrored: true),
                Box("Right leg", 3, new Vector3(0f, -5f, 0f), false),
                Box("Left leg", 3, new Vector3(0f, -5f, 0f), mirrored: true)
            };
        }

        public delegate void FacePlace(int face, out int x, out int y, out int across, out int down);

        // Builds a skin-mapped box for one body part.
        public static Mesh Box(string name, int part, Vector3 middle, bool mirrored, float grow = 0f) =>
            Box(name, Skin.Wide(part), Skin.Tall(part), Skin.Deep(part), middle, mirrored,
                (int face, out int x, out int y, out int across, out int down) =>
                    Skin.FaceAt(part, face, out x, out y, out across, out down), 64, S, grow);

        // Builds a box of the given size; place picks each face's area on the texture.
        public static Mesh Box(string name, int wide, int tall, int deep, Vector3 middle,
            bool mirrored, FacePlace place, int side, float unit, float grow = 0f)
        {
            // grow is added on both sides. For example, 8 pixels wide at S is 0.5, and a grow of
            // 0.03 makes it 0.56.
            var w = wide * unit + grow * 2f;
            var t = tall * unit + grow * 2f;
            var d = deep * unit + grow * 2f;
            var v = new System.Collections.Generic.List<Vector3>();
            var n = new System.Collections.Generic.List<Vector3>();
            var uv = new System.Collections.Generic.List<Vector2>();
            var tris = new System.Collections.Generic.List<int>();
            // Each entry gives the skin cell, the outward normal, the face's across and up axes,
            // and its extents along them. The +x face uses cell 3 and the -x face cell 2.
            foreach (var (face, outward, across, up, ww, tt) in new[]
            {
                (0, Vector3.forward, Vector3.left, Vector3.up, w, t),
                (1, Vector3.back, Vector3.right, Vector3.up, w, t),
                (3, Vector3.right, Vector3.forward, Vector3.up, d, t),
                (2, Vector3.left, Vector3.back, Vector3.up, d, t),
                (4, Vector3.up, Vector3.left, Vector3.back, w, d),
                (5, Vector3.down, Vector3.left, Vector3.forward, w, d)
            })
            {
                // Mirroring swaps the two side cells and, further down, flips u, so a left limb
                // shows the right limb's skin reversed.
                var cell = mirrored && face == 3 ? 2 : mirrored && face == 2 ? 3 : face;
                place(cell, out var px, out var py, out var pw, out var ph);
                var u0 = (float)px / side;
                var u1 = (float)(px + pw) / side;
                // Skin rows count from the top while v counts from the bottom. For example, py 16
                // and ph 12 on side 64 give v1 0.75 and v0 0.5625.
                var v1 = 1f - (float)py / side;
                var v0 = 1f - (float)(py + ph) / side;
                if (mirrored) (u0, u1) = (u1, u0);
                var size = outward.x != 0 ? w : outward.y != 0 ? t : d;
                // middle is given in skin pixels. For example, the body's (0,5,0) becomes 0.3125
                // up.
                var c = middle * unit + outward * (size / 2f);
                var right = across * (ww / 2f);
                var up2 = up * (tt / 2f);
                var i = v.Count;
                // Corners go round the face in order; the top edge takes v1.
                v.Add(c - right - up2);
                uv.Add(new Vector2(u0, v0));
                v.Add(c - right + up2);
                uv.Add(new Vector2(u0, v1));
                v.Add(c + right + up2);
                uv.Add(new Vector2(u1, v1));
                v.Add(c + right - up2);
                uv.Add(new Vector2(u1, v0));
                for (var k = 0; k < 4; k++) n.Add(outward);
                // Two triangles per face share corner i.
                tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
                tris.Add(i); tris.Add(i + 2); tris.Add(i + 3);
            }
            // Kept out of the hierarchy and out of saved scenes, because these meshes are shared
            // statics that outlive any one body.
            var mesh = new Mesh { name = "Box " + name, hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
