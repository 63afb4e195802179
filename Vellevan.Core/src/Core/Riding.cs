/*
 * Moves a ridden animal one tick at a time in fixed-point numbers, where 65536 stands for one
 * whole and fine headings run 65536 to the circle. Step reads the rider's keys and any meter
 * limits. It then picks one movement model from RideState.Model and the animal's RideRule: Glide,
 * Hover, Thrust, Swim, or Strafe or Steer on the ground. After that it keeps the figure's body
 * cells clear of the world and advances the meters. Speeds, drift, heading and nose all live in
 * the RideState passed by ref, so each tick carries on from the last, and most paths end in one
 * Motion.Step call whose returned bits report blocked moves. Coast runs Glide with no pilot, and
 * the seat helpers place riders and make the animal's tuning tall enough for them.
 */
namespace Vellevan.Core
{
    /// <summary>
    /// Riding one animal.
    /// </summary>
    public static class Riding
    {
        public const int ContentLevel = 50;
        public const int MoreContentLevel = 51;
        public const int DrawnContentLevel = 53;
        public const int VehiclesContentLevel = 54;
        /// <summary>The steering values are fine ones, 65536 to the circle.</summary>
        public const int FineTurn = 65536;
        /// <summary>How far a rider sits below the seat it is placed on, in blocks.</summary>
        public const double SitDrop = 0.6;

        /// <summary>
        /// The share of speed a body keeps over one second of plain air. Floats and Thrust scale
        /// the lost part by the medium's drag and then turn the result into a per-step share with
        /// KeepPerStep.
        /// </summary>
        public static readonly int AirKeepsPerSecond = Fix.From(0.6676);
        /// <summary>
        /// Physics with gravity and push at zero. Floats, Hover, Thrust and Glide hand it to
        /// Motion.Step, because they set all three velocity parts themselves each tick.
        /// </summary>
        private static readonly BodyPhysics Gliding = new BodyPhysics { Gravity = 0, Push = 0, Ground = 65536 };

        #region Steering scale
        /// <summary>A fine heading as a coarse one, 4096 to the circle.</summary>
        public static ushort Coarse(int fine) { return (ushort)((fine >> 4) & 4095); }
        /// <summary>A coarse heading step as fine ones.</summary>
        public static ushort Fine(int coarse) { return (ushort)((coarse & 4095) << 4); }
        #endregion

        /// <summary>
        /// Meter limits for one tick. Pace scales speeds as a fraction of FineTurn, so Of(8) with
        /// Pace 32768 gives 4, and Pace equal to FineTurn leaves a speed untouched. A default Limit
        /// has Pace 0 and would turn every speed into 0, which is why Glide swaps it for None.
        /// </summary>
        internal struct Limit { public int Pace; public bool NoRun, NoFly, NoJump, NoWalk;
            public int Of(int speed) { return Pace != FineTurn ? (int)((long)speed * Pace >> 16) : speed; }
            public static readonly Limit None = new Limit { Pace = FineTurn };
        }

        /// <summary>
        /// Kinds of crash reported in an Event. Wall is a blocked move above the crash speed,
        /// Ground is a glider meeting the ground nose-down and fast, and Landing covers other bad
        /// touchdowns in Glide and Thrust.
        /// </summary>
        public enum Crash : byte
        {
            None = 0,
            Wall = 1,
            Ground = 2,
            Landing = 3,
        }

        /// <summary>
        /// What one tick reports to its caller; it starts cleared each tick. KeepRowClear and
        /// Glide's landing check only write a crash when none is set yet.
        /// </summary>
        public struct Event
        {
            public bool Dismount;
            public bool TookOff;
            public bool Landed;
            public Crash Crashed;
            /// <summary>
            /// The speed that set off the crash, which the code has compared against the rule's
            /// CrashSpeed.
            /// </summary>
            public int CrashSpeed;
        }

        /// <summary>Clamps a look direction to a cone around the heading, in degrees.</summary>
        public static (float, float) InCone(float yaw, float pitch, float heading, int side, int up, int down)
        {
            // The look is clamped as a signed turn from the heading, so wrapping at 360 is
            // handled. For heading 350, yaw 20 and side 30, the turn is 30, and the yaw comes back
            // as Repeat(380) = 20. Pitch is clamped to the range from -down to up.
            float turn=DeltaDegrees(heading, yaw);
            turn=System.Math.Max(-side, System.Math.Min(side, turn));
            return (Repeat(heading+turn, 360f), System.Math.Max(-down, System.Math.Min(up, pitch)));
        }

        /// <summary>The signed turn from one angle to another, between -180 and 180 degrees.</summary>
        public static float DeltaDegrees(float from, float to)
        {
            // Repeat folds the difference into 0..360, and anything over 180 is taken the other
            // way round. From 10 to 350 gives 340, which becomes -20; exactly 180 stays 180.
            float d=Repeat(to-from, 360f);
            return d>180f ? d-360f : d;
        }

        private static float Repeat(float v, float length)
        {
            // Floored remainder, so the result lies in 0..length even for negative input: -30
            // becomes -30 + 360 = 330.
            return v-(float)System.Math.Floor(v/length)*length;
        }

        /// <summary>The ride's own tuned rule, else the animal's.</summary>
        public static RideRule RuleOf(in RideState r, Definitions defs)
        {
            // A ride's own tuned rule wins over the animal definition's rule.
            RideRule rule=r.Tuned;
            if(rule==null)
            {
                // An unknown animal kind gives no rule, and Step and Coast then do nothing with
                // it.
                if(r.Kind<0 || r.Kind>=defs.Animals.Count) return null;
                rule=defs.Animals[r.Kind].Ride;
            }
            return rule;
        }

        /// <summary>Where a seat of the figure is, turned with the body's coarse heading.</summary>
        public static (long, long, long) SeatAt(in MotionState body, ushort heading, AnimalDef kind, Figure figure, int seat)
        {
            // With no figure or an unknown seat, the rider sits at the origin raised by the
            // animal's Height.
            if(figure==null || seat<0 || seat>=figure.Seats.Count)
                return (body.X, body.Y+kind.Height, body.Z);
            Seat s=figure.Seats[seat];
            // A seat is placed relative to its figure part when the part index is valid, and
            // relative to the figure origin otherwise.
            FigurePart part=s.Part>=0 && s.Part<figure.Parts.Count ? figure.Parts[s.Part] : null;
            double x=(part?.X ?? 0f)+s.X;
            double y=(part?.Y ?? 0f)+s.Y;
            double z=(part?.Z ?? 0f)+s.Z;
            long size=kind.Size;
            // Figure coordinates are in sixteenths of a block. They become 16.16 fixed point and
            // are then scaled by kind.Size, which is a 16.16 factor because the product is shifted
            // down by 16. A seat x of 8 gives 32768, and with Size 65536 it stays 32768.
            long fx=(long)System.Math.Round(x*65536d/16d)*size>>16;
            long fy=(long)System.Math.Round(y*65536d/16d)*size>>16;
            long fz=(long)System.Math.Round(z*65536d/16d)*size>>16;
            // The seat offset is turned by the coarse heading in the x–z plane. The multiplication
            // binds before the shift, so each sum is shifted as a whole.
            int sin=Fix.Sin(heading), cos=Fix.Cos(heading);
            long dx=fx*cos+fz*sin>>16;
            long dz=fz*cos-fx*sin>>16;
            return (body.X+dx, body.Y+fy, body.Z+dz);
        }

        /// <summary>The animal's tuning, made tall enough for the riders on its seats.</summary>
        public static PlayerTuning RiddenTuning(AnimalDef kind, Figure figure, PlayerTuning player)
        {
            // Each seat is measured on a still body at the origin with heading 0, so Item2 is the
            // seat's height above the animal's feet. Take away SitDrop and add the rider's height
            // to get the top of a seated rider.
            PlayerTuning own=kind.Tuning;
            long height=own.Height;
            if(figure!=null)
            {
                for(int i=0;i<figure.Seats.Count;i++)
                {
                    // Default body at zero, so that SeatAt returns an offset and not a world
                    // position.
                    MotionState still=default;
                    height=System.Math.Max(height, SeatAt(in still,0,kind,figure,i).Item2-Fix.From(SitDrop)+player.Height);
                }
            }
            // When no seated rider reaches above the animal, its own tuning is used unchanged.
            if(height<=own.Height) return own;
            PlayerTuning ridden=kind.ridden;
            // The taller copy is cached on the animal definition. It is rebuilt when the needed
            // height changes, or when the animal's own width, step height or wall bounce no longer
            // match the copy.
            if(ridden==null || ridden.Height!=height || ridden.HalfWidth!=own.HalfWidth
                || ridden.StepHeight!=own.StepHeight || ridden.WallBounce!=own.WallBounce)
            {
                ridden=own.Copy();
                // The height is clamped to int range, and the eye stays at the animal's own eye
                // height rather than the raised top.
                ridden.Height=(int)System.Math.Min(int.MaxValue,height);
                ridden.EyeHeight=own.EyeHeight;
                kind.ridden=ridden;
            }
            return ridden;
        }

        /// <summary>Where a rider on the given seat stands.</summary>
        public static MotionState RiderAt(in MotionState body, ushort heading, AnimalDef kind, Figure figure, int seat)
        {
            var (x, y, z)=SeatAt(in body,heading,kind,figure,seat);
            // The rider hangs SitDrop below the seat and is marked not grounded, so it is not
            // treated as standing on anything.
            return new MotionState { X=x, Y=y-Fix.From(SitDrop), Z=z, Grounded=false };
        }

        /// <summary>The coarse heading a rider on the given seat faces.</summary>
        public static ushort FacingOf(ushort heading, Figure figure, int seat)
        {
            // Seat facing is in degrees and is turned into coarse steps, with 4096 added so that
            // negative facings still mask to 0..4095. Heading 1000 with facing 90 gives 1000 +
            // 1024 + 4096 = 6120, which masks to 2024.
            if(figure!=null && seat>=0 && seat<figure.Seats.Count)
                return (ushort)((heading+figure.Seats[seat].Facing*4096/360+4096)&4095);
            return heading;
        }

        /// <summary>One tick of a ridden animal: the model it is in decides how it moves.</summary>
        public static Event Step(ref RideState r, in MoveInput move, World w, int tickRate)
        {
            Event ev=default;
            Definitions d=w.Defs;
            // Sneak counts as pressed only on the tick it goes down; holding it does not dismount
            // on every tick.
            bool sneakPressed=move.Sneak && !r.SneakDown;
            r.SneakDown=move.Sneak;
            // A passenger who does not drive can only dismount.
            if(!r.Drives) { ev.Dismount=sneakPressed; return ev; }
            AnimalDef kind=r.Kind>=0 && r.Kind<d.Animals.Count ? d.Animals[r.Kind] : null;
            RideRule rule=RuleOf(in r,d);
            // Without a known animal and a rule, nothing moves and no event is raised.
            if(kind==null || rule==null) return ev;
            Figure f=kind.Figure>=0 && kind.Figure<d.Figures.Count ? d.Figures[kind.Figure] : null;
            // Collisions use the animal's tuning made tall enough for the riders on its seats.
            PlayerTuning t=RiddenTuning(kind,f,d.Tuning);
            Knock knock=default;
            Limit lim=Limit.None;
            MoveInput keys=move;
            // Meter limit flag bits: 1 stops running, 2 stops flying, 4 stops jumping, 8 stops
            // walking. A flying animal keeps its keys under NoWalk; Glide and the others react to
            // the flags themselves.
            if(r.Meter!=null && !(kind.Meters is null))
            {
                var (pace, flags)=Meters.Limits(kind.Meters,r.TunedMeters,r.Meter);
                lim=new Limit { Pace=pace, NoRun=(flags&1)!=0, NoFly=(flags&2)!=0, NoJump=(flags&4)!=0, NoWalk=(flags&8)!=0 };
                if(lim.NoRun) keys.Sprint=false;
                if(lim.NoWalk && r.Model!=RideModel.Flying) { keys.MoveX=0; keys.MoveZ=0; keys.Jump=false; }
            }
            // The body and heading from before the move are kept so that KeepRowClear can undo a
            // turn or push back toward them.
            MotionState before=r.Body;
            ushort headingBefore=r.Heading;
            // Flying animals use the first of the glide, hover or thrust rules they have. Swimming
            // is chosen while the body is in water, or while the model is already Swimming and the
            // body has not touched ground.
            if(r.Model==RideModel.Flying && rule.Air!=null)
                Glide(ref r,in keys,w,t,rule,tickRate,ref knock,ref ev,true,kind.FliesAlways,lim);
            else if(r.Model==RideModel.Flying && rule.Hover!=null)
                Hover(ref r,in keys,w,t,rule,tickRate,ref knock,ref ev,kind.FliesAlways,in lim);
            else if(r.Model==RideModel.Flying && rule.Thrust!=null)
                Thrust(ref r,in keys,w,t,rule,tickRate,ref knock,ref ev,kind.FliesAlways,in lim);
            else if(rule.Water!=null && kind.Swims
                && (r.Body.Swimming || r.Model==RideModel.Swimming && !r.Body.Grounded))
            {
                r.Model=RideModel.Swimming;
                Swim(ref r,in keys,w,t,rule,tickRate,ref knock,ref ev,in lim);
                // A diving animal uses sneak to sink, so sneak only dismounts from animals that
                // cannot dive.
                if(sneakPressed && !rule.Water.Dives) ev.Dismount=true;
            }
            else
            {
                r.Model=RideModel.Ground;
                if(rule.GroundWay==1) Strafe(ref r,in keys,w,t,rule,tickRate,ref knock,ref ev,kind.Swims,in lim);
                else Steer(ref r,in keys,w,t,rule,tickRate,ref knock,ref ev,kind.Swims,in lim);
                // The ground dismount needs the model still to be Ground after the move, so a
                // sneak on the tick of a take-off does not drop the rider.
                if(sneakPressed && r.Model==RideModel.Ground && (r.Body.Grounded || r.Body.Swimming)) ev.Dismount=true;
            }
            // Only figures that list body blocks are checked against the world.
            if(f?.Blocks!=null)
                KeepRowClear(ref r,in before,headingBefore,Rows.Of(kind,f),t,w,rule,tickRate,ref ev);
            if(r.Meter!=null && !(kind.Meters is null))
            {
                long ahead=r.Speed, across=r.AcrossSpeed;
                // Pace counts only on the ground, as the length of the forward and sideways speeds
                // together; the meters compare it with the limited walking speed.
                int pace=r.Model==RideModel.Ground ? (int)System.Math.Min(int.MaxValue,Fix.Sqrt(ahead*ahead+across*across)) : 0;
                Doing doing=Meters.DoingOf(false,false,r.Model==RideModel.Swimming || r.Body.Swimming,r.Body.Grounded,
                    r.Model==RideModel.Flying,pace,lim.Of(rule.Ground.Speed));
                r.Meter=Meters.Step(kind.Meters,r.TunedMeters,r.Meter,doing,true,ref r.Still,ref r.MeterTick,tickRate);
            }
            return ev;
        }

        /// <summary>Keeps the cells the figure's body fills clear of the world, turning or pushing it back where they are not.</summary>
        private static void KeepRowClear(ref RideState r, in MotionState before, ushort headingBefore, int[] row,
            PlayerTuning t, World w, RideRule rule, int tickRate, ref Event ev)
        {
            // Nothing to do if the figure has no row cells or its cells are clear at the new place
            // and heading.
            if(row.Length==0 || Rows.Clear(w,in r.Body,Coarse(r.Heading),row,t)) return;
            // If only the turn caused the overlap, the old heading is restored and the move is
            // kept.
            if(r.Heading!=headingBefore && Rows.Clear(w,in r.Body,Coarse(headingBefore),row,t))
            {
                r.Heading=headingBefore;
                return;
            }
            // If even the old place does not fit the new heading, the heading goes back before the
            // body is pushed.
            if(!Rows.Clear(w,in before,Coarse(r.Heading),row,t)) r.Heading=headingBefore;
            long dx=r.Body.X-before.X, dz=r.Body.Z-before.Z;
            // Rows.KeepClear moves the body back toward before. In its hit bits, 1 and 4 stop the
            // x and z drift and 2 stops the vertical drift.
            int hit=Rows.KeepClear(w,ref r.Body,in before,Coarse(r.Heading),row,t);
            if((hit&5)!=0)
            {
                // The distance covered this tick times the tick rate gives a per-second speed to
                // test against CrashSpeed. A tick moving 0.5 blocks at 20 ticks a second counts as
                // 10.
                long moved=Fix.Sqrt(dx*dx+dz*dz)*tickRate;
                r.Speed=0;
                r.AcrossSpeed=0;
                if((hit&1)!=0) r.DriftX=0;
                if((hit&4)!=0) r.DriftZ=0;
                if(rule.Crashes && ev.Crashed==Crash.None && moved>rule.CrashSpeed)
                { ev.Crashed=Crash.Wall; ev.CrashSpeed=(int)System.Math.Min(int.MaxValue,moved); }
            }
            if((hit&2)!=0) r.DriftY=0;
        }

        private static int PerStep(int perSecond, int tickRate)
        {
            // A per-second amount split evenly over the ticks of one second; a tick rate of zero
            // or less counts as one.
            return perSecond/System.Math.Max(1,tickRate);
        }

        /// <summary>Fixed-point degrees as fine turn steps.</summary>
        private static int Turns(long degrees)
        {
            // Degrees in 16.16 fixed point become fine steps. 90 degrees is 5898240, which gives
            // 16384, a quarter of 65536.
            return (int)(degrees*65536L/360L>>16);
        }

        /// <summary>Whether the column ahead is liquid at least two cells deep before anything solid.</summary>
        private static bool DeepAhead(World w, long x, long y, long z)
        {
            // Three cells are scanned, from the body's cell down two cells. Solid ground found
            // first means the water is not deep; the first liquid cell counts only if the cell
            // below it is liquid too.
            int cx=Fix.Cell(x), cy=Fix.Cell(y), cz=Fix.Cell(z);
            for(int ty=cy;ty>=cy-2;ty--)
            {
                if(w.Solid(cx,ty,cz)) return false;
                if(w.Liquid(cx,ty,cz)) return w.Liquid(cx,ty-1,cz);
            }
            return false;
        }

        /// <summary>How much of its speed an animal keeps per step, so that it keeps its coast share over a second.</summary>
        internal static int KeepPerStep(SteerRule grip, int tickRate)
        {
            // Uses the steering rule's coast share and its cached answer.
            return KeepPerStep(grip.Coast, tickRate, ref grip.Keep);
        }

        internal static int KeepPerStep(int coastShare, int tickRate, ref long keep)
        {
            // The step count is capped at 255 so it fits the eight low bits of the cache key, and
            // the share is kept within 0..FineTurn.
            int steps=System.Math.Max(1,System.Math.Min(255,tickRate));
            int hold=System.Math.Max(0,System.Math.Min(FineTurn,coastShare));
            // The last answer is cached together with the share and step count it was found for.
            long key=((long)hold<<8)|(uint)steps;
            long held=keep;
            // A stored value of zero means nothing is cached, since any real key is at least one.
            if(held != 0 && held>>17 == key) return (int)(held&0x1FFFF);
            // A bisection for the per-step factor whose steps-th power first reaches the share.
            // With one step and a share of 32768, the answer is 32768. With 20 steps and the same
            // half share, the factor is about 63300.
            int low=0, high=FineTurn;
            while(high-low>1)
            {
                int middle=low+(high-low)/2;
                long keeps=FineTurn;
                // The repeated product stops early once it reaches zero. A share of 0 drives high
                // down to 1, and a full share keeps high at 65536.
                for(int s=0;s<steps && keeps>0;s++) keeps=keeps*middle>>16;
                if(keeps<hold) low=middle; else high=middle;
            }
            keep=(key<<17)|(uint)high;
            return high;
        }

        /// <summary>A ground animal in a floating medium drifts there instead of walking.</summary>
        private static bool Floats(ref RideState r, in MoveInput move, World w, PlayerTuning t, RideRule rule,
            int tickRate, ref Knock knock, ref Event ev, in Limit lim)
        {
            Felt feel; SteerRule g;
            // Nothing happens unless the medium at the body is a floating one. This makes Steer
            // and Strafe fall back to walking.
            if(!w.Feel(r.Body.X,r.Body.Y,r.Body.Z, BodyPhysics.None, out feel) || !feel.Floating) return false;
            TakeOffHovering(ref r, in move, rule, ref ev, in lim);
            // Once a hovering or thrusting animal has taken off, Step does not run a flying model
            // again this tick, so the body waits for the next tick.
            if(r.Model==RideModel.Flying) return true;

            // On entering the medium, drift starts from the body's current velocity so that motion
            // carries over.
            if((r.DriftX|r.DriftY|r.DriftZ)==0 && (r.Body.VX|r.Body.VY|r.Body.VZ)!=0)
            { r.DriftX=r.Body.VX; r.DriftY=r.Body.VY; r.DriftZ=r.Body.VZ; }
            // A strafing animal turns toward the look; a steering one turns by the side keys at
            // its ground turn rate.
            if(rule.GroundWay==1) r.Heading=Towards(r.Heading, Fine(move.Yaw), Turns(rule.Ground.Turn/System.Math.Max(1,tickRate)));
            else if(move.MoveX!=0)
            {
                int turn=Turns(rule.Ground.Turn/System.Math.Max(1,tickRate));
                r.Heading=(ushort)((r.Heading+(move.MoveX>0 ? turn : -turn))&(FineTurn-1));
            }
            // The medium's drag scales the share lost per second in air, and what is left is kept.
            // It is clamped so that it never goes below zero.
            int keeps=FineTurn-System.Math.Min(FineTurn,Fix.Mul(FineTurn-AirKeepsPerSecond,feel.Drag));
            g=rule.Ground;
            int keep=KeepPerStep(keeps,System.Math.Max(1,tickRate), ref g.FloatKeep);
            r.DriftX=(int)((long)r.DriftX*keep>>16);
            r.DriftY=(int)((long)r.DriftY*keep>>16);
            r.DriftZ=(int)((long)r.DriftZ*keep>>16);
            // Walking speeds are cleared so that leaving the medium starts from rest, apart from
            // the drift.
            r.Speed=r.AcrossSpeed=0;
            r.Body.VX=r.Body.UX=r.DriftX; r.Body.VY=r.Body.UY=r.DriftY; r.Body.VZ=r.Body.UZ=r.DriftZ;

            // Empty keys, so only the drift just written moves the body.
            int bits=Motion.Step(ref r.Body,new MoveInput(),t,w,tickRate,FineTurn,FineTurn,false, ref knock, false, Gliding);
            // Bits 1 and 2 end the x and z drift after a blocked move, and landing ends any
            // downward drift.
            if((bits&1)!=0) r.DriftX=0; if((bits&2)!=0) r.DriftZ=0;
            if(r.Body.Grounded && r.DriftY<0) r.DriftY=0;
            return true;
        }

        /// <summary>One tick on the ground, steered by turning the heading left and right.</summary>
        private static void Steer(ref RideState r, in MoveInput move, World w, PlayerTuning t, RideRule rule,
            int tickRate, ref Knock knock, ref Event ev, bool swims, in Limit lim)
        {
            // In a floating medium, Floats has already moved the body for this tick.
            if(Floats(ref r,move,w,t,rule,tickRate,ref knock,ref ev,lim)) return;

            r.DriftZ=r.DriftY=r.DriftX=0;
            SteerRule g=rule.Ground;
            bool air=rule.Air!=null;
            bool glides=air && !lim.NoFly && !lim.NoJump;
            // The sideways slide, forward speed and heading from before this tick, used by the
            // slipping ground below.
            int taken=r.AcrossSpeed;
            int ahead=r.Speed; ushort heading=r.Heading;
            r.AcrossSpeed=0;

            // Target speed is the walk or run speed, scaled by the meter's pace.
            int want=lim.Of(move.Sprint ? g.Run : g.Speed);
            int speed=r.Speed;
            if(glides && move.Jump && r.Body.Grounded)
            {
                // The glide's run-up: speed added each step until it is fast enough to take off.
                var air2=rule.Air;
                // The run-up adds MinSpeed² / (2 · RunUp) per second, the even push that reaches
                // MinSpeed over RunUp. It adds at least 1 per step and stops at MaxSpeed. With no
                // run-up the speed jumps straight to MinSpeed.
                speed = air2.RunUp>0
                    ? System.Math.Min(air2.MaxSpeed, System.Math.Max(0,speed) + System.Math.Max(1,PerStep((int)System.Math.Min(int.MaxValue,(long)air2.MinSpeed*air2.MinSpeed/(2L*air2.RunUp)),tickRate)))
                    : System.Math.Max(speed, air2.MinSpeed);
            }
            else if(move.MoveZ>0)
            {
                // Above the target, for example just after a sprint ends, the speed falls at a
                // quarter of the braking rate rather than snapping down.
                if(speed<want) speed=System.Math.Min(want, speed+PerStep(g.Accel,tickRate));
                else speed=System.Math.Max(want, speed-PerStep(g.Brake,tickRate)/4); // easing off a sprint
            }
            else if(move.MoveZ<0)
            {
                // Back first brakes to a stop. Only after that does it reverse, up to the limited
                // Reverse speed, and only if the animal has one.
                if(speed>0) speed=System.Math.Max(0, speed-PerStep(g.Brake,tickRate));
                else speed=g.Reverse>0 ? System.Math.Max(-lim.Of(g.Reverse),speed-PerStep(g.Accel,tickRate)) : 0;
            }
            else
            {
                // Coasting: one step's share of the animal's own friction, exact under any tick rate.
                speed=(int)((long)speed*KeepPerStep(g,tickRate)>>16);
                // Leftover speeds under 0.2 are cut to zero so a coasting animal comes to rest.
                if(System.Math.Abs(speed)<Fix.From(0.2)) speed=0;
            }

            // A standing animal turns only if it can pivot.
            if(move.MoveX!=0 && (speed!=0 || g.Pivot))
            {
                // The turn rate runs from Turn at walking speed to TurnFast at running speed.
                int pace=System.Math.Abs(speed);
                // Example: with Speed 4, Run 8, Turn 90 and TurnFast 30, a pace of 6 turns 90 -
                // 60·2/4 = 60 degrees a second. If Run is not above Speed, Turn is used and no
                // division by zero happens.
                int step=Turns((pace<=g.Speed || g.Run<=g.Speed
                    ? g.Turn
                    : g.Turn+(long)(g.TurnFast-g.Turn)*System.Math.Min(pace-g.Speed,g.Run-g.Speed)/(g.Run-g.Speed))/System.Math.Max(1,tickRate));
                r.Heading=(ushort)((r.Heading+(move.MoveX>0 ? step : -step))&(FineTurn-1));
            }
            r.Speed=speed;

            int s=Fix.Sin(Coarse(r.Heading)), c=Fix.Cos(Coarse(r.Heading));
            int vx=(int)((long)speed*s>>16), vz=(int)((long)speed*c>>16);

            // On slippery ground part of the old motion keeps sliding sideways to the new heading.
            if(r.Body.Grounded)
            {
                Felt f;
                // Ground grip below FineTurn counts as slippery. The shortfall, capped at 0.97, is
                // the share of sideways slide kept per second.
                if(w.Feel(r.Body.X,r.Body.Y,r.Body.Z,BodyPhysics.None,out f) && f.Ground<FineTurn)
                {
                    int sn=Fix.Sin(Coarse(heading)), cs=Fix.Cos(Coarse(heading));
                    // The old forward and sideways speeds are turned into world x and z with the
                    // old heading. They are then projected onto the new heading's sideways axis,
                    // which runs along (cos, -sin) as in Across.
                    long pull2=(long)ahead*sn+(long)taken*cs>>16, against=(long)ahead*cs-(long)taken*sn>>16;
                    long ease2=(pull2*c-against*s)>>16;
                    int kept=KeepPerStep(System.Math.Max(0,System.Math.Min(Fix.From(0.97),FineTurn-f.Ground)),System.Math.Max(1,tickRate),ref g.SlideKeep);
                    int slid=(int)(ease2*kept>>16);
                    r.AcrossSpeed=slid;
                    vx+=(int)((long)slid*c>>16);
                    vz-=(int)((long)slid*s>>16);
                }
            }
            // An animal that does not swim is kept out of deep water.
            if(!swims && w.AnyLiquid && !r.Body.Swimming)
            {
                // Each axis is probed one half width, a small margin and one tick's velocity
                // ahead. Only the axis heading into deep water is stopped.
                long hw=t.HalfWidth+Fix.From(0.05);
                if(vx!=0 && DeepAhead(w,r.Body.X+System.Math.Sign(vx)*(hw+System.Math.Abs(vx)),r.Body.Y,r.Body.Z)) vx=0;
                if(vz!=0 && DeepAhead(w,r.Body.X,r.Body.Y,r.Body.Z+System.Math.Sign(vz)*(hw+System.Math.Abs(vz)))) vz=0;
                // If both axes are blocked, the stored speed is cleared too, so it does not build
                // up against the bank.
                if(vx==0 && vz==0 && speed!=0) r.Speed=speed=0;
            }
            r.Body.UX=r.Body.VX=vx;
            r.Body.UZ=r.Body.VZ=vz;
            // Jumping while in water and pressing against something gives the rider's climb speed,
            // to get up a bank.
            if(move.Jump && w.AnyLiquid && (vx!=0 || vz!=0)
                && (r.Body.Swimming || w.Liquid(Fix.Cell(r.Body.X),Fix.Cell(r.Body.Y),Fix.Cell(r.Body.Z)))
                && Motion.Against(w,r.Body,t,vx,vz)) r.Body.UY=r.Body.VY=t.ClimbSpeed;

            // The animal's own jump, scaled against the rider's jump so its height comes out right.
            bool leaps= !air && rule.Hover==null && rule.Thrust==null && move.Jump
                && g.JumpSpeed>0 && !lim.NoJump;
            // The squared ratio of the animal's jump speed to the rider's, in 16.16. With jump
            // speeds of 196608 and 131072, this is 147456, or 2.25.
            long climbs=leaps && t.JumpSpeed>0
                ? System.Math.Min(int.MaxValue,((long)g.JumpSpeed*g.JumpSpeed/t.JumpSpeed<<16)/t.JumpSpeed)
                : FineTurn;

            // Bits 1 and 2 of the result mark a blocked horizontal move. Any blocked move stops
            // the forward speed, and fast enough is a wall crash.
            if((Motion.Step(ref r.Body,new MoveInput{Yaw=Coarse(r.Heading),Jump=leaps},t,w,tickRate,FineTurn,(int)climbs,false, ref knock, false, BodyPhysics.None)&3)!=0)
            {
                if(rule.Crashes && System.Math.Abs(speed)>rule.CrashSpeed)
                { ev.Crashed=Crash.Wall; ev.CrashSpeed=System.Math.Abs(speed); }
                r.Speed=0;
            }

            // A hovering or thrusting animal can take off from a walking tick too.
            TakeOffHovering(ref r,in move,rule,ref ev,lim);

            // Checked after the move with the speed Motion.Step left, so a blocked run-up does not
            // take off.
            if(glides && move.Jump && r.Speed>=rule.Air.MinSpeed)
            {
                r.Model=RideModel.Flying;
                r.Nose=(short)Turns(rule.Air.Climb/2); // slightly nose-up at the take-off
                r.Body.Grounded=r.Body.TickGrounded=false;
                ev.TookOff=true;
            }
        }

        /// <summary>
        /// An animal that hovers or thrusts takes off from the ground by the jump press.
        /// </summary>
        private static void TakeOffHovering(ref RideState r, in MoveInput move, RideRule rule, ref Event ev, in Limit lim)
        {
            // Only animals with a hover or thrust rule take off this way, and only from the ground
            // model with jump held and flying allowed.
            if(rule.Hover==null && rule.Thrust==null) return;
            if(!move.Jump || r.Model!=RideModel.Ground || lim.NoFly) return;
            r.Model=RideModel.Flying;
            // Drift is cleared so that the flying model starts from rest.
            r.DriftX=r.DriftY=r.DriftZ=0;
            r.Body.Grounded=r.Body.TickGrounded=false;
            ev.TookOff=true;
        }

        private static ushort Towards(ushort heading, ushort want, int most)
        {
            // The difference is read as a signed 16-bit value, which gives the shorter way round.
            // Heading 65000 with want 500 gives +1036, and the sum wraps through the mask.
            int d=(short)(ushort)(want-heading);
            if(System.Math.Abs(d)<=most) return want;
            return (ushort)((heading+(d>0 ? most : -most))&(FineTurn-1));
        }

        /// <summary>
        /// Moves the forward and sideways speeds toward what the keys ask for, or lets them coast out with no key.
        /// </summary>
        private static void Strafing(ref RideState r, in MoveInput move, int top, int accelPerSecond, int keep, int tickRate)
        {
            // A key pair is scaled by its length, but never by less than 127. A lone key of 127
            // asks for top speed, and 127 on both keys asks for about 0.71 of top on each axis.
            long vx=move.MoveX, vz=move.MoveZ;
            long length=(long)System.Math.Sqrt(vx*vx+vz*vz);

            // The change per step is at least 1, so a low acceleration still reaches the target.
            int accel=System.Math.Max(1,PerStep(accelPerSecond,tickRate));
            int Toward(int now, long key)
            {
                if(key==0)
                {
                    int spent=(int)((long)now*keep>>16);
                    return System.Math.Abs(spent)<Fix.From(0.2) ? 0 : spent;
                }
                // The wanted speed is approached from either side by at most accel per step,
                // without overshooting.
                int wanted=(int)(top*key/System.Math.Max(length,127));
                return now>wanted ? System.Math.Max(wanted,now-accel) : System.Math.Min(wanted,now+accel);
            }
            r.Speed=Toward(r.Speed,vz);
            r.AcrossSpeed=Toward(r.AcrossSpeed,vx);
        }

        private static void Across(in RideState r, out int vx, out int vz)
        {
            // Forward speed goes along the heading and sideways speed along (cos, -sin), its right
            // angle.
            int s=Fix.Sin(Coarse(r.Heading)), c=Fix.Cos(Coarse(r.Heading));
            vx=(int)((long)r.Speed*s+(long)r.AcrossSpeed*c>>16);
            vz=(int)((long)r.Speed*c-(long)r.AcrossSpeed*s>>16);
        }

        /// <summary>
        /// What a strafing animal does this tick: its heading turned toward the player's look at the animal's
        /// own turn, and the keys moving it forward and sideways.
        /// </summary>
        private static void Strafe(ref RideState r, in MoveInput move, World w, PlayerTuning t, RideRule rule,
            int tickRate, ref Knock knock, ref Event ev, bool swims, in Limit lim)
        {
            if(Floats(ref r,move,w,t,rule,tickRate,ref knock,ref ev,lim)) return;

            r.DriftZ=r.DriftY=r.DriftX=0;
            // Under NoWalk the heading is held but the keys are not cleared, since Step already
            // cleared them.
            if(!lim.NoWalk) r.Heading=Towards(r.Heading, Fine(move.Yaw), Turns(rule.Ground.Turn/System.Math.Max(1,tickRate)));
            // Forward and sideways speeds share the ground rule's acceleration and coast share.
            Strafing(ref r,move,lim.Of(move.Sprint ? rule.Ground.Run : rule.Ground.Speed),rule.Ground.Accel, KeepPerStep(rule.Ground,tickRate),tickRate);

            Across(r,out int vx,out int vz);
            // An animal that does not swim is kept out of deep water, as in Steer.
            if(!swims && w.AnyLiquid && !r.Body.Swimming)
            {
                long hw=t.HalfWidth+Fix.From(0.05);
                if(vx!=0 && DeepAhead(w,r.Body.X+System.Math.Sign(vx)*(hw+System.Math.Abs(vx)),r.Body.Y,r.Body.Z)) vx=0;
                if(vz!=0 && DeepAhead(w,r.Body.X,r.Body.Y,r.Body.Z+System.Math.Sign(vz)*(hw+System.Math.Abs(vz)))) vz=0;
            }
            r.Body.UX=r.Body.VX=vx;
            r.Body.UZ=r.Body.VZ=vz;
            if(move.Jump && w.AnyLiquid && (vx!=0 || vz!=0)
                && (r.Body.Swimming || w.Liquid(Fix.Cell(r.Body.X),Fix.Cell(r.Body.Y),Fix.Cell(r.Body.Z)))
                && Motion.Against(w,r.Body,t,vx,vz)) r.Body.UY=r.Body.VY=t.ClimbSpeed;

            bool leaps=rule.Air==null && rule.Hover==null && rule.Thrust==null && move.Jump
                && rule.Ground.JumpSpeed>0 && !lim.NoJump;
            long climbs=leaps && t.JumpSpeed>0
                ? System.Math.Min(int.MaxValue,((long)rule.Ground.JumpSpeed*rule.Ground.JumpSpeed/t.JumpSpeed<<16)/t.JumpSpeed)
                : FineTurn;

            // One blocked axis leaves both speeds in place; both blocked stops the animal.
            int bits=Motion.Step(ref r.Body,new MoveInput{Yaw=Coarse(r.Heading),Jump=leaps},t,w,tickRate,FineTurn,(int)climbs,false, ref knock, false, BodyPhysics.None);
            if((bits&3)!=0)
            {
                // The crash speed is the length of the forward and sideways speeds together.
                int spent=(int)System.Math.Sqrt((double)r.Speed*r.Speed+(double)r.AcrossSpeed*r.AcrossSpeed);
                if(rule.Crashes && spent>rule.CrashSpeed) { ev.Crashed=Crash.Wall; ev.CrashSpeed=spent; }
                if((bits&1)!=0 && (bits&2)!=0) r.Speed=r.AcrossSpeed=0;
            }

            TakeOffHovering(ref r,in move,rule,ref ev,lim);
        }

        /// <summary>
        /// What a hovering animal does this tick: horizontal pull from the keys, a rise or fall from jump and
        /// sneak, and the body flown.
        /// </summary>
        /// <remarks>
        /// The heading turns toward the player's look at the animal's own turn.
        /// </remarks>
        private static void Hover(ref RideState r, in MoveInput move, World w, PlayerTuning t, RideRule rule,
            int tickRate, ref Knock knock, ref Event ev, bool always, in Limit lim)
        {
            HoverRule g=rule.Hover;
            var keys=move;
            // Under NoWalk the horizontal keys are dropped and the heading stays where it was.
            if(lim.NoWalk) { keys.MoveX=0; keys.MoveZ=0; }
            else r.Heading=Towards(r.Heading, Fine(move.Yaw), Turns(g.Turn/System.Math.Max(1,tickRate)));
            Strafing(ref r,keys,lim.Of(g.Speed),g.Accel, KeepPerStep(g.Coast,tickRate,ref g.Keep),tickRate);
            Across(r,out int vx,out int vz);
            r.Body.UX=r.Body.VX=vx;
            r.Body.UZ=r.Body.VZ=vz;
            int vertical=lim.Of(g.Rise);
            // Under NoFly the animal sinks at half its rise, or at the full rise with sneak.
            // Otherwise jump lifts and sneak lowers, and both together cancel.
            r.Body.UY=r.Body.VY=lim.NoFly ? -(move.Sneak ? vertical : vertical/2) : (move.Jump ? vertical : 0)-(move.Sneak ? vertical : 0);
            r.Body.Flying=false;
            // Zero-gravity physics, so the animal holds its height when no vertical key is held.
            int bits=Motion.Step(ref r.Body,new MoveInput(),t,w,tickRate,FineTurn,FineTurn,false, ref knock, false, Gliding);
            if((bits&3)!=0)
            {
                int spent=(int)System.Math.Sqrt((double)r.Speed*r.Speed+(double)r.AcrossSpeed*r.AcrossSpeed);
                if(rule.Crashes && spent>rule.CrashSpeed) { ev.Crashed=Crash.Wall; ev.CrashSpeed=spent; }
                if((bits&1)!=0 && (bits&2)!=0) r.Speed=r.AcrossSpeed=0;
            }
            if(r.Body.Grounded)
            {
                // Resting on the ground without jump lands the animal. One that always flies is
                // lifted off the ground flag instead and stays in the flying model.
                if(!move.Jump || lim.NoFly)
                {
                    r.Body.VY=r.Body.UY=0;
                    if(always) { r.Body.Grounded=r.Body.TickGrounded=false; return; }
                    r.Model=RideModel.Ground;
                    ev.Landed=true;
                }
            }
        }

        /// <summary>
        /// What a thrusting animal does: heading and nose turned toward the player's look, thrust from the keys
        /// along the nose, kept as drift under gravity and air drag, and the body flown.
        /// </summary>
        private static void Thrust(ref RideState r, in MoveInput move, World w, PlayerTuning t, RideRule rule,
            int tickRate, ref Knock knock, ref Event ev, bool always, in Limit lim)
        {
            var g=rule.Thrust;
            int per=System.Math.Max(1,tickRate);
            int turnStep=Turns(g.Turn/per);
            r.Heading=Towards(r.Heading, Fine(move.Yaw), turnStep);

            // The nose pitch is kept within 89 degrees either way, so the thrust never points
            // straight up or down.
            int pitch=Turns(Fix.From(89.0));
            // The look pitch is a coarse value; as a fine step it is read as signed, so a downward
            // look comes out negative.
            int targetPitch=System.Math.Max(-pitch,System.Math.Min(pitch,(short)Fine(move.Pitch)));
            int turned=targetPitch-r.Nose;
            // The nose turns toward the look at the same step per tick as the heading.
            r.Nose=(short)(System.Math.Abs(turned)<=turnStep ? targetPitch : r.Nose+(turned>0 ? turnStep : -turnStep));

            long px=0, py=0, pz=0;
            if(!lim.NoFly)
            {
                int s=Fix.Sin(Coarse(r.Heading)), c=Fix.Cos(Coarse(r.Heading));
                int ns=Fix.Sin(Coarse(r.Nose)), nc=Fix.Cos(Coarse(r.Nose));
                // The forward thrust is taken along the nose, so a climb is thrust upward too.
                int forward=move.MoveZ>0 ? lim.Of(g.Accel) : move.MoveZ<0 ? -lim.Of(g.Reverse) : 0;
                // Side thrust is at right angles to the heading and level, whatever the nose
                // pitch.
                int side=move.MoveX>0 ? lim.Of(g.Side) : move.MoveX<0 ? -lim.Of(g.Side) : 0;
                int lift=(move.Jump ? lim.Of(g.Lift) : 0)-(move.Sneak ? lim.Of(g.Lift) : 0);
                // The part of the forward thrust that lies level is split along the heading into x
                // and z.
                long level=(long)forward*nc>>16;
                px=(level*s>>16)+((long)side*c>>16);
                pz=(level*c>>16)-((long)side*s>>16);
                py=((long)forward*ns>>16)+lift;
            }

            // Gravity of 9.8 per second, scaled by the medium the body is in when Feel finds one.
            int gravity=Fix.From(9.8);
            int keeps=AirKeepsPerSecond;
            Felt feel;
            if(w.Feel(r.Body.X,r.Body.Y,r.Body.Z,BodyPhysics.None,out feel))
            {
                gravity=Fix.Mul(gravity,feel.Gravity);
                // Drag scales the share lost per second in air, as in Floats.
                keeps=FineTurn-System.Math.Min(FineTurn,Fix.Mul(FineTurn-AirKeepsPerSecond,feel.Drag));
            }
            // Standing on the ground, gravity counts only once the lift outweighs it.
            if(r.Body.Grounded && py<=gravity) gravity=0;
            // Each step the old drift decays by the kept share, and one step's worth of thrust
            // minus gravity is added.
            int keep=KeepPerStep(keeps,per, ref g.Keep);
            long nx=((long)r.DriftX*keep>>16)+px/per;
            long ny=((long)r.DriftY*keep>>16)+(py-gravity)/per;
            long nz=((long)r.DriftZ*keep>>16)+pz/per;
            long spent=Fix.Sqrt(nx*nx+ny*ny+nz*nz);
            long cap=lim.Of(g.MaxSpeed);
            // Over the cap, all three parts are scaled down together, so the direction is kept.
            if(spent>cap && spent>0) { nx=nx*cap/spent; ny=ny*cap/spent; nz=nz*cap/spent; spent=cap; }
            r.DriftX=(int)nx; r.DriftY=(int)ny; r.DriftZ=(int)nz;
            // Speed holds the drift's total size, which the meters and the crash checks read.
            r.Speed=(int)spent; r.AcrossSpeed=0;
            r.Body.VX=r.Body.UX=r.DriftX; r.Body.VY=r.Body.UY=r.DriftY; r.Body.VZ=r.Body.UZ=r.DriftZ;
            r.Body.Flying=false;

            bool wasGrounded=r.Body.Grounded;
            int bits=Motion.Step(ref r.Body,new MoveInput(),t,w,tickRate,FineTurn,FineTurn,false, ref knock, false, Gliding);
            if((bits&3)!=0)
            {
                // A wall crash counts only the horizontal drift.
                long spentAcross=Fix.Sqrt((long)r.DriftX*r.DriftX+(long)r.DriftZ*r.DriftZ);
                if(rule.Crashes && spentAcross>rule.CrashSpeed) { ev.Crashed=Crash.Wall; ev.CrashSpeed=(int)spentAcross; }
                if((bits&1)!=0) r.DriftX=0;
                if((bits&2)!=0) r.DriftZ=0;
            }
            // Only the tick of touchdown checks for a crash landing. It needs a speed above
            // LandSpeed and above half the crash speed, then clears the fall.
            if(r.Body.Grounded && !wasGrounded)
            {
                // Touching down too fast is a crash landing.
                int fall=System.Math.Abs(r.DriftY);
                long spentAnywhere=Fix.Sqrt((long)r.DriftX*r.DriftX+(long)r.DriftZ*r.DriftZ+(long)fall*fall);
                if(spentAnywhere>g.LandSpeed && rule.Crashes && spentAnywhere>rule.CrashSpeed/2)
                    { ev.Crashed=Crash.Landing; ev.CrashSpeed=(int)spentAnywhere; }
                r.DriftY=0;
            }
            // Landing needs the ground, no upward drift and no jump held.
            if(r.Body.Grounded && r.DriftY<=0 && !move.Jump)
            {
                // An animal that always flies lifts off again instead of landing.
                if(always) { r.Body.Grounded=r.Body.TickGrounded=false; return; }
                r.DriftX=r.DriftY=r.DriftZ=0;
                r.Speed=0;
                r.Model=RideModel.Ground;
                ev.Landed=true;
            }
        }

        /// <summary>One tick of swimming: the rider's own forward speed, heading turned as on land,
        /// the forward pull taken along the heading.</summary>
        private static void Swim(ref RideState r, in MoveInput move, World w, PlayerTuning t, RideRule rule,
            int tickRate, ref Knock knock, ref Event ev, in Limit lim)
        {
            var g=rule.Water;
            r.AcrossSpeed=0;
            int speed=r.Speed;
            int want=lim.Of(g.Speed);
            // Backing up is limited to a third of the swim speed.
            if(move.MoveZ>0) speed=System.Math.Min(want, speed+PerStep(g.Accel,tickRate));
            else if(move.MoveZ<0) speed=System.Math.Max(-want/3, speed-PerStep(g.Accel,tickRate));
            else
            {
                speed=(int)((long)speed*KeepPerStep(g.Coast,tickRate,ref g.Keep)>>16);
                if(System.Math.Abs(speed)<Fix.From(0.2)) speed=0;
            }
            // If the meter limit cut the target below the current speed, the speed comes down by
            // one step's acceleration rather than at once.
            if(speed>want) speed=System.Math.Max(want,speed-PerStep(g.Accel,tickRate));

            if(move.MoveX!=0)
            {
                // Turning works as on land but uses the water rule's turn rate, at any speed.
                int step=Turns(g.Turn/System.Math.Max(1,tickRate));
                r.Heading=(ushort)((r.Heading+(move.MoveX>0 ? step : -step))&(FineTurn-1));
            }
            r.Speed=speed;

            int s=Fix.Sin(Coarse(r.Heading)), c=Fix.Cos(Coarse(r.Heading));
            int vx=(int)((long)speed*s>>16), vz=(int)((long)speed*c>>16);
            r.Body.VX=r.Body.UX=vx; r.Body.VZ=r.Body.UZ=vz;
            // Climbing out of the water at a bank, as a rider does.
            if(move.Jump && (vx!=0 || vz!=0) && Motion.Against(w,r.Body,t,vx,vz)) r.Body.VY=r.Body.UY=t.ClimbSpeed;

            // A diving animal sinks while sneak is held; otherwise it is held up.
            bool sinking=g.Dives && move.Sneak && !move.Jump;
            // The keys are passed to Motion.Step so that it floats or sinks the body; the forward
            // pull has already been set as velocity.
            bool floats=!sinking;
            if((Motion.Step(ref r.Body,new MoveInput{Yaw=Coarse(r.Heading),Jump=floats,Sneak=sinking},t,w,tickRate,FineTurn,FineTurn,false, ref knock, false, BodyPhysics.None)&3)!=0)
                r.Speed=0;
            // Once out of the water and standing, the next tick walks.
            if(!r.Body.Swimming && r.Body.Grounded) r.Model=RideModel.Ground; // pulled out onto the shore
        }

        /// <summary>An airborne animal with no one steering it: it glides on, or stops if it hovers or thrusts.</summary>
        public static Event Coast(ref RideState r, World w, int tickRate)
        {
            // Only a flying, known animal is moved; everything else returns an empty event.
            Event ev=default;
            Definitions d=w.Defs;
            AnimalDef kind=r.Kind>=0 && r.Kind<d.Animals.Count ? d.Animals[r.Kind] : null;
            RideRule rule=RuleOf(in r,d);
            if(kind==null || r.Model!=RideModel.Flying) return ev;
            if(rule?.Hover!=null || rule?.Thrust!=null)
            {
                // A hovering or thrusting animal with no glide rule stops dead in the air and
                // keeps the flying model.
                if(rule.Air==null) { r.Speed=r.AcrossSpeed=0; r.DriftX=r.DriftY=r.DriftZ=0;
                    r.Body.VX=r.Body.UX=0; r.Body.VY=r.Body.UY=0; r.Body.VZ=r.Body.UZ=0; return ev; }
            }
            if(rule?.Air==null) return ev;
            Knock knock=default;
            Figure f=kind.Figure>=0 && kind.Figure<d.Figures.Count ? d.Figures[kind.Figure] : null;
            // Glide runs unpiloted with empty keys and no meter limits.
            Glide(ref r,new MoveInput(),w,RiddenTuning(kind,f,d.Tuning),rule,tickRate, ref knock, ref ev, false, kind.FliesAlways);
            return ev;
        }

        /// <summary>
        /// What a gliding animal does this tick: the nose pitched by the keys, speed lost to gravity along the
        /// nose, the heading turned, and the body flown.
        /// </summary>
        private static void Glide(ref RideState r, in MoveInput move, World w, PlayerTuning t, RideRule rule,
            int tickRate, ref Knock knock, ref Event ev, bool pilot=true, bool always=false, Limit lim=default)
        {
            GlideRule g=rule.Air;
            if(lim.Pace==0) lim=Limit.None; // the default struct means no limit, not standing still
            // Climb, dive and landing angles are in fixed-point degrees, and the rates are per
            // second, split per tick.
            int climb=Turns(g.Climb), dive=Turns(g.Dive);
            int rate=Turns(g.PitchRate/System.Math.Max(1,tickRate));
            int level=Turns(g.SelfLevel/System.Math.Max(1,tickRate));
            // Without flight, the highest nose allowed is half the landing angle below level, so
            // the animal can only come down.
            if(lim.NoFly) climb=-Turns(g.LandAngle)/2; // descending
            // The cap never drops below MinSpeed, even under a small pace.
            int cap=System.Math.Max(g.MinSpeed,lim.Of(g.MaxSpeed));

            int nose=r.Nose, speed=r.Speed;

            // Below MinSpeed and held up by nothing, the glider stalls.
            bool stalled=speed<g.MinSpeed && (!w.Feel(r.Body.X,r.Body.Y,r.Body.Z,BodyPhysics.None,out Felt feel) || !feel.Floating);

            if(!pilot)
            {
                // With no one steering, the nose settles a little below level and the speed toward MinSpeed.
                int aura=-Turns(g.LandAngle)/2, steps=System.Math.Max(1,level>0 ? level : rate/2);
                // Unpiloted, the nose moves toward half the landing angle below level, at the
                // self-level rate or half the pitch rate. The speed moves toward MinSpeed by the
                // acceleration.
                nose=nose>aura ? System.Math.Max(aura,nose-steps) : System.Math.Min(aura,nose+steps);
                int per=System.Math.Max(1,PerStep(g.Accel,tickRate));
                speed=speed>g.MinSpeed ? System.Math.Max(g.MinSpeed,speed-per) : System.Math.Min(g.MinSpeed,speed+per);
            }
            else
            {
                // The first match wins: a stall forces the nose down, then a nose above the climb
                // limit is lowered, then jump climbs and sneak dives. With no key, the nose levels
                // toward level or toward the climb limit if that lies below level.
                if(stalled)
                    nose=System.Math.Max(-dive,nose-System.Math.Max(1,rate));
                else if(nose>climb)
                    nose=System.Math.Max(climb,nose-System.Math.Max(1,rate));
                else if(move.Jump && !move.Sneak)
                    nose=System.Math.Min(climb,nose+System.Math.Max(1,rate));
                else if(move.Sneak && !move.Jump)
                    nose=System.Math.Max(-dive,nose-System.Math.Max(1,rate));
                else if(level>0)
                {
                    // Self-leveling with no input.
                    int aura=System.Math.Min(0,climb);
                    nose=nose>aura ? System.Math.Max(aura,nose-level) : System.Math.Min(aura,nose+level);
                }
                // Forward adds the limited acceleration each step. Back brakes but never below
                // MinSpeed.
                if(move.MoveZ>0) speed+=PerStep(lim.Of(g.Accel),tickRate);
                else if(move.MoveZ<0 && speed>g.MinSpeed) speed=System.Math.Max(g.MinSpeed,speed-PerStep(g.Accel,tickRate));

                // Gravity along the nose: climbing costs speed, diving gains it.
                int gravity=Fix.From(9.8);
                if(w.Feel(r.Body.X,r.Body.Y,r.Body.Z,BodyPhysics.None,out Felt at)) gravity=Fix.Mul(gravity,at.Gravity);
                // The sine of a nose-up angle is positive, so climbing takes speed away and diving
                // adds it.
                speed-=(int)((long)PerStep(gravity,tickRate)*Fix.Sin(Coarse(nose))>>16);
            }
            // The speed is held between 1.0 and the cap, so the glider always moves.
            speed=System.Math.Max(Fix.From(1.0),System.Math.Min(cap,speed));

            if(move.MoveX!=0)
            {
                int step=Turns(g.Turn/System.Math.Max(1,tickRate));
                r.Heading=(ushort)((r.Heading+(move.MoveX>0 ? step : -step))&(FineTurn-1));
            }
            r.Nose=(short)nose;
            r.Speed=speed;

            // The speed is split along the nose into level and vertical parts, and the level part
            // is then split along the heading.
            int c=Fix.Cos(Coarse(nose)), s=Fix.Sin(Coarse(nose));
            int h=Fix.Sin(Coarse(r.Heading)), hz=Fix.Cos(Coarse(r.Heading));
            long level2=(long)speed*c>>16;
            r.Body.VX=r.Body.UX=(int)(level2*h>>16);
            r.Body.VZ=r.Body.UZ=(int)(level2*hz>>16);
            r.Body.VY=r.Body.UY=(int)((long)speed*s>>16);
            r.Body.Flying=false;

            // On a blocked move, a piloted glider above the crash speed crashes, and the speed
            // falls back to MinSpeed.
            if((Motion.Step(ref r.Body,new MoveInput(),t,w,tickRate,FineTurn,FineTurn,false, ref knock, false, Gliding)&3)!=0)
            {
                if(pilot && rule.Crashes && speed>rule.CrashSpeed) { ev.Crashed=Crash.Wall; ev.CrashSpeed=speed; }
                r.Speed=g.MinSpeed;
            }

            if(r.Body.Grounded)
            {
                // Landing: slow enough and level enough is a touchdown; anything else may be a crash.
                bool touchdown=!pilot || speed<=g.LandSpeed && System.Math.Abs(nose)<=Turns(g.LandAngle);
                // A bad landing steeper than the landing angle downward and over the crash speed
                // is a Ground crash; any other bad landing is a Landing crash.
                if(!touchdown && rule.Crashes && ev.Crashed==Crash.None)
                { ev.Crashed=nose<-Turns(g.LandAngle) && speed>rule.CrashSpeed ? Crash.Ground : Crash.Landing; ev.CrashSpeed=speed; }
                // Instead of landing, the nose is raised to at least level and the animal leaves
                // the ground.
                if(always)
                {
                    // An animal that always flies lifts off again instead of landing.
                    r.Nose=(short)System.Math.Max(0,(int)r.Nose);
                    r.Body.VY=r.Body.UY=0;
                    r.Body.Grounded=r.Body.TickGrounded=false;
                    if(ev.Crashed!=Crash.None) r.Speed=g.MinSpeed;
                    return;
                }
                r.Model=RideModel.Ground;
                r.Nose=0;
                // A clean piloted touchdown keeps its speed up to the run speed. A crash or an
                // unpiloted landing stops the animal.
                r.Speed=!pilot ? 0 : touchdown ? System.Math.Min(speed,rule.Ground.Run) : 0;
                r.Body.VY=r.Body.UY=0;
                ev.Landed=true;
            }
        }
    }
}
