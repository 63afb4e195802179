using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Server;

/// <summary>
/// One running game: hosts its players and hands each event to the mods.
/// </summary>
public sealed partial class Room : IMatch, IBreathMatch, IToolsMatch, IEquipMatch, IAtlasMatch, IScreensMatch, IChestMatch, ISiteMatch, IShootingMatch, IWordsMatch, IHoldingMatch
{
    /// <summary>
    /// Hands each hook to the world's mod first, then to the mod of the site it happens in.
    /// </summary>
    private sealed partial class SiteRouter : Mod
    {
        public override void Missed(IMatch m, IMatchPlayer player, IMatchPlayer by, ItemDef item, IMatchAnimal animal)
        {
            World.Missed(m, player, by, item, animal);
            // The miss goes to the site of the player missed, or of the one who missed when there
            // is no such player; with both null only the world hears it.
            var target = player ?? by;
            if (target != null) At(room.SiteOf(target), "miss", (Mod r) =>
                r.Missed(m, player, by, item, animal));
        }
        public override void Entered(IMatch m, Zone zone, IMatchPlayer player)
        {
            World.Entered(m, zone, player);
            // The zone's own site hears it, wherever the player stands.
            At(room.SiteOf(zone), "enter", (Mod r) => r.Entered(m, zone, player));
        }
        public override void LeftZone(IMatch m, Zone zone, IMatchPlayer player)
        {
            World.LeftZone(m, zone, player);
            // The zone's own site hears it, wherever the player stands.
            At(room.SiteOf(zone), "leave zone", (Mod r) => r.LeftZone(m, zone, player));
        }
        public override void RegionChanged(IMatch m, IMatchPlayer player, string now, string before)
        {
            // Region changes are heard by the world alone.
            World.RegionChanged(m, player, now, before);
        }
        /// <summary>
        /// Platform stops are heard by the world alone.
        /// </summary>
        public override void PlatformStopped(IMatch m, Platform platform, int stop)
            => World.PlatformStopped(m, platform, stop);
        public override void Placed(IMatch m, IMatchPlayer player, ushort block, Cell at)
        {
            World.Placed(m, player, block, at);
            // The site is found from the cell placed, not from the player.
            At(room.SiteAt(at), "placed", (Mod r) => r.Placed(m, player, block, at));
        }
        public override void Broken(IMatch m, IMatchPlayer player, ushort block, Cell at)
        {
            World.Broken(m, player, block, at);
            // The site is found from the cell broken, not from the player.
            At(room.SiteAt(at), "broken", (Mod r) => r.Broken(m, player, block, at));
        }
        /// <summary>
        /// On if the world asked for steps or any awake site does.
        /// </summary>
        public override bool Steps => World.Steps || room.AnyAwake(r => r.Steps);

        public override void Stepped(IMatch m, IMatchPlayer player, ushort block, Cell at)
        {
            if (World.Steps) World.Stepped(m, player, block, at);
            // Each site is asked again, since the router's Steps is on when any one site wants
            // steps, not this one.
            At(room.SiteAt(at), "step", (Mod r) => { if (((ISiteRules)r).Steps) r.Stepped(m, player, block, at); });
        }
        /// <summary>On if the world asked for controls or any awake site does.</summary>
        public override bool HearsControls => World.HearsControls || room.AnyAwake(r => r.HearsControls);

        /// <summary>
        /// A key going down or coming up, heard by the world and by the player's site.
        /// </summary>
        public override void Control(IMatch m, IMatchPlayer player, string name, bool down)
        {
            if (World.HearsControls) World.Control(m, player, name, down);
            At(room.SiteOf(player), "control", (Mod r) =>
            {
                // A site that did not ask for controls is skipped even though the router passes
                // controls on.
                if (r.HearsControls) r.Control(m, player, name, down);
            });
        }

        public override bool Hours => World.Hours || room.AnyAwake(r => r.Hours);
        public override void HourBegan(IMatch m, int hour)
        {
            if (World.Hours) World.HourBegan(m, hour);
            // Every awake site that asked for hours hears it.
            room.EachAwake("hour", r => { if (((ISiteRules)r).Hours) r.HourBegan(m, hour); });
        }

        public override void MarkBroken(IMatch m, Mark mark, IMatchPlayer by)
        {
            World.MarkBroken(m, mark, by);
            // The site is taken from the mark's cell, not from who broke it.
            At(room.SiteAt(mark.Cell), "mark broken", (Mod r) => r.MarkBroken(m, mark, by));
        }
        /// <summary>
        /// A marker asked for: refused if the world or the player's site says no.
        /// </summary>
        public override bool MarkerAsked(IMatch m, IMatchPlayer player, string icon, int x, int z)
        {
            // As with hits, the world's refusal stops the site from being asked, and a missing
            // site leaves the world's answer.
            if (!World.MarkerAsked(m, player, icon, x, z)) return false;
            var may = true;
            At(room.SiteOf(player), "marker", (Mod r) => may = r.MarkerAsked(m, player, icon, x, z));
            return may;
        }
        public override void Used(IMatch m, IMatchPlayer player, Mark mark)
        {
            World.Used(m, player, mark);
            // The site is taken from the mark's cell, not from the player using it.
            At(room.SiteAt(mark.Cell), "used", (Mod r) => r.Used(m, player, mark));
        }
        /// <summary>
        /// A signal's value set: the world hears it, and each awake site that listens to that name.
        /// </summary>
        public override void SignalChanged(IMatch m, string name, double value)
        {
            // The world hears every signal, whatever its name.
            World.SignalChanged(m, name, value);
            room.EachAwake("signal", r =>
            {
                // A site hears a signal only if the name is in its Hears list; the break keeps a
                // name listed twice from reaching it twice.
                foreach (var h in ((ISiteRules)r).Hears)
                    if (h == name) { r.SignalChanged(m, name, value); break; }
            });
        }

        public override void PickedUp(IMatch m, IMatchPlayer player, ThingState thing)
        {
            World.PickedUp(m, player, thing);
            // The site is looked up after the world's mod runs.
            At(room.SiteOf(player), "pickup", (Mod r) => r.PickedUp(m, player, thing));
        }
        public override void Dropped(IMatch m, IMatchPlayer player, ThingState thing, bool lying)
        {
            // The site is taken before the world's mod runs.
            var from = room.SiteOf(player);
            // The world's mod may move the player, so the drop goes to the site they were in when
            // it happened.
            World.Dropped(m, player, thing, lying);
            At(from, "drop", (Mod r) => r.Dropped(m, player, thing, lying));
        }
        public override void Chose(IMatch m, IMatchPlayer player, MenuDef menu, MenuEntry entry)
        {
            World.Chose(m, player, menu, entry);
            At(room.SiteOf(player), "choice", (Mod r) => r.Chose(m, player, menu, entry));
        }
        public override void UsedItem(IMatch m, IMatchPlayer player, ItemDef item)
        {
            World.UsedItem(m, player, item);
            At(room.SiteOf(player), "use item", (Mod r) => r.UsedItem(m, player, item));
        }
        public override void Landed(IMatch m, IMatchPlayer player, ItemDef item, Cell at)
        {
            World.Landed(m, player, item, at);
            // The site is taken from where the item landed, which may differ from the player's
            // site.
            At(room.SiteAt(at), "land", (Mod r) => r.Landed(m, player, item, at));
        }
        public override bool Thinks => World.Thinks || room.AnyAwake(r => r.Thinks);

        public override void Think(IMatch m, IMatchAnimal animal)
        {
            if (World.Thinks) World.Think(m, animal);
            // The site's own Thinks decides, as the router thinks whenever the world or any awake
            // site does.
            At(room.SiteOf(animal), "think", r => { if (((ISiteRules)r).Thinks) r.Think(m, animal); });
        }
        public override void Touched(IMatch m, IMatchPlayer player, IMatchAnimal animal)
        {
            World.Touched(m, player, animal);
            At(room.SiteOf(animal), "touch", (Mod r) => r.Touched(m, player, animal));
        }
        public override void AnimalEntered(IMatch m, Zone zone, IMatchAnimal animal)
        {
            World.AnimalEntered(m, zone, animal);
            // Unlike players, an animal's zone change goes to the animal's site, not the zone's.
            At(room.SiteOf(animal), "animal enter", (Mod r) => r.AnimalEntered(m, zone, animal));
        }
        public override void AnimalLeftZone(IMatch m, Zone zone, IMatchAnimal animal)
        {
            World.AnimalLeftZone(m, zone, animal);
            // Goes to the animal's site, not the zone's.
            At(room.SiteOf(animal), "animal leave", (Mod r) => r.AnimalLeftZone(m, zone, animal));
        }
        public override void AnimalOut(IMatch m, IMatchAnimal animal, OutReason why, IMatchPlayer by)
        {
            // The site is taken before the world's mod runs; the animal leaves its site afterwards.
            var holder = room.SiteOf(animal);
            // The world's mod may move or change the animal, so the site was looked up before it
            // runs.
            World.AnimalOut(m, animal, why, by);
            At(holder, "animal out", (Mod r) => r.AnimalOut(m, animal, why, by));
            // Removed only after both mods ran, so the site's AnimalOut still finds the animal in
            // its site.
            room.siteAnimals.Remove(animal);
        }

        public override void Arrived(IMatch m, IMatchAnimal animal)
        {
            World.Arrived(m, animal);
            At(room.SiteOf(animal), "arrived", (Mod r) => r.Arrived(m, animal));
        }

        public override void AnimalHit(IMatch m, IMatchAnimal animal, IMatchPlayer by, ItemDef item, double amount)
        {
            World.AnimalHit(m, animal, by, item, amount);
            // The site of the animal hit hears it, not the site of the one who hit.
            At(room.SiteOf(animal), "animal hit", (Mod r) => r.AnimalHit(m, animal, by, item, amount));
        }

        public override void UsedAnimal(IMatch m, IMatchPlayer player, IMatchAnimal animal, ItemDef item)
        {
            World.UsedAnimal(m, player, animal, item);
            // The site of the animal hears it, not the player's.
            At(room.SiteOf(animal), "animal used", (Mod r) => r.UsedAnimal(m, player, animal, item));
        }

        public override void AnimalDropped(IMatch m, IMatchPlayer player, IMatchAnimal animal)
        {
            World.AnimalDropped(m, player, animal);
            At(room.SiteOf(animal), "animal dropped", (Mod r) => r.AnimalDropped(m, player, animal));
        }

        /// <summary>
        /// On if the world asked for wetting or any awake site does.
        /// </summary>
        public override bool Wets => World.Wets || room.AnyAwake(r => r.Wets);

        public override void Wet(IMatch m, IMatchPlayer player, ushort liquid)
        {
            if (World.Wets) World.Wet(m, player, liquid);
            At(room.SiteOf(player), "wet", r => { if (((ISiteRules)r).Wets) r.Wet(m, player, liquid); });
        }
        public override void Dry(IMatch m, IMatchPlayer player)
        {
            // Taken before the world's mod runs, like drops, so the site that wetted the player is
            // the one told they are dry.
            var s = room.SiteOf(player);
            // The world hears wetting only when it asked for it; Wets on the router may be on
            // because of a site alone.
            if (World.Wets) World.Dry(m, player);
            At(s, "dry", r => { if (((ISiteRules)r).Wets) r.Dry(m, player); });
        }

        public override void Crafted(IMatch m, IMatchPlayer player, RecipeDef recipe, int count)
        {
            World.Crafted(m, player, recipe, count);
            At(room.SiteOf(player), "craft", (Mod r) => r.Crafted(m, player, recipe, count));
        }
        /// <summary>
        /// A chest's use at a cell: denied when the world or the cell's site says no.
        /// </summary>
        public override bool OpenAsked(IMatch m, IMatchPlayer player, Cell at)
        {
            // The site is the one holding the cell, not the player's site.
            if (!World.OpenAsked(m, player, at)) return false;
            var may = true;
            At(room.SiteAt(at), "open", (Mod r) => may = r.OpenAsked(m, player, at));
            return may;
        }
        public override bool PutAsked(IMatch m, IMatchPlayer player, Cell at, byte item, int n)
        {
            // The world is asked first; the site only sees puts the world allowed.
            if (!World.PutAsked(m, player, at, item, n)) return false;
            var may = true;
            At(room.SiteAt(at), "put", (Mod r) => may = r.PutAsked(m, player, at, item, n));
            return may;
        }
        public override bool TakeAsked(IMatch m, IMatchPlayer player, Cell at, byte item, int n)
        {
            // The world is asked first; the site only sees takes the world allowed.
            if (!World.TakeAsked(m, player, at, item, n)) return false;
            var may = true;
            At(room.SiteAt(at), "take", (Mod r) => may = r.TakeAsked(m, player, at, item, n));
            return may;
        }
        /// <summary>On if the world asked for chests or any awake site's mod does.</summary>
        public override bool HearsChests
            => World.HearsChests || room.AnyAwake(r => r is Mod m && m.HearsChests);

        /// <summary>Answered by the world alone.</summary>
        public override string SiteTitle(string site) => World.SiteTitle(site);

        /// <summary>Answered by the world alone.</summary>
        public override void AtlasChanged(IMatch m, IMatchPlayer player, bool open)
            => World.AtlasChanged(m, player, open);
        public override void StationMade(IMatch m, Cell at, RecipeDef recipe, int count)
        {
            World.StationMade(m, at, recipe, count);
            // Stations have no player, so the site is found from the cell.
            At(room.SiteAt(at), "made", (Mod r) => r.StationMade(m, at, recipe, count));
        }
        /// <summary>
        /// Putting on and taking off: refused if the world or the player's site says no.
        /// </summary>
        public override bool WearAsked(IMatch m, IMatchPlayer player, ItemDef item, string slot, bool on)
        {
            // The world's refusal ends it before the site is asked.
            if (!World.WearAsked(m, player, item, slot, on)) return false;
            var may = true;
            // One hook answers both ways; the label passed to At tells putting on from taking off.
            At(room.SiteOf(player), on ? "wear" : "unwear",
                (Mod r) => may = r.WearAsked(m, player, item, slot, on));
            return may;
        }

        /// <summary>The world's alone.</summary>
        public override bool Meets => World.Meets;

        /// <summary>A greeting, heard by the world alone.</summary>
        public override void Met(IMatch m, IMatchPlayer one, IMatchPlayer other)
        {
            // Sites never hear greetings.
            World.Met(m, one, other);
        }
        public override void Played(IMatch m, IMatchAnimal animal, int state)
        {
            World.Played(m, animal, state);
            At(room.SiteOf(animal), "played", (Mod r) => r.Played(m, animal, state));
        }

        public override void Cue(IMatch m, IMatchAnimal animal, string name)
        {
            World.Cue(m, animal, name);
            At(room.SiteOf(animal), "cue", (Mod r) => r.Cue(m, animal, name));
        }
    }

    /// <summary>
    /// A looping sound playing, and its pending setting.
    /// </summary>
    private sealed class LoopPlaying
    {
        public int Id;
        public string Name;
        public SoundAt At;
        public float Volume;
        public float Pitch;
        public float Reach;
        /// <summary>
        /// Paired with SetWaiting and WaitingSeconds for a setting not yet applied.
        /// </summary>
        public uint SetAt;
        public bool SetWaiting;
        public float WaitingSeconds;
    }

    /// <summary>
    /// A player on the way to another world.
    /// </summary>
    private sealed class Travel
    {
        public Session Who;
        public string World;
        public string Spawn;
        /// <summary>
        /// Either At or Through may be null.
        /// </summary>
        public Spawn? At;
        public Crossing? Through;
    }

    /// <summary>
    /// What one blast did: where, how strong, and what it reached.
    /// </summary>
    public struct BlastReport
    {
        public long X;
        public long Y;
        public long Z;
        public double Power;
        public int Broken;
        public int Lit;
        public int Reached;
        /// <summary>
        /// Counts beside Broken, Lit and Reached for what this blast did.
        /// </summary>
        public int Chain;
        public Session By;
    }
}
