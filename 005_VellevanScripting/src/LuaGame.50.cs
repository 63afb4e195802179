using Lua;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>What a player's field reads (p.team, p.health ...), one of PlayerFields.</summary>
    LuaValue PlayerField(LuaPlayer p, string name)
    {
        var pl = p.Player;
        var teams = Declared.Card.Teams;
        switch (name)
        {
            case "name": return pl.Name;
            case "world": return pl.World;
            case "team": return pl.Team >= 0 && pl.Team < teams.Count ? teams[pl.Team].Id : LuaValue.Nil;
            case "data": return p.Data;
            case "health": return pl.Health >= 0 ? pl.Health : LuaValue.Nil;
            case "max_health": return pl.MaxHealth >= 0 ? pl.MaxHealth : LuaValue.Nil;
            case "carrying": return pl.Carrying >= 0 && match != null ? ShownName(match.Defs.Things[pl.Carrying].Name) : LuaValue.Nil;
            case "character": return pl.Character ?? LuaValue.Nil;
            case "conditions": return ConditionsOf(p);
            case "riding": return RidingOf(pl);
            case "seat": return SeatOf(pl);
            case "here": return true;
            case "region": return RegionOf(pl);
            case "region_under": return RegionNameAt(pl.X, pl.Z, true);
            case "depth": return DepthAt(pl.X, pl.Y, pl.Z) is double depth ? depth : LuaValue.Nil;
            case "underground": return DepthAt(pl.X, pl.Y, pl.Z) is double below && below > 0.5;
            case "platform": return PlatformOf(pl);
            case "physics":
                var felt = pl.Physics;
                var physics = new LuaTable(0, 6);
                physics["gravity"] = (double)Fix.ToFloat(felt.Gravity); physics["drag"] = (double)Fix.ToFloat(felt.Drag);
                physics["push"] = (double)Fix.ToFloat(felt.Push); physics["ground"] = (double)Fix.ToFloat(felt.Ground);
                physics["jump"] = (double)Fix.ToFloat(felt.Jump); physics["floating"] = felt.Floating;
                return physics;
            case "numbers":
                var numbers = new LuaTable(0, Stats.Names.Length);
                for (int i = 0; i < Stats.Names.Length; i++) numbers[Stats.Names[i]] = pl.Stat((Stat)i);
                return numbers;
            case "wearing": return match != null && pl.Worn != 0 && match.Defs.Item(pl.Worn) is { } worn ? ShownName(worn.Name) : LuaValue.Nil;
            case "at": return At(pl.X, pl.Y, pl.Z);
            case "animal": return pl.CarriedAnimal is { Gone: false } animal && match != null ? AnimalValue(animal) : LuaValue.Nil;
            case "sneaking": return pl.Sneaking;
            case "moving": return pl.Pace;
            case "holding": return pl.Holding != null ? ShownName(pl.Holding.Name) : LuaValue.Nil;
            case "memory": return site == null ? PlayerMemory(pl) : Drawer(p);
            case "swimming": return pl.Swimming;
            case "liquid": return LiquidName(pl.Liquid);
            case "under": return pl.Under;
            case "skin": return pl.Look;
            case "marked": return Marked(p);
            case "hidden": return pl.Hidden;
            case "facing": return PlayerFacing(p);
            case "off_hand": return OffHandName(p);
            case "guarding": return match is IHoldingMatch holding && holding.Guarding(pl);
            case "explored": return Explored(p);
            case "controls": return ControlsTable(pl);
            case "held": return HeldItem(p);
            default: return LuaValue.Nil;
        }
    }

    /// <summary>A player's drawer in a site's copy: what the site remembers of them, each name of the kind it starts as.</summary>
    LuaTable Drawer(LuaPlayer p)
    {
        if (p.Drawer != null) return p.Drawer;
        if (!copy.Save.Drawers.TryGetValue(p.Player.Name, out var kept))
            copy.Save.Drawers[p.Player.Name] = kept = new Dictionary<string, object>(StringComparer.Ordinal);
        Reconcile(kept, site.PlayerRemembers);
        string Key(LuaValue k) => k.Type == LuaValueType.String ? k.Read<string>() : Fields.Show(k);
        return p.Drawer = new LuaTable
        {
            Metatable = Locked((_, key) => kept.TryGetValue(Key(key), out var v) ? LuaValue.FromObject(v) : LuaValue.Nil,
                (_, key, value) => Remember(kept, site.PlayerRemembers, Key(key), value, "p.memory")),
        };
    }
}
