/*
 * Holds the fixed-point numbers that size and move a player's body, each made by Fix.From at scale
 * 65 536, with a copy method and a readout of the walking speed they settle at.
 */
namespace Vellevan.Core {
	/// <summary>Every measurement the player's body obeys: how big it is
	/// and how fast it moves (doc/PLAYER.md).</summary>
	public sealed class PlayerTuning {

		public const int TicksPerSecond = 20;

		public int StepHeight;
		public int WallBounce;
		public int GroundBounce;

		public PlayerTuning Copy() {
			// Every field is an int or bool, so the shallow clone shares no state with its source
			// and can be changed apart from it.
			return (PlayerTuning)MemberwiseClone();
		}

		/// <summary>The speed sideways walking settles at, in metres a
		/// tick (doc/PLAYER.md), for the author's readout.</summary>
		public double TopSpeed(bool sprint, bool sneak) {
			// Each tick speed becomes speed times friction plus the push, so it settles at push
			// over one minus friction: with the defaults 2.0 × 0.98 / (1 − 0.546) ≈ 4.317, times
			// 1.30 for sprint ≈ 5.612, times 0.30 for sneak ≈ 1.295.
			return (double)(Fix.ToFloat(GroundAccel) * (sprint ? Fix.ToFloat(SprintFactor) : 1f)
				* Fix.ToFloat(InputShare) * (sneak ? Fix.ToFloat(SneakShare) : 1f))
				/ (1f - Fix.ToFloat(GroundFriction));
		}
		/// <summary>
		/// Half the body's width, so the default body is 0.60 wide.
		/// </summary>
		public int HalfWidth = Fix.From(0.30d);
		public int Height = Fix.From(1.80d);
		public int EyeHeight = Fix.From(1.62d);
		public int GroundAccel = Fix.From(2.00d);
		public int SprintFactor = Fix.From(1.30d);
		public int AirAccel = Fix.From(0.40d);
		public int AirSprintAccel = Fix.From(0.52d);
		public int GroundFriction = Fix.From(0.546d);
		public int AirFriction = Fix.From(0.91d);
		public int Gravity = Fix.From(1.6d);
		public int Drag = Fix.From(0.98d);
		public int JumpSpeed = Fix.From(8.4d);
		public int SprintJump = Fix.From(4.00d);
		public int InputShare = Fix.From(0.98d);
		public int SneakShare = Fix.From(0.30d);
		public int UseShare = Fix.From(0.20d);
		public int Rest = Fix.From(0.10d);
		public int JumpWaitTicks = 10;
		public bool SneakGuardsEdges = true;
		public int FlyAccel = Fix.From(1.0d);
		public int FlySprintAccel = Fix.From(2.0d);
		public int FlyLift = Fix.From(3.0d);
		public int FlyDrag = Fix.From(0.6d);
		public int SwimDepth = Fix.From(0.55d);
		public int WaterDrag = Fix.From(0.64d);
		public int SinkSpeed = Fix.From(2.0d);
		public int RiseSpeed = Fix.From(3.2d);
		public int SurfaceShare = Fix.From(0.9d);
		public int BobAbove = Fix.From(0.1d);
		public int BobRate = Fix.From(6.0d);
		public int WadeJumpLoss = Fix.From(0.4d);
		public int ClimbSpeed = Fix.From(10.5d);
	}
}
