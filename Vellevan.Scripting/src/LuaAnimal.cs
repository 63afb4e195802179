/*
 * Wraps a match animal for Lua as user data, with its table, value, labels and metatable.
 */
using System.IO.Compression;

namespace Vellevan.Scripting;

internal sealed class LuaAnimal : Lua.ILuaUserData
{
    public Vellevan.Api.IMatchAnimal Animal;
    public Lua.LuaTable Data;
    public Lua.LuaValue Value;
    public string Marked;
    /// <summary>
    /// Starts empty, while Marked and Name start null.
    /// </summary>
    public string Kind = "";
    public string Name;
    public Lua.LuaTable Metatable { get; set; }
}
