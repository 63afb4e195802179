/*
 * Moves a player body through a block world using fix.16 integers, where 65536 is one unit. Each
 * Step call spends 20 parts, split across ticks of tickRate parts. At a tick's start BeginTick (or
 * Swim or Float) turns input into working speeds UX/UY/UZ. Move then spends each slice on
 * vertical, then x, then z travel, and EndTick turns the working speeds back into stored speeds
 * VX/VY/VZ with friction, gravity and drag. MotionState.Phase keeps the position within the tick
 * between calls. Collision goes through MoveAxis, which uses whole cells, or Sweep over block
 * boxes when the world holds shaped blocks; both also stop at moving platforms while the worldTick
 * overload has them positioned.
 */
using System;

namespace Vellevan.Core;

/// <summary>
/// The player's physics, in fix.16 with time in fixed ticks. Each call advances a fixed number of parts,
/// spread over the ticks it crosses, so the result is the same integers however the calls are sliced.
/// </summary>
public static class Motion
{
    /// <summary>Step result: the body was stopped along x.</summary>
    public const int BumpedX = 1;

    /// <summary>Step result: the body was stopped along z.</summary>
    public const int BumpedZ = 2;

    /// <summary>Step result: the body bounced off the ground.</summary>
    public const int Bounced = 4;

    /// <summary>Step result: a moving platform still overlaps the body after pushing it.</summary>
    public const int Squeezed = 8;

    /// <summary>How far a platform may lift a body out of itself in one tick.</summary>
    public const int MostLift = 196608;

    /// <summary>The least downward speed that can bounce off the ground.</summary>
    public const int LeastBounce = 131072;

    /// <summary>
    /// Bits kept in MotionState.Rebound for an axis whose working speed was just set by a bounce.
    /// For the rest of that tick, Move holds that axis still and EndTick keeps the bounced speed
    /// instead of applying friction or gravity. BeginTick clears them.
    /// </summary>
    public const int ReboundX = 1;
    public const int ReboundZ = 2;
    public const int ReboundY = 4;

    /// <summary>Faster than walking, while Sprinting is held and the player is pushing forward.</summary>
    public const int ForwardEnough = 102; // ~0.8 fix.7 - "some forward" is enough to sprint

    /// <summary>The least step height used while the world holds shaped blocks.</summary>
    public const int HalfStep = 39322;

    /// <summary>
    /// Fly speed multipliers, indexed by input.FlySpeed. Indexes past the end are clamped to the
    /// last entry.
    /// </summary>
    public static readonly int[] FlySpeeds = new int[] { 1, 2, 5, 10, 20 };

    /// <summary>
    /// Sprinting needs Sprint held, Sneak not held, and MoveZ of at least ForwardEnough. Backward
    /// or sideways-only input never sprints.
    /// </summary>
    public static bool Sprinting(in MoveInput input)
    {
        return input.Sprint && !input.Sneak && input.MoveZ >= ForwardEnough;
    }

    /// <summary>
    /// Same as the full overload, with no body physics of the caller's own (BodyPhysics.None).
    /// </summary>
    public static int Step(ref MotionState s, in MoveInput input, PlayerTuning t, World w, int tickRate, int speed, int jump, bool @using, ref Knock knock, bool mayFly = false)
    {
        return Step(ref s, in input, t, w, tickRate, speed, jump, @using, ref knock, mayFly, BodyPhysics.None);
    }

    /// <summary>
    /// Flying is forced off when flight is not allowed. Otherwise each call with input.Fly set
    /// flips it, once per call, not once per tick.
    /// </summary>
    public static int Step(ref MotionState s, in MoveInput input, PlayerTuning t, World w, int tickRate, int speed, int jump, bool @using, ref Knock knock, bool mayFly, in BodyPhysics own)
    {
        if (!mayFly)
        {
            s.Flying = false;
        }
        else if (input.Fly)
        {
            s.Flying = !s.Flying;
        }

        // 20 parts per call, split into ticks of tickRate parts. With tickRate 3, a call starting
        // at Phase 0 runs six full ticks (18 parts) and then 2 parts of a seventh, leaving Phase
        // 2. The next call finishes that tick with 1 part before starting a new one. However the
        // calls are sliced, the same ticks begin and end at the same parts.
        int left = 20;
        int result = 0;
        while (left > 0)
        {
            // Knock and input only take effect at a tick boundary. A tick split across two calls
            // keeps the speeds chosen at its start.
            if (s.Phase == 0)
            {
                if (knock.Any)
                {
                    // The knock is used once and then cleared through the ref, so a caller passing
                    // it again on later calls does not apply it twice.
                    knock.Apply(ref s);
                    knock = default;
                }
                BeginTick(ref s, in input, t, w, speed, jump, @using, in own);
            }

            // A slice never crosses a tick end, so EndTick always runs after exactly tickRate
            // parts of movement.
            int part = Math.Min(left, tickRate - s.Phase);
            // Move results are bit flags, so OR-ing them over all slices reports any bump or
            // bounce that happened during the call.
            result |= Move(ref s, in input, t, w, part, tickRate);
            s.Phase += part;
            left -= part;

            if (s.Phase >= tickRate)
            {
                EndTick(ref s, t, w, in own);
                s.Phase = 0;
            }
        }
        return result;
    }

    /// <summary>
    /// Uses neutral speed and jump factors (65536), no knock, and flight not allowed, which also
    /// clears Flying.
    /// </summary>
    public static int Step(ref MotionState s, in MoveInput input, PlayerTuning t, World w, int tickRate)
    {
        Knock knock = default;
        return Step(ref s, in input, t, w, tickRate, 65536, 65536, false, ref knock, false);
    }

    /// <summary>
    /// Same neutral defaults as the overload above, but passes worldTick so moving platforms take
    /// part.
    /// </summary>
    public static int Step(ref MotionState s, in MoveInput input, PlayerTuning t, World w, int tickRate, uint worldTick)
    {
        Knock knock = default;
        return Step(ref s, in input, t, w, tickRate, 65536, 65536, false, ref knock, false, BodyPhysics.None, worldTick);
    }

    /// <summary>
    /// Platforms only take part when there are some and worldTick is nonzero. Otherwise this is the
    /// plain step with no platform collision.
    /// </summary>
    public static int Step(ref MotionState s, in MoveInput input, PlayerTuning t, World w, int tickRate, int speed, int jump, bool @using, ref Knock knock, bool mayFly, in BodyPhysics own, uint worldTick)
    {
        Platforms platforms = w.Platforms;
        if (platforms == null || platforms.Count == 0 || worldTick == 0u)
        {
            return Step(ref s, in input, t, w, tickRate, speed, jump, @using, ref knock, mayFly, in own);
        }

        // Platforms are placed for worldTick before anything moves. The try/finally makes sure the
        // platform state set for this call is reset even if stepping throws.
        platforms.At(worldTick);
        try
        {
            // The platform carry runs before the body's own movement, so the body first follows
            // its platform and then walks from there.
            int carried = Carried(ref s, t, w, platforms);
            int moved = Step(ref s, in input, t, w, tickRate, speed, jump, @using, ref knock, mayFly, in own);
            BodyBox(in s, t, out long x0, out long x1, out long y0, out long y1, out long z0, out long z1);
            // OnPlatform is refreshed from the body's final box and is read by Carried on the next
            // call, as a platform index plus one.
            s.OnPlatform = platforms.Under(w, x0, x1, y0, z0, z1);
            return moved | carried;
        }
        finally
        {
            // Clearing Seen turns off the platform checks in MoveAxis, Sweep, AnyBlockIn,
            // GroundBelow and Overlaps, which all test Seen != 0. Outside this call, the body only
            // collides with blocks.
            platforms.Seen = 0u;
            platforms.Skip = -1;
        }
    }

    /// <summary>Moves the body with the platform it rides, then out of any platform that moved into it.</summary>
    private static int Carried(ref MotionState s, PlayerTuning t, World w, Platforms platforms)
    {
        // OnPlatform holds a platform index plus one, so 0 means no platform. Out-of-range values
        // are ignored.
        int riding = s.OnPlatform - 1;
        if (riding >= 0 && riding < platforms.Count)
        {
            platforms.Moved(riding, out int rideX, out int rideY, out int rideZ);
            if (rideX != 0 || rideY != 0 || rideZ != 0)
            {
                // Skip excludes the ridden platform from collision while the body follows it, so
                // the platform cannot block its own rider. Y moves first so a rising platform
                // lifts the rider before any sideways travel.
                platforms.Skip = riding;
                MoveAxis(w, ref s, t, 1, rideY);
                MoveAxis(w, ref s, t, 0, rideX);
                MoveAxis(w, ref s, t, 2, rideZ);
                platforms.Skip = -1;
            }
        }

        int result = 0;
        // Second pass: every platform that moved this tick and now overlaps the body pushes the
        // body out of itself.
        for (int index = 0; index < platforms.Count; index++)
        {
            platforms.Moved(index, out int movedX, out int movedY, out int movedZ);
            if (movedX == 0 && movedY == 0 && movedZ == 0)
            {
                continue;
            }

            BodyBox(in s, t, out long x0, out long x1, out long y0, out long y1, out long z0, out long z1);
            if (!platforms.Meets(w, x0, x1, y0, y1, z0, z1, index))
            {
                continue;
            }

            platforms.Skip = index;
            // Pushes along y, then x, then z, each in the platform's direction of travel and only
            // as far as Clearance allows. Each push is capped at 1245184. The loop stops as soon
            // as the body no longer meets the platform.
            for (int round = 0; round < 3; round++)
            {
                int axis = round == 0 ? 1 : round == 1 ? 0 : 2;
                int moved = axis == 1 ? movedY : axis == 0 ? movedX : movedZ;
                if (moved == 0)
                {
                    continue;
                }

                long room = platforms.Clearance(w, index, axis, Math.Sign(moved), x0, x1, y0, y1, z0, z1);
                if (room > 0L)
                {
                    MoveAxis(w, ref s, t, axis, Math.Sign(moved) * (int)Math.Min(room, 1245184L));
                }
                BodyBox(in s, t, out x0, out x1, out y0, out y1, out z0, out z1);
                if (!platforms.Meets(w, x0, x1, y0, y1, z0, z1, index))
                {
                    break;
                }
            }

            long lifted = 0L;
            // If the platform did not move down and the body is still inside it, the body is
            // lifted by up to MostLift in total per platform. The loop stops once lifting is
            // blocked (it moved less than asked) or there is no clearance left.
            while (movedY >= 0 && lifted < MostLift && platforms.Meets(w, x0, x1, y0, y1, z0, z1, index))
            {
                long up = Math.Min(platforms.Clearance(w, index, 1, 1, x0, x1, y0, y1, z0, z1), MostLift - lifted);
                if (up <= 0L)
                {
                    break;
                }
                long before = s.Y;
                MoveAxis(w, ref s, t, 1, (int)up);
                lifted += s.Y - before;
                BodyBox(in s, t, out x0, out x1, out y0, out y1, out z0, out z1);
                if (s.Y - before < up)
                {
                    break;
                }
            }
            platforms.Skip = -1;

            // A body still inside the platform after all this is reported as Squeezed. The value
            // is assigned, not OR-ed, but Squeezed is the only flag this method returns.
            if (platforms.Meets(w, x0, x1, y0, y1, z0, z1, index))
            {
                result = Squeezed;
            }
        }
        return result;
    }

    private static void BeginTick(ref MotionState s, in MoveInput input, PlayerTuning t, World w, int speed, int jump, bool @using, in BodyPhysics own)
    {
        // Start-of-tick housekeeping. The rebound bits only last one tick, the jump cooldown
        // counts down, and speeds below t.Rest snap to zero so tiny drifts die out.
        s.Rebound = 0;
        if (s.JumpWait > 0)
        {
            s.JumpWait--;
        }
        if (Math.Abs(s.VX) < t.Rest)
        {
            s.VX = 0;
        }
        if (Math.Abs(s.VY) < t.Rest)
        {
            s.VY = 0;
        }
        if (Math.Abs(s.VZ) < t.Rest)
        {
            s.VZ = 0;
        }

        bool sprint = !@using && Sprinting(in input);
        int sin = Fix.Sin(input.Yaw);
        int cos = Fix.Cos(input.Yaw);

        // A flyer that left the ground without moving vertically would stay Grounded. Re-checking
        // the ground beneath clears that.
        if (s.Flying && s.Grounded && !GroundBelow(w, in s, t))
        {
            s.Grounded = false;
        }

        int wet = 0;
        int wading = 0;
        int swim = 65536;
        if (w.AnyLiquid)
        {
            ushort liquid = 0;
            if (!s.Flying)
            {
                // Wet depth is only measured when not flying, so a flyer in liquid is never
                // swimming or wading.
                wet = Water.Wet(w, in s, t, out liquid);
            }
            int depth = Fix.Mul(t.Height, t.SwimDepth);
            // Swimming starts once the wet depth reaches Height * SwimDepth. While swimming, Swim
            // builds the tick's speeds and the rest of this method is skipped.
            s.Swimming = wet > 0 && wet >= depth;
            if (wet > 0)
            {
                swim = w.Swim(liquid);
            }
            if (s.Swimming)
            {
                Swim(ref s, in input, t, w, speed, wet, depth, swim);
                return;
            }
            if (wet > 0)
            {
                // wading is the wet fraction of the swim depth in fix.16. For example, being wet
                // to half the swim depth gives 32768.
                wading = Fix.Div(wet, Math.Max(1, depth));
            }
        }

        Felt felt = default;
        // A floating Felt region hands the tick to Float, which uses its own three-axis steering.
        bool feels = !s.Flying && w.Feel(s.X, s.Y, s.Z, in own, out felt);
        if (feels && felt.Floating)
        {
            Float(ref s, in input, t, speed, in felt);
            return;
        }
        if (feels && felt.Jump != 65536)
        {
            jump = Fix.Mul(jump, felt.Jump);
        }

        // The block underfoot only counts while grounded and not flying. It is saved as TickBlock
        // for EndTick's friction and for Move's bounce handling.
        ushort block = s.Grounded && !s.Flying ? Underfoot(w, in s) : (ushort)0;
        s.TickBlock = block;
        int launch = block != 0 ? w.Launch(block) : 0;
        int flySpeed = FlySpeeds[Math.Min((int)input.FlySpeed, FlySpeeds.Length - 1)];

        if (s.Flying)
        {
            // Vertical fly thrust uses the fly speed capped at 5, so the two fastest fly speeds
            // climb no faster than 5. Holding Jump and Sneak together cancels out.
            int lift = t.FlyLift * Math.Min(flySpeed, 5);
            if (input.Jump)
            {
                s.VY += lift;
            }
            if (input.Sneak)
            {
                s.VY -= lift;
            }
            s.JumpWait = 0;
        }
        else if (launch > 0)
        {
            s.VY = launch;
            s.JumpWait = t.JumpWaitTicks;
        }
        else if (input.Jump)
        {
            // A jump needs ground, an expired cooldown, and a block that allows jumping. No
            // recognised block underfoot also counts as allowed.
            if (s.Grounded && s.JumpWait == 0 && (block == 0 || w.JumpOn(block) != 0))
            {
                if (block != 0)
                {
                    jump = Fix.Mul(Math.Max(0, jump), w.JumpOn(block));
                }
                // The jump factor scales jump speed by its square root, so jump height under
                // constant gravity scales roughly with the factor. For jump 262144 (4.0), shifting
                // gives 2^34, whose integer square root is 131072 (2.0), doubling JumpSpeed.
                s.VY = jump == 65536 ? t.JumpSpeed : (int)(t.JumpSpeed * Fix.Sqrt((long)Math.Max(0, jump) << 16) >> 16);
                if (wading > 0)
                {
                    s.VY = Fix.Mul(s.VY, 65536 - Fix.Mul(t.WadeJumpLoss, wading));
                }
                // A sprint jump adds a forward kick along the yaw. Sin feeds x and cos feeds z, so
                // yaw 0 faces +z.
                if (sprint)
                {
                    s.VX += Fix.Mul(sin, t.SprintJump);
                    s.VZ += Fix.Mul(cos, t.SprintJump);
                }
                s.JumpWait = t.JumpWaitTicks;
            }
        }
        else
        {
            // Letting go of Jump clears the cooldown, so the next press jumps at once. Holding
            // Jump keeps the countdown, which limits bunny-hopping.
            s.JumpWait = 0;
        }

        int share = t.InputShare;
        if (input.Sneak)
        {
            share = Fix.Mul(share, t.SneakShare);
        }
        if (@using)
        {
            share = Fix.Mul(share, t.UseShare);
        }
        // Stick input is scaled from its 127 range into fix.16 by share. Full forward with share
        // 65536 gives moveZ 65536.
        long moveX = (long)input.MoveX * share / 127L;
        long moveZ = (long)input.MoveZ * share / 127L;
        long amount = Fix.Sqrt(moveX * moveX + moveZ * moveZ);

        // Acceleration is chosen by state: flying (times the fly speed), grounded (times
        // SprintFactor when sprinting), or airborne. Sprinting picks the sprint variant in each
        // case.
        int accel = s.Flying ? (sprint ? t.FlySprintAccel : t.FlyAccel) * flySpeed
            : s.Grounded ? (sprint ? Fix.Mul(t.GroundAccel, t.SprintFactor) : t.GroundAccel)
            : sprint ? t.AirSprintAccel : t.AirAccel;
        if (speed != 65536)
        {
            accel = (int)((long)accel * Math.Max(0, speed) >> 16);
        }
        if (feels)
        {
            accel = Fix.Mul(accel, s.Grounded && !s.Flying ? felt.Ground : felt.Push);
        }
        if (block != 0)
        {
            accel = Fix.Mul(Fix.Mul(accel, w.Grip(block)), w.SpeedOn(block));
        }
        if (wading > 0)
        {
            // Wading blends acceleration toward the liquid's swim factor in proportion to depth.
            // With swim 0.5 and wading 0.5, the factor is 1 + (0.5 - 1) * 0.5 = 0.75.
            accel = Fix.Mul(accel, 65536 + Fix.Mul(swim - 65536, wading));
        }

        int pushX = 0;
        int pushZ = 0;
        // Input below 655 (about 0.01) is treated as none. Dividing by at least 1.0 keeps gentle
        // input proportional, while longer input is normalised to accel. Full diagonal input gives
        // amount of about 92681, so each component becomes about 0.707 of accel.
        if (amount >= 655L)
        {
            long scale = Math.Max(amount, 65536L);
            long sideways = moveX * accel / scale;
            long forward = moveZ * accel / scale;
            // Rotates the input by yaw into world axes. At yaw 0, pushX is the sideways input and
            // pushZ the forward input.
            pushX = (int)(cos * sideways + sin * forward >> 16);
            pushZ = (int)(cos * forward - sin * sideways >> 16);
        }

        // Wading, airborne, holding Jump and pressing into a block climbs out at ClimbSpeed.
        if (wading > 0 && !s.Grounded && input.Jump && Pushing(w, in s, t, pushX, pushZ))
        {
            s.VY = t.ClimbSpeed;
        }

        // TickGrounded freezes the grounded state at tick start for EndTick. Move may change
        // Grounded partway through the tick.
        s.TickGrounded = s.Grounded && !s.Flying;
        // UX/UY/UZ are the working speeds for this tick. Move spends them, and EndTick turns them
        // back into VX/VY/VZ.
        s.UX = s.VX + pushX;
        s.UY = s.VY;
        s.UZ = s.VZ + pushZ;
    }

    private static void EndTick(ref MotionState s, PlayerTuning t, World w, in BodyPhysics own)
    {
        if (s.Swimming)
        {
            // In water, horizontal speed keeps GroundFriction when the tick started standing and
            // WaterDrag otherwise. Vertical speed always keeps WaterDrag, and no gravity is
            // applied.
            int keep = s.TickGrounded ? t.GroundFriction : t.WaterDrag;
            s.VX = Fix.Mul(s.UX, keep);
            s.VZ = Fix.Mul(s.UZ, keep);
            s.VY = Fix.Mul(s.UY, t.WaterDrag);
            return;
        }

        // A block's own friction wins when it is nonzero. Otherwise grounded ticks use
        // GroundFriction and airborne ticks use AirFriction.
        int friction = s.TickGrounded
            ? (s.TickBlock != 0 && w.Friction(s.TickBlock) != 0 ? w.Friction(s.TickBlock) : t.GroundFriction)
            : t.AirFriction;
        int gravity = t.Gravity;
        int drag = t.Drag;
        if (!s.Flying && w.Feel(s.X, s.Y, s.Z, in own, out Felt felt))
        {
            // Felt regions scale the loss (65536 minus the factor kept), clamped so nothing goes
            // below zero. A friction of 0.6 with felt.Drag 2.0 has its loss of 0.4 doubled to 0.8,
            // leaving 0.2.
            friction = 65536 - Math.Min(65536, Fix.Mul(65536 - friction, s.TickGrounded ? felt.Ground : felt.Drag));
            drag = 65536 - Math.Min(65536, Fix.Mul(65536 - t.Drag, felt.Drag));
            gravity = Fix.Mul(t.Gravity, felt.Gravity);
        }

        s.VX = Fix.Mul(s.UX, friction);
        s.VZ = Fix.Mul(s.UZ, friction);
        // Gravity is taken off before drag, so drag also damps the gravity added this tick. Flyers
        // get FlyDrag and no gravity.
        s.VY = s.Flying ? Fix.Mul(s.UY, t.FlyDrag) : Fix.Mul(s.UY - gravity, drag);

        // An axis that bounced this tick keeps its bounced speed whole, without friction, drag or
        // gravity, so the rebound is not cut short.
        if (s.Rebound != 0)
        {
            if ((s.Rebound & ReboundX) != 0)
            {
                s.VX = s.UX;
            }
            if ((s.Rebound & ReboundZ) != 0)
            {
                s.VZ = s.UZ;
            }
            if ((s.Rebound & ReboundY) != 0)
            {
                s.VY = s.UY;
            }
        }
    }

    // -- Liquid -----------------------------------------------------------

    private static void Swim(ref MotionState s, in MoveInput input, PlayerTuning t, World w, int speed, int wet, int depth, int swim)
    {
        s.JumpWait = 0;
        s.TickBlock = 0;
        // Standing means grounded in water and not pressing Jump. It picks ground friction and
        // keeps the swim push level.
        bool standing = s.Grounded && !input.Jump;

        int share = t.InputShare;
        if (input.Sneak)
        {
            share = Fix.Mul(share, t.SneakShare);
        }
        long moveX = (long)input.MoveX * share / 127L;
        long moveZ = (long)input.MoveZ * share / 127L;
        long amount = Fix.Sqrt(moveX * moveX + moveZ * moveZ);

        // Acceleration is top times the per-tick loss. Since EndTick keeps the same factor, the
        // working speed settles at top: U = U * keep + top * loss gives U = top.
        int loss = 65536 - (standing ? t.GroundFriction : t.WaterDrag);
        int top = Fix.Mul(WalkingTop(t), swim);
        if (speed != 65536)
        {
            top = (int)((long)top * Math.Max(0, speed) >> 16);
        }
        int accel = Fix.Mul(top, loss);

        int pushX = 0;
        int pushY = 0;
        int pushZ = 0;
        if (amount >= 655L)
        {
            long scale = Math.Max(amount, 65536L);
            long sideways = moveX * accel / scale;
            long forward = moveZ * accel / scale;
            // Swimming follows the view pitch, splitting forward push into level and vertical
            // parts. Standing swimmers keep pitch at 0 and push level only.
            int pitch = standing ? 0 : input.Pitch;
            long level = forward * Fix.Cos(pitch) >> 16;
            int sin = Fix.Sin(input.Yaw);
            int cos = Fix.Cos(input.Yaw);
            pushX = (int)(cos * sideways + sin * level >> 16);
            pushZ = (int)(cos * level - sin * sideways >> 16);
            pushY = (int)(forward * Fix.Sin(pitch) >> 16);
        }

        // Near the surface means wet depth is below Height * SurfaceShare.
        bool nearSurface = wet < Fix.Mul(t.Height, t.SurfaceShare);
        int rise;
        if (input.Jump && nearSurface)
        {
            // Near the surface, Jump bobs the body toward a depth of depth + BobAbove at BobRate,
            // clamped between -SinkSpeed and RiseSpeed. Elsewhere, Jump rises at RiseSpeed and no
            // Jump sinks at SinkSpeed.
            rise = Math.Max(-t.SinkSpeed, Math.Min(t.RiseSpeed, Fix.Mul(wet - depth - t.BobAbove, t.BobRate)));
        }
        else
        {
            rise = input.Jump ? t.RiseSpeed : -t.SinkSpeed;
        }

        s.TickGrounded = standing;
        s.UX = s.VX + pushX;
        s.UZ = s.VZ + pushZ;
        // Holding Jump near the surface while pressing into a block climbs out at ClimbSpeed,
        // replacing the vertical speed for this tick.
        if (input.Jump && nearSurface && Pushing(w, in s, t, pushX, pushZ))
        {
            s.UY = t.ClimbSpeed;
            return;
        }
        // Rise is scaled by the loss, so under EndTick's WaterDrag the vertical speed settles at
        // rise itself.
        s.UY = s.VY + pushY + Fix.Mul(rise, 65536 - t.WaterDrag);
    }

    private static void Float(ref MotionState s, in MoveInput input, PlayerTuning t, int speed, in Felt physics)
    {
        s.JumpWait = 0;
        s.TickBlock = 0;
        s.TickGrounded = false;

        long moveX = (long)input.MoveX * t.InputShare / 127L;
        long moveZ = (long)input.MoveZ * t.InputShare / 127L;
        long amount = Fix.Sqrt(moveX * moveX + moveZ * moveZ);

        // Float has no Sneak or Use slowdown. It steers in three axes from pitch and yaw, with
        // Jump and Sneak adding straight up and down push.
        int accel = Fix.Mul(t.AirAccel, physics.Push);
        if (speed != 65536)
        {
            accel = (int)((long)accel * Math.Max(0, speed) >> 16);
        }

        long pushX = 0L;
        long pushY = 0L;
        long pushZ = 0L;
        if (amount >= 655L)
        {
            long scale = Math.Max(amount, 65536L);
            long sideways = moveX * accel / scale;
            long forward = moveZ * accel / scale;
            long level = forward * Fix.Cos(input.Pitch) >> 16;
            int sin = Fix.Sin(input.Yaw);
            int cos = Fix.Cos(input.Yaw);
            pushX = cos * sideways + sin * level >> 16;
            pushZ = cos * level - sin * sideways >> 16;
            pushY = forward * Fix.Sin(input.Pitch) >> 16;
        }
        if (input.Jump)
        {
            pushY += accel;
        }
        if (input.Sneak)
        {
            pushY -= accel;
        }

        // Caps the push so it only adds speed until the velocity along the push direction reaches
        // top. With length 0.1, top 0.3 and 0.25 already along it, room is 0.05 and the push is
        // halved. A body already at or past top gets no push.
        long length = Fix.Sqrt(pushX * pushX + pushY * pushY + pushZ * pushZ);
        if (length > 0L)
        {
            long top = (long)Fix.Mul(WalkingTop(t), Math.Max(0, physics.Push)) * Math.Max(0, speed) >> 16;
            long along = (s.VX * pushX + s.VY * pushY + s.VZ * pushZ) / length;
            long room = Math.Max(0L, Math.Min(length, top - along));
            pushX = pushX * room / length;
            pushY = pushY * room / length;
            pushZ = pushZ * room / length;
        }

        s.UX = s.VX + (int)pushX;
        s.UY = s.VY + (int)pushY;
        s.UZ = s.VZ + (int)pushZ;
    }

    /// <summary>The speed walking settles at on ordinary ground.</summary>
    private static int WalkingTop(PlayerTuning t)
    {
        // The working speed settles where U = U * GroundFriction + GroundAccel, so U = GroundAccel
        // / (1 - GroundFriction). With accel 0.1 and friction 0.9, that is 1.0.
        return Fix.Div(t.GroundAccel, 65536 - t.GroundFriction);
    }

    /// <summary>
    /// Public form of Pushing.
    /// </summary>
    public static bool Against(World w, in MotionState s, PlayerTuning t, int ax, int az)
    {
        return Pushing(w, in s, t, ax, az);
    }

    /// <summary>
    /// Tests a probe 4096 units (one sixteenth of a cell) beyond the body on each pushed axis. An
    /// axis only counts if its push is at least a third of the other's: with ax 1.0 and az 4.0, 3
    /// &lt; 4, so x is not probed.
    /// </summary>
    private static bool Pushing(World w, in MotionState s, PlayerTuning t, int ax, int az)
    {
        if (ax == 0 && az == 0)
        {
            return false;
        }

        BodyBox(in s, t, out long x0, out long x1, out long y0, out long y1, out long z0, out long z1);
        int probeX = Math.Sign(ax) * 4096;
        int probeZ = Math.Sign(az) * 4096;
        if (probeX != 0 && 3L * Math.Abs(ax) >= Math.Abs(az) && AnyBlockIn(w, x0 + probeX, x1 + probeX, y0, y1, z0, z1))
        {
            return true;
        }
        return probeZ != 0 && 3L * Math.Abs(az) >= Math.Abs(ax) && AnyBlockIn(w, x0, x1, y0, y1, z0 + probeZ, z1 + probeZ);
    }

    private static int Move(ref MotionState s, in MoveInput input, PlayerTuning t, World w, int part, int tickRate)
    {
        // One tick is tickRate parts and one second 20 ticks, so whole, 20 * tickRate parts, is a
        // second and each partial move covers U * part / whole. With tickRate 3 and part 1, whole
        // is 60 and the move is a third of the tick's.
        long whole = 20L * tickRate;
        int dy = (int)((long)s.UY * part / whole);
        bool wasGrounded = s.Grounded;
        int bounced = 0;
        // After a block bounce, Move stores the block as TickBlock while TickGrounded stays true,
        // so this test only catches that case. Together with ReboundY, it holds vertical travel
        // still for the rest of the tick after any ground bounce.
        bool skipVertical = s.TickBlock != 0 && !s.TickGrounded || (s.Rebound & ReboundY) != 0;

        if (dy != 0 && !skipVertical)
        {
            bool hit = MoveAxis(w, ref s, t, 1, dy);
            // Grounded is only updated when there is vertical travel this slice. It is true only
            // when the downward move was stopped.
            s.Grounded = hit && dy < 0;
            // Only a landing faster than LeastBounce, without Sneak and not flying, can bounce.
            bool landing = s.Grounded && s.UY < -LeastBounce && !input.Sneak && !s.Flying;
            ushort block = landing ? Underfoot(w, in s) : (ushort)0;
            int bounce = block != 0 ? w.Bounce(block) : 0;
            // The larger of the block's bounce and the tuning's GroundBounce is used. Only the
            // tuning's own bounce sets ReboundY.
            bool ownBounce = landing && t.GroundBounce > bounce;
            if (ownBounce)
            {
                bounce = t.GroundBounce;
            }

            if (bounce > 0)
            {
                // The bounce reverses and scales the working speed. Landing at -3.0 with bounce
                // 0.5 leaves 1.5 upward.
                s.UY = Fix.Mul(-s.UY, bounce);
                s.Grounded = false;
                if (ownBounce)
                {
                    s.Rebound |= ReboundY;
                }
                else
                {
                    s.TickBlock = block;
                }
                bounced = Bounced;
            }
            else if (hit)
            {
                s.UY = 0;
            }
        }

        // The sneak guard keeps a grounded sneaking body from walking off edges. Each horizontal
        // move is undone if no ground lies within the step height below.
        bool guard = t.SneakGuardsEdges && input.Sneak && wasGrounded && s.Grounded && !s.Flying;
        int bumped = 0;

        // An axis that already bounced off a wall this tick does not move again until the tick
        // ends.
        int dx = (s.Rebound & ReboundX) != 0 ? 0 : (int)((long)s.UX * part / whole);
        int step = StepHeight(t, w);
        MotionState before = default;
        if (step > 0)
        {
            // The snapshot is taken after the vertical move and before x and z, so StepUp can
            // retry both horizontal moves from a raised start.
            before = s;
        }

        long back = s.X;
        if (dx != 0 && MoveAxis(w, ref s, t, 0, dx))
        {
            s.UX = Stopped(ref s, s.UX, t, ReboundX);
            bumped |= BumpedX;
        }
        if (guard && dx != 0 && !GroundWithin(w, in s, t, step))
        {
            s.X = back;
            s.UX = 0;
        }

        int dz = (s.Rebound & ReboundZ) != 0 ? 0 : (int)((long)s.UZ * part / whole);
        back = s.Z;
        if (dz != 0 && MoveAxis(w, ref s, t, 2, dz))
        {
            s.UZ = Stopped(ref s, s.UZ, t, ReboundZ);
            bumped |= BumpedZ;
        }
        if (guard && dz != 0 && !GroundWithin(w, in s, t, step))
        {
            s.Z = back;
            s.UZ = 0;
        }

        // Stepping up is only tried for a grounded body that bumped something. With the sneak
        // guard on, it is only tried in worlds with shaped blocks.
        if (step > 0 && bumped != 0 && s.Grounded && (!guard || w.AnyShaped))
        {
            bumped = StepUp(ref s, in before, t, w, dx, dz, bumped, step, guard);
        }
        return bumped | bounced;
    }

    /// <summary>The speed left along an axis after hitting a wall: nothing, or a bounce back.</summary>
    private static int Stopped(ref MotionState s, int speed, PlayerTuning t, int axis)
    {
        // A WallBounce of zero or less just stops the axis. Otherwise the rebound bit is set and
        // speed is reversed: 2.0 with WallBounce 0.25 gives -0.5.
        if (t.WallBounce <= 0)
        {
            return 0;
        }
        s.Rebound |= (byte)axis;
        return -Fix.Mul(speed, t.WallBounce);
    }

    public static int StepHeight(PlayerTuning t, World w)
    {
        // In a world with shaped blocks, the step height is raised to at least HalfStep. A larger
        // tuned height is kept as it is.
        if (!w.AnyShaped || t.StepHeight >= HalfStep)
        {
            return t.StepHeight;
        }
        return HalfStep;
    }

    public static ushort Underfoot(World w, in MotionState s)
    {
        // Reads the cell just under the body's centre, one raw unit below the feet. Blocks for
        // which w.Moves is false give 0.
        ushort block = w.Get(Fix.Cell(s.X), Fix.Cell(s.Y - 1L), Fix.Cell(s.Z));
        if (!w.Moves(block))
        {
            return 0;
        }
        // With shaped blocks, the point under the feet must also be filled by the block's shape,
        // or there is no block underfoot.
        if (w.AnyShaped && !w.FilledAt(s.X, s.Y - 1L, s.Z))
        {
            return 0;
        }
        return block;
    }

    /// <summary>
    /// Retries a bumped move from a raised start and keeps it only when it gets further than the plain move.
    /// </summary>
    private static int StepUp(ref MotionState s, in MotionState from, PlayerTuning t, World w, int dx, int dz, int bumped, int step, bool guard)
    {
        MotionState raised = from;
        long startY = raised.Y;
        // Climbs by up to step from the snapshot. The climb may be shorter under a ceiling, and a
        // zero climb gives up with the plain result.
        MoveAxis(w, ref raised, t, 1, step);
        int climbed = (int)(raised.Y - startY);
        if (climbed <= 0)
        {
            return bumped;
        }

        int stillBumped = 0;
        if (dx != 0 && MoveAxis(w, ref raised, t, 0, dx))
        {
            raised.UX = Stopped(ref raised, raised.UX, t, ReboundX);
            stillBumped |= BumpedX;
        }
        if (dz != 0 && MoveAxis(w, ref raised, t, 2, dz))
        {
            raised.UZ = Stopped(ref raised, raised.UZ, t, ReboundZ);
            stillBumped |= BumpedZ;
        }

        // Drops back by the amount climbed. Whether it landed decides Grounded and, under the
        // sneak guard, whether the step is allowed.
        bool landed = MoveAxis(w, ref raised, t, 1, -climbed);
        if (guard && !landed)
        {
            return bumped;
        }

        long walkedX = s.X - from.X;
        long walkedZ = s.Z - from.Z;
        long steppedX = raised.X - from.X;
        long steppedZ = raised.Z - from.Z;
        // Compares squared horizontal distances from the snapshot. A tie keeps the plain move, so
        // stepping up is only used when it gets strictly further.
        if (steppedX * steppedX + steppedZ * steppedZ <= walkedX * walkedX + walkedZ * walkedZ)
        {
            return bumped;
        }

        raised.Grounded = landed;
        raised.UY = 0;
        // The raised state replaces the body whole, including any rebound bits set while retrying.
        s = raised;
        return stillBumped;
    }

    // -- Collision --------------------------------------------------------

    /// <summary>Moves the body along one axis, stopping at the first solid cell. Returns whether it was stopped.</summary>
    private static bool MoveAxis(World w, ref MotionState s, PlayerTuning t, int axis, int distance)
    {
        if (distance == 0)
        {
            return false;
        }
        if (w.AnyShaped)
        {
            return Sweep(w, ref s, t, axis, distance);
        }

        BodyBox(in s, t, out long x0, out long x1, out long y0, out long y1, out long z0, out long z1);
        // low and high are the body's faces along the chosen axis.
        long low = axis == 0 ? x0 : axis == 1 ? y0 : z0;
        long high = axis == 0 ? x1 : axis == 1 ? y1 : z1;
        bool hit = false;

        if (distance > 0)
        {
            // Scans whole cell layers ahead of the leading face, starting with the first layer
            // past the one holding high - 1. Cells the body already overlaps are not tested. On a
            // hit, the body stops flush with the layer: a face at 163840 moving 65536 into a solid
            // layer 3 moves only 196608 - 163840 = 32768.
            for (int last = Fix.Cell(high + distance - 1L), layer = Fix.Cell(high - 1L) + 1; layer <= last; layer++)
            {
                if (AnySolid(w, axis, layer, x0, x1, y0, y1, z0, z1))
                {
                    distance = (int)(((long)layer << 16) - high);
                    hit = true;
                    break;
                }
            }
        }
        else
        {
            // Moving down or back, layers are scanned from the one below low's cell. On a hit, the
            // body stops flush with the far side of that layer.
            for (int last = Fix.Cell(low + distance), layer = Fix.Cell(low) - 1; layer >= last; layer--)
            {
                if (AnySolid(w, axis, layer, x0, x1, y0, y1, z0, z1))
                {
                    distance = (int)(((layer + 1L) << 16) - low);
                    hit = true;
                    break;
                }
            }
        }

        if (w.Platforms != null && w.Platforms.Seen != 0u)
        {
            // Platforms may shorten the distance further and set hit.
            distance = w.Platforms.Sweep(w, axis, distance, x0, x1, y0, y1, z0, z1, ref hit);
        }

        if (axis == 0)
        {
            s.X += distance;
        }
        else if (axis == 1)
        {
            s.Y += distance;
        }
        else
        {
            s.Z += distance;
        }
        return hit;
    }

    /// <summary>Like MoveAxis, but stops at the boxes of shaped blocks rather than whole cells.</summary>
    private static bool Sweep(World w, ref MotionState s, PlayerTuning t, int axis, int distance)
    {
        BodyBox(in s, t, out long x0, out long x1, out long y0, out long y1, out long z0, out long z1);
        long low = axis == 0 ? x0 : axis == 1 ? y0 : z0;
        long high = axis == 0 ? x1 : axis == 1 ? y1 : z1;

        int from, to;
        if (distance > 0)
        {
            // Unlike MoveAxis, the cell holding the leading face is included, since a shaped
            // block's boxes may lie partly within that cell.
            from = Fix.Cell(high - 1L);
            to = Fix.Cell(high + distance - 1L);
        }
        else
        {
            from = Fix.Cell(low + distance);
            to = Fix.Cell(low);
        }

        int cellX0 = Fix.Cell(x0);
        int cellX1 = Fix.Cell(x1 - 1L);
        int cellY0 = Fix.Cell(y0);
        int cellY1 = Fix.Cell(y1 - 1L);
        int cellZ0 = Fix.Cell(z0);
        int cellZ1 = Fix.Cell(z1 - 1L);
        if (axis == 0)
        {
            cellX0 = from;
            cellX1 = to;
        }
        else if (axis == 1)
        {
            cellY0 = from;
            cellY1 = to;
        }
        else
        {
            cellZ0 = from;
            cellZ1 = to;
        }
        if (w.AnySettled)
        {
            // With settled blocks, one more layer above the body's top is scanned.
            cellY1++;
        }

        bool hit = false;
        for (int y = cellY0; y <= cellY1; y++)
        {
            for (int z = cellZ0; z <= cellZ1; z++)
            {
                for (int x = cellX0; x <= cellX1; x++)
                {
                    ushort form = w.FormAt(x, y, z);
                    if (!w.Solid(x, y, z))
                    {
                        continue;
                    }

                    Box[] boxes = w.Form(form).Boxes;
                    long baseX = (long)x << 16;
                    long baseY = (long)y << 16;
                    long baseZ = (long)z << 16;
                    // A null box list means the whole cell is one full box. Box coordinates are
                    // sixteenths of a cell (4096 each).
                    int count = boxes == null ? 1 : boxes.Length;
                    for (int n = 0; n < count; n++)
                    {
                        long bx0, by0, bz0, bx1, by1, bz1;
                        if (boxes == null)
                        {
                            bx0 = baseX;
                            by0 = baseY;
                            bz0 = baseZ;
                            bx1 = baseX + 65536L;
                            by1 = baseY + 65536L;
                            bz1 = baseZ + 65536L;
                        }
                        else
                        {
                            Box box = boxes[n];
                            bx0 = baseX + box.X0 * 4096;
                            by0 = baseY + box.Y0 * 4096;
                            bz0 = baseZ + box.Z0 * 4096;
                            bx1 = baseX + box.X1 * 4096;
                            by1 = baseY + box.Y1 * 4096;
                            bz1 = baseZ + box.Z1 * 4096;
                        }

                        // Only boxes that overlap the body on the other two axes can block this
                        // axis.
                        if ((axis == 0 || bx0 < x1 && bx1 > x0)
                            && (axis == 1 || by0 < y1 && by1 > y0)
                            && (axis == 2 || bz0 < z1 && bz1 > z0))
                        {
                            long near = axis == 0 ? bx0 : axis == 1 ? by0 : bz0;
                            long far = axis == 0 ? bx1 : axis == 1 ? by1 : bz1;
                            if (distance > 0)
                            {
                                // Only boxes starting at or ahead of the leading face count. The
                                // nearest one found sets the new distance, so the loop order does
                                // not matter.
                                if (near >= high && near - high < distance)
                                {
                                    distance = (int)(near - high);
                                    hit = true;
                                }
                            }
                            else if (far <= low && far - low > distance)
                            {
                                distance = (int)(far - low);
                                hit = true;
                            }
                        }
                    }
                }
            }
        }

        if (w.Platforms != null && w.Platforms.Seen != 0u)
        {
            distance = w.Platforms.Sweep(w, axis, distance, x0, x1, y0, y1, z0, z1, ref hit);
        }

        if (axis == 0)
        {
            s.X += distance;
        }
        else if (axis == 1)
        {
            s.Y += distance;
        }
        else
        {
            s.Z += distance;
        }
        return hit;
    }

    private static void BodyBox(in MotionState s, PlayerTuning t, out long x0, out long x1, out long y0, out long y1, out long z0, out long z1)
    {
        // The body is a box centred on X and Z with half-width HalfWidth, rising Height from its
        // feet at Y.
        x0 = s.X - t.HalfWidth;
        x1 = s.X + t.HalfWidth;
        y0 = s.Y;
        y1 = s.Y + t.Height;
        z0 = s.Z - t.HalfWidth;
        z1 = s.Z + t.HalfWidth;
    }

    /// <summary>Whether any solid cell lies in one layer of cells across the box.</summary>
    private static bool AnySolid(World w, int axis, int layer, long x0, long x1, long y0, long y1, long z0, long z1)
    {
        // Turns the box into an inclusive cell range. The upper ends use x1 - 1 so a face lying
        // exactly on a cell boundary does not reach into the next cell.
        int cellX0 = Fix.Cell(x0);
        int cellX1 = Fix.Cell(x1 - 1L);
        int cellY0 = Fix.Cell(y0);
        int cellY1 = Fix.Cell(y1 - 1L);
        int cellZ0 = Fix.Cell(z0);
        int cellZ1 = Fix.Cell(z1 - 1L);
        if (axis == 0)
        {
            cellX0 = cellX1 = layer;
        }
        else if (axis == 1)
        {
            cellY0 = cellY1 = layer;
        }
        else
        {
            cellZ0 = cellZ1 = layer;
        }

        for (int y = cellY0; y <= cellY1; y++)
        {
            for (int z = cellZ0; z <= cellZ1; z++)
            {
                for (int x = cellX0; x <= cellX1; x++)
                {
                    if (w.Solid(x, y, z))
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    public static bool AnyBlockIn(World w, long x0, long x1, long y0, long y1, long z0, long z1)
    {
        // An empty or inverted box never meets anything.
        if (x1 <= x0 || y1 <= y0 || z1 <= z0)
        {
            return false;
        }

        int cellX0 = Fix.Cell(x0);
        int cellX1 = Fix.Cell(x1 - 1L);
        int cellY0 = Fix.Cell(y0);
        int cellY1 = Fix.Cell(y1 - 1L);
        int cellZ0 = Fix.Cell(z0);
        int cellZ1 = Fix.Cell(z1 - 1L);

        for (int y = cellY0; y <= cellY1; y++)
        {
            for (int z = cellZ0; z <= cellZ1; z++)
            {
                for (int x = cellX0; x <= cellX1; x++)
                {
                    if (w.Solid(x, y, z))
                    {
                        // A solid cell with no box list counts as a full cube. Otherwise one of
                        // its boxes must overlap the given box.
                        Box[] boxes = w.BoxesAt(x, y, z);
                        if (boxes == null)
                        {
                            return true;
                        }
                        if (BoxesMeet(boxes, x, y, z, x0, x1, y0, y1, z0, z1))
                        {
                            return true;
                        }
                    }
                }
            }
        }

        if (w.AnySettled)
        {
            for (int z = cellZ0; z <= cellZ1; z++)
            {
                for (int x = cellX0; x <= cellX1; x++)
                {
                    // Box lists that SettledInto reports for the top layer's cells are placed one
                    // cell higher and tested against the box.
                    Box[] settled = w.SettledInto(x, cellY1, z);
                    if (settled != null && BoxesMeet(settled, x, cellY1 + 1, z, x0, x1, y0, y1, z0, z1))
                    {
                        return true;
                    }
                }
            }
        }

        // Platforms are only tested while positioned for a call, passing -1 in place of a platform
        // index.
        return w.Platforms != null && w.Platforms.Seen != 0u && w.Platforms.Meets(w, x0, x1, y0, y1, z0, z1, -1);
    }

    /// <summary>
    /// Strict overlap on all three axes, with box coordinates in sixteenths of the cell at (cx, cy,
    /// cz). Boxes that only touch faces do not meet.
    /// </summary>
    public static bool BoxesMeet(Box[] boxes, int cx, int cy, int cz, long x0, long x1, long y0, long y1, long z0, long z1)
    {
        long baseX = (long)cx << 16;
        long baseY = (long)cy << 16;
        long baseZ = (long)cz << 16;
        foreach (Box box in boxes)
        {
            if (baseX + box.X0 * 4096 < x1 && baseX + box.X1 * 4096 > x0
                && baseY + box.Y0 * 4096 < y1 && baseY + box.Y1 * 4096 > y0
                && baseZ + box.Z0 * 4096 < z1 && baseZ + box.Z1 * 4096 > z0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Ground below means a solid block, or a positioned platform, in the slab one raw unit thick
    /// directly under the body's footprint.
    /// </summary>
    public static bool GroundBelow(World w, in MotionState s, PlayerTuning t)
    {
        BodyBox(in s, t, out long x0, out long x1, out long y0, out long y1, out long z0, out long z1);
        if (w.AnyShaped)
        {
            return AnyBlockIn(w, x0, x1, y0 - 1L, y0, z0, z1);
        }
        return AnySolid(w, 1, Fix.Cell(y0 - 1L), x0, x1, y0, y1, z0, z1)
            || w.Platforms != null && w.Platforms.Seen != 0u && w.Platforms.Meets(w, x0, x1, y0 - 1L, y0, z0, z1, -1);
    }

    /// <summary>
    /// Looks for ground in a slab depth deep under the feet. Without shaped blocks, or with no
    /// depth, this falls back to GroundBelow.
    /// </summary>
    private static bool GroundWithin(World w, in MotionState s, PlayerTuning t, int depth)
    {
        if (!w.AnyShaped || depth <= 0)
        {
            return GroundBelow(w, in s, t);
        }
        BodyBox(in s, t, out long x0, out long x1, out long y0, out long y1, out long z0, out long z1);
        return AnyBlockIn(w, x0, x1, y0 - depth, y0, z0, z1);
    }

    /// <summary>
    /// Whether the body's box overlaps any solid block or positioned platform.
    /// </summary>
    public static bool Overlaps(World w, in MotionState s, PlayerTuning t)
    {
        BodyBox(in s, t, out long x0, out long x1, out long y0, out long y1, out long z0, out long z1);
        if (w.AnyShaped)
        {
            return AnyBlockIn(w, x0, x1, y0, y1, z0, z1);
        }
        for (int y = Fix.Cell(y0); y <= Fix.Cell(y1 - 1L); y++)
        {
            if (AnySolid(w, 1, y, x0, x1, y0, y1, z0, z1))
            {
                return true;
            }
        }
        return w.Platforms != null && w.Platforms.Seen != 0u && w.Platforms.Meets(w, x0, x1, y0, y1, z0, z1, -1);
    }

    /// <summary>
    /// Compares the cell with the inclusive cell range the body's box spans, so cells the box only
    /// reaches up to a face do not count.
    /// </summary>
    public static bool Touches(in MotionState s, PlayerTuning t, Cell c)
    {
        BodyBox(in s, t, out long x0, out long x1, out long y0, out long y1, out long z0, out long z1);
        return c.X >= Fix.Cell(x0) && c.X <= Fix.Cell(x1 - 1L)
            && c.Y >= Fix.Cell(y0) && c.Y <= Fix.Cell(y1 - 1L)
            && c.Z >= Fix.Cell(z0) && c.Z <= Fix.Cell(z1 - 1L);
    }

    /// <summary>
    /// With a box list, the cell's boxes must actually overlap the body. A null list falls back to
    /// the cell-range test.
    /// </summary>
    public static bool Touches(in MotionState s, PlayerTuning t, Cell c, Box[] boxes)
    {
        if (boxes == null)
        {
            return Touches(in s, t, c);
        }
        BodyBox(in s, t, out long x0, out long x1, out long y0, out long y1, out long z0, out long z1);
        return BoxesMeet(boxes, c.X, c.Y, c.Z, x0, x1, y0, y1, z0, z1);
    }
}
