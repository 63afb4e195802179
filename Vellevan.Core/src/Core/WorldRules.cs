namespace Vellevan.Core {
	/// <summary>The rules a match's world runs by (spec/blocks.md, spec/econ.md).</summary>
	public sealed class WorldRules {

		/// <summary>How far a player reaches, at scale 65 536.</summary>
		public int Reach = Fix.From(4.5d);

		/// <summary>
		/// Reach is held between these bounds, from one to sixteen metres at scale 65 536.
		/// </summary>
		public static readonly int LeastReach = Fix.From(1d);
		public static readonly int MostReach = Fix.From(16d);

		/// <summary>
		/// Added to Reach for building, and the reach of an empty hand's blow.
		/// </summary>
		public static readonly int BuildReachBonus = Fix.From(0.5d);
		public static readonly int PunchReach = Fix.From(3d);

		/// <summary>Gravity x 65 536. Zero is a floating world.</summary>
		public int Gravity = 65536;

		/// <summary>The colour of the line drawn to an aimed-at block; -1 is
		/// no line at all.</summary>
		public int AimColour = -1;

		/// <summary>Whether touching the void's level is the end for you.</summary>
		public bool VoidKills;

		/// <summary>Hits a player can take before they are out, or zero for
		/// no health at all (spec/threat.md).</summary>
		public int Health;

		/// <summary>Health points back a second (spec/threat.md).</summary>
		public double Regen;

		/// <summary>Whether falling hurts (spec/threat.md).</summary>
		public bool FallDamage;

		/// <summary>Whether a player can hurt their own team (spec/threat.md).</summary>
		public bool FriendlyFire;

		/// <summary>Whether a hurt's number is shown.</summary>
		public bool DamageNumbers;

		/// <summary>Milliseconds between hits while Health is on and
		/// HitGapMs is unset.</summary>
		public const int DefaultHitGapMs = 500;

		/// <summary>The milliseconds between hits in force: HitGapMs when it
		/// is set, else the default while Health is on, else zero.</summary>
		public int HitGap {
			get {
				// Any value of zero or more is an explicit setting, so zero turns the gap off even
				// while Health is on.
				if (HitGapMs >= 0) {
					return HitGapMs;
				}
				return Health <= 0 ? 0 : DefaultHitGapMs;
			}
		}
		/// <summary>
		/// -1 means unset, which lets HitGap fall back to the default.
		/// </summary>
		public int HitGapMs = -1;

		public WatchRule Watch;

		/// <summary>How many a player may hold; zero is no backpack
		/// (spec/econ.md).</summary>
		public int Backpack;

		/// <summary>Whether what a block lets go goes to the ground as a thing
		/// (spec/econ.md).</summary>
		public bool Drop;
		public OnOut OnOut;
		public bool HandsBreak;

		public bool Collapse;
		public bool KeepMapBlocks;

		/// <summary>Whether everyone flies (spec/readout.md).</summary>
		public bool Flying;

		/// <summary>Whether every player is shown the way (spec/readout.md).</summary>
		public bool Compass;
		public AimLines Aim;

		/// <summary>Whether an empty hand is a weapon, and how hard it may hit.</summary>
		public const double MostPunchDamage = 100;
		public const double MostPunchKnockback = 40;
		/// <summary>
		/// The least time between two punches, whatever the punch damage.
		/// </summary>
		public const int PunchCooldownMs = 250;
		public bool Punch;

		public bool HealthBars;

		public int VoidY = -8;
		public int BuildMaxY = 64;
		public bool Building = true;
		public bool InPlay = true;
		public bool Crafting = true;
		/// <summary>
		/// Digging rates at scale 65 536, so 65536 is a factor of one.
		/// </summary>
		public int DigHand = 65536;
		public int DigInWater = 65536;
		public int DigFlying = 65536;
		public bool CraftUnknown = true;
		public double PunchDamage = 1;
		public double PunchKnockback = 1;
	}
}
