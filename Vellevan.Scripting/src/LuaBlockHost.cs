/*
 * Thin wrappers that let game objects travel through Lua as userdata. Each one implements
 * ILuaUserData with a settable metatable and holds the wrapped object, most of them alongside a
 * LuaValue. They carry no logic of their own, so their behaviour in Lua comes from whatever
 * metatable is attached to them.
 */
using System.Collections.Immutable;
using System.Numerics;
using Vellevan.Core;
using Vellevan.Api;
using Lua;
using Lua.CodeAnalysis.Syntax;

namespace Vellevan.Scripting;

internal sealed class LuaMovingPlatform : ILuaUserData
{
    public Platform Platform;
    public LuaValue Value;
    public LuaTable? Metatable { get; set; }
}

internal sealed class LuaZone : ILuaUserData
{
    public Zone Zone;
    public LuaValue Value;
    public LuaTable? Metatable { get; set; }
}

internal sealed class LuaMark : ILuaUserData
{
    public Mark Mark;
    public LuaValue Value;
    public LuaTable? Metatable { get; set; }
}

internal sealed class LuaScreen : ILuaUserData
{
    public MapScreen Screen;
    public LuaValue Value;
    public LuaTable? Metatable { get; set; }
}

internal sealed class LuaGenerator : ILuaUserData
{
    public Generator Generator;
    public LuaValue Value;
    public LuaTable? Metatable { get; set; }
}

internal sealed class LuaMenu : ILuaUserData
{
    public int Menu;
    public IMatchPlayer? Player;
    public LuaTable? Metatable { get; set; }
    public int Team = -1;
}

internal sealed class LuaItem : ILuaUserData
{
    public IMatchPlayer? Player;
    public int Slot;
    public byte Item;
    public LuaTable? Metatable { get; set; }
}

internal sealed class LuaDigHandle : ILuaUserData
{
    public string? Kind;
    public string? Name;
    public LuaTable? Metatable { get; set; }
}

internal sealed class LuaItemProps : ILuaUserData
{
    /// <summary>
    /// Refers to a LuaItem instead of holding a player and slot of its own, and may be null.
    /// </summary>
    public LuaItem? Of;
    public LuaTable? Metatable { get; set; }
}

internal sealed class LuaLabel : ILuaUserData
{
    public MapLabel Label;
    public LuaValue Value;
    public LuaTable? Metatable { get; set; }
}
