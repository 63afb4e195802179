using Vellevan.Core;
using UnityEngine;

namespace Vellevan
{
    /// <summary>What a figure holds: the item in each hand, each made from its own definition and set on the hand
    /// point of the part it is on. Each is played by its own grip, and their poses are laid over the one a move wrote.</summary>
    public sealed class HeldThings
    {
        public byte Right, Left;
        /// <summary>The grips of the two held things: the leading one and the other one.</summary>
        public Transform MainHeld => mainGrip;
        public Transform OffHeld => offGrip;
        /// <summary>How many strikes have been played on the main grip.</summary>
        public int Strikes { get; private set; }
        /// <summary>When set, the clock every held thing is played on instead of the one passed in.</summary>
        public static float? ClockAt;
        Transform mainHand, offHand, mainGrip, offGrip;
        /// <summary>The players of the two held things.</summary>
        public readonly GripPlay Main = new GripPlay(), Off = new GripPlay();
        bool mainOnGrip, offOnGrip;            // whether a model sits on each grip for a move to turn
        int attacksSeen = -1;                // the last count of swings seen used to catch ones unseen (-1: first look)
        readonly MovePose both = new MovePose();
        /// <summary>Whether the left hand's item leads: only if the right one is not a bow or a two-handed one,
        /// and the left one is.</summary>
        static bool LeftIsMain(Definitions defs, byte right, byte left)
        {
            var r = defs.Item(right);
            if (r != null && (r.Kind == ItemKind.Bow || r.Kind == ItemKind.Throw))
                return false;
            var l = defs.Item(left);
            return l != null && (l.Kind == ItemKind.Bow || l.Kind == ItemKind.Throw);
        }

        /// <summary>Take off what it is holding (before it is set on another model's arm).</summary>
        public void Clear()
        {
            if (mainHand) Object.Destroy(mainHand.gameObject);
            if (offHand) Object.Destroy(offHand.gameObject);
            mainHand = offHand = mainGrip = offGrip = null;
            made = false;
        }

        public void Hold(FigureBody body, Definitions defs, PictureModels models, Game game, byte right, byte left, float clock)
        {
            // Nothing is rebuilt while the same two items are held and the last build showed both;
            // a failed build leaves made false so the next call tries again.
            if (made && right == Right && left == Left) return;
            Clear();
            Right = right; Left = left;
            var figure = body.Figure;
            bool lead = LeftIsMain(defs, right, left);          // the left hand holds a bow or a two-handed one
            var mainDef = defs.Item(lead ? left : right);
            var offDef = defs.Item(lead ? right : left);
            Main.Hold(mainDef, GripPlay.GripOf(mainDef, defs), clock);
            // A two-handed item goes on the left hand when there is one, a leading left item on
            // the left hand, and anything else on the right hand, falling back to the left.
            var mark = mainDef != null && mainDef.Kind == ItemKind.Throw && figure.LeftHand != null ? figure.LeftHand
                : lead ? figure.LeftHand : figure.RightHand ?? figure.LeftHand;
            var other = lead ? figure.RightHand : figure.LeftHand;
            // A figure with one hand for both points gets no off piece, so two models never share
            // a hand.
            if (other == mark) other = null;
            // The off grip is only given an item when there is a hand to hold it, so its player
            // stays empty otherwise.
            Off.Hold(offDef != null && other != null ? offDef : null, offDef != null && other != null ? GripPlay.GripOf(offDef, defs) : null, clock);
            made = true;
            if (mainDef != null && mark != null && !Make(body, models, game, defs, mainDef, mark, out mainHand, out mainGrip, out mainOnGrip)) made = false;
            if (offDef != null && other != null && !Make(body, models, game, defs, offDef, other, out offHand, out offGrip, out offOnGrip)) made = false;
        }
        bool made;

        /// <summary>Make one piece on a hand point: a hand under the part it is on, a grip under it that a move turns,
        /// and the block or model on the grip. False if nothing could be shown.</summary>
        static bool Make(FigureBody body, PictureModels models, Game game, Definitions defs, ItemDef def, HandPoint point, out Transform hand, out Transform grip, out bool onGrip)
        {
            hand = null; grip = null; onGrip = false;
            // A point whose part index is out of range places nothing but still counts as done, so
            // Hold does not keep retrying it.
            if (point.Part < 0 || point.Part >= body.Figure.Parts.Count) return true;
            var part = body.Figure.Parts[point.Part];
            hand = new GameObject("Hand (" + def.Name + ")").transform;            // so the piece can sit where its hand is
            hand.SetParent(body.Part(point.Part), false);
            // The hand point is given relative to the part's box, so its joint offset is taken off
            // first, as the part's transform sits at the joint.
            hand.localPosition = new Vector3(part.X - part.JointX + point.X, part.Y - part.JointY + point.Y, part.Z - part.JointZ + point.Z);
            // Undoes the 0.0625 pixel scale of the body part, so a piece set on the grip comes out
            // at its own size.
            hand.localScale = Vector3.one / 0.0625f;
            grip = new GameObject("Grip").transform; grip.SetParent(hand, false);  // what it holds, on the grip a move writes
            GameObject piece;
            if (def.Kind == ItemKind.Block)
            {
                piece = game ? BlockModel.Make(defs.Block(def.Block), game, grip, 0.26f, true) : null;
                if (piece) { piece.transform.localPosition = new Vector3(0f, -0.13f, 0.156f); piece.transform.localRotation = Quaternion.Euler(20f, 30f, 0f); }
            }
            else
            {
                // blades and clubs point down the grip, a shield sits on the arm
                bool downsword = def.Kind == ItemKind.Sword;
                var shape = def.Kind == ItemKind.Shield ? PictureModels.Shape.Shield : def.Kind == ItemKind.Throw ? PictureModels.Shape.Spear
                    : downsword ? PictureModels.Shape.Sword : PictureModels.Shape.Mace;
                piece = models ? models.Make(def.ShownLook, grip, true, shape) : null;
                if (piece)
                {
                    // The shield's sideways offset is mirrored by the side of the body the arm's
                    // joint is on.
                    if (def.Kind == ItemKind.Shield) piece.transform.localPosition = new Vector3(part.JointX < 0f ? Puppets.ShieldOnArm.x : -Puppets.ShieldOnArm.x, Puppets.ShieldOnArm.y, Puppets.ShieldOnArm.z);
                    else if (downsword) { piece.transform.localScale = Vector3.one * 0.30f; piece.transform.localPosition = new Vector3(0f, -0.06f, 0.08f); piece.transform.localRotation = Quaternion.Euler(0f, 90f, 0f); }
                    else if (def.Kind != ItemKind.Throw) piece.transform.localRotation = Quaternion.Euler(0f, 0f, 45f) * Quaternion.Euler(90f, 0f, 0f);
                    // Only a non-block model is marked as on the grip, so a held block is never
                    // turned by a move.
                    onGrip = true;
                }
            }
            if (piece) return true;
            // nothing to show: take the hand off again
            Object.Destroy(hand.gameObject); hand = null; grip = null;
            return false;
        }

        /// <summary>What it is drawn on that frame: the pose a move wrote with the held things' poses laid over it,
        /// or theirs alone if it has none; and its windup while drawn.</summary>
        public MovePose Pose(FigureBody body, Definitions defs, MovePose written, in AnimalState state, double tick, int tickRate, float clock)
        {
            var figure = body.Figure;
            var mainWeapon = Main.Weapon;
            // When set, the shared clock replaces the one passed in, so every held thing plays in
            // step.
            if (ClockAt.HasValue) clock = ClockAt.Value;                            // one clock for every animal on the figure
            // a swing taken (and discarded) since the last frame is a hit or a block all the same - count it
            if (attacksSeen >= 0 && state.Attacks != attacksSeen && Main.Grip != null)
            {
                // Only a main weapon that is not two-handed gives its cooldown in seconds, so 500
                // ms becomes 0.5; otherwise 0 is passed.
                Main.Strike(defs, state.Attack, clock, mainWeapon != null && mainWeapon.Kind != ItemKind.Throw ? mainWeapon.CooldownMs / 1000f : 0f);
                Strikes++;
            }
            attacksSeen = state.Attacks;
            Windup = 0f;
            if (mainWeapon != null && mainWeapon.Kind == ItemKind.Throw && state.DrawnAt != 0 && tickRate > 0)
                Windup = Mathf.Clamp01((float)((tick - state.DrawnAt) / ItemDef.Ticks(mainWeapon.DrawMs, tickRate)));
            bool onArm = Main.Build(defs, clock, Windup, 0f, 0f, figure, false);
            bool onOff = Off.Build(defs, clock, 0f, 0f, 0f, figure, true);
            if (!onArm && !onOff) return written;
            // The written pose serves as the base only if it covers every part of the figure;
            // otherwise the main grip's pose is used, or else the off grip's.
            var using_ = (written != null && written.Any && written.Whole == figure.Parts.Count) ? written : (onArm ? Main.Pose : Off.Pose);
            both.Copy(using_);                       // the combined whole: the base pose, and whichever model is in play over it
            // The base pose is not laid over itself twice.
            if (onArm && using_ != Main.Pose) both.Lay(Main.Pose);
            if (onOff && using_ != Off.Pose) both.Lay(Off.Pose);
            return both;
        }
        public float Windup { get; private set; }

        /// <summary>Turn and shift each grip that holds a model the way the pose says for it.</summary>
        public void Place(MovePose pose)
        {
            if (mainGrip && mainOnGrip) OnGrip(mainGrip, pose, pose?.Held ?? 0);
            if (offGrip && offOnGrip) OnGrip(offGrip, pose, pose?.OffHeld ?? 0);
        }
        static void OnGrip(Transform held, MovePose w, int h)
        {
            float weight = w != null && w.Any && h < w.Weight.Length ? Mathf.Min(1f, w.Weight[h]) : 0f;
            var turn = weight > 0f ? Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(w.TurnX[h], w.TurnY[h], w.TurnZ[h]), weight) : Quaternion.identity;
            // Pose shifts are in pixels while the grip sits under a hand scaled by 1/0.0625, so 16
            // pixels at weight 0.5 move it half of one unit.
            var shift = weight > 0f ? new Vector3(w.ShiftX[h], w.ShiftY[h], w.ShiftZ[h]) * (0.0625f * weight) : Vector3.zero;
            held.SetLocalPositionAndRotation(shift, turn);
        }
    }
}
