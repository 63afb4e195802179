/*
 * SandboxMod describes the building game, gives it eight seats with no teams, registers its blocks
 * and world settings, and generates its starting map. BuildMap looks blocks up by the names Define
 * registers ("rock", not its look "stone"), so those names must stay in step. The map is a
 * 128×64×128 grid holding one island with its top at y 20, a sand strip, four trees and eight
 * spawn points.
 */
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Mods.Sandbox;

/// <summary>The building game. Up to eight players stand on a floating island and raise
/// whatever they like.</summary>
public sealed class SandboxMod : Mod
{
    public override void Describe(ModInfo info)
    {
        // ModList.Find matches this ID to pick the mod.
        info.Id = "sandbox";
        info.Name = "Sandbox";
        info.Blurb = "Build freely together on a floating island.";
        info.Play = Play.PartyOnly;
        info.Option("collapse", "Bridges need support", choices: new[] { 0, 1 }, start: 0);
        info.ContentLevel = 3;
    }

    public override LobbySpec Lobby(Options options) => LobbySpec.NoTeams(seats: 8);

    public override void Define(Definitions defs, Options options)
    {
        defs.FilesName = "common";

        defs.Add(new BlockDef { Name = "grass", Look = "grass", Bottom = "dirt", BreakMs = 500, Span = 2 });
        defs.Add(new BlockDef { Name = "earth", Look = "dirt",  BreakMs = 500, Span = 2 });
        defs.Add(new BlockDef { Name = "rock",  Look = "stone", BreakMs = 1400, Span = 7 });
        defs.Add(new BlockDef { Name = "plank", Look = "planks", BreakMs = 500, Span = 4 });
        defs.Add(new BlockDef { Name = "castle stone", Look = "brick", BreakMs = 1200, Span = 6 });
        defs.Add(new BlockDef { Name = "sand",   Look = "sand",   BreakMs = 400, Span = 1 });
        defs.Add(new BlockDef { Name = "leaves", Look = "leaves", BreakMs = 200, Span = 3 });
        defs.Add(new BlockDef { Name = "log",    Look = "log",    BreakMs = 800, Span = 5 });
        defs.Add(new BlockDef { Name = "snow",   Look = "snow",   BreakMs = 300, Span = 1 });
        // cloth is one painted weave, so one texture and a tone apiece
        defs.Add(new BlockDef { Name = "red cloth",  Look = "cloth", Tint = 0xE63329, BreakMs = 300, Span = 3 });
        defs.Add(new BlockDef { Name = "blue cloth", Look = "cloth", Tint = 0x296BEB, BreakMs = 300, Span = 3 });

        // Reads the "collapse" option declared in Describe, so the two key strings must match.
        defs.World.Collapse  = options.On("collapse");
        defs.World.VoidY     = -16;        // an island has an underside, and it is not a wall
        // The island top sits at y 20 in BuildMap, so this allows 40 layers of building above it,
        // under the map's height of 64.
        defs.World.BuildMaxY = 20 + 40;
        defs.Background = "meadow";
        defs.Music = "build";
    }

    public override GameMap BuildMap(Definitions defs, Options options)
    {
        ushort grass = defs.Block("grass").Id;
        ushort earth = defs.Block("earth").Id;
        ushort stone = defs.Block("rock").Id;
        ushort log = defs.Block("log").Id;
        ushort leaves = defs.Block("leaves").Id;
        ushort sand = defs.Block("sand").Id;

        var map = new GameMap(128, 64, 128, defs);
        // A radius of 30 around (64, 64) reaches x and z from 34 to 94.
        map.Island(cx: 64, cz: 64, rx: 30, rz: 30, top: 20, surface: grass, under: earth, core: stone);

        // a strip of beach, which makes a floating island look like somewhere
        map.Fill(56, 20, 76, 68, 20, 82, sand);

        foreach (var (x, z) in new[] { (50, 54), (76, 52), (54, 76), (78, 74) })
        {
            Tree(map, x, z, 20, log, leaves);
        }

        for (int i = 0; i < 8; i++)
        {
            // i runs 0 to 7, giving x 60, 62, 64, 66 on two rows, z 62 for i below 4 and z 64
            // after.
            map.SpawnOn(60 + (i % 4) * 2, 62 + (i / 4) * 2, 0);
        }

        return map;
    }

    private static void Tree(
        GameMap map, int x, int z, int ground, ushort log, ushort leaves)
    {
        // Trunk spans ground+1 to ground+5, reaching into the 5×5 leaves at ground+4 to ground+6;
        // a 3×3 cap sits at ground+7.
        map.Fill(x - 2, ground + 4, z - 2, x + 2, ground + 6, z + 2, leaves);
        map.Fill(x - 1, ground + 7, z - 1, x + 1, ground + 7, z + 1, leaves);
        map.Fill(x, ground + 1, z, x, ground + 5, z, log);
    }
}
