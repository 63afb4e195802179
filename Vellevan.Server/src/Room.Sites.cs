/*
 * Runs block signals and the site copies of a match. Blocks that signal add their current state's
 * amounts, in hundredths, to sums kept per scoped key, and blocks that hear a key are queued
 * whenever its sum changes. HearSignals then sets their states and tells the rules of the change,
 * while React and ComeBack change states from reactions and from timed returns. Sites wake once a
 * player comes within range and sleep after a while with no player near, and their rules run
 * through Site, which times every call. Site memory, drawers and animals are written out sorted
 * and read back as asleep.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;

namespace Vellevan.Server;

public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch, IEquipMatch, IHoldingMatch, IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
{
	/// <summary>
	/// Takes back everything the cell sent or heard before, then registers the block now there
	/// again, so calling it twice for one cell never counts its amounts twice.
	/// </summary>
	private void Watch(Cell c)
	{
		// Read before the old entries are removed: only a cell that heard nothing before queues
		// its keys with int.MinValue, so HearSignals sets it from the current sum without raising
		// a change.
		bool newlyHearing = !heardBy.ContainsKey(c);
		if (sending.TryGetValue(c, out List<(string, int)> sent))
		{
			foreach (var item in sent)
			{
				string key = item.Item1;
				int amount = item.Item2;
				AddTo(key, -amount);
			}
			sending.Remove(c);
		}
		if (heardBy.TryGetValue(c, out List<string> heard))
		{
			foreach (string key in heard)
			{
				if (hearing.TryGetValue(key, out HashSet<Cell> cells))
				{
					cells.Remove(c);
				}
			}
			heardBy.Remove(c);
		}
		Form form = World.FormIn(c);
		// Only the lower part of a block sends or hears, so a two-part block is counted once.
		if (form.Kind == 0 || form.Upper)
		{
			return;
		}
		BlockDef def = form.Def;
		if (!def.Signals)
		{
			return;
		}
		string scope = ScopeOf(c);
		// A state index past the defined states sends nothing.
		if (form.State < def.States.Count && def.States[form.State].Sends.Count > 0)
		{
			List<(string, int)> sends = new List<(string, int)>();
			foreach (var (signal, amount) in def.States[form.State].Sends)
			{
				string key = Key(scope, signal);
				sends.Add((key, amount));
				AddTo(key, amount);
			}
			sending[c] = sends;
		}
		if (def.Hears.Count <= 0)
		{
			return;
		}
		List<string> heardKeys = new List<string>();
		foreach (BlockHear hear in def.Hears)
		{
			string key = Key(scope, hear.Signal);
			if (!hearing.TryGetValue(key, out HashSet<Cell> cells))
			{
				hearing[key] = cells = new HashSet<Cell>();
			}
			cells.Add(c);
			heardKeys.Add(key);
			// A key that is already queued keeps its queued value.
			if (newlyHearing && !signalsChanged.ContainsKey(key))
			{
				signalsChanged[key] = int.MinValue;
			}
		}
		heardBy[c] = heardKeys;
	}

	/// <summary>
	/// Keeps, for each key, the sum from before the first change in this batch, so HearSignals can
	/// compare the old and new sums; a zero amount changes nothing and queues nothing.
	/// </summary>
	private void AddTo(string key, int amount)
	{
		if (amount != 0)
		{
			signalSums.TryGetValue(key, out var value);
			if (!signalsChanged.ContainsKey(key))
			{
				signalsChanged[key] = value;
			}
			signalSums[key] = value + amount;
		}
	}

	public int SignalValue(string key)
	{
		if (!signalSums.TryGetValue(key, out var value))
		{
			return 0;
		}
		return value;
	}

	/// <summary>
	/// Processes queued keys until no more change. Changes made by SetStateAt during a pass go back
	/// into signalsChanged and are handled in the next round. The step counter caps state changes
	/// at MostSignalTurnsAStep across all rounds, so a loop of blocks that keep toggling each other stops.
	/// </summary>
	private void HearSignals()
	{
		// The limit is tested only at the start of a round, so a round that has begun always
		// finishes.
		int turns = 0;
		while (signalsChanged.Count > 0 && turns < MostSignalTurnsAStep)
		{
			List<KeyValuePair<string, int>> queued = new List<KeyValuePair<string, int>>(signalsChanged);
			signalsChanged.Clear();
			foreach (var (key, before) in queued)
			{
				int sum = SignalValue(key);
				// Keys queued by Watch carry int.MinValue and raise no change. Keys that begin
				// with a slash go to the world rules without the slash, and every other changed
				// key is passed to CopySignalChanged.
				if (before != int.MinValue && key.StartsWith("/", StringComparison.Ordinal) && before != sum)
				{
					string name = key.Substring(1);
					double now = sum / 100.0;
					Raise("signal", delegate
					{
						Mod.SignalChanged(this, name, now);
					});
				}
				else if (before != int.MinValue && before != sum)
				{
					CopySignalChanged(key, sum);
				}
				if (!hearing.TryGetValue(key, out HashSet<Cell> cells))
				{
					continue;
				}
				// The signal name is the part after the first slash; a key with no slash is used
				// whole.
				string signal = key.Substring(key.IndexOf('/') + 1);
				// Loops over a copy, so the set can change while states are being set without
				// disturbing the loop.
				foreach (Cell cell in new List<Cell>(cells))
				{
					Form form = World.FormIn(cell);
					foreach (BlockHear hear in form.Def.Hears)
					{
						if (!(hear.Signal != signal))
						{
							// With AtLeast 150, a sum of 120 picks Off and 150 picks On. With no
							// threshold, any sum above zero picks On. A negative target leaves the
							// state alone.
							int to = ((hear.AtLeast > 0) ? ((sum >= hear.AtLeast) ? hear.On : hear.Off) : ((sum <= 0) ? hear.Off : hear.On));
							if (to >= 0 && to != form.State)
							{
								SetStateAt(cell, to);
								turns++;
							}
						}
					}
				}
			}
		}
		Dispatch();
	}

	private bool SetStateAt(Cell c, int state)
	{
		Form form = World.FormIn(c);
		// Returns false for an empty cell, a state outside 0..StateCount-1 or the state already
		// set, so callers only re-run signals after a real change.
		if (form.Kind == 0 || state < 0 || state >= form.Def.StateCount || form.State == state)
		{
			return false;
		}
		// The state is kept in the lower cell, so a hit on the upper part is moved one cell down.
		Cell cell = (form.Upper ? c.Offset(0, -1, 0) : c);
		ulong packed = BlockValue.WithUpper(BlockValue.WithState(World.Value(cell), state), upper: false);
		World.SetMap(cell.X, cell.Y, cell.Z, packed);
		Record(new BlockOp
		{
			Cell = cell,
			Value = World.Value(cell),
			By = byte.MaxValue
		});
		// A block with a partner also records the cell above, so the change is sent for both
		// parts.
		if (World.FormIn(cell).Partner != 0)
		{
			Cell c2 = cell.Offset(0, 1, 0);
			Record(new BlockOp
			{
				Cell = c2,
				Value = World.Value(c2),
				By = byte.MaxValue
			});
		}
		return true;
	}

	private void React(Cell c, BlockReaction r)
	{
		Form form = World.FormIn(c);
		if (form.Kind == 0)
		{
			return;
		}
		Cell at = (form.Upper ? c.Offset(0, -1, 0) : c);
		int state = World.FormIn(at).State;
		// With no fixed target the block steps to its next state and wraps around: with 3 states,
		// state 2 becomes 0. A block with one state stays put.
		int to = ((r.To >= 0) ? r.To : ((form.Def.StateCount > 1) ? ((state + 1) % form.Def.StateCount) : state));
		if (to != state)
		{
			SetStateAt(at, to);
		}
		if (r.Sound.Length > 0 && Defs.HasSound(r.Sound))
		{
			try
			{
				// A sound that fails with ArgumentException is skipped, so the state change still
				// goes ahead.
				PlaySound(r.Sound);
			}
			catch (ArgumentException)
			{
			}
		}
		if (r.Effect.Length > 0)
		{
			int effect = Defs.EffectIndex(r.Effect);
			if (effect >= 0)
			{
				PlayEffect(effect, Fix.MiddleOf(at.X), Fix.MiddleOf(at.Y), Fix.MiddleOf(at.Z), 0);
			}
		}
		if (r.BackAfterMs > 0 && to != state)
		{
			// Only one return can wait per cell; a new reaction replaces the old one. For example
			// 500 ms at 20 ticks a second gives 10 ticks, and never fewer than 1.
			comingBack.RemoveAll(((uint At, Cell C, ushort Value, int State) b) => b.C == at);
			comingBack.Add((Tick + (uint)Math.Max(1, r.BackAfterMs * TickRate / 1000), at, form.Kind, state));
		}
		HearSignals();
	}

	private void ComeBack()
	{
		if (comingBack.Count == 0)
		{
			return;
		}
		bool changed = false;
		// Walks backwards, so RemoveAt does not skip the next entry.
		for (int i = comingBack.Count - 1; i >= 0; i--)
		{
			var (at, c, value, state) = comingBack[i];
			if (Tick >= at)
			{
				comingBack.RemoveAt(i);
				// The old state comes back only if the cell still holds the same block kind; a
				// block that was replaced in the meantime is left as it is.
				if (World.Get(c) == value)
				{
					changed |= SetStateAt(c, state);
				}
			}
		}
		if (changed)
		{
			HearSignals();
		}
	}

	private void SignalCellChanged(Cell c)
	{
		// Checking the old entries too lets a signalling block that was removed take back its
		// amounts.
		if (watching && (sending.ContainsKey(c) || heardBy.ContainsKey(c) || Defs.Blocks[World.Get(c)].Signals))
		{
			Watch(c);
		}
	}

	public double Signal(string name)
	{
		return SignalValue(Key("", name)) / 100.0;
	}

	public void SetSignal(string name, double amount)
	{
		string key = Key("", name);
		// Rounded to hundredths: 0.456 becomes 46. Only the difference from the amount the rules
		// set before is added, so what blocks send stays in the sum.
		int hundredths = (int)Math.Round(amount * 100.0);
		rulesAmounts.TryGetValue(key, out var before);
		if (hundredths != before)
		{
			rulesAmounts[key] = hundredths;
			AddTo(key, hundredths - before);
			HearSignals();
		}
	}

	public string StateAt(Cell c)
	{
		Form form = World.FormIn(c);
		if (form.Kind == 0 || form.State >= form.Def.States.Count)
		{
			return "";
		}
		return form.Def.States[form.State].Name;
	}

	public bool SetState(Cell c, string state)
	{
		Form form = World.FormIn(c);
		if (form.Kind == 0)
		{
			return false;
		}
		int index = form.Def.StateIndex(state);
		if (index < 0)
		{
			// The message lists the block's states, or says that it has none.
			throw new ArgumentException((form.Def.States.Count == 0) ? $"the block \"{form.Def.Name}\" at {c} has no states" : ("\"" + state + "\" is not a state of \"" + form.Def.Name + "\" (" + string.Join(", ", form.Def.States.ConvertAll((BlockStateDef s) => s.Name)) + ")"));
		}
		bool changed = SetStateAt(c, index);
		if (changed)
		{
			HearSignals();
		}
		return changed;
	}

	public int SitesAwake { get; private set; }

	public double LastWakeMs { get; private set; }

	public event Action<SiteCopy, bool>? SiteChanged;

	public void SleepNow(SiteCopy copy)
	{
		// Does nothing unless the site is awake.
		if (siteRules != null && copy.Index < siteRules.Length && siteRules[copy.Index] != null)
		{
			SleepSite(copy.Index, keepAnimals: false);
		}
	}

	public Mod? RulesOf(SiteCopy copy)
	{
		if (siteRules == null || copy.Index >= siteRules.Length)
		{
			return null;
		}
		return siteRules[copy.Index];
	}

	/// <summary>
	/// When the mod is a SiteRouter, its World mod is returned; otherwise the mod itself.
	/// </summary>
	public Mod WorldMod => (Mod as SiteRouter)?.World ?? Mod;

	private Mod WithSites(Mod mod)
	{
		// Without sites or an ISiteMaker the mod is returned as it is and siteRules stays null,
		// which turns off all site handling.
		if (Map.Sites.Count == 0 || !(mod is ISiteMaker siteMaker))
		{
			return mod;
		}
		this.siteMaker = siteMaker;
		int count = Map.Sites.Count;
		siteRules = new Mod[count];
		siteNear = new uint[count];
		siteMs = new double[count];
		for (int i = 0; i < count; i++)
		{
			SiteCopy c = Map.Sites[i];
			c.Index = i;
			int num = c.Wakes + SiteSleepMargin;
			Cell min = c.Min;
			Cell max = c.Max;
			// Registers the site in every 64-cell square that touches its box grown by Wakes plus
			// the margin. For min X 100, max X 140 and a grown distance of 30, that is squares
			// 70>>6 = 1 to 170>>6 = 2.
			for (int j = (min.X - num) >> 6; j <= (max.X + num) >> 6; j++)
			{
				for (int k = (min.Z - num) >> 6; k <= (max.Z + num) >> 6; k++)
				{
					// X goes in the high 32 bits and Z, cast to uint, in the low bits, so a
					// negative Z cannot overwrite X by sign extension.
					long key = ((long)j << 32) | (uint)k;
					if (!siteSquares.TryGetValue(key, out List<int> value))
					{
						siteSquares[key] = value = new List<int>();
					}
					value.Add(i);
				}
			}
		}
		foreach (Zone z in Map.Zones)
		{
			// A zone belongs to the first site whose name it equals or starts with followed by a
			// dot: zone "keep.gate" goes to site "keep".
			int num2 = Map.Sites.FindIndex((SiteCopy c) => z.Name == c.Name || z.Name.StartsWith(c.Name + ".", StringComparison.Ordinal));
			if (num2 >= 0)
			{
				siteZones[z] = num2;
			}
		}
		return new SiteRouter(mod, this);
	}

	private void Sites()
	{
		// Runs once every TickRate ticks, which is once per second of play.
		if (siteRules == null || ByHand || Phase != MatchPhase.Playing || Tick % TickRate != 0)
		{
			return;
		}
		// Loops over a copy of the sessions, and skips any session that was removed in the
		// meantime.
		foreach (Session session in sessions.ToArray())
		{
			if (session.State.Out || !sessions.Contains(session))
			{
				continue;
			}
			Cell cell = new Cell(Fix.Cell(session.State.Motion.X), Fix.Cell(session.State.Motion.Y), Fix.Cell(session.State.Motion.Z));
			if (!siteSquares.TryGetValue(((long)(cell.X >> 6) << 32) | (uint)(cell.Z >> 6), out List<int> value))
			{
				continue;
			}
			foreach (int item in value)
			{
				SiteCopy siteCopy = Map.Sites[item];
				int num = siteCopy.Distance(cell);
				// A site wakes within Wakes, but any player inside the larger distance that adds
				// SiteSleepMargin keeps it awake, so a player moving along the edge does not wake
				// and sleep it over and over.
				if (num <= siteCopy.Wakes + SiteSleepMargin)
				{
					siteNear[item] = Tick;
				}
				if (num <= siteCopy.Wakes && siteRules[item] == null)
				{
					WakeSite(item);
				}
			}
		}
		foreach (int item2 in awakeSites.ToArray())
		{
			if (Tick - siteNear[item2] > (uint)(SiteSleepAfter * TickRate))
			{
				SleepSite(item2, keepAnimals: false);
				continue;
			}
			// siteMs holds the time spent in this site's rules over the past second, so dividing
			// by TickRate gives an average per step. It is reset every second.
			if (siteMs[item2] / TickRate > SiteHeavyMs)
			{
				log.Warn($"[{Id}] site {Map.Sites[item2].Name}: its rules took {siteMs[item2] / TickRate:0.00} ms a step this second (more than {SiteHeavyMs} ms)");
			}
			siteMs[item2] = 0.0;
		}
	}

	private void WakeSite(int i)
	{
		SiteCopy copy = Map.Sites[i];
		bool first = copy.Save.State == SiteState.Unvisited;
		// away is the number of seconds since the site fell asleep, or 0 on the first visit.
		double away = (first ? 0.0 : Math.Max(0.0, Played - copy.Save.SleptAt));
		Stopwatch sw = Stopwatch.StartNew();
		Mod mod;
		try
		{
			mod = siteMaker.Wake(this, copy);
		}
		catch (Exception ex)
		{
			log.Warn("[" + Id + "] site " + copy.Name + " could not wake: " + ex.Message);
			siteNear[i] = Tick;
			return;
		}
		// A failed or null wake leaves siteRules empty, so the next check each second tries again.
		if (mod == null)
		{
			siteNear[i] = Tick;
			return;
		}
		siteRules[i] = mod;
		siteNear[i] = Tick;
		SitesAwake++;
		awakeSites.Add(i);
		Site(i, "wake", delegate(Mod r)
		{
			((ISiteRules)(object)r).Woke(this, away, first);
		});
		Dispatch();
		// The time counts the rules' Woke call and the Dispatch that follows.
		LastWakeMs = sw.Elapsed.TotalMilliseconds;
		log.Info($"[{Id}] site {copy.Name} woke{(first ? " for the first time" : $" after {away:0} s asleep")} ({LastWakeMs:0.0} ms)");
		this.SiteChanged?.Invoke(copy, true);
	}

	private void SleepSite(int i, bool keepAnimals)
	{
		SiteCopy siteCopy = Map.Sites[i];
		if (siteRules[i] == null)
		{
			return;
		}
		// The rules are told before they are dropped, so they can still store their state.
		Site(i, "sleep", delegate(Mod r)
		{
			((ISiteRules)(object)r).Sleeping(this, keepAnimals);
		});
		if (!keepAnimals)
		{
			// Animals are collected first and removed afterwards, because the dictionary cannot
			// change while it is being enumerated.
			List<IMatchAnimal> list = new List<IMatchAnimal>();
			foreach (KeyValuePair<IMatchAnimal, int> siteAnimal in siteAnimals)
			{
				if (siteAnimal.Value == i)
				{
					list.Add(siteAnimal.Key);
				}
			}
			foreach (IMatchAnimal item in list)
			{
				siteAnimals.Remove(item);
			}
		}
		siteRules[i] = null;
		SitesAwake--;
		awakeSites.Remove(i);
		Dispatch();
		log.Info("[" + Id + "] site " + siteCopy.Name + " fell asleep");
		this.SiteChanged?.Invoke(siteCopy, false);
	}

	/// <summary>
	/// Exceptions from a site's rules are logged and swallowed. The time spent is added to siteMs
	/// even when the call fails.
	/// </summary>
	private void Site(int i, string what, Action<Mod> call)
	{
		Mod mod = siteRules[i];
		if (mod == null)
		{
			return;
		}
		long timestamp = Stopwatch.GetTimestamp();
		try
		{
			call(mod);
		}
		catch (Exception ex)
		{
			log.Warn("[" + Id + "] site " + Map.Sites[i].Name + ": " + what + " failed: " + ex.Message);
		}
		siteMs[i] += (Stopwatch.GetTimestamp() - timestamp) * 1000.0 / Stopwatch.Frequency;
	}

	/// <summary>
	/// Returns the first awake site whose scope holds the cell, or -1 if there is none; only the
	/// cell's own 64-cell square is searched.
	/// </summary>
	private int SiteAt(Cell c)
	{
		if (awakeSites.Count == 0 || !siteSquares.TryGetValue(((long)(c.X >> 6) << 32) | (uint)(c.Z >> 6), out List<int> value))
		{
			return -1;
		}
		foreach (int item in value)
		{
			if (siteRules[item] != null && Map.Sites[item].Scope.Holds(c))
			{
				return item;
			}
		}
		return -1;
	}

	private int SiteOf(IMatchPlayer p)
	{
		return SiteAt(new Cell(Fix.Cell(p.X), Fix.Cell(p.Y), Fix.Cell(p.Z)));
	}

	/// <summary>
	/// Returns -1 unless the animal was adopted and its site is awake.
	/// </summary>
	private int SiteOf(IMatchAnimal a)
	{
		if (a == null || !siteAnimals.TryGetValue(a, out int value) || siteRules[value] == null)
		{
			return -1;
		}
		return value;
	}

	private int SiteOf(Zone z)
	{
		if (z == null || !siteZones.TryGetValue(z, out int value) || siteRules[value] == null)
		{
			return -1;
		}
		return value;
	}

	private void EachAwake(string what, Action<Mod> call)
	{
		// Loops over a copy, because a call may wake or put sites to sleep.
		foreach (int item in awakeSites.ToArray())
		{
			Site(item, what, call);
		}
	}

	private bool AnyAwake(Func<ISiteRules, bool> wants)
	{
		foreach (int awakeSite in awakeSites)
		{
			if (siteRules[awakeSite] is ISiteRules arg && wants(arg))
			{
				return true;
			}
		}
		return false;
	}

	private void CopySignalChanged(string key, int value)
	{
		if (siteRules == null)
		{
			return;
		}
		// The part before the first slash is the copy name; a key with no copy name is ignored.
		int slash = key.IndexOf('/');
		if (slash <= 0)
		{
			return;
		}
		string copy = key.Substring(0, slash);
		string name = key.Substring(slash + 1);
		int site = Map.Sites.FindIndex((SiteCopy c) => c.Name == copy);
		// Only an awake copy hears the change; the call goes through Site, so it is timed and
		// guarded.
		if (site >= 0 && siteRules[site] != null)
		{
			double now = value / 100.0;
			Raise("signal", delegate
			{
				Site(site, "signal", delegate(Mod r)
				{
					r.SignalChanged(this, name, now);
				});
			});
		}
	}

	public double Played => (double)Tick / TickRate;

	public double CopySignal(string copy, string name)
	{
		return SignalValue(copy + "/" + name) / 100.0;
	}

	public void SetCopySignal(string copy, string name, double amount)
	{
		string key = copy + "/" + name;
		int hundredths = (int)Math.Round(amount * 100.0);
		rulesAmounts.TryGetValue(key, out var before);
		if (hundredths != before)
		{
			rulesAmounts[key] = hundredths;
			AddTo(key, hundredths - before);
			HearSignals();
		}
	}

	public string PlayerKey(IMatchPlayer player)
	{
		// A session uses its own key; any other player is keyed as "name:" plus its name.
		Session session = player as Session;
		if (session == null)
		{
			return "name:" + player.Name;
		}
		return session.Key;
	}

	public void Unpack(IMatchAnimal animal, double health, uint tint, bool asleep)
	{
		if (animal is Animal animal2 && !animal2.Gone)
		{
			if (health >= 0.0 && animal2.Def.Health > 0.0)
			{
				// A negative health keeps the current value. Otherwise it is clamped between 0.01
				// and the maximum, so 250 becomes 100 when the maximum is 100, and 0 becomes 0.01.
				animal2.Health = Math.Max(0.01, Math.Min(animal2.Def.Health, health));
			}
			if (tint != animal2.Tint)
			{
				animal2.Tint = tint;
				RecordChange(animal2);
			}
			// Flying animals are never put to sleep; if SleepAnimal throws
			// InvalidOperationException, the animal stays awake.
			if (asleep && !animal2.Flying)
			{
				try
				{
					SleepAnimal(animal2, 0);
				}
				catch (InvalidOperationException)
				{
				}
			}
		}
	}

	public void Adopt(SiteCopy copy, IMatchAnimal animal)
	{
		if (animal != null && siteRules != null && copy.Index < siteRules.Length)
		{
			// A later adoption moves the animal to the new site.
			siteAnimals[animal] = copy.Index;
		}
	}

	public ushort YawOf(IMatchAnimal animal)
	{
		if (!(animal is Animal animal2))
		{
			return 0;
		}
		return animal2.Yaw;
	}

	public List<SaveSite> SitesForSave()
	{
		List<SaveSite> list = new List<SaveSite>();
		for (int i = 0; i < Map.Sites.Count; i++)
		{
			SiteCopy siteCopy = Map.Sites[i];
			// Sites never visited are not saved.
			if (siteCopy.Save.State == SiteState.Unvisited)
			{
				continue;
			}
			SaveSite saveSite = new SaveSite
			{
				Copy = siteCopy.Name,
				Site = siteCopy.Site
			};
			// An awake site packs its live animals through its rules. A sleeping site copies the
			// animals it stored and saves how many seconds it has slept.
			if (siteRules != null && siteRules[i] is ISiteRules)
			{
				SiteSave packed = new SiteSave();
				Site(i, "pack", delegate(Mod r)
				{
					((ISiteRules)(object)r).Pack(this, packed);
				});
				saveSite.Animals.AddRange(packed.Animals);
			}
			else
			{
				saveSite.Slept = Math.Max(0.0, Played - siteCopy.Save.SleptAt);
				foreach (PackedAnimal animal in siteCopy.Save.Animals)
				{
					saveSite.Animals.Add(CopyOf(animal));
				}
			}
			// Sorted by name, kind, X, Z and Y, so the same world always writes the same order.
			saveSite.Animals.Sort(delegate(PackedAnimal a, PackedAnimal b)
			{
				int num = string.CompareOrdinal(a.Name, b.Name);
				if (num == 0)
				{
					num = string.CompareOrdinal(a.Kind, b.Kind);
				}
				if (num == 0)
				{
					num = a.X.CompareTo(b.X);
				}
				if (num == 0)
				{
					num = a.Z.CompareTo(b.Z);
				}
				if (num == 0)
				{
					num = a.Y.CompareTo(b.Y);
				}
				return num;
			});
			saveSite.Memory.AddRange(ValuesOf(siteCopy.Save.Memory));
			List<string> list2 = new List<string>(siteCopy.Save.Drawers.Keys);
			list2.Sort(StringComparer.Ordinal);
			foreach (string item in list2)
			{
				saveSite.Drawers.Add((item, ValuesOf(siteCopy.Save.Drawers[item])));
			}
			list.Add(saveSite);
		}
		return list;
	}

	public void RestoreSites(IEnumerable<SaveSite> saved, double away)
	{
		foreach (SaveSite s in saved)
		{
			SiteCopy siteCopy = Map.Sites.Find((SiteCopy x) => x.Name == s.Copy && x.Site == s.Site);
			if (siteCopy == null)
			{
				continue;
			}
			SiteSave siteSave = new SiteSave
			{
				State = SiteState.Asleep,
				SleptAt = Played - Math.Max(0.0, s.Slept) - Math.Max(0.0, away)
			};
			foreach (var item in s.Memory)
			{
				siteSave.Memory[item.Item1] = Plain(item.Item2);
			}
			foreach (var drawer in s.Drawers)
			{
				Dictionary<string, object> dictionary = new Dictionary<string, object>(StringComparer.Ordinal);
				foreach (var item2 in drawer.Item2)
				{
					dictionary[item2.Item1] = Plain(item2.Item2);
				}
				siteSave.Drawers[drawer.Item1] = dictionary;
			}
			foreach (PackedAnimal animal in s.Animals)
			{
				siteSave.Animals.Add(CopyOf(animal));
			}
			siteCopy.Save = siteSave;
		}
	}

	/// <summary>
	/// Null kinds and names become empty strings.
	/// </summary>
	private static PackedAnimal CopyOf(PackedAnimal a)
	{
		return new PackedAnimal
		{
			Kind = (a.Kind ?? ""),
			Name = (a.Name ?? ""),
			X = a.X,
			Y = a.Y,
			Z = a.Z,
			Yaw = a.Yaw,
			Health = a.Health,
			Tint = a.Tint,
			Asleep = a.Asleep
		};
	}

	/// <summary>
	/// Keys are sorted by ordinal order. Only finite numbers, flags and strings are kept; NaN,
	/// infinities and any other type are dropped.
	/// </summary>
	private static List<(string, MemoryValue)> ValuesOf(Dictionary<string, object> values)
	{
		List<string> list = new List<string>(values.Keys);
		list.Sort(StringComparer.Ordinal);
		List<(string, MemoryValue)> list2 = new List<(string, MemoryValue)>(list.Count);
		foreach (string item in list)
		{
			switch (values[item])
			{
			case double num:
				if (!double.IsNaN(num) && !double.IsInfinity(num))
				{
					list2.Add((item, MemoryValue.Number(num)));
				}
				break;
			case bool flag:
				list2.Add((item, MemoryValue.Yes(flag)));
				break;
			case string text:
				list2.Add((item, MemoryValue.Named(text)));
				break;
			}
		}
		return list2;
	}

	/// <summary>
	/// Turns a saved value back into a double, a bool or a string; any other kind becomes its word,
	/// or "" when there is none.
	/// </summary>
	private static object Plain(MemoryValue v)
	{
		return v.Kind switch
		{
			MemoryKind.Number => v.AsNumber, 
			MemoryKind.Flag => v.Flag, 
			_ => v.Word ?? "", 
		};
	}

	private bool OfACopy(Animal a)
	{
		return siteAnimals.ContainsKey(a);
	}

	/// <summary>
	/// True when the part before the first slash is the name of a site.
	/// </summary>
	private bool OfACopy(string signalKey)
	{
		int num = signalKey.IndexOf('/');
		if (num <= 0)
		{
			return false;
		}
		string copy = signalKey.Substring(0, num);
		return Map.Sites.Exists((SiteCopy c) => c.Name == copy);
	}

	private void ResolveSoundPlaces()
	{
		SoundPlaces.Resolve(Defs.SoundPlaces, World.Zones);
	}

	public (string Name, string? Loop) SoundAt(in Standing s)
	{
		return SoundPlaces.Choose(Defs.SoundPlaces, World, in s);
	}

	public int SoundsAtPlayed { get; private set; }

	public int LoopsStarted { get; private set; }

	public int LoopsPlaying => loopsPlaying.Count;
}
