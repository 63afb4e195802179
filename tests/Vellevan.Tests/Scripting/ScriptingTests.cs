/*
 * Drives a client Lua script through ClientRun with a line of steps and checks the logged report,
 * and that an unknown target in a step gives a readable error.
 */
using Vellevan.Core;
using Vellevan.Scripting;

namespace Vellevan.Tests.Scripting;

public class ScriptingTests
{
    [Fact]
    public void ClientRunPlaysTheSteps()
    {
        const string lua = "function on.control(p, name, down) if down then log('pressed ' .. name) end end\n"
            + "function on.change(p, name, now) log(name .. ' ' .. tostring(now)) end\n";
        var run = new ClientRun(lua, "client.lua", new Definitions());
        // Steps returns null when every step is understood. "me floating" fires on.change with
        // floating true, and "press forward" fires on.control with down set.
        Assert.Null(run.Steps("me floating; press forward; wait 0.5"));
        Assert.Empty(run.Script.Mistakes);
        var report = string.Join("\n", run.Report());
        Assert.Contains("client.lua: floating true", report);
        Assert.Contains("client.lua: pressed forward", report);
        // A fresh run is used so the steps above do not affect it; "high" is not a known target,
        // so Steps returns the error text instead of null.
        Assert.Equal("\"press jump high\": \"high\" is not someone here: me, other [n] or animal kind [n]", new ClientRun(lua, "client.lua", new Definitions()).Steps("press jump high"));
    }
}
