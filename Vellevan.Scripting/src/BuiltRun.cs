/*
 * A plain value record of a position, a count, a source line and a block name; it carries data
 * only and has no behaviour of its own.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;
using Vellevan.Core;
using Vellevan.Api;
using Lua;
using Lua.Runtime;
using Lua.Standard;

namespace Vellevan.Scripting;

public struct BuiltRun
{
    public int X;
    public int Y;
    public int Z;
    public int Count;
    public int Line;
    public string Block;
}
