/*
 * Loads small Lua levels with LuaGame and GameCheck and checks what they declare and build. A
 * level is turned into a world by calling Describe on a ModInfo, building Options from it, filling
 * Definitions with Define, and then calling BuildMap with those same definitions and options.
 * Broken scripts must throw a GameScriptException whose error carries the line and a hint. A rules
 * script is also checked to read the player count of a zone and the corner coordinates of a
 * screen.
 */
extern alias VellevanServer;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Scripting;
using GameCheck = VellevanServer::GameCheck;

namespace Vellevan.Tests.Scripting;

public class LuaGameTests
{
    /// <summary>
    /// Stone ground fills y 4, a brick box fills 10..12 × 5..6 × 10..12, and a 3×3×3 brick hut with
    /// an air column at its own (1, 0..1, 1) is placed at (20, 20).
    /// </summary>
    const string Small = """
        card { name = "Small" }
        blocks { brick = { look = "stone" } }
        structures { hut = { fill { from = { 0, 0, 0 }, to = { 2, 2, 2 }, block = "brick" }, fill { from = { 1, 0, 1 }, to = { 1, 1, 1 }, block = "air" } } }
        map {
          size = { 32, 16, 32 },
          fill { from = { 0, 4, 0 }, to = { 31, 4, 31 }, block = "stone" },
          fill { from = { 10, 5, 10 }, to = { 12, 6, 12 }, block = "brick" },
          place { "hut", at = { 20, 20 }, name = "hut" },
          spawn { name = "start", at = { 4, 4 } },
        }
        """;

    [Fact]
    public void SmallGameLoadsWithItsMapAndBlocks()
    {
        var game = new LuaGame("small", "small/game.lua", Small);
        Assert.Equal((32, 16, 32), (game.Declared.Map.SizeX, game.Declared.Map.SizeY, game.Declared.Map.SizeZ));
        Assert.Equal(["brick"], game.Declared.Blocks.ConvertAll(b => b.Name));
        var info = new ModInfo();
        game.Describe(info);
        // The cast only tells the compiler which constructor overload the null goes to.
        var options = new Options(info, (IDictionary<string, int>)null);
        var defs = new Definitions();
        // Define fills defs before BuildMap receives them, and the brick id below is read back
        // from the same defs, so it matches the ids stored in the world.
        game.Define(defs, options);
        var world = game.BuildMap(defs, options).World;
        ushort brick = defs.Block("brick").Id;
        // (11,5,11) lies inside the brick box. For the hut, a 3-cell room centred on x and z 20
        // spans 19..21 and stands on y 5..7 above the stone. Its air cell (1,0,1) therefore lands
        // on (20,5,20), and its top corner on (21,7,21).
        Assert.Equal(brick, world.Get(11, 5, 11));
        // The hut stands on the ground at its middle, hollow inside.
        Assert.Equal((brick, (ushort)0, brick), (world.Get(19, 5, 19), world.Get(20, 5, 20), world.Get(21, 7, 21)));
    }

    [Theory]
    [InlineData("card { name = \"Bad\" }\nblocks { brick = { look = \"stone\" }\nmap { }\n", 3, "expected")]
    [InlineData("card { name = \"Bad\" }\nblocks { brick = { look = \"stone\" } }\nmap {\n  size = { 32, 16, 32 },\n  fill { from = { 1, 1, 1 }, to = { 2, 2, 2 }, block = \"brik\" },\n  spawn { name = \"start\", at = { 4, 4 } },\n}\n", 5, "did you mean brick")]
    [InlineData("card { name = \"Bad\" }\nstructures { hut = { fill { from = { 0, 0, 0 }, to = { 300, 1, 1 }, block = \"stone\" } } }\nmap { size = { 32, 16, 32 }, spawn { name = \"start\", at = { 4, 4 } } }\n", 2, "outside a structure's room")]
    public void BadGameSaysItsLine(string text, int line, string says)
    {
        // The constructor itself throws, so no further call is needed to surface the error.
        var e = Assert.Throws<GameScriptException>(() => new LuaGame("bad", "bad/game.lua", text));
        Assert.Equal(line, e.Error.Line);
        Assert.Contains(says, e.Error.Message);
    }

    [Fact]
    public void RulesReachAZonesPlayersAndAScreensCorners()
    {
        // The script raises an error unless it reads 0 players in the hill, x from 8 to 11 at z 10
        // for the south-facing wall, and x 20 to 20 up to z 12 for the east-facing side.
        var check = GameCheck.Check("corners", """
            card { name = "Corners" }
            map {
              size = { 32, 16, 32 },
              fill { from = { 0, 4, 0 }, to = { 31, 4, 31 }, block = "stone" },
              zone { name = "hill", from = { 24, 5, 24 }, to = { 26, 6, 26 } },
              screen { name = "wall", from = { 8, 5, 10 }, to = { 11, 7, 10 }, facing = "south" },
              screen { name = "side", from = { 20, 5, 8 }, to = { 20, 7, 12 }, facing = "east" },
              spawn { name = "start", at = { 4, 4 } },
            }
            function on.start()
              local wall, side = screen("wall"), screen("side")
              local got = { #zone("hill"):players(), wall["x/from"], wall["x/to"], wall["z/to"], side["x/from"], side["x/to"], side["z/to"] }
              if table.concat(got, " ") ~= "0 8 11 10 20 20 12" then error("got " .. table.concat(got, " ")) end
            end
            """);
        // Joining the mistakes into the message makes a failure show the script's own "got …"
        // text.
        Assert.True(check.Ok, string.Join("; ", check.Mistakes.ConvertAll(m => m.ToString())));
    }
}
