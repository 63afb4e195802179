namespace Vellevan.Core {
  // How a brick carries a rider, and how the controls drive it on the ground.
  //
  // The rules are DATA: two bricks with different numbers are really different
  // machines — a raft poles on deep water and drags chests behind it; a horse
  // gallops three times that speed, turns slower, and will not climb what a
  // person walks up. The server ticks every rider generically from its rule, so
  // adding a mount is writing numbers, and a pack can play with them live.

  /// <summary>Ground handling: how hard the controls push the mount and how fast it goes.</summary>
  public sealed class SteerRule {
    public int Speed = Fix.From(4.0);     // ordinary cruise, tiles per second
    public int Run = Fix.From(8.0);       // with both controls (jump + forward): the gallop
    public int Accel = Fix.From(6.0);     // how hard the controls push it toward that speed
    public int Turn = Fix.From(150.0);    // degrees per second, slowing a little at the top
    public int TurnFast = Fix.From(70.0); // degrees per second, at a full gallop: slower, not slack
    public int Coast = Fix.From(0.5);     // never less than this, while drifting at all
    public int Brake = Fix.From(14.0);    // tiles/s/s shed when stopping or turning around
    public int Reverse = Fix.From(1.0);   // tiles/s cap going backwards
    public int JumpSpeed = 0;             // a held jump = pole / rise (raft); 0 = rides unmoved
    public bool Pivot = true;             // may turn on the spot
    internal long Keep;
    internal long FloatKeep;
    internal long SlideKeep;

    /// <summary>
    /// MemberwiseClone copies every field, the internal Keep values included, but Hash folds only
    /// the public numbers, so a copy always hashes the same as its source.
    /// </summary>
    public SteerRule Copy() => (SteerRule)MemberwiseClone();

    public uint Hash(uint h) {
      // The fold order is part of the hash: reordering, adding or dropping a term changes the
      // result and copies of the world stop agreeing. Pivot folds as 1 or 0.
      foreach (int v in new[] { Speed, Run, Accel, Turn, TurnFast, Coast, Brake, Reverse, JumpSpeed, Pivot ? 1 : 0 }) h = Fix.Hash(h, v);
      return h;
    }
  }

  /// <summary>
  /// Flying: a glider's own little airfoil physics. It keeps moving forward and
  /// cannot hover — below its stall speed it loses lift and drops.
  /// </summary>
  public sealed class GlideRule {
    public int MinSpeed = Fix.From(9.0);   // stall speed, tiles per second
    public int MaxSpeed = Fix.From(26.0);  // diving speed cap
    public int Accel = Fix.From(3.0);      // tiles/s/s gained or lost by pitching
    public int Turn = Fix.From(55.0);      // degrees/s at 45 degrees of bank
    public int Bank = Fix.From(35.0);      // how far the wings tilt into a turn
    public int PitchRate = Fix.From(40.0); // degrees/s of nose the stick moves
    public int Climb = Fix.From(35.0);     // degrees of nose-up pitch at a full stall
    public int Dive = Fix.From(60.0);      // degrees of nose-down when over the cap
    public int SelfLevel = Fix.From(5.0);  // degrees/s the nose settles to level
    public int LandSpeed = Fix.From(11.0); // park at or below this HORIZONTAL speed...
    public int LandAngle = Fix.From(20.0); // ...and at no steeper than this a pitch: that's a landing
    public int RunUp = Fix.From(6.0);      // ground speed when you set the mount down

    /// <summary>
    /// Every field is an int, so this shallow clone is already a full copy.
    /// </summary>
    public GlideRule Copy() => (GlideRule)MemberwiseClone();

    public uint Hash(uint h) {
      // Fold order fixed as listed; the sub-rule hashes only mean something when every copy folds
      // the same sequence.
      foreach (int v in new[] { MinSpeed, MaxSpeed, Accel, Turn, Bank, PitchRate, Climb, Dive, SelfLevel, LandSpeed, LandAngle, RunUp }) h = Fix.Hash(h, v);
      return h;
    }
  }

  /// <summary>
  /// Hovering: a chassis that floats — a hover-disc, or a jetpack with the lid off. The rider
  /// steers like anyone, but where they go the vehicle goes too; in the air it climbs or
  /// sinks on the held jump / sneak key.
  /// </summary>
  public sealed class HoverRule {
    public int Speed = Fix.From(5.0);   // along the ground, tiles per second
    public int Accel = Fix.From(6.0);   // tiles/s/s gained or shed
    public int Coast = Fix.From(0.8);   // shed, tiles/s/s, with nothing held — slides to a stop
    public int Rise = Fix.From(3.0);    // tiles/s climbing on the held jump or descending on sneak
    public int Turn = Fix.From(180.0);  // degrees per second
    internal long Keep;

    /// <summary>
    /// The internal Keep is copied along but never hashed.
    /// </summary>
    public HoverRule Copy() => (HoverRule)MemberwiseClone();

    public uint Hash(uint h) {
      // Only the five public numbers are folded; Keep takes no part in agreement.
      foreach (int v in new[] { Speed, Accel, Coast, Rise, Turn }) h = Fix.Hash(h, v);
      return h;
    }
  }

  /// <summary>
  /// Thrust flight: a rigid body that moves where it points. Forward thrust accelerates
  /// toward MaxSpeed, reverse is weaker, Side is strafe, Lift is held vertical
  /// acceleration, and Turn is a slew of the heading, never a snap.
  /// </summary>
  public sealed class ThrustRule {
    public int Accel = Fix.From(6.0);      // held low, tiles/s/s each way
    public int Reverse = Fix.From(3.0);    // the reverse push is weaker than forward
    public int Side = 0;                   // strafe — none by default
    public int Lift = Fix.From(6.0);       // held, tiles/s/s — NOT gravity: zero it and we hover
    public int MaxSpeed = Fix.From(20.0);  // forward cap; diving earns past it
    public int Turn = Fix.From(90.0);      // degrees/s, heading SLEW (never a snap)
    public int LandSpeed = Fix.From(6.0);  // the floor brake past this doubles (softer flare)
    internal long Keep;
    /// <summary>
    /// Keep is copied but left out of Hash, like the other rules.
    /// </summary>
    public ThrustRule Copy() => (ThrustRule)MemberwiseClone();

    public uint Hash(uint h) {
      // Side defaults to 0 but is still always folded, so a strafe-less thruster and one with
      // strafe hash apart.
      foreach (int v in new[] { Accel, Reverse, Side, Lift, MaxSpeed, Turn, LandSpeed }) h = Fix.Hash(h, v);
      return h;
    }
  }

  /// <summary>
  /// Swimming: the ride's own little water physics. Diving or surfacing is held
  /// vertical acceleration.
  /// </summary>
  public sealed class SwimRule {
    public int Speed = Fix.From(2.5);     // tiles per second on the flats
    public int Accel = Fix.From(4.0);     // tiles/s/s to meet a new heading
    public int Turn = Fix.From(90.0);     // degrees per second
    public int Coast = Fix.From(0.5);     // shed, tiles/s/s, with nothing held — slides to a halt
    public bool Dives;                    // may sink below the surface
    internal long Keep;

    public SwimRule Copy() => (SwimRule)MemberwiseClone();

    public uint Hash(uint h) {
      // Dives folds as 1 or 0; Keep is left out.
      foreach (int v in new[] { Speed, Accel, Turn, Coast, Dives ? 1 : 0 }) h = Fix.Hash(h, v);
      return h;
    }
  }

  /// <summary>
  /// What mounting a brick makes an adventurer do. This decides the ride's
  /// MOTION; the body is the rider's own, so the place still reads as the
  /// brick — a raft on your own feet. The numbers are data a pack reads.
  /// </summary>
  public sealed class RideRule {
    public byte Ride = 1;
    public SteerRule Ground = new SteerRule();
    public GlideRule Air = null;
    public HoverRule Hover = null;            // a floating chassis — see HoverRule
    public SwimRule Water = null;             // ride rules for water
    public ThrustRule Thrust = null;          // thruster flight: engines, lift, no glide
    public byte GroundWay = 0;                // Ground mode body motion: 0=walk, else another gait
    public string Engine = "";                // thruster engine loop; "" = no loop
    public int EngineLow = Fix.From(0.8);     // engine bed pitch at rest
    public int EngineHigh = Fix.From(1.6);    // engine bed pitch at top speed
    public bool Crashes = true;           // a fast enough UNPLANNED contact throws the rider
    public int CrashSpeed = Fix.From(12.0);
    public int CrashThrow = Fix.From(18.0);
    public int LookSide = 100;                    // how far the cab turns to either side
    public int LookUp = 60;                       // ...how far up (dash screen / above seat two)
    public int LookDown = 50;                     // ...how far down (road past the hood)
    public int AimCone = 60;                      // how wide each gun covers round its own turn
    public int RiderAttack = -1;                  // a RANGED weapon rides this mount — -1 none; melee stays the rider's

    /// <summary>
    /// Sub-rules are cloned too, so tuning the copy never reaches into the original; an unset one
    /// stays null.
    /// </summary>
    public RideRule Copy() {
      // The shallow clone shares the Engine string, which is harmless because strings cannot be
      // changed in place.
      var r = (RideRule)MemberwiseClone();
      r.Ground = Ground.Copy(); r.Air = Air?.Copy(); r.Hover = Hover?.Copy(); r.Water = Water?.Copy(); r.Thrust = Thrust?.Copy(); return r;
    }

    // Every authored word this chassis answers to, as a pure function of exactly
    // what authoring writes.
    public uint Hash(uint h) {
      h = Fix.Hash(h, (int)Ride);
      h = Ground.Hash(h);
      // Air folds a 1 or 0 marker first, so a rule without Air cannot collide with one whose Air
      // hash happens to match.
      h = Air != null ? Air.Hash(Fix.Hash(h, 1)) : Fix.Hash(h, 0);
      h = Fix.Hash(h, Crashes ? 1 : 0);
      h = Fix.Hash(h, CrashSpeed);
      h = Fix.Hash(h, CrashThrow);
      // The optional terms below are folded ONLY when set, so an ordinary
      // chassis keeps the hash it always had.
      if (GroundWay != 0) h = Fix.Hash(h, 26544 | GroundWay);
      if (Hover != null) h = Hover.Hash(Fix.Hash(h, 26545));
      if (Water != null) h = Water.Hash(Fix.Hash(h, 26546));
      // Looks are folded only when any differs from its default (100, 60, 50, 60); e.g. LookUp 70
      // alone brings in all four.
      if (LookSide != 100 || LookUp != 60 || LookDown != 50 || AimCone != 60) {
        h = Fix.Hash(Fix.Hash(h, 26560), LookSide);
        h = Fix.Hash(h, LookUp); h = Fix.Hash(h, LookDown); h = Fix.Hash(h, AimCone);
      }
      // Adding keeps attack 0 distinct from "none": -1 folds nothing, 0 folds the marker itself.
      if (RiderAttack >= 0) h = Fix.Hash(h, 26561 + RiderAttack);
      if (Thrust != null) h = Thrust.Hash(Fix.Hash(h, 34976));
      // Engine pitches are folded only with a named loop, so EngineLow and EngineHigh alone never
      // move the hash.
      if (Engine.Length > 0) {
        h = Fix.Hash(h, 34978);
        // Each character folds in turn, so the order of letters in the name matters.
        foreach (char c in Engine) h = Fix.Hash(h, c);
        h = Fix.Hash(h, EngineLow); h = Fix.Hash(h, EngineHigh);
      }
      return h;
    }
    /// <summary>
    /// Agreement is decided by hash, not field by field: two rules whose hashes match count as the
    /// same.
    /// </summary>
    public bool Same(RideRule o) => o != null && Hash(17u) == o.Hash(17u);
  }
}
