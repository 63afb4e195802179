using System.Collections.Generic;
using Vellevan.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Vellevan
{
    /// <summary>
    /// An animal drawn from its figure: a box (or a ball) for each part, turning at its joint under the part it sits on.
    /// The root stands at the feet; below it everything is in squares, sixteen to a block, times the animal's size.
    /// </summary>
    public sealed class FigureBody
    {
        const float S = BoxBody.S;
        /// <summary>How fast a breath, a sway and a wingbeat turn, a turn being two pi.</summary>
        public const float BreatheRate = 2.5f, SwayRate = 1.3f, FlapRate = 14f;
        public readonly Transform Root;
        public readonly Figure Figure;
        /// <summary>How tall it is drawn, in world units: the top of its highest box or block.</summary>
        public readonly float Tall;
        readonly float size, lie;
        readonly Transform whole;
        readonly Transform[] parts;
        readonly Vector3[] joints, rest;
        readonly MeshRenderer[] renderers;
        readonly bool[] glows;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        MovementLevels levels;
        float lamp = -1f, skyLight = 1f;
        Color tint = Color.white, lampHue = LightField.Warm;
        Vector3 lampWay;
        static readonly int LampId = Shader.PropertyToID("_Lamp");
        static readonly int ColourId = Shader.PropertyToID("_Color");
        static readonly int SkyId = Shader.PropertyToID("_Sky");
        static readonly int HueId = Shader.PropertyToID("_LampColor");
        static readonly int WayId = Shader.PropertyToID("_LampWay");
        static readonly int GlowId = Shader.PropertyToID("_Glow");
        // The part meshes are made once for each figure and shared by every animal drawn with it.
        static readonly Dictionary<Figure, Mesh[]> meshes = new Dictionary<Figure, Mesh[]>();

        public FigureBody(string name, Transform parent, Figure figure, float size, Material skin, bool shadows)
        {
            Figure = figure;
            this.size = size;
            Root = new GameObject(name).transform;
            Root.SetParent(parent, false);
            whole = new GameObject("Whole").transform;
            whole.SetParent(Root, false);
            whole.localScale = Vector3.one * (S * size);
            if (!meshes.TryGetValue(figure, out var made)) meshes[figure] = made = Meshes(figure);
            var n = figure.Parts.Count;
            parts = new Transform[n];
            joints = new Vector3[n];
            rest = new Vector3[n];
            renderers = new MeshRenderer[n];
            glows = new bool[n];
            var top = figure.Blocks != null ? figure.Blocks.SizeY * 16f : 0f;
            for (var i = 0; i < n; i++)
            {
                var p = figure.Parts[i];
                joints[i] = new Vector3(p.JointX, p.JointY, p.JointZ);
                // A part sits on an earlier one, so its parent is always made before it.
                rest[i] = p.On >= 0 ? joints[i] - joints[p.On] : joints[i];
                var go = new GameObject(p.Name);
                parts[i] = go.transform;
                parts[i].SetParent(p.On >= 0 ? parts[p.On] : whole, false);
                parts[i].localPosition = rest[i];
                go.AddComponent<MeshFilter>().sharedMesh = made[i];
                var r = renderers[i] = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = skin;
                r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
                r.receiveShadows = shadows;
                r.renderingLayerMask = 9u;
                glows[i] = p.Glow;
                top = Mathf.Max(top, p.Y + p.H / 2f);
                // Asleep, the body sinks by most of its longest leg.
                if (p.Moves == PartMoves.Leg) lie = Mathf.Max(lie, p.H * 0.6f);
            }
            Tall = top * S * size;
            Push();
        }

        static Mesh[] Meshes(Figure f)
        {
            var made = new Mesh[f.Parts.Count];
            var side = f.Side;
            for (var i = 0; i < made.Length; i++)
            {
                var p = f.Parts[i];
                var at = i;
                BoxBody.FacePlace place = (int face, out int x, out int y, out int across, out int down) =>
                    f.FaceAt(at, face, out x, out y, out across, out down);
                // The mesh hangs off the joint, so its middle is the box's middle less the joint.
                var middle = new Vector3(p.X - p.JointX, p.Y - p.JointY, p.Z - p.JointZ);
                made[i] = p.Round ? RoundPart.Ball(f.Name + " " + p.Name, p.W, middle, p.Twin, place, side, 1f)
                    : BoxBody.Box(f.Name + " " + p.Name, p.W, p.H, p.D, middle, p.Twin, place, side, 1f);
            }
            return made;
        }

        /// <summary>The transform of a part, at its joint; its units are squares.</summary>
        public Transform Part(int part) => parts[part];

        public Material Worn => renderers.Length == 0 || !renderers[0] ? null : renderers[0].sharedMaterial;

        public void Wear(Material skin)
        {
            foreach (var r in renderers) r.sharedMaterial = skin;
        }

        public void CastShadows(bool on)
        {
            foreach (var r in renderers) r.shadowCastingMode = on ? ShadowCastingMode.On : ShadowCastingMode.Off;
        }

        /// <summary>Lights or darkens a glowing part.</summary>
        public void Glow(int part, bool lit)
        {
            if (glows[part] == lit) return;
            glows[part] = lit;
            Push();
        }

        /// <summary>The lamp light it stands in, a flash over it and the tint it is dyed.</summary>
        public void Light(float lampLight, Color flash, Color dyed)
        {
            var colour = flash * dyed;
            if (Mathf.Abs(lampLight - lamp) < 0.01f && colour == tint) return;
            lamp = lampLight;
            tint = colour;
            Push();
        }

        public void Sky(float sky, Color hue, Vector3 way)
        {
            if (Mathf.Abs(sky - skyLight) < 0.01f && hue == lampHue && (way - lampWay).sqrMagnitude < 0.0004f) return;
            skyLight = sky;
            lampHue = hue;
            lampWay = way;
            Push();
        }

        void Push()
        {
            block.SetFloat(LampId, lamp);
            block.SetColor(ColourId, tint);
            block.SetFloat(SkyId, skyLight);
            block.SetColor(HueId, lampHue);
            block.SetVector(WayId, lampWay);
            for (var i = 0; i < renderers.Length; i++)
            {
                block.SetFloat(GlowId, glows[i] ? 1f : 0f);
                if (renderers[i]) renderers[i].SetPropertyBlock(block);
            }
        }

        /// <summary>Where the middle, the tip (the end across from the joint) or the foot of a part is now.</summary>
        public Vector3 Point(int part, CuePoint point)
        {
            var p = Figure.Parts[part];
            var middle = Middle(part);
            var local = point switch
            {
                CuePoint.Tip => middle == Vector3.zero ? new Vector3(0f, 0f, p.D / 2f) : middle * 2f,
                CuePoint.Foot => middle + new Vector3(0f, -p.H / 2f, 0f),
                _ => middle,
            };
            return parts[part].TransformPoint(local);
        }

        /// <summary>The middle of a part's front face, and the way it faces.</summary>
        public Vector3 Front(int part, out Vector3 way)
        {
            way = parts[part].forward;
            return parts[part].TransformPoint(Middle(part) + new Vector3(0f, 0f, Figure.Parts[part].D / 2f));
        }

        /// <summary>A spot some squares off a part's middle, as the part is turned now.</summary>
        public Vector3 Spot(int part, Vector3 squares) => parts[part].TransformPoint(Middle(part) + squares);

        public Quaternion Turned(int part) => parts[part].rotation;

        Vector3 Middle(int part)
        {
            var p = Figure.Parts[part];
            return new Vector3(p.X, p.Y, p.Z) - joints[part];
        }

        /// <summary>Where a seat is drawn now and where it would be at rest, and how its part is turned in the
        /// animal's frame. False for a seat the figure lacks.</summary>
        public bool SeatDrawn(int seat, out Vector3 at, out Vector3 still, out Quaternion turn)
        {
            at = still = default;
            turn = Quaternion.identity;
            if (seat < 0 || seat >= Figure.Seats.Count) return false;
            var s = Figure.Seats[seat];
            var spot = new Vector3(s.X, s.Y, s.Z);
            still = Root.TransformPoint(spot * (S * size));
            at = parts[s.Part].TransformPoint(spot - joints[s.Part]);
            turn = Quaternion.Inverse(Root.rotation) * parts[s.Part].rotation;
            return true;
        }

        /// <summary>
        /// Turns each part by its kind of move at the levels the moves play at, then lays a written pose over it.
        /// Without levels every move plays in full, with the air as the hang.
        /// </summary>
        public void Pose(in FigurePose p)
        {
            var m = p.Moving ?? (levels ??= new MovementLevels()).Before(p);
            var l = m.Level;
            var c = m.Clock;
            var air = Mathf.Clamp01(p.Air);
            var stride = Mathf.Sin(p.Stride) * 40f * Mathf.Clamp01(p.Swing) * l[(int)BodyMove.Stride] * (1f - 0.5f * air);
            var sway = Mathf.Sin(c[(int)BodyMove.Sway] * SwayRate) * l[(int)BodyMove.Sway];
            var breathe = Mathf.Sin(c[(int)BodyMove.Breathe] * BreatheRate) * l[(int)BodyMove.Breathe];
            var flap = Mathf.Sin(c[(int)BodyMove.Flap] * FlapRate) * Mathf.Clamp01(p.Flap) * l[(int)BodyMove.Flap];
            var hang = l[(int)BodyMove.Hang];
            var flinch = Mathf.Clamp01(p.Flinch) * l[(int)BodyMove.Flinch];
            var asleep = Mathf.Clamp01(p.Asleep);
            var w = p.Written;
            var written = w != null && w.Any && w.Whole == parts.Length;
            for (var i = 0; i < parts.Length; i++)
            {
                var part = Figure.Parts[i];
                var left = Moves.Left(part);
                // A left part that is not late, or a right one that is, goes out of step, as written moves have it.
                var step = left != part.Late ? -1f : 1f;
                var side = left ? -1f : 1f;
                var dangle = 8f * hang * Mathf.Sin(c[(int)BodyMove.Hang] * 2f + step);
                var turn = part.Moves switch
                {
                    PartMoves.Leg => new Vector3(step * stride + dangle, 0f, side * 60f * asleep),
                    PartMoves.Arm => new Vector3(-step * stride + dangle, 0f, 0f),
                    PartMoves.Head => new Vector3(55f * Mathf.Clamp01(p.Graze) - 12f * flinch + 2f * breathe + 20f * asleep,
                        p.Look + 4f * sway, 0f),
                    PartMoves.Tail => new Vector3(-10f * flinch, 20f * sway, 0f),
                    PartMoves.Wing => new Vector3(0f, 0f, side * 60f * flap),
                    PartMoves.Roll => new Vector3(p.Stride * Mathf.Rad2Deg * l[(int)BodyMove.Roll], 0f, 0f),
                    _ => Vector3.zero,
                };
                var turned = Quaternion.Euler(turn);
                var at = rest[i];
                if (written && w.Weight[i] > 0f)
                {
                    var k = Mathf.Min(1f, w.Weight[i]);
                    turned = Quaternion.Slerp(turned, Quaternion.Euler(w.TurnX[i], w.TurnY[i], w.TurnZ[i]), k);
                    at += new Vector3(w.ShiftX[i], w.ShiftY[i], w.ShiftZ[i]) * k;
                }
                parts[i].SetLocalPositionAndRotation(at, turned);
            }
            var wholeAt = new Vector3(0f, 0.3f * breathe - lie * asleep, 0f) * (S * size);
            var wholeTurn = Quaternion.Euler(-8f * flinch, 2f * sway, 0f);
            if (written && w.Weight[w.Whole] > 0f)
            {
                // The slot past the parts turns and shifts the whole body; its shift is in squares.
                var k = Mathf.Min(1f, w.Weight[w.Whole]);
                wholeTurn = Quaternion.Slerp(wholeTurn, Quaternion.Euler(w.TurnX[w.Whole], w.TurnY[w.Whole], w.TurnZ[w.Whole]), k);
                wholeAt += new Vector3(w.ShiftX[w.Whole], w.ShiftY[w.Whole], w.ShiftZ[w.Whole]) * (S * size * k);
            }
            whole.SetLocalPositionAndRotation(wholeAt, wholeTurn);
        }
    }
}
