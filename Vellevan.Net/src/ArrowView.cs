using System;
using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Net;

//An arrow fired by another node, replayed here from the shot's flight
//with the bow's gravity, one step at a time from the tick it was born.
public sealed class ArrowView
{
	public readonly ushort Id;
	public readonly byte Shooter;
	public readonly ItemDef Bow;
	public readonly uint Born;
	private readonly int tickRate;

	//Set once a step has ended the flight; no further steps are taken.
	private bool landed;

	//Where the firing node said the arrow stopped.
	private Flight stopAt;

	//The platform tick the shot was heard at, 0 when unknown.
	public readonly uint Heard;

	private uint stuckTick;
	private bool stuckKnown;

	//The last non-zero velocity handed out, for frames whose steps have none.
	private Flight lastWay;

	public bool Stopped { get; private set; }
	public int StopSteps { get; private set; }
	public ArrowEnd End { get; private set; }
	public byte Hit { get; private set; }
	public uint StoppedTick { get; private set; }

	//The places stepped so far, one per step from the release.
	private readonly List<Flight> path = new();

	private int stuckIn = -1;

	public ArrowView(in ArrowNews shot, ItemDef bow, int tickRate, uint heard = 0)
	{
		Id = shot.Id;
		Shooter = shot.Shooter;
		Bow = bow;
		Born = shot.Born;
		this.tickRate = tickRate;
		Heard = heard;

		path.Add(shot.Flight);
	}

	public void Stop(in ArrowNews news, uint tick)
	{
		Stopped = true;
		StopSteps = Math.Max(0, news.Steps);
		End = news.End;
		Hit = news.Hit;
		StoppedTick = tick;
		stopAt = news.Flight;
	}

	//Steps once with the platforms set to the tick the step is about.
	private FlightEnd OwnStep(ref Flight f, World world, int step)
	{
		Platforms? s = world.Platforms;
		if (s == null || s.Count == 0 || Heard == 0)
			return Combat.Step(ref f, world, Bow.Gravity, tickRate);
		// The platforms are moved to the step's tick and reset afterwards, even if the step
		// throws.
		s.At(Heard + (uint)step);
		try
		{
			return Combat.Step(ref f, world, Bow.Gravity, tickRate);
		}
		finally
		{
			s.Seen = 0;
			s.Skip = -1;
		}
	}

	private Flight Point(int i, World world)
	{
		if (Stopped && i >= StopSteps)
		{
			return stopAt;
		}
		// Steps are capped at thirty seconds and stop once the flight has ended.
		while (path.Count <= i && !landed && path.Count < 30 * tickRate)
		{
			Flight f = path[path.Count - 1];
			FlightEnd end = OwnStep(ref f, world, path.Count - 1);
			path.Add(f);
			if (end != FlightEnd.None)
			{
				landed = true;
			}
		}

		// Past a landing the last place repeats.
		return path[Math.Min(i, path.Count - 1)];
	}

	//Whether the arrow stopped inside a platform, and if so which one and
	//at which tick, found once against the platforms as they stood then.
	public bool InPlatform(World? world, out int platform, out uint tick)
	{
		platform = -1;
		tick = 0;
		Platforms? store = world?.Platforms;
		if (!Stopped || End != ArrowEnd.Block || store == null || store.Count == 0 || Heard == 0)
			return false;

		if (!stuckKnown)
		{
			stuckKnown = true;
			// The stop is looked up at the tick of the last step taken; it is found once and kept.
			stuckTick = Heard + (uint)Math.Max(0, StopSteps - 1);
			store.At(stuckTick);
			try
			{
				// Platforms are searched in a box this wide on each side of the stopping point.
				const long window = 64 * 32;
				for (int i = 0; i < store.Count && stuckIn < 0; i++)
				{
					if (store.Meets(world!,
						stopAt.X - window, stopAt.X + window,
						stopAt.Y - window, stopAt.Y + window,
						stopAt.Z - window, stopAt.Z + window, i))
					{
						stuckIn = i;
					}
				}
			}
			finally
			{
				store.Seen = 0;
				store.Skip = -1;
			}
		}

		platform = stuckIn;
		tick = stuckTick;
		return stuckIn >= 0;
	}

	//Steps the shot from its release until a step ends it, for at most
	//thirty seconds of steps.
	public bool OwnEnd(World world, out Flight at, out int steps)
	{
		at = path[0];
		steps = 1;
		// This steps a fresh copy from the release and leaves the cached path untouched.
		while (steps <= 30 * tickRate)
		{
			if (OwnStep(ref at, world, steps - 1) != FlightEnd.None)
				return true;
			steps++;
		}
		return false;
	}

	public Flight StoppedAt => stopAt;

	//Where the arrow is at a tick, between the two steps around it; false
	//while the arrow is not yet born at that tick.
	public bool At(float tick, World world, out Flight at)
	{
		at = path[0];
		// Tick and Born are compared in sixteenths of a tick; Born 32 at tick 3 gives f = 1.
		double f = (tick * 16.0 - Born) / 16.0;
		if (f < 0)
		{
			return false;
		}

		// Beyond thirty seconds the arrow holds at the last step.
		int n = (int)Math.Min(f, 30 * tickRate);
		Flight a = Point(n, world);
		Flight b = Point(n + 1, world);
		float u = (float)Math.Min(1, f - n);
		at.X = a.X + (int)((b.X - a.X) * u);
		at.Y = a.Y + (int)((b.Y - a.Y) * u);
		at.Z = a.Z + (int)((b.Z - a.Z) * u);
		at.VX = b.VX;
		at.VY = b.VY;
		at.VZ = b.VZ;
		// A stopped step keeps the earlier velocity, and else the last non-zero one, so the
		// heading does not collapse to zero.
		if (b.VX == 0 && b.VY == 0 && b.VZ == 0)
		{
			at.VX = a.VX;
			at.VY = a.VY;
			at.VZ = a.VZ;
		}
		if (at.VX == 0 && at.VY == 0 && at.VZ == 0)
		{
			at.VX = lastWay.VX;
			at.VY = lastWay.VY;
			at.VZ = lastWay.VZ;
		}
		else
		{
			lastWay = at;
		}
		return true;
	}
}
