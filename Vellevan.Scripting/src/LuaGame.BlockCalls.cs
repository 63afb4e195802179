using Vellevan.Api;
using Vellevan.Core;
using Lua;
using Lua.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Path=System.IO.Path;
namespace Vellevan.Scripting;
/// <summary>A level whose rules are a Lua script.</summary>
public sealed partial class LuaGame : Api.Mod, Api.ISiteMaker, Api.ISiteRules
{
    /// <summary>Reads a body whose blocks are cut from a structure: one part, whose box is that structure's, with the driver's seat among its seats.</summary>
    Figure ReadBlockBody(Fields b, string name)
    {
        string where=b.Where;
        // These fields come from the structure itself, so a script that writes them is refused
        // rather than having them silently overridden.
        foreach(string held in new string[]{"box", "hands", "lights"})
            if(b.Has(held)) throw b.Fail(where+" is built of its structure's blocks, so its "+held+" "+(held=="box"?"is the structure's own (as wide and as tall as its blocks)":held=="lights"?"are its lamp blocks":"cannot be given yet")+": leave "+held+" out, like "+name+" = "+"{ structure = \"skiff_hull\", seats = { { name = \"helm\", at = { 1, 1, 4 }, driver = true } } }",held);
        if(b.List.Count>0) throw b.Fail(where+" is built of its structure's blocks, so it has no boxes written after it: leave them out, like "+name+" = "+"{ structure = \"skiff_hull\", seats = { { name = \"helm\", at = { 1, 1, 4 }, driver = true } } }",1);
        string structure=b.Text("structure",null,"structure = \"skiff_hull\" (one of the level's structures)");
        StructureDecl def=Declared.Structures.Find(x => x.Name==structure);
        if(def==null)
        {
            var known=Declared.Structures.ConvertAll(x => x.Name);
            throw b.Fail(where+".structure \""+structure+"\" is not one of the level's structures written before it"+(known.Count==0?": write the structure first, like structures { skiff_hull = { fill { from = { 0, 0, 0 }, to = { 2, 0, 5 }, block = \"planks\" } } }, then bodies { ... }":Words.Suggest(structure,known)+"; there are "+Words.List(known)+" (a structure is written before the body that names it)"),"structure");
        }
        // The structure's bounding blocks (a fill of air lays none).
        int minX=int.MaxValue, minY=int.MaxValue, minZ=int.MaxValue, maxX=int.MinValue, maxY=int.MinValue, maxZ=int.MinValue;
        foreach(var p in def.Pieces)
        {
            if(p.Kind=="animal") throw b.Fail(where+".structure \""+structure+"\" holds an animal (line "+p.Line+"): a body of blocks is its blocks only. Put the animal on the map, or give the body another structure","structure");
            // Fills of air lay no blocks, so they do not widen the box. Every other piece counts,
            // on both of its corners.
            if(p.Kind=="fill" && p.Block=="air") continue;
            minX=Math.Min(minX,Math.Min(p.X,p.X2)); maxX=Math.Max(maxX,Math.Max(p.X,p.X2));
            minY=Math.Min(minY,Math.Min(p.Y,p.Y2)); maxY=Math.Max(maxY,Math.Max(p.Y,p.Y2));
            minZ=Math.Min(minZ,Math.Min(p.Z,p.Z2)); maxZ=Math.Max(maxZ,Math.Max(p.Z,p.Z2));
        }
        // If the minimum is still at its starting value, no piece counted, and the box would be
        // empty.
        if(minX==int.MaxValue) throw b.Fail(where+".structure \""+structure+"\" lays no blocks: a body of blocks needs some","structure");
        // The bounds are inclusive, so a fill from x 0 to x 2 gives sizeX 3.
        int sizeX=maxX-minX+1, sizeY=maxY-minY+1, sizeZ=maxZ-minZ+1;
        // Each side is capped at 16 blocks. Seats and lamps are placed relative to the body's
        // middle.
        if(sizeX>16 || sizeY>16 || sizeZ>16) throw b.Fail(where+".structure \""+structure+"\" is "+sizeX+" by "+sizeY+" by "+sizeZ+" blocks; a body of blocks is at most 16 each way (its seats and lamps are sent within 8 blocks of its middle). Its kind's size makes it larger in the world: size = 2 doubles it","structure");
        // Values is laid out sizeX by sizeY by sizeZ. It is filled later by BlockBodyBlocks.
        var blocks=new BlockBody{Structure=structure, MinX=minX, MinY=minY, MinZ=minZ, SizeX=sizeX, SizeY=sizeY, SizeZ=sizeZ, Values=new ulong[sizeX*sizeY*sizeZ]};
        // A body 3 wide has HalfWidth 1.5, and a body 4 tall has Height 4.
        var figure=new Figure{Name=name, HalfWidth=Fix.From(sizeX/2.0), Height=Fix.From((double)sizeY), Blocks=blocks};
        // There is one part only, at index 0. Every seat and every lamp uses Part 0.
        figure.Add("hull",1,1,1,0,0,0,0,null,false,null);
        ReadBlockSeats(b,figure,blocks,where);
        // The whole figure is checked only after its seats are added, so problems that depend on
        // the seats are caught here too.
        string witness=figure.Problem();
        if(witness!=null) throw b.Fail(where+" cannot be: "+witness,"structure");
        return figure;
    }

    /// <summary>The body's seats, each at a space of the structure the rider sits in, counted from the structure's corner as fill's from and to are.</summary>
    void ReadBlockSeats(Fields b, Figure figure, BlockBody blocks, string where)
    {
        if(!b.Has("seats")) return;
        var list=b.Table("seats","seats = { { name = \"helm\", at = { 1, 1, 4 }, driver = true } }");
        var sf=new Fields(this,list,where+".seats",b.Call,b.CallLine,b.PathTo("seats"),"A body's seats",new string[]{},true);
        // A body has from 1 to 8 seats. An empty list is refused.
        if(sf.List.Count==0 || sf.List.Count>8) throw b.Fail($"{where}.seats lists 1 to 8 seats: {"seats = { { name = \"helm\", at = { 1, 1, 4 }, driver = true } }"}","seats");
        var names=new HashSet<string>(StringComparer.Ordinal);
        for(int i=0;i<sf.List.Count;i++)
        {
            if(!(sf.List[i].Type is LuaValueType.Table)) throw sf.Fail($"{where}.seats[{i+1}] is a table: {"seats = { { name = \"helm\", at = { 1, 1, 4 }, driver = true } }"}",i+1);
            string cell=where+".seats["+(i+1)+"]";
            var c=new Fields(this,sf.List[i].Read<LuaTable>(),cell,b.Call,b.CallLine,b.PathTo("seats"),"A seat",BlockSeatFields,false);
            // part belongs to bodies made of parts. Here a seat is placed only by at.
            if(c.Has("part") || !c.Has("at")) throw c.Fail(cell+" needs at = { x, y, z }: the space of "+blocks.Structure+" the rider sits in, from its corner as fill's from and to are (a body of blocks has no parts)",c.Has("part")?"part":"at");
            // Each coordinate is read within -1000 to 1000, in steps of 0.25.
            double[] w=Decimals(c,"at",3,"at = { 1, 1, 4 } (a space of the structure, from its corner)",-1000,1000,0.25);
            // This turns the structure's own coordinates into offsets from the body's lowest
            // corner.
            double spaceX=w[0]-blocks.MinX, spaceY=w[1]-blocks.MinY, spaceZ=w[2]-blocks.MinZ;
            // In x and z a seat may be one space past either side (from -1 to size). In y it may
            // be on any layer, or on the space just above the top, but never below the bottom.
            if(spaceX<-1 || spaceX>blocks.SizeX || spaceY<0 || spaceY>blocks.SizeY || spaceZ<-1 || spaceZ>blocks.SizeZ) throw c.Fail($"{cell}.at = {{ {Fields.Show(w[0])}, {Fields.Show(w[1])}, {Fields.Show(w[2])} }} is outside {blocks.Structure}, whose blocks lie from "+$"{{ {blocks.MinX}, {blocks.MinY}, {blocks.MinZ} }} to {{ {blocks.MinX+blocks.SizeX-1}, {blocks.MinY+blocks.SizeY-1}, {blocks.MinZ+blocks.SizeZ-1} }}: "+"a seat is in a space of it, or one past its side","at");
            // Adding 0.5 centres the rider in the space across x and z. Along y the rider sits at
            // the space's floor.
            var (x,y,z)=blocks.Squares(spaceX+0.5, spaceY, spaceZ+0.5);
            // A seat with no name is named after its position in the list, so the first is "1".
            string nm=c.Text("name",(i+1).ToString(),null);
            if(!names.Add(nm)) throw c.Fail(cell+".name \""+nm+"\": two seats of "+figure.Name+" are named so; give each its own name","name");
            string pose=c.Text("pose","sit",null);
            if(pose!="astride" && pose!="sit") throw c.Fail(cell+".pose is \"sit\" (legs together, as on a bench) or \"astride\" (legs at the sides), not \""+pose+"\"","pose");
            figure.Seats.Add(new Seat{Name=nm,Part=0,X=x,Y=y,Z=z,Facing=c.Whole("facing",0,-180,180,null),Driver=c.Flag("driver",false),Pose=pose=="sit"?SeatPose.Sit:SeatPose.Astride});
        }
        // Drivers are counted only after every seat is read. Exactly one seat must steer.
        int drivers=figure.Seats.FindAll(s => s.Driver).Count;
        if(drivers!=1) throw b.Fail(drivers==0?where+".seats: one seat steers: give it driver = true, like { name = \"helm\", at = { 1, 1, 4 }, driver = true }":$"{where}.seats: {drivers} seats say driver = true; exactly one seat steers","seats");
    }

    /// <summary>Fills the body's blocks from its structure's map. Its lights are the structure's lamp blocks, each in its own colour (16773590 where it names none): the eight that reach furthest, the first found among equals.</summary>
    void BlockBodyBlocks(Figure figure, Definitions defs)
    {
        var blocks=figure.Blocks;
        var def=Declared.Structures.Find(x => x.Name==blocks.Structure);
        // When the structure is no longer declared, the values stay zero, which is no blocks, and
        // the lights are left as they were.
        if(def==null) return;
        var map=StructureMap(def,defs);
        var lamps=new List<(int reach,int index,BodyLight light)>();
        // The scan goes y, then z, then x. Each lamp's index records the order in which it was
        // found, and that order settles ties.
        for(int y=0;y<blocks.SizeY;y++) for(int z=0;z<blocks.SizeZ;z++) for(int x=0;x<blocks.SizeX;x++)
        {
            int worldX=blocks.MinX+x, worldY=blocks.MinY+y, worldZ=blocks.MinZ+z;
            // A cell of the box that lies outside the structure's map is read as 0, an empty cell.
            ulong v=(worldX<0 || worldY<0 || worldZ<0 || worldX>=map.World.SizeX || worldY>=map.World.SizeY || worldZ>=map.World.SizeZ)?0:map.World.Value(worldX,worldY,worldZ);
            blocks.Values[blocks.Index(x,y,z)]=v;
            var kind=v==0?null:defs.Block(BlockValue.Kind(v));
            int reach=kind?.LightOf(BlockValue.State(v))??0;
            if(reach>0)
            {
                int coloured=kind.LightColourOf(BlockValue.State(v));
                var (lx,ly,lz)=blocks.Squares(x+0.5,y+0.5,z+0.5);
                // Reach is clamped to between 1 and 64. A block that names no colour gets the
                // fixed default.
                lamps.Add((reach,lamps.Count,new BodyLight{Part=0,X=lx,Y=ly,Z=lz,Light=new MovingLight{Reach=Math.Max(1,Math.Min(64,reach)),Colours=new[]{coloured>=0?coloured:16773590}}}));
            }
        }
        // Lamps are sorted by reach, furthest first. Equal reaches fall back to found order,
        // because List.Sort alone does not keep equal items in order.
        lamps.Sort((a,b) => a.reach!=b.reach ? b.reach.CompareTo(a.reach) : a.index.CompareTo(b.index));
        figure.Lights.Clear();
        // At most eight lamps are kept, and they replace any lights the figure had before.
        for(int i=0;i<lamps.Count && i<8;i++) figure.Lights.Add(lamps[i].light);
    }

    /// <summary>Adds the block calls to a script's world table.</summary>
    Dictionary<string,LuaValue> BlockCalls(Dictionary<string,LuaValue> world)
    {
        /// <summary>Sets a cell to one kind of block, cut to the shape the words after it name.</summary>
        world["set"]=Function("world.set",ctx => {
            InMatch("world.set(place, block)");
            var cell=CellArgument(ctx,0,"world.set","world.set(place, block) needs a place and the name of a kind of block, like world.set(at, \"plank\") or world.set({ 12, 8, 30 }, \"air\"); a third word cuts it to a shape, like world.set(at, \"plank\", \"slab\") or world.set(at, \"stone\", \"stair\", \"north\")");
            ushort block=BlockArgument(ctx,1,"world.set","world.set(place, block) needs a place and the name of a kind of block, like world.set(at, \"plank\") or world.set({ 12, 8, 30 }, \"air\"); a third word cuts it to a shape, like world.set(at, \"plank\", \"slab\") or world.set(at, \"stone\", \"stair\", \"north\")");
            ulong value=ShapeArguments(ctx,2,block);
            // On a copy, the block is turned the copy's quarters.
            if(copy!=null) value=TurnedValue(match.Defs,value,copy.Scope.Quarters);
            bool changed=false;
            Engine("world.set",() => { changed=match.SetBlock(cell,value); });
            return changed;
        });
        /// <summary>The block in a cell, then its shape, the way it faces and how it lies (nil for each it has not); on a copy, turned back the copy's quarters.</summary>
        world["get"]=new LuaFunction("world.get",(ctx,ct) => {
            InMatch("world.get(place)");
            var cell=CellArgument(ctx,0,"world.get","world.get(place) needs a place, like world.get(at) or world.get({ 12, 8, 30 }): it gives the name of the block in that cell, \"air\" when it is empty, then the shape it is cut to, the way it faces, and \"upside_down\" or \"lying\" (nil for each it has not)");
            ulong v=match.ValueAt(cell);
            // The value is turned back by the negative of the copy's quarters, so reading a cell
            // just set on a copy gives back the words it was set with.
            if(copy!=null) v=TurnedValue(match.Defs,v,-copy.Scope.Quarters);
            string name=ShownName(match.Defs.Block(BlockValue.Kind(v)).Name);
            WordsOf(match.Defs,v,out string cut,out string facing,out string position);
            // A plain block gives its name alone.
            if(cut==null && facing==null && position==null) return new ValueTask<int>(ctx.Return(name));
            return new ValueTask<int>(ctx.Return(new LuaValue[]{name,cut!=null?(LuaValue)cut:LuaValue.Nil,facing!=null?(LuaValue)facing:LuaValue.Nil,position!=null?(LuaValue)position:LuaValue.Nil}));
        });
        /// <summary>Changes every cell of a zone holding one kind of block to another, giving how many changed.</summary>
        world["replace"]=Function("world.replace",ctx => {
            InMatch("world.replace(zone, from, to)");
            var zone=ZoneArgument(ctx,0,"world.replace(zone, from, to) needs a zone and two kinds of block, like world.replace(\"floor\", \"red cloth\", \"air\")");
            ushort from=BlockArgument(ctx,1,"world.replace","world.replace(zone, from, to) needs a zone and two kinds of block, like world.replace(\"floor\", \"red cloth\", \"air\")");
            ushort to=BlockArgument(ctx,2,"world.replace","world.replace(zone, from, to) needs a zone and two kinds of block, like world.replace(\"floor\", \"red cloth\", \"air\")");
            int changed=0;
            Engine("world.replace",() => { changed=match.Replace(zone,from,to); });
            return (double)changed;
        });
        /// <summary>How many cells of a zone hold one kind of block.</summary>
        world["count"]=Function("world.count",ctx => {
            InMatch("world.count(zone, block)");
            var zone=ZoneArgument(ctx,0,"world.count(zone, block) needs a zone and the name of a kind of block, like world.count(\"floor\", \"red cloth\")");
            ushort block=BlockArgument(ctx,1,"world.count","world.count(zone, block) needs a zone and the name of a kind of block, like world.count(\"floor\", \"red cloth\")");
            int count=0;
            Engine("world.count",() => { count=match.Count(zone,block); });
            return (double)count;
        });
        /// <summary>The state of the block in a cell (nil for a block without states), or, given a state, puts it in that state (true when it changed).</summary>
        world["state"]=Function("world.state",ctx => {
            InMatch("world.state(place)");
            var cell=CellArgument(ctx,0,"world.state","world.state(place) gives the state of the block there, like world.state(at) (nil for a block without states); world.state(place, \"open\") puts it in that state, giving true when it changed");
            // With no second argument this is a read; with one it is a write.
            if(!ctx.HasArgument(1))
            {
                string s=match.StateAt(cell);
                // An empty state string means the block has no states.
                return s.Length==0?LuaValue.Nil:new LuaValue(s);
            }
            if(ctx.GetArgument(1).Type!=LuaValueType.String) throw new ScriptFail("world.state(place) gives the state of the block there, like world.state(at) (nil for a block without states); world.state(place, \"open\") puts it in that state, giving true when it changed",0);
            string state=ctx.GetArgument<string>(1);
            bool changed=false;
            Engine("world.state",() => { changed=match.SetState(cell,state); });
            return new LuaValue(changed);
        });
        /// <summary>The cell of the block a player or an animal stands on, or nil when there is none.</summary>
        world["under"]=Function("world.under",ctx => {
            InMatch("world.under(who)");
            var arg=ctx.HasArgument(0)?ctx.GetArgument(0):LuaValue.Nil;
            long x,y,z; int half;
            if(arg.TryRead<LuaPlayer>(out var lp))
            {
                // A player who is not in this match, or who is out, stands on nothing.
                if(!players.ContainsKey(lp.Player) || lp.Player.Out) return LuaValue.Nil;
                x=lp.Player.X; y=lp.Player.Y; z=lp.Player.Z;
                // Players share one half-width from the tuning, while each animal kind has its
                // own.
                half=match.Defs.Tuning.HalfWidth;
            }
            else if(arg.TryRead<LuaAnimal>(out var la))
            {
                // An animal that is gone or carried stands on nothing.
                if(la.Animal.Gone || la.Animal.Carrier!=null) return LuaValue.Nil;
                x=la.Animal.X; y=la.Animal.Y; z=la.Animal.Z;
                half=match.Defs.Animals[la.Animal.Kind].HalfWidth;
            }
            else throw new ScriptFail("world.under(who) needs a player or an animal, like world.under(p): it gives the cell of the block they stand on (p.at is the air their feet are in), or nil"+(arg.Type==LuaValueType.Nil?"":"; not "+Fields.Show(arg)),0);
            var c=Under(x,y,z,half);
            return c.HasValue?Where(c.Value):LuaValue.Nil;
        });
        WaterCalls(world);
        FieldCalls(world);
        ChestCalls(world);
        return world;
    }

    /// <summary>The cell of the block a figure stands on, from its fixed-point position and half-width: its footing when it stands exactly on a block's top, else the first solid cell of the two below its feet; null when there is none.</summary>
    Cell? Under(long x,long y,long z,int half)
    {
        var world=match.Map.World;
        // Standing exactly on a block's top, the footing under the figure's spread names the block.
        if((y&32767)==0 && Footing.Under(world,x,y,z,half,footing)>0) return footing[0];
        int cx=Fix.Cell(x), cz=Fix.Cell(z);
        // Using y minus 1 means feet exactly on a cell's boundary check the cell below. Then one
        // further cell down is tried.
        int floor=Fix.Cell(y-1);
        for(int cy=floor;cy>=floor-1;cy--) if(world.Solid(cx,cy,cz)) return new Cell(cx,cy,cz);
        return null;
    }

    /// <summary>Reads a place: a table { x, y, z } (or { x, y, z } as an array, or an { x, z } column), or a name, a player or an animal. Anything else is a script's error.</summary>
    Cell CellArgument(LuaFunctionExecutionContext ctx,int i,string what,string how)
    {
        var arg=ctx.HasArgument(i)?ctx.GetArgument(i):LuaValue.Nil;
        if(arg.Type==LuaValueType.Nil) throw new ScriptFail(how,0);
        if(arg.Type==LuaValueType.Table)
        {
            var t=arg.Read<LuaTable>();
            // If x is present the table is read by name; otherwise it is read by position 1, 2 and
            // 3.
            bool named=t[(LuaValue)"x"].Type!=LuaValueType.Nil;
            var vx=named?t[(LuaValue)"x"]:t[(LuaValue)1];
            var vy=named?t[(LuaValue)"y"]:t[(LuaValue)2];
            var vz=named?t[(LuaValue)"z"]:t[(LuaValue)3];
            // { 12, 8 } is a column, placed the way Place places one.
            if(!named && vz.Type==LuaValueType.Nil && Finite(vx) && Finite(vy))
            {
                var column=new LuaTable(2,0);
                column[(LuaValue)1]=(LuaValue)Down(vx);
                column[(LuaValue)2]=(LuaValue)Down(vy);
                var (cx,cy,cz)=Place(column,what);
                return new Cell(Fix.Cell(cx),Fix.Cell(cy),Fix.Cell(cz));
            }
            if(!Finite(vx) || !Finite(vy) || !Finite(vz)) throw new ScriptFail(what+": a place is { x, y, z }, the at of an event (on.step's, on.placed's), a player or an animal (the cell their feet are in, the air they stand in: the block under them is world.under(p)), or a spawn, a zone, a generator or a keeper by name",0);
            // On a copy, the cell is written in the copy's own cells.
            var at=new Cell(Down(vx),Down(vy),Down(vz));
            // On a copy, the cell is moved into the map before the inside check, so the check
            // applies to the cell that will actually be used.
            if(copy!=null) at=SiteCell(at.X,at.Y,at.Z,what);
            var world=match.Map.World;
            if(!world.Inside(at))
                throw new ScriptFail($"{what}: {{ {at.X}, {at.Y}, {at.Z} }} is outside the map, which is {world.SizeX} across, {world.SizeY} up and {world.SizeZ} along",0);
            return at;
        }
        if(arg.Type==LuaValueType.String || arg.TryRead<LuaPlayer>(out _) || arg.TryRead<LuaAnimal>(out _))
        {
            var (x,y,z)=Place(arg,what);
            return new Cell(Fix.Cell(x),Fix.Cell(y),Fix.Cell(z));
        }
        throw new ScriptFail($"{what}: {CellHow}; not {Fields.Show(arg)}",0);
    }

    /// <summary>Whether a script value is a real number a place can be made of: not a word or a nil from a table, not not-a-number, not an infinity.</summary>
    static bool Finite(LuaValue v) => v.Type==LuaValueType.Number && !double.IsNaN(v.Read<double>()) && !double.IsInfinity(v.Read<double>());

    /// <summary>The cell a script number rounds down to, kept from -1 to 1048576.</summary>
    static int Down(LuaValue v) => (int)Math.Max(-1,Math.Min(1048576,Math.Floor(v.Read<double>())));

    /// <summary>Reads a script's word naming a kind of block, in quotes, and gives the block.</summary>
    ushort BlockArgument(LuaFunctionExecutionContext ctx,int i,string what,string how)
    {
        if(!ctx.HasArgument(i) || ctx.GetArgument(i).Type!=LuaValueType.String) throw new ScriptFail(how,0);
        return BlockNamed(ctx.GetArgument<string>(i),what);
    }

    /// <summary>Reads a script's words after the block, each optional: a shape in quotes, a way to face or a corner in quotes, and "upside_down" or "lying". The block comes back as its value, shape and all.</summary>
    ulong ShapeArguments(LuaFunctionExecutionContext ctx,int i,ushort block)
    {
        var second=ctx.HasArgument(i)?ctx.GetArgument(i):LuaValue.Nil;
        var word=ctx.HasArgument(i+1)?ctx.GetArgument(i+1):LuaValue.Nil;
        var position=ctx.HasArgument(i+2)?ctx.GetArgument(i+2):LuaValue.Nil;
        // With no words after the block, the bare block is its value.
        if(second.Type==LuaValueType.Nil && word.Type==LuaValueType.Nil && position.Type==LuaValueType.Nil) return block;
        if(second.Type!=LuaValueType.Nil && second.Type!=LuaValueType.String) throw new ScriptFail("world.set: the third word is the shape it is cut to, in quotes, like world.set(at, \"plank\", \"slab\"), or nil; not "+Fields.Show(second),0);
        if(word.Type!=LuaValueType.Nil && word.Type!=LuaValueType.String) throw new ScriptFail("world.set: the fourth word is the way it faces or the corner it stands in, in quotes, like world.set(at, \"stone\", \"stair\", \"north\"); not "+Fields.Show(word),0);
        if(position.Type!=LuaValueType.Nil && (position.Type!=LuaValueType.String || position.Read<string>()!="upside_down" && position.Read<string>()!="lying")) throw new ScriptFail("world.set: the fifth word is \"upside_down\" or \"lying\", like world.set(at, \"stone\", \"stair\", \"north\", \"upside_down\"); not "+Fields.Show(position),0);
        string second1=second.Type==LuaValueType.String?second.Read<string>():null, second2=word.Type==LuaValueType.String?word.Read<string>():null, second3=position.Type==LuaValueType.String?position.Read<string>():null;
        // Block 0 is air, which cannot take a shape.
        if(block==0) throw new ScriptFail("world.set: \"air\" has no shape and faces no way: world.set(at, \"air\") clears a cell",0);
        var s=new ShapeWords{Cut=second1, UpsideDown=second3=="upside_down", Lying=second3=="lying"};
        if(second2!=null)
        {
            // A corner's word is one of the corners; any other word is a facing.
            if(Array.IndexOf(Shapes.Corners,second2)>=0) s.Corner=second2; else s.Facing=second2;
        }
        var kind=Declared.Blocks.Find(d => d.Name==BlockName(block));
        // Shape names are looked up only on a site.
        if(s.Cut!=null && site!=null) s.Cut=Named(s.Cut,k => k==ShownName(k),"world.set");
        string problem=ShapeRefusal("world.set",s,kind,out var part);
        if(problem!=null) throw new ScriptFail(problem,0);
        return ValueOf(match.Defs,block,s);
    }

    /// <summary>Whether the source calls world.set with more than two words anywhere, so a shape may be cut.</summary>
    internal static bool SetsCuts(string source)
    {
        // Comments are taken out first and then strings are blanked. This keeps a bracket or comma
        // inside a comment or quoted text from being counted as code.
        var code=WithoutStrings(SourceMap.WithoutComments(source));
        foreach(Match m in Regex.Matches(code,@"\bworld\s*\.\s*set\s*\("))
        {
            int depth=0, commas=0;
            // Only commas at the call's own bracket depth are counted, and the call's closing
            // bracket ends the scan. So world.set(at, "plank", "slab") has two commas and returns
            // true, while world.set({ 1, 2, 3 }, "air") has one, because the commas inside the
            // braces sit at depth 1.
            for(int i=m.Index+m.Length;i<code.Length;i++)
            {
                char c=code[i];
                if(c=='(' || c=='{' || c=='[') { depth++; continue; }
                // depth-- == 0 is true only for the bracket that closes world.set( itself. Any
                // other closing bracket just steps back out one level.
                if(c==')' || c=='}' || c==']') { if(depth--==0) break; continue; }
                // A second top-level comma means a third argument is given, which is the shape
                // word.
                if(c==',' && depth==0 && ++commas>=2) return true;
            }
        }
        return false;
    }

    /// <summary>The source with every string's characters blanked out (its quotes and newlines kept), so its brackets and commas are not read as code.</summary>
    static string WithoutStrings(string source)
    {
        var chars=source.ToCharArray();
        for(int i=0;i<chars.Length;i++)
        {
            char q=chars[i];
            if(q=='"' || q=='\'')
            {
                // A short string stops at its closing quote or at the end of the line. An unclosed
                // quote therefore blanks no further than its own line.
                for(i++;i<chars.Length && chars[i]!=q && chars[i]!='\n';i++)
                {
                    // A backslash blanks the character after it as well, so an escaped quote does
                    // not end the string. A backslash just before a newline leaves the newline in
                    // place.
                    if(chars[i]=='\\' && i+1<chars.Length && chars[i+1]!='\n') chars[i++]=' ';
                    chars[i]=' ';
                }
                continue;
            }
            // A long bracket string opens with "[[" or "[" followed by "=" signs. Its closer must
            // have the same number of "=" signs.
            if(q=='[' && i+1<chars.Length && (chars[i+1]=='[' || chars[i+1]=='='))
            {
                int start=i, level=0;
                for(i++;i<chars.Length && chars[i]=='=';i++) level++;
                if(i<chars.Length && chars[i]=='[')
                {
                    string close="]"+new string('=',level)+"]";
                    int end=source.IndexOf(close,i+1,StringComparison.Ordinal);
                    // An unclosed long string is blanked to the end of the source.
                    if(end<0) end=chars.Length;
                    for(int j=i+1;j<end;j++) if(chars[j]!='\n') chars[j]=' ';
                    // The minus one is there because the outer loop steps i forward again, so
                    // scanning resumes right after the closer.
                    i=Math.Min(chars.Length,end+close.Length)-1;
                }
                else i=start;
            }
        }
        return new string(chars);
    }

    /// <summary>Adds hour() and signal(name) to the script's api: signal(name) reads a signal, signal(name, amount) sets the rules' own part of it.</summary>
    void HourLanguage()
    {
        api["hour"]=Function("hour",ctx => {
            InMatch("hour()");
            return match.Hour;
        });
        api["signal"]=Function("signal",ctx => {
            InMatch("signal(name)");
            if(!ctx.HasArgument(0) || ctx.GetArgument(0).Type!=LuaValueType.String) throw new ScriptFail("signal(name) gives a signal's value (what the blocks that send it add up to, with the rules' own), like signal(\"gate\"); signal(name, amount) sets the rules' own part of it, like signal(\"gate\", 1) (0 takes it away)",0);
            string name=ctx.GetArgument<string>(0);
            if(!Words.IsId(name)) throw new ScriptFail("signal: \""+name+"\" must be a signal's name: small letters, digits and _, like gate",0);
            if(!ctx.HasArgument(1)) return match.Signal(name);
            // The amount is a number, at most 1000 either way.
            var arg=ctx.GetArgument(1);
            // NaN and any amount beyond ±1000 are refused, and the Abs test also refuses infinity.
            if(arg.Type!=LuaValueType.Number || !arg.TryRead<double>(out double setTo) || double.IsNaN(setTo) || Math.Abs(setTo)>1000) throw new ScriptFail("signal(name) gives a signal's value (what the blocks that send it add up to, with the rules' own), like signal(\"gate\"); signal(name, amount) sets the rules' own part of it, like signal(\"gate\", 1) (0 takes it away)",0);
            Engine("signal",() => match.SetSignal(name,setTo));
            // This returns the summed value read back after setting it, not the amount that was
            // passed in.
            return match.Signal(name);
        });
    }

    public override void SignalChanged(IMatch m,string name,double value)
    {
        // match is set before Fire, so the script's handlers see the match that sent the signal.
        match=m;
        Fire("signal",new LuaValue[]{new LuaValue(name),new LuaValue(value)});
    }
}
