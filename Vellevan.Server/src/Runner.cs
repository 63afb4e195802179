using System;
using System.Diagnostics;
using System.Threading;

namespace Vellevan.Server
{
/// <summary>A log that writes to the console a terminal service runs under; the game's runs it by other means and cares what it writes to none of them (spec/15.protocol.md §40).</summary>
public sealed class ConsoleLog : ILog
{
	public void Info(string line) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");
	public void Warn(string line) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} WARN {line}");
}

/// <summary>
/// Where the server runs its ticks (spec/15.protocol.md §40): what reads a
/// clock and calls <c>Step</c>. The server's own steps are the tick's fifteen,
/// however long a wall clock elapsed between them, so a late frame is a slip
/// the server already knows how to take and not an input no tick is records
/// for (spec/15.protocol.md §1, §10). Keeping the calling out of the server is
/// what lets the game run the server in its process next to a session for the
/// same bytes the terminal service serves through this (spec/23.desktop-app.md
/// §5).
/// </summary>
public sealed class ServerRunner
{
	readonly GameServer server;
	readonly ILog log;
	Thread thread;
	volatile bool running;

	public ServerRunner(GameServer server, ILog log)
	{
		this.server = server;
		this.log = log;
	}

	public GameServer Server => server;
	public bool Running => running;

	/// <summary>Come up and start the loop; false where the world save given had trouble, with the reason in the log, in which case the loop never started (spec/16.world-save.md §57).</summary>
	public bool Start(bool background = true)
	{
		// A driven server is stepped by its owner, so a runner stepping it too would run every
		// tick twice.
		if (server.Config.Driven) throw new InvalidOperationException("a driven server is stepped by whoever drives it, not by a ServerRunner");
		// If start fails, running stays false and no thread is ever made.
		if (!server.Start()) return false;
		running = true;
		thread = new Thread(Loop) { IsBackground = background, Name = "Game Server", Priority = ThreadPriority.AboveNormal };
		thread.Start();
		return true;
	}

	public void Stop()
	{
		running = false;
		// The wait for the loop is capped at two seconds; after that the server is stopped even if
		// a step is still running.
		thread?.Join(2000);
		server.Stop();
	}

	public void Join() => thread?.Join();

	/// <summary>
	/// The tick loop. Sleeps off most of the wait rather than spinning through it
	/// the way the game's own is, so the terminal console shows the world going on
	/// without every service soaking up a core its match does not need, and yields
	/// through the last millisecond or two so the ticks stay where they are put rather than
	/// waiting for the thread's next turn (spec/15.protocol.md §40).
	/// </summary>
	void Loop()
	{
		Stopwatch clock = Stopwatch.StartNew();
		// The length of one tick in stopwatch ticks; integer division drops the remainder, so the
		// real rate can be very slightly faster than TickRate.
		long stepTicks = Stopwatch.Frequency / server.TickRate;
		// The first step runs right away, with no wait before it.
		long nextTick = clock.ElapsedTicks;
		while (running)
		{
			long now = clock.ElapsedTicks;
			if (now < nextTick)
			{
				long waitMs = (nextTick - now) * 1000 / Stopwatch.Frequency;
				// With two or more milliseconds left it sleeps; closer than that it only yields,
				// because a sleep could overshoot the deadline.
				if (waitMs >= 2) Thread.Sleep(1); else Thread.Yield();
				continue;
			}
			try { server.Step(); }
			catch (Exception e) { log.Warn($"step failed: {e}"); }
			// The next tick is counted from the planned time, not from now, so short delays are
			// made up with back-to-back steps.
			nextTick += stepTicks;
			// If the loop falls more than 30 ticks behind, the missed ticks are dropped and timing
			// starts again from now, so it does not try to catch up forever.
			if (now - nextTick > stepTicks * 30) nextTick = now;
		}
	}
}
}
