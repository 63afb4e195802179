using System;

namespace Vellevan.Core {
	/// <summary>What happens while you stand in a block.</summary>
	public sealed class BlockReaction {

		/// <summary>
		/// Milliseconds until the block turns back; read together with To, where -1 is no state to
		/// turn to.
		/// </summary>
		public int BackAfterMs;
		public int To = -1;
		public string Sound = "";
		public string Effect = "";
	}

	/// <summary>How a block answers a signal: how many it needs at least,
	/// which signal, and the states it turns to on and off.</summary>
	public sealed class BlockHear {

		/// <summary>
		/// The least number of signals needed before the block turns to On; Off and On of -1 name
		/// no state.
		/// </summary>
		public int AtLeast;
		public string Signal = "";
		public int On = -1;
		public int Off = -1;
	}

	/// <summary>The explosion of the `blast` reaction (spec/blocks.md).</summary>
	public sealed class Blast {

		/// <summary>Range.</summary>
		public double Power = 2;

		/// <summary>Damage.</summary>
		public double Damage = 4;

		/// <summary>Knockback.</summary>
		public double Knockback = 6;

		/// <summary>The highest Power a blast may have.</summary>
		public const double MostPower = 8;

		/// <summary>The highest Damage and Knockback a blast may have.</summary>
		public const double MostDamage = 100;
		/// <summary>
		/// Bounds a blast's Knockback; Power and Damage have their own caps above.
		/// </summary>
		public const double MostKnockback = 40;
	}
}
