namespace Vellevan.Core {
  // What a soul is riding, as each rider's own room keeps it: the mount, which
  // seat, and — for whoever is driving — the motion on top of the body the world
  // already carries.

  public struct RideState {
    public ushort Mount;            // 0 = on foot
    public byte Seat;
    public bool Drives;             // the one in the forward seat also drives
    public short Kind;              // the chassis being driven, when Drives
    public MotionState Body;        // chassis centre + current floor cell, when Drives
    public ushort Heading;          // degrees, 0=+z going clockwise
    public short Nose;              // degrees of nose-up pitch (climb/dive), -65..+65
    public int Speed;               // forward speed along its heading
    public int AcrossSpeed;         // sideways speed — only a hover
    public byte Model;              // which machine this one is (raft / skiff / barge)
    public int DriftX, DriftY, DriftZ; // momentum TO BURN — launched momentum drains to nothing
    public bool SneakDown;

    public bool Riding => Mount != 0;

    public uint Hash(uint h) {
      // On foot hashes as nothing, so every other field is ignored while Mount is 0.
      if (Mount == 0) return h;

      // The marker is ORed with the mount id, keeping this term apart from other states.
      h = Fix.Hash(h, 0x6700 | Mount);
      h = Fix.Hash(h, Seat);
      h = Fix.Hash(h, Drives ? 1 : 0);
      h = Fix.Hash(h, Kind);
      // Body, heading, speed and the rest are folded only for the driver; a passenger's leftovers
      // never count.
      if (Drives) {
        h = Body.Hash(h);
        h = Fix.Hash(h, Heading);
        h = Fix.Hash(h, Nose);
        h = Fix.Hash(h, Speed);
        h = Fix.Hash(h, Model);
        h = Fix.Hash(h, AcrossSpeed);
      }
      // Drift is folded only while some of it remains, so a ride with none left hashes as if it
      // never had any.
      if (Drives && (DriftX | DriftY | DriftZ) != 0) {
        h = Fix.Hash(h, 0x88A1);
        h = Fix.Hash(h, DriftX);
        h = Fix.Hash(h, DriftY);
        h = Fix.Hash(h, DriftZ);
      }
      // Folded for every rider, passengers too.
      h = Fix.Hash(h, SneakDown ? 1 : 0);

      // The tune actually used — never folded unset, so an ordinary ride keeps
      // the exact hash it always had.
      if (Tuned != null) h = Tuned.Hash(Fix.Hash(h, 0x67ED));

      // The meters: folded only when present, so an unfuelled ride keeps its hash bit for bit.
      if (Drives && Meter != null)
      { h = Meters.Hash(h, Meter); h = Fix.Hash(h, Still); h = Fix.Hash(h, MeterTick); }
      // Folded whether or not this rider drives, unlike Meter.
      if (TunedMeters != null) h = Meters.Hash(h, TunedMeters);
      return h;
    }
    // The rule actually driven with, when this ride carries its own tune.
    public RideRule Tuned;
    // Simulation state of whoever drives this: fuel, heat, charge, ammo, load;
    // null = unfuelled. A ride's own meter rules answer in TunedMeters.
    public int[] Meter;
    public MeterRule[] TunedMeters;
    public ushort Still;
    public byte MeterTick;
  }
}
