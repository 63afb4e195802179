using System;
using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Net;

//An animal owned by another node, as this node plays it back: its newest
//place, a trail of recent places with the ticks they were told at, and a
//play clock that runs behind the newest place.
public sealed class RemoteAnimal
{
	//The newest place told.
	public AnimalState State;

	//How many passages the trail keeps at most.
	public const int MostTrail = 32;

	//The tick the play clock has reached.
	public double Play;

	//The biggest gap lately told between two moving places, in ticks,
	//eased down again when smaller gaps follow.
	public float Gap;

	public readonly List<(uint Id, long X, long Y, long Z, ushort Yaw, bool Grounded)> Trail = new();

	public RemoteAnimal(in AnimalState state, uint tick)
	{
		Placed(state, tick);
	}

	public void Placed(in AnimalState state, uint tick)
	{
		State = state;
		Trail.Clear();
		Trail.Add((tick, state.X, state.Y, state.Z, state.Yaw, state.Grounded));
		Play = tick;
		Gap = 0f;
	}

	//Whether a place differs from a passage's.
	private static bool Moved(
		(uint Id, long X, long Y, long Z, ushort Yaw, bool Grounded) a,
		long x,
		long y,
		long z
	)
	{
		return a.X != x || a.Y != y || a.Z != z;
	}

	//Whether a passage stands where the one before it stood.
	public bool Rests(int i)
	{
		// Passage 0 counts as resting, having nothing before it.
		return i == 0 || !Moved(Trail[i - 1], Trail[i].X, Trail[i].Y, Trail[i].Z);
	}

	//Whether the animal rested at a passage and the next one came more
	//than a third of the tick rate later.
	public bool Stood(int i, int tickRate)
	{
		return i + 1 < Trail.Count
			&& (long)(Trail[i + 1].Id - Trail[i].Id) > tickRate / 3
			&& Rests(i);
	}

	public void Heard(uint tick, in AnimalState place, int tickRate)
	{
		//The clock only moves forward; a packet may arrive out of order.
		int last = Trail.Count - 1;
		// An equal tick is let through and replaces the newest passage below.
		if (last >= 0 && Trail[last].Id > tick)
			return;

		if (last >= 1) {
			long gap = tick - Trail[last].Id;
			bool moving = Moved(Trail[last], place.X, place.Y, place.Z)
				&& Moved(Trail[last - 1], Trail[last].X, Trail[last].Y, Trail[last].Z);
			// Only short gaps between two moves count; a long gap is a pause, not a step.
			if (gap > 0 && gap <= tickRate / 3 && moving)
				Gap = gap > Gap ? gap : Gap + (gap - Gap) * 0.125f;
		}

		State.X = place.X;
		State.Y = place.Y;
		State.Z = place.Z;
		State.Yaw = place.Yaw;
		State.Grounded = place.Grounded;
		(uint Id, long X, long Y, long Z, ushort Yaw, bool Grounded) passage =
			(tick, place.X, place.Y, place.Z, place.Yaw, place.Grounded);
		if (last >= 0 && Trail[last].Id == tick)
			Trail[last] = passage;
		else
		{
			Trail.Add(passage);
			//A rest just ended: the play clock is held back so the move
			//away from it is played from its start.
			if (last >= 0 && Rests(last) && Moved(Trail[last], place.X, place.Y, place.Z))
			{
				// After a long stand the clock goes back a sixth of a tick rate before now, not to
				// the old passage.
				double n = (long)(Stood(last, tickRate) ? tick - (ulong)(tickRate / 6) : Trail[last].Id);
				if (Play > n)
					Play = n;
			}
		}
		// Keeps at most 32 passages and drops those more than two tick rates old, always leaving
		// two.
		while (Trail.Count > MostTrail || (Trail.Count > 2 && Trail[1].Id + 2L * tickRate <= tick))
			Trail.RemoveAt(0);
	}

	//Moves the play clock on by the ticks passed, easing it toward the
	//render tick held back by the gap, jumping when far behind, and never
	//past the newest place while the animal is moving.
	public void Advance(double renderTick, double ticks, int tickRate)
	{
		if (Trail.Count == 0)
			return;
		double newest = Trail[Trail.Count - 1].Id;

		int next = 0;
		while (next < Trail.Count && Trail[next].Id <= Play)
			next++;
		// After a stand the clock skips to a sixth of a tick rate before the next passage so idle
		// time is not replayed.
		if (next > 0 && Stood(next - 1, tickRate) && Play < (long)Trail[next].Id - tickRate / 6)
		{
			Play = (long)Trail[next].Id - tickRate / 6;
		}

		// Only a gap above two ticks holds the clock back.
		double reach = renderTick - Math.Max(0f, Gap - 2f);

		// More than half a tick rate behind, the clock jumps rather than eases.
		if (reach - Play > tickRate / 2)
		{
			Play = reach;
		}
		else
		{
			Play += ticks
				+ Math.Max(-.5 * ticks, Math.Min(.5 * ticks, (reach - Play) * Math.Min(1.0, ticks * .1)));
		}
		// While moving the clock stops at the newest place and never plays past what was told.
		if (Play > newest && !Rests(Trail.Count - 1))
			Play = newest;
	}
}
