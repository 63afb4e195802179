using Vellevan.Core;
using Vellevan.Drawing;
using Vellevan.Scripting;

namespace Vellevan.Tests.Scripting;

public class ScriptingTests
{
    [Fact]
    public void SandboxTrialPasses()
    {
        var report = ScriptTrial.Run(20000, 16 << 20, 100);
        Assert.True(report.Passed, report.ToString());
    }

    [Fact]
    public void ClientRunPlaysTheSteps()
    {
        const string lua = "function on.control(p, name, down) if down then log('pressed ' .. name) end end\n"
            + "function on.change(p, name, now) log(name .. ' ' .. tostring(now)) end\n";
        var run = new ClientRun(lua, "client.lua", new Definitions());
        Assert.Null(run.Steps("me floating; press forward; wait 0.5"));
        Assert.Empty(run.Script.Mistakes);
        var report = string.Join("\n", run.Report());
        Assert.Contains("client.lua: floating true", report);
        Assert.Contains("client.lua: pressed forward", report);
        Assert.Equal("\"press jump high\": \"high\" is not someone here: me, other [n] or animal kind [n]", new ClientRun(lua, "client.lua", new Definitions()).Steps("press jump high"));
    }

    [Fact]
    public void DrawnPictureGoesThroughPng()
    {
        const string lua = "size(32)\nlocal b = bricks { rows = 4, columns = 2 }\nramp(noise { scale = 2 }, { '#402010', '#C08040' })\n"
            + "paint('#808080', b.mask:invert())\nrect(2, 2, 10, 10, '#FF000080')\n";
        Assert.Null(DrawScript.Run("wall.lua", lua, null, out Picture picture));
        byte[] png = Png.Encode(picture, "print-1");
        Assert.True(Png.Header(png, out int w, out int h, out string why));
        Assert.Equal((32, 32, null), (w, h, why));
        Assert.Equal("print-1", Png.DrawnFrom(png));
        Assert.Equal(picture.Rgba, Png.Decode(png).Rgba);
        var clear = Png.Encode(new Picture(2, 2));
        Assert.Null(Png.DrawnFrom(clear));
        Assert.Equal(new byte[16], Png.Decode(clear).Rgba);
        Assert.Throws<FormatException>(() => Png.Decode(png[..40]));
        Assert.False(Png.Header(new byte[64], out _, out _, out why));
    }
}
