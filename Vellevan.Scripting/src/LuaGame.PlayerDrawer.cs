using Lua;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    private sealed partial class PlayerIndex { public LuaGame brk; public Dictionary<string, LuaValue> methods; }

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
