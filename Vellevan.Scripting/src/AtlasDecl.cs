/*
 * Holds public settings fields with defaults, plus an exception type that carries a line number
 * alongside its message.
 */
using System;
using System.Collections.Generic;
using Vellevan.Api;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
}

public sealed class AtlasDecl
{
    public string Look;

    public List<string> Shows;

    public List<string> Markers;
    public string Fog = "party";
    public int Reveal = 48;
    public int ZoomLeast = 1;
    public int ZoomMost = 8;
    public string Frame = "";
    public bool Minimap;
    public string Needs;

    public int Line;
}

public sealed class BuiltMistake : Exception
{
    public readonly int Line;
    /// <summary>
    /// The line number is stored as its own field, so callers can read it without parsing the
    /// message text.
    /// </summary>
    public BuiltMistake(string message, int line) : base(message) { Line = line; }
}
