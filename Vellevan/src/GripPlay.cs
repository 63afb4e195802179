using System;
using UnityEngine;
using Core = Vellevan.Core;

namespace Vellevan
{
    /// <summary>
    /// Plays what a person holds by the definitions' moves: the grip's strike, its guard, its windup and the move it rests on,
    /// blended in that order onto the body's pose, or onto a view pose of the arms and the held item.
    /// </summary>
    public sealed class GripPlay
    {
        /// <summary>How long a finished strike takes to fade out, in seconds.</summary>
        public const float FadeOut = 0.1f;

        /// <summary>The most a strike is sped up to fit within the cooldown.</summary>
        public const float MostSqueeze = 2f;

        /// <summary>The move being struck, while the strike is still going; -1 when there is none.</summary>
        public int Playing => striking;

        /// <summary>When the last strike began.</summary>
        public float StruckAt => struckAt;

        /// <summary>The grip in his hand, and the item that is there.</summary>
        public Core.GripDef Grip => grip;
        public Core.ItemDef Weapon => weapon;

        /// <summary>A person's figure, used where no other is given.</summary>
        public static readonly Core.Figure Person = Core.Figures.Make("person");


        private Core.GripDef grip;
        private Core.ItemDef weapon;
        private int striking = -1;
        private float struckAt = -100f;
        private float speed = 1f;
        private float restFrom;
        public readonly Core.MovePose Pose = new Core.MovePose();

        /// <summary>What is in his hand, and the grip it is held with.</summary>
        public void Hold(Core.ItemDef held, Core.GripDef g, float now)
        {
            if (held == weapon && g == grip) return;
            weapon = held;
            grip = g;
            // A strike begun under another grip would index moves that no longer fit.
            striking = -1;              // a new grip drops whatever strike it had
            restFrom = now;             // and rests from here
        }

        /// <summary>The strike the grip has for this attack, played, when the grip has one.</summary>
        public void Strike(Core.Definitions defs, int attackIndex, float now, float cooldownSeconds)
        {
            if (grip == null) return;
            // A drawn weapon always uses the release move where the grip has one. The attack index
            // is clamped, so an index out of range plays the first or last attack.
            int m = weapon != null && weapon.Draws && grip.Release >= 0 ? grip.Release
                  : grip.Attacks.Length > 0 ? grip.Attacks[Mathf.Clamp(attackIndex, 0, grip.Attacks.Length - 1)] : grip.Release;
            Play(defs, m, now, cooldownSeconds);

        }

        /// <summary>The grip's release move, played.</summary>
        public void Release(Core.Definitions defs, float now)
        {
            if (grip != null) Play(defs, grip.Release, now);
        }

        void Play(Core.Definitions defs, int m, float now, float cooldownSeconds = 0)
        {
            // An index out of range leaves the strike as it was.
            if (defs == null || m < 0 || m >= defs.Moves.Count) return;
            striking = m;
            struckAt = now;

            // A move longer than the cooldown is sped up to fit it, up to MostSqueeze.
            float length = defs.Moves[m].Length / 100f;
            // A 1.5s move with a 0.5s cooldown would need 3x, so it stops at 2x and runs over by
            // 0.25s.
            speed = cooldownSeconds > 0.01f && length > cooldownSeconds ? Mathf.Min(MostSqueeze, length / cooldownSeconds) : 1f;
        }

        private bool Striking(Core.Definitions defs, float now, out Core.MoveDef m, out float t, out float weight)
        {
            m = null; t = weight = 0f;
            if (striking < 0 || defs == null || striking >= defs.Moves.Count) return false;
            m = defs.Moves[striking];
            // The elapsed time is scaled, so t0 is in move time and not wall time.
            float t0 = (now - struckAt) * speed;
            float run = m.Length / 100f;
            if (t0 < 0f) t0 = 0f;
            // This divides back by speed, so the fade is always FadeOut seconds of wall time,
            // whatever the squeeze.
            float late = (t0 - run) / speed;
            // Clearing striking here ends Playing once the fade is over.
            if (late >= FadeOut) { striking = -1; return false; }
            t = Mathf.Min(t0, run) * 100f;
            // At 0.05s late the weight is 0.5, so the pose is held on its last frame while it
            // fades.
            weight = late <= 0f ? 1f : 1f - late / FadeOut;
            return true;
        }

        private Core.MoveDef Move(Core.Definitions defs, int m) =>
            defs == null || m < 0 || m >= defs.Moves.Count ? null : defs.Moves[m];

        /// <summary>What the grip does to the person's body, written to <see cref="Pose"/>: true when it moves anything.</summary>
        public bool Build(Core.Definitions defs, float now, float windup, float aimPitch)
            => Build(defs, now, windup, aimPitch, 0f, null, false);

        /// <summary>
        /// The grip's strike, guard, windup and rest on the figure's body, each as its own layer. figure is the body to pose,
        /// <see cref="Person"/> where null; offHand puts the moves on the other hand.
        /// </summary>
        public bool Build(Core.Definitions defs, float now, float windup, float aimPitch, float guard, Core.Figure figure, bool offHand)
        {
            Core.Figure body = figure ?? Person;
            // Begin runs before the early return, so Pose is always cleared even when nothing is
            // built.
            Pose.Begin(body.Parts.Count);
            if (grip == null || defs == null) { Pose.End(); return false; }

            float shows = 0f;

            // The strike, fading out once it has run its length.
            if (Striking(defs, now, out Core.MoveDef strike, out float t, out float used))
            {
                Pose.Add(body, strike, t, used, offHand);
                Pose.EndLayer();
                // Only the release counts toward the aim tilt, and at its fading weight.
                if (striking == grip.Release) shows = used;
            }

            // The guard and the windup, each at the point its amount says.
            Core.MoveDef rest = Move(defs, grip.Guard);
            if (rest != null && guard > 0f)
            {
                Pose.Add(body, rest, Mathf.Clamp01(guard) * rest.Length, 1f, offHand);
                Pose.EndLayer();
            }
            Core.MoveDef wind = Move(defs, grip.Windup);
            if (wind != null && windup > 0f)
            {
                Pose.Add(body, wind, Mathf.Clamp01(windup) * wind.Length, 1f, offHand);
                Pose.EndLayer();
                // A windup makes the aim follow in full, over any release weight.
                shows = 1f;
            }

            // The move it rests on, played from when the grip was taken up.

            Core.MoveDef cradle = Move(defs, grip.Rest);
            if (cradle != null)
            {
                // The rest move's time counts from Hold, so a new grip always starts it from its
                // first frame.
                Pose.Add(body, cradle, Core.Moves.Own(cradle, (now - restFrom) * 100f), 1f, offHand);
                Pose.EndLayer();
            }
            Pose.End();

            // A ranged weapon being drawn or released follows the aim's pitch.
            if (weapon != null && weapon.Kind == Core.ItemKind.Bow && shows > 0f && Pose.Any && body == Person)
                foreach (int p in new[] { 2, 3 })        // right, left
                    if (Pose.Weight[p] > 0f) Pose.TurnX[p] -= aimPitch * shows;

            return Pose.Any;
        }

        /// <summary>The grip's view pose, with no guard.</summary>
        public ViewPose View(Core.Definitions defs, float now, float windup)
            => View(defs, now, windup, 0f);

        /// <summary>What the grip does to the arms and the held item, as seen in first person.</summary>
        public ViewPose View(Core.Definitions defs, float now, float windup, float guard)
        {
            var v = new ViewPose();
            if (grip == null || defs == null) return v;

            // How much of each part is still left for later moves to take.
            float heldLeft = 1f, rightLeft = 1f, leftLeft = 1f;

            // Adds a move's turns and shifts by its weight; each part it touches keeps only the rest for the moves after.
            void add(Core.MoveDef m, float t, float weight, bool resting = false)
            {
                if (m == null || weight <= 0f) return;
                if (m.View.Length == 0)
                {
                    // A move with no view tracks: the held item follows the move's held track, where it has one. Resting moves add nothing.
                    if (resting) return;
                    Core.MoveTrack body = m.HeldTrack;
                    if (body == null || heldLeft <= 0f) return;
                    // With heldLeft 0.6 and weight 0.5, w is 0.3 and 0.3 is left for later moves.
                    float w = heldLeft * weight;
                    Vector3 tn = Turns(body, t);
                    v.HeldTurn += w * new Vector3(tn.x, 0f, -tn.y);
                    // The item is pushed forward by the size of its pitch, with 30 degrees giving
                    // one unit.
                    v.HeldShift += w * new Vector3(0f, 0f, Mathf.Abs(tn.x) / 30f);
                    v.Held += w;
                    heldLeft *= 1f - weight;
                    return;
                }

                // Only the first track for each part counts.
                bool self = false, right = false, left = false;
                foreach (Core.MoveTrack track in m.View)
                {
                    Vector3 turns = Turns(track, t), shifts = Shifts(track, t);
                    if (track.Target == Core.MoveTarget.Held && !self)
                    {
                        self = true;
                        float w = heldLeft * weight; v.HeldTurn += w * turns; v.HeldShift += w * shifts; v.Held += w;
                    }
                    else if (track.Target == Core.MoveTarget.Role)
                    {
                        // A track with neither side given moves both arms.
                        if (track.Side != Core.MoveSide.Left && !right)
                        {
                            right = true;
                            float w = rightLeft * weight; v.RightTurn += w * turns; v.RightShift += w * shifts; v.Right += w;
                        }
                        if (track.Side != Core.MoveSide.Right && !left)
                        {
                            left = true;
                            float w = leftLeft * weight; v.LeftTurn += w * turns; v.LeftShift += w * shifts; v.Left += w;
                        }
                    }
                }
                // Each part's share shrinks only once per move, even where it has several tracks.
                if (self) heldLeft *= 1f - weight;
                if (right) rightLeft *= 1f - weight;
                if (left) leftLeft *= 1f - weight;
            }
            // The order here matches Build: strike, guard, windup, rest.
            if (Striking(defs, now, out Core.MoveDef strike, out float st, out float used))
                add(strike, st, used);

            Core.MoveDef rest = Move(defs, grip.Guard);
            if (rest != null && guard > 0f) add(rest, Mathf.Clamp01(guard) * rest.Length, 1f);
            Core.MoveDef wind = Move(defs, grip.Windup);
            if (wind != null && windup > 0f) add(wind, Mathf.Clamp01(windup) * wind.Length, 1f);
            Core.MoveDef cradle = Move(defs, grip.Rest);
            if (cradle != null) add(cradle, Core.Moves.Own(cradle, (now - restFrom) * 100f), 1f, resting: true);
            return v;
        }

        static Vector3 Turns(Core.MoveTrack track, float t)
            => new Vector3(Way(track, 0, t), Way(track, 1, t), Way(track, 2, t)) / 10f;

        static Vector3 Shifts(Core.MoveTrack track, float t)
            => new Vector3(Way(track, 3, t), Way(track, 4, t), Way(track, 5, t)) / 8f;

        static float Way(Core.MoveTrack track, int way, float t)
            => track.Ways[way] == null ? 0f : Core.Moves.Value(track.At, track.Ways[way], t);

        /// <summary>The rotation a written turn stands for: the pitch and roll as written, the yaw the other way round.</summary>
        public static Quaternion Turned(Vector3 written) => Quaternion.Euler(written.x, -written.y, written.z);

        public static Core.GripDef GripOf(Core.ItemDef weapon, Core.Definitions defs)
        {
            if (weapon == null) return null;
            if (weapon.Grip != null) return weapon.Grip;
            // Only a fist item with Id 0 borrows the definitions' fist grip, and where defs is
            // null the result is null.
            return weapon.Id == 0 && weapon.Name == "fist" ? defs?.Fist?.Grip : null;
        }
    }
}
