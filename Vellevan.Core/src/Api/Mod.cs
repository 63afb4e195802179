/*
 * Base class for a mod. Four abstract members must be supplied: describe the mod, give its lobby
 * from the options, set its definitions and build its map. Every other member is virtual, with a
 * default that does nothing or gives a neutral answer. Hooks that ask permission (Hitting,
 * Crashing, Becoming, Spending, and the Asked hooks other than RideAsked and CraftAsked) return
 * true by default. Several bool properties default to false and sit beside the hooks they are
 * named for, such as Steps beside Stepped and Thinks beside Think.
 */
using System;
using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Api {
  /// <summary>A mod: what it defines, and the match's events it may answer. Optional methods default to doing nothing.</summary>
  public abstract class Mod {
    /// <summary>
    /// Describe is the only abstract member not given Options; Lobby, Define and BuildMap all take
    /// it, and BuildMap also takes the Definitions type that Define receives.
    /// </summary>
    public abstract void Describe(ModInfo info);
    public abstract LobbySpec Lobby(Options options);
    public abstract void Define(Definitions defs, Options options);
    public abstract GameMap BuildMap(Definitions defs, Options options);
    public virtual void Start(IMatch match) { }
    public virtual void RoundStart(IMatch match) { }
    public virtual void Joined(IMatch match, IMatchPlayer player) { }
    public virtual void Left(IMatch match, IMatchPlayer player) { }

    /// <summary>Somebody crossed into one of this mod's worlds; <paramref name="from"/> is the world they came from.</summary>
    public virtual void Came(IMatch match, IMatchPlayer player, string from) { }
    /// <summary>Somebody is leaving for <paramref name="to"/>.</summary>
    public virtual void Went(IMatch match, IMatchPlayer player, string to) { }

    /// <summary>The worlds this mod owns; none by default.</summary>
    public virtual IReadOnlyList<string> Worlds => Array.Empty<string>();
    /// <summary>
    /// WorldName and WorldTitle are null by default, and WorldMod answers null for every name,
    /// matching Worlds, which is empty.
    /// </summary>
    public virtual string WorldName => null;
    public virtual string WorldTitle => null;
    public virtual Mod WorldMod(string name) => null;

    public virtual void Out(IMatch match, IMatchPlayer player, OutReason why, IMatchPlayer by) { }
    /// <summary>
    /// The animal overload below forwards here, so overriding only this one also catches calls made
    /// to that overload, minus the animal.
    /// </summary>
    public virtual void Hit(IMatch match, IMatchPlayer player, IMatchPlayer by, ItemDef item, double amount) { }

    /// <summary>Like <see cref="Hit(IMatch, IMatchPlayer, IMatchPlayer, ItemDef, double)"/>, also naming the animal involved; by default it forwards there.</summary>
    public virtual void Hit(IMatch match, IMatchPlayer player, IMatchPlayer by, ItemDef item, double amount, IMatchAnimal animal) { Hit(match, player, by, item, amount); }
    /// <summary>
    /// amount is passed by ref so an override can change the value the caller holds after the call;
    /// the default leaves it as is and returns true.
    /// </summary>
    public virtual bool Hitting(IMatch match, IMatchPlayer player, IMatchPlayer by, ItemDef item, ref double amount, IMatchAnimal animal) => true;
    public virtual void Missed(IMatch match, IMatchPlayer player, IMatchPlayer by, ItemDef item, IMatchAnimal animal) { }
    public virtual void Mounted(IMatch match, IMatchPlayer player, IMatchAnimal animal, int seat) { }
    public virtual void Dismounted(IMatch match, IMatchPlayer player, IMatchAnimal animal, string why) { }
    public virtual bool Crashing(IMatch match, IMatchAnimal animal, double speed, string how) => true;
    /// <summary>
    /// Unlike the other permission hooks, RideAsked returns a nullable bool and is null by default,
    /// which leaves an override three answers: yes, no, or none.
    /// </summary>
    public virtual bool? RideAsked(IMatch match, IMatchPlayer player, IMatchAnimal animal, int seat) => null;
    public virtual bool HearsRide => false;
    public virtual void MeterCrossed(IMatch match, IMatchAnimal animal, string meter, string how) { }
    public virtual bool HearsMeters => false;
    /// <summary>
    /// Feeding gives null by default rather than a FeedAnswer, so with no override there is no
    /// answer at all, not a refusal; a refusal needs a FeedAnswer with Refused set.
    /// </summary>
    public virtual FeedAnswer Feeding(IMatch match, IMatchPlayer player, IMatchAnimal animal, string item) => null;
    public virtual void Entered(IMatch match, Zone zone, IMatchPlayer player) { }
    public virtual void LeftZone(IMatch match, Zone zone, IMatchPlayer player) { }
    public virtual void RegionChanged(IMatch match, IMatchPlayer player, string now, string before) { }
    public virtual void PlatformStopped(IMatch match, Platform platform, int stop) { }
    public virtual void Placed(IMatch match, IMatchPlayer player, ushort block, Cell at) { }
    public virtual void Broken(IMatch match, IMatchPlayer player, ushort block, Cell at) { }

    public virtual bool Steps => false;
    public virtual void Stepped(IMatch match, IMatchPlayer player, ushort block, Cell at) { }
    public virtual bool Hours => false;
    public virtual void HourBegan(IMatch match, int hour) { }
    public virtual void ClockEnded(IMatch match) { }
    public virtual void MarkBroken(IMatch match, Mark mark, IMatchPlayer by) { }
    public virtual void Used(IMatch match, IMatchPlayer player, Mark mark) { }
    public virtual void SignalChanged(IMatch match, string name, double value) { }
    public virtual void PickedUp(IMatch match, IMatchPlayer player, ThingState thing) { }
    public virtual void Dropped(IMatch match, IMatchPlayer player, ThingState thing, bool lying) { }
    public virtual void Chose(IMatch match, IMatchPlayer player, MenuDef menu, MenuEntry entry) { }
    public virtual void UsedItem(IMatch match, IMatchPlayer player, ItemDef item) { }
    /// <summary><paramref name="at"/> is the cell the drop landed in.</summary>
    public virtual void Landed(IMatch match, IMatchPlayer player, ItemDef item, Cell at) { }

    public virtual bool Thinks => false;
    public virtual void Think(IMatch match, IMatchAnimal animal) { }
    /// <summary><paramref name="player"/> touched <paramref name="animal"/>.</summary>
    public virtual void Touched(IMatch match, IMatchPlayer player, IMatchAnimal animal) { }
    public virtual void AnimalEntered(IMatch match, Zone zone, IMatchAnimal animal) { }
    public virtual void AnimalLeftZone(IMatch match, Zone zone, IMatchAnimal animal) { }
    public virtual void AnimalOut(IMatch match, IMatchAnimal animal, OutReason why, IMatchPlayer by) { }
    public virtual void Arrived(IMatch match, IMatchAnimal animal) { }
    public virtual void AnimalHit(IMatch match, IMatchAnimal animal, IMatchPlayer by, ItemDef item, double amount) { }
    public virtual void UsedAnimal(IMatch match, IMatchPlayer player, IMatchAnimal animal, ItemDef item) { }
    public virtual void AnimalDropped(IMatch match, IMatchPlayer player, IMatchAnimal animal) { }
    public virtual void Played(IMatch match, IMatchAnimal animal, int state) { }
    public virtual void Cue(IMatch match, IMatchAnimal animal, string name) { }
    public virtual bool Wets => false;
    public virtual void Wet(IMatch match, IMatchPlayer player, ushort liquid) { }
    public virtual void Dry(IMatch match, IMatchPlayer player) { }

    /// <summary>
    /// CraftAsked answers with an int, -1 by default, which lies outside the range of any
    /// non-negative count.
    /// </summary>
    public virtual int CraftAsked(IMatch match, IMatchPlayer player, RecipeDef recipe) => -1;
    public virtual bool Becoming(IMatch match, IMatchPlayer player, string name, string was) => true;
    /// <summary>
    /// AttributeChanged gets the new value before the old one, the same order as RegionChanged and
    /// the Changed method of ClientRules.
    /// </summary>
    public virtual void AttributeChanged(IMatch match, IMatchPlayer player, string name, double now, double was) { }
    public virtual bool Spending(IMatch match, IMatchPlayer player, string name) => true;
    public virtual void Crafted(IMatch match, IMatchPlayer player, RecipeDef recipe, int count) { }
    public virtual bool OpenAsked(IMatch match, IMatchPlayer player, Cell at) => true;
    /// <summary>
    /// PutAsked and TakeAsked name the item by a byte and the quantity by an int, unlike the string
    /// names that Feeding and Spending use.
    /// </summary>
    public virtual bool PutAsked(IMatch match, IMatchPlayer player, Cell at, byte item, int n) => true;
    public virtual bool TakeAsked(IMatch match, IMatchPlayer player, Cell at, byte item, int n) => true;
    public virtual void StationMade(IMatch match, Cell at, RecipeDef recipe, int count) { }
    public virtual bool HearsChests => false;
    public virtual bool ToolAsked(IMatch match, IMatchPlayer player, int slot, Cell at, IMatchAnimal animal) => true;
    public virtual bool HearsUseTool => false;
    public virtual bool WearAsked(IMatch match, IMatchPlayer player, ItemDef item, string slot, bool on) => true;
    public virtual bool MarkerAsked(IMatch match, IMatchPlayer player, string icon, int x, int z) => true;
    public virtual void AtlasChanged(IMatch match, IMatchPlayer player, bool open) { }
    public virtual string SiteTitle(string site) => null;
    /// <summary>
    /// Remembers is null by default, so LevelWords, read through ?. from it, is null too.
    /// Overriding Remembers alone makes LevelWords its Words set, unless LevelWords is overridden
    /// as well.
    /// </summary>
    public virtual MemoryShape Remembers => null;
    public virtual HashSet<string> LevelWords => Remembers?.Words;
    public virtual void Wake(IMatch match, double away) { }
    public virtual bool Meets => false;
    public virtual void Met(IMatch match, IMatchPlayer one, IMatchPlayer other) { }
    /// <summary>
    /// This Control names the control by a string, while ClientRules.Control takes an int.
    /// </summary>
    public virtual bool HearsControls => false;
    public virtual void Control(IMatch match, IMatchPlayer player, string name, bool down) { }
  }
}
