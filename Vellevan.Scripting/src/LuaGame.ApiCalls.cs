/*
 * Binds Lua script calls to the match engine. ApiScope.PutPickup and the Calls player methods
 * first read and check their Lua arguments, throwing ScriptFail with a usage message on bad input.
 * They then hand the actual change to LuaGame.Engine, labelled with the call's name. Calls also
 * holds small selectors that pick names, kinds or an order from declared things, plus two setters
 * that refuse assignment to player or zone fields. Calls is reached through its one shared
 * Instance.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Vellevan.Api;
using Vellevan.Core;
using Lua;
using Lua.Runtime;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    private sealed partial class ApiScope
    {
        /// <summary>
        /// The LuaGame whose match and helpers PutPickup goes through.
        /// </summary>
        public LuaGame game;

        public Lua.LuaFunction @set;

        public Lua.LuaFunction stop;

        public Lua.LuaFunction start;

        public Lua.LuaFunction setEntry;

        public Lua.LuaFunction hide;

        public Lua.LuaFunction show;

        /// <summary>
        /// Checks the match, then turns the kind name into a pickup index and the place into
        /// coordinates, and checks those coordinates with Within. The optional count defaults to 1,
        /// so pickup.put("coin", "middle") puts one coin. After that, the match places the pickup
        /// through Engine.
        /// </summary>
        internal Lua.LuaValue PutPickup(Lua.LuaFunctionExecutionContext ctx)
        {
            Vellevan.Core.ThingState put;
            this.game.InMatch("pickup.put(kind, place)");
            int kind = this.game.PickupNamed(LuaGame.Name(ctx, 0, "pickup.put(kind, place) needs a kind of pickup first, like pickup.put(\"coin\", \"middle\")"), "pickup.put");
            // A missing place argument is passed on as Nil, so Place alone decides what no place
            // means.
            System.ValueTuple<long, long, long> b = this.game.Place((ctx.HasArgument(1) ? ctx.GetArgument(1) : Lua.LuaValue.Nil), "pickup.put");
            long x = b.Item1;
            long y = b.Item2;
            long z = b.Item3;
            this.game.Within(x, y, z, "pickup.put");
            int count = 1;
            // An explicit nil count is treated like a missing one, and count stays 1.
            if (ctx.HasArgument(2) && ctx.GetArgument(2).Type != Lua.LuaValueType.Nil)
            {
                // The count must be read as a whole number within 1 to 64. For example, 0, 65 or a
                // non-whole value fails with the shown value in the message.
                if (!Fields.Whole(ctx.GetArgument(2), out count) || count < 1 || count > 64)
                {
                    throw new ScriptFail($"pickup.put(kind, place, count): count is 1 to 64, not {Fields.Show(ctx.GetArgument(2))}", 0);
                }
            }
            // Given a default so it is definitely assigned before the lambda captures it. The
            // lambda sets it, and it is read after Engine returns.
            put = default(Vellevan.Core.ThingState);
            LuaGame.Engine("pickup.put", new System.Action(() =>
            {
                put = this.game.match.PutThing(kind, x, y, z, count);
                return;
            }));
            // An Id of 0 means no thing was put, and the script gets nil instead of a thing value.
            if (put.Id != 0)
            {
                return this.game.ThingValue(put, true);
            }
            return Lua.LuaValue.Nil;
        }
    }

    private sealed class Calls
    {
        public static readonly LuaGame.Calls Instance = new LuaGame.Calls();

        internal string BodyName(BodyDecl b)
        {
            return b.Name;
        }

        /// <summary>
        /// Array.IndexOf gives -1 for a name not in Atlas.Icons, and the unchecked cast turns that
        /// into 255.
        /// </summary>
        internal byte IconIndex(string m)
        {
            return (byte)Array.IndexOf<string>(Atlas.Icons, m);
        }

        internal string BlockName(BlockDecl b)
        {
            return b.Name;
        }

        internal string ItemName(ItemDecl i)
        {
            return i.Name;
        }

        internal bool IsAmmo(ItemDecl x)
        {
            return x.Kind == "ammo";
        }

        internal string AmmoName(ItemDecl x)
        {
            return x.Name;
        }

        /// <summary>
        /// Orders only by kit name, compared ordinally by character code, so case matters. The int
        /// half of each tuple plays no part.
        /// </summary>
        internal int CompareKitNames(ValueTuple<KitDecl, int> a, ValueTuple<KitDecl, int> b)
        {
            return string.CompareOrdinal(a.Item1.Name, b.Item1.Name);
        }

        internal void Freeze(LuaFunctionExecutionContext ctx, LuaPlayer p)
        {
            // Argument 0 is p itself under Lua's colon call syntax, so the number the script
            // passed is argument 1.
            double s = LuaGame.Number(ctx, 1, "p:freeze(seconds) needs how long, like p:freeze(3)");
            LuaGame.Engine("p:freeze", () => { p.Player.Freeze(s); });
        }

        internal void Speed(LuaFunctionExecutionContext ctx, LuaPlayer p)
        {
            double x = LuaGame.Number(ctx, 1, "p:speed(x) needs how fast, as a factor: 1 is normal, 2 twice as fast");
            LuaGame.Engine("p:speed", () => { p.Player.SetSpeed(x); });
        }

        internal void Jump(LuaFunctionExecutionContext ctx, LuaPlayer p)
        {
            double x = LuaGame.Number(ctx, 1, "p:jump(x) needs how high, as a factor: 1 is normal, 2 twice as high");
            LuaGame.Engine("p:jump", () => { p.Player.SetJump(x); });
        }

        internal void Reach(LuaFunctionExecutionContext ctx, LuaPlayer p)
        {
            double x = LuaGame.Number(ctx, 1, "p:reach(x) needs how far, as a factor of the level's reach: 1 is normal, 2 twice as far");
            LuaGame.Engine("p:reach", () => { p.Player.SetStat(Stat.Reach, x); });
        }

        /// <summary>
        /// Takes no arguments and calls the player directly rather than through Engine.
        /// </summary>
        internal void PutOut(LuaFunctionExecutionContext ctx, LuaPlayer p)
        {
            p.Player.PutOut();
        }

        internal void Hurt(LuaFunctionExecutionContext ctx, LuaPlayer p)
        {
            double n = LuaGame.Number(ctx, 1, "p:hurt(n, by) needs how much health to take, like p:hurt(2); by is who did it (a player, or nothing)");
            IMatchPlayer iMatchPlayer;
            // The attacker is optional: a missing or nil argument gives null, and any value that
            // is not a LuaPlayer is rejected.
            if (!ctx.HasArgument(2) || ctx.GetArgument(2).Type == LuaValueType.Nil)
            {
                iMatchPlayer = null;
            }
            else
            {
                LuaPlayer luaPlayer;
                if (!ctx.GetArgument(2).TryRead<LuaPlayer>(out luaPlayer))
                {
                    throw new ScriptFail("p:hurt(n, by): by is a player, not " + Fields.Show(ctx.GetArgument(2)), 0);
                }
                iMatchPlayer = luaPlayer.Player;
            }
            IMatchPlayer by = iMatchPlayer;
            LuaGame.Engine("p:hurt", () => { p.Player.Hurt(n, by); });
        }

        internal void Heal(LuaFunctionExecutionContext ctx, LuaPlayer p)
        {
            double n = LuaGame.Number(ctx, 1, "p:heal(n) needs how much health to give back, like p:heal(2)");
            LuaGame.Engine("p:heal", () => { p.Player.Heal(n); });
        }

        internal void SetMaxHealth(LuaFunctionExecutionContext ctx, LuaPlayer p)
        {
            double n = LuaGame.Number(ctx, 1, "p:set_max_health(n) needs the most health the player can have, like p:set_max_health(30)");
            LuaGame.Engine("p:set_max_health", () => { p.Player.SetMaxHealth(n); });
        }

        internal bool IsWeapon(ItemDef i)
        {
            // Only swords count as weapons here.
            return i.Kind == ItemKind.Sword;
        }

        internal string WeaponName(ItemDef i)
        {
            return i.Name;
        }

        internal void PickUp(LuaFunctionExecutionContext ctx, LuaPlayer p)
        {
            LuaAnimal a;
            // A missing argument is read as Nil. The error adds ", not ..." only when something
            // other than nil was passed.
            LuaValue luaValue = (ctx.HasArgument(1) ? ctx.GetArgument(1) : LuaValue.Nil);
            if (!luaValue.TryRead<LuaAnimal>(out a))
            {
                throw new ScriptFail("p:pick_up(a) needs an animal, like p:pick_up(a) in function on.touch(p, a)" + ((luaValue.Type == LuaValueType.Nil) ? "" : (", not " + Fields.Show(luaValue))), 0);
            }
            // An animal already gone from the match is refused before any engine work starts.
            if (a.Animal.Gone)
            {
                throw new ScriptFail("p:pick_up: that animal is no longer in the match", 0);
            }
            LuaGame.Engine("p:pick_up", () => { p.Player.PickUp(a.Animal); });
        }

        /// <summary>
        /// Refuses every assignment to a player field. Argument 1 is the key, shown with its quote
        /// marks trimmed, so the message names it as p.&lt;key&gt;.
        /// </summary>
        internal ValueTask<int> SetPlayerField(LuaFunctionExecutionContext ctx, CancellationToken ct)
        {
            throw new ScriptFail("p." + Fields.Show(ctx.GetArgument(1)).Trim('"') + " cannot be set: keep the game's own notes in p.data, like p.data.lives = 3", 0);
        }

        internal string TeamId(TeamDecl t)
        {
            return t.Id;
        }

        internal bool IsZone(Piece p)
        {
            // Kind must equal "zone" exactly, and IsKeep likewise tests for "keep".
            return p.Kind == "zone";
        }

        internal bool IsKeep(Piece p)
        {
            return p.Kind == "keep";
        }

        internal string PlacedBlockName(BlockDecl b)
        {
            return b.Name;
        }

        internal string StructureName(StructureDecl x)
        {
            return x.Name;
        }

        internal string SiteName(SiteDecl x)
        {
            return x.Name;
        }

        internal string BuiltStructureName(StructureDecl x)
        {
            return x.Name;
        }

        internal string PickupName(PickupDecl k)
        {
            return k.Name;
        }

        internal string MenuName(MenuDecl m)
        {
            return m.Name;
        }

        internal string GivenItemName(ItemDecl i)
        {
            return i.Name;
        }

        internal ValueTask<int> SetZoneField(LuaFunctionExecutionContext ctx, CancellationToken ct)
        {
            // Refuses every field assignment on a zone, whatever the key or value.
            throw new ScriptFail("a zone's fields cannot be set: change what it does with zone:set(effect, value)", 0);
        }
    }
}
