/*
 * Checks a script's map pieces, works out which built-in blocks a level needs, and scatters plants
 * on a built world. CheckMap stops at the first problem it finds and throws a ScriptFail that
 * names the piece's field and line. It shares one PieceChecks object across every piece, so a name
 * taken by one piece clashes with the same name used by another piece of the same kind.
 * BuiltInsNeeded also refills builtInsForWorldsOnly as a side effect. Scatter reads the world from
 * map.Asking and writes through map.Set once its walk is done.
 */
namespace Vellevan.Scripting;

using Vellevan.Api;
using Vellevan.Core;
using System.Globalization;

public sealed unsafe partial class LuaGame:Mod,ISiteMaker,ISiteRules
{
	/// <summary>
	/// The order is fixed: stray pieces are caught first, then a missing map, the size limit, each
	/// piece in turn, the label and screen counts, the spawn count, and last the total cell
	/// estimate.
	/// </summary>
	void CheckMap()
	{
		// A piece whose Used flag is unset was written outside map { ... }. It is rejected before
		// the map itself is looked at.
		foreach(Piece p in pieces)
			if(!p.Used)
				throw new ScriptFail($"{p.Kind} {{ ... }} is a piece of the map but is not inside map {{ ... }}",p.Line);
		MapDecl? map=Declared.Map;
		if(map is null)
			throw new ScriptFail("the file has no map { size = { ... }, ... }: a game needs somewhere to play");
		// Without a terrain formula, each side is capped at MaxSide and the height at MaxHeight. A
		// map with terrain skips this check.
		if(Declared.Terrain is null&&(map.SizeX>MaxSide||map.SizeZ>MaxSide||map.SizeY>MaxHeight))
			throw new ScriptFail($"map.size {{ {map.SizeX}, {map.SizeY}, {map.SizeZ} }}: a map is at most {MaxSide} across and along and {MaxHeight} up, unless its ground is a formula "+$"(terrain {{ height = \"...\" }}): then it may be up to {MostSide} across and along and {1024} up",map.Line);
		List<string> teamIds=Declared.Card.Teams.ConvertAll(t=>t.Id);
		var zoneNames=new Dictionary<string,Piece>();
		var spawnNames=new Dictionary<string,Piece>();
		var platformNames=new Dictionary<string,Piece>();
		var markNames=new Dictionary<string,Piece>();
		var generatorNames=new Dictionary<string,Piece>();
		var keeperNames=new Dictionary<string,Piece>();
		var labelNames=new Dictionary<string,Piece>();
		var screenNames=new Dictionary<string,Piece>();
		var passageNames=new HashSet<string>();
		int spawns=0,animals=0;
		long volume=0;
		// Each keep adds two zones (see the goal and keep names below), so it counts twice here.
		int zonesInAll=map.Pieces.FindAll(p=>p.Kind=="zone").Count+2*map.Pieces.FindAll(p=>p.Kind=="keep").Count;
		var checks=new PieceChecks{game=this,zonesInAll=zonesInAll,map=map,teamIds=teamIds,zoneNames=zoneNames,markNames=markNames,keeperNames=keeperNames,labelNames=labelNames,screenNames=screenNames,generatorNames=generatorNames};
		// Structures and sites are checked with the same Inside and Shaped helpers as map pieces.
		// Those helpers use checks, so these calls must stay after checks is built.
		CheckStructures(Inside,Shaped);
		CheckSites(Inside,Shaped);
		foreach(Piece p in map.Pieces)
			switch(p.Kind)
			{
				case "place":
					// A structure wins over a site with the same name; the name is only looked up
					// as a site when no structure matches.
					StructureDecl? structure=Declared.Structures.Find(x=>x.Name==p.Structure);
					SiteDecl? place=structure is null?SiteNamed(p.Structure):null;
					if(place is not null)
					{
						// A piece placed on the ground is bounds-checked at height 0, whatever its
						// Y.
						PointOut(p,"at",p.X,p.OnGround?0:p.Y,p.Z);
						CheckSiteCopy(p,place,(f,v)=>CopyOut(p,"in "+p.Structure+"'s "+f,v));
					}
					else if(structure is null)
					{
						List<string> named=Declared.Structures.ConvertAll(x=>x.Name);
						named.AddRange(Declared.Sites.ConvertAll(x=>x.Name));
						// The suggestion and the list draw on both structure and site names, since
						// place accepts either.
						throw PieceFail(p,"structure",named.Count==0
							?$"place: \"{p.Structure}\" is not a structure, and the level declares none: write it first, like structures {{ {p.Structure} = {{ fill {{ ... }}, ... }} }}"
							:$"place: \"{p.Structure}\" is not a structure{Words.Suggest(p.Structure,named)}; the level's structures are {Words.List(named)}");
					}
					else
					{
						PointOut(p,"at",p.X,p.OnGround?0:p.Y,p.Z);
						// A named structure placement claims its name among the zones.
						if(p.Name is not null)
							Named(zoneNames,p.Name,p,"zone");
					}
					break;
				case "tunnel":
				case "bridge":
					// An end given by name has no coordinates to check, so only ends given as
					// numbers are bounds-checked.
					if(p.FromName is null)
						PointOut(p,"from",p.X,p.Y,p.Z);
					if(p.ToName is null)
						PointOut(p,"to",p.X2,p.Y2,p.Z2);
					if(p.Kind=="bridge")
						Inside(p);
					if(p.Style is not null&&Declared.Structures.Find(x=>x.Name==p.Style)is null)
					{
						List<string> named=Declared.Structures.ConvertAll(x=>x.Name);
						throw PieceFail(p,"style",$"{p.Kind}.style \"{p.Style}\" is a structure laid along it every {p.Every} blocks, and the level has no structure \"{p.Style}\"{Words.Suggest(p.Style,named)}"+(named.Count>0?"; its structures are "+Words.List(named):": declare it in structures { ... }"));
					}
					break;
				case "island":
				case "pillar":
					PointOut(p,"at",p.X,0,p.Z);
					// Heights count from 0, so a map 64 high allows a top of at most 63.
					if(p.Top>=map.SizeY)
						throw PieceFail(p,"top",$"{p.Kind}.top {p.Top} is above the map, which is {map.SizeY} high (counting from 0)");
					if(p.Kind=="pillar")
						Inside(p);
					break;
				case "keep":
					PointOut(p,"at",p.X,0,p.Z);
					Occupy(p);
					// A keep for team "red" claims the zone names "red_goal" and "red_keep", so a
					// separate zone with either name is a duplicate.
					foreach(string goal in new[]{p.Team+"_goal",p.Team+"_keep"})
						Named(zoneNames,goal,p,"zone");
					break;
				case "fill":
					PointOut(p,"from",p.X,p.Y,p.Z);
					PointOut(p,"to",p.X2,p.Y2,p.Z2);
					Inside(p);
					if(p.Shape.Any)
						Shaped(p,p.Shape);
					break;
				case "stairs":
					PointOut(p,"from",p.X,p.Y,p.Z);
					PointOut(p,"to",p.X2,p.Y2,p.Z2);
					Inside(p);
					Shaped(p,new(){Cut="stair",Facing=Compass[(int)p.Facing]});
					break;
				case "zone":
					PointOut(p,"from",p.X,p.Y,p.Z);
					PointOut(p,"to",p.X2,p.Y2,p.Z2);
					Occupy(p);
					Named(zoneNames,p.Name,p,"zone");
					if(p.Hurt>0||p.Heal>0)
					{
						// Hurting or healing only makes sense when rules declare a non-zero
						// health.
						if(Declared.Rules.Health==0)
							throw PieceFail(p,p.Hurt>0?"hurt":"heal","zone \""+p.Name+"\" hurts or heals, but the game has no health: declare it in rules { health = 20 }");
					}
					// Only a pool zone shows a block, so only a pool zone has its block checked.
					if(p.Show==ZoneShow.Pool)
						Inside(p);
					break;
				case "spawn":
					PointOut(p,"at",p.X,0,p.Z);
					Occupy(p);
					Named(spawnNames,p.Name,p,"spawn");
					spawns++;
					break;
				case "passage":
					CheckPassage(p,passageNames,map.SizeX,map.SizeY,map.SizeZ);
					if(passageNames.Count>GameMap.MostPassages)
						throw PieceFail(p,"name",$"a map has at most {GameMap.MostPassages} passages");
					Inside(p);
					break;
				case "mark":
					// A mark on the ground is checked at x and z only. A raised mark must have all
					// three coordinates in 0..size-1.
					if(p.OnGround)
						PointOut(p,"at",p.X,0,p.Z);
					else if(p.X<0||p.X>=map.SizeX||p.Z<0||p.Z>=map.SizeZ||p.Y<0||p.Y>=map.SizeY)
						throw PieceFail(p,"at",$"mark.at {{ {p.X}, {p.Y}, {p.Z} }} is outside the map, which is {map.SizeX} across, {map.SizeY} up and {map.SizeZ} along (counting from 0)");
					Occupy(p);
					if(p.Block=="air")
						throw PieceFail(p,"block","mark.block names the mark's kind of block: it cannot be \"air\"");
					Inside(p);
					Named(markNames,p.Name,p,"mark");
					// The count is taken after the name is added, so the first mark past
					// World.MostMarks is the one that fails.
					if(markNames.Count>World.MostMarks)
						throw PieceFail(p,null,$"a map has at most {World.MostMarks} marks");
					CheckMarkBreakable(p);
					break;
				case "generator":
				case "keeper":
				{
					if(p.OnGround)
						PointOut(p,"at",p.X,0,p.Z);
					else if(p.X<0||p.X>=map.SizeX||p.Z<0||p.Z>=map.SizeZ||p.Y<0||p.Y>=map.SizeY)
						throw PieceFail(p,"at",$"{p.Kind}.at {{ {p.X}, {p.Y}, {p.Z} }} is outside the map, which is {map.SizeX} across, {map.SizeY} up and {map.SizeZ} along (counting from 0)");
					if(p.Kind=="generator")
					{
						Named(generatorNames,p.Name,p,"generator");
						if(generatorNames.Count>GameMap.MostGenerators)
							throw PieceFail(p,null,$"a map has at most {GameMap.MostGenerators} generators");
						List<string> kinds=Declared.Pickups.ConvertAll(x=>x.Name);
						if(!kinds.Contains(p.Gives))
							throw PieceFail(p,"gives",kinds.Count==0
								?$"generator \"{p.Name}\" gives \"{p.Gives}\", but the game declares no pickups: declare it like pickups {{ {p.Gives} = {{ look = \"coin\", counts = \"coin\" }} }}"
								:$"generator \"{p.Name}\" gives \"{p.Gives}\", which is not a kind of pickup{Words.Suggest(p.Gives,kinds)}. Pickups: {Words.List(kinds)}");
					}
					else
					{
						Named(keeperNames,p.Name,p,"keeper");
						if(keeperNames.Count>World.MostKeepers)
							throw PieceFail(p,null,$"a map has at most {World.MostKeepers} keepers");
						List<string> menus=Declared.Menus.ConvertAll(m=>m.Name);
						if(!menus.Contains(p.Menu))
							throw PieceFail(p,"menu",menus.Count==0
								?$"keeper \"{p.Name}\" opens menu \"{p.Menu}\", but the game declares no menus: declare it like menu \"{p.Menu}\" {{ {{ id = \"wool\", item = \"wool\", price = {{ coin = 4 }} }} }}"
								:$"keeper \"{p.Name}\" opens menu \"{p.Menu}\", which is not declared{Words.Suggest(p.Menu,menus)}. Menus: {Words.List(menus)}");
						CheckKeeperHolds(p);
					}
					break;
				}
				case "scatter":
					// A scatter placed everywhere has no corners to check.
					if(!p.Everywhere)
					{
						PointOut(p,"from",p.X,p.Y,p.Z);
						PointOut(p,"to",p.X2,p.Y2,p.Z2);
					}
					CheckScatter(p,teamIds);
					break;
				case "animal":
					if(p.OnGround)
						PointOut(p,"at",p.X,0,p.Z);
					else if(p.X<0||p.X>=map.SizeX||p.Z<0||p.Z>=map.SizeZ||p.Y<0||p.Y>=map.SizeY)
						throw PieceFail(p,"at",$"animal.at {{ {p.X}, {p.Y}, {p.Z} }} is outside the map, which is {map.SizeX} across, {map.SizeY} up and {map.SizeZ} along (counting from 0)");
					CheckHerd(p);
					// Animals are summed across all herds, so the herd that pushes the total past
					// Fauna.Most is the one reported.
					animals+=p.Count;
					if(animals>Fauna.Most)
						throw PieceFail(p,"count",$"the map's animals come to {animals} with this herd; a match has at most {Fauna.Most} animals at once (fewer on the map leaves room for the rules to put some)");
					{
						AnimalDecl kind=Declared.Animals.Find(k=>k.Name==p.Animal)!;
						// Volume adds up count times each animal's volume over all herds. For
						// example, 10 animals of volume 500 add 5,000 toward the 1,000,000 limit.
						long each=new AnimalDef{HalfWidth=kind.HalfWidth,Height=kind.Height}.Volume;
						volume+=p.Count*each;
						if(volume>1000000)
							throw PieceFail(p,"count","animal: "+Fauna.TooMuchVolume(volume,"this herd"));
					}
					break;
				case "label":
					CheckLabel(p,map);
					Named(labelNames,p.Name,p,"label");
					break;
				case "screen":
					PointOut(p,"from",p.X,p.Y,p.Z);
					PointOut(p,"to",p.X2,p.Y2,p.Z2);
					Named(screenNames,p.Name,p,"screen");
					break;
				case "platform":
					PointOut(p,"from",p.X,p.Y,p.Z);
					PointOut(p,"to",p.X2,p.Y2,p.Z2);
					CheckPlatformPiece(p,map,platformNames);
					break;
			}
		CheckLabelCount(labelNames.Count);
		CheckScreenCount(screenNames.Count);
		// At least one spawn is required. The error points at the map declaration because there is
		// no spawn line to name.
		if(spawns==0)
			throw new ScriptFail("map has no spawn { name = \"...\", at = { x, z } }: players need somewhere to start",declaredAt["map"]);
		// This second pass gives a rough cell count per piece. A fill from {0,0,0} to {9,4,9}
		// counts 10×5×10 = 500. An island with RX 2, RZ 3 and top 10 counts 5×7×12 = 420. A
		// structure placement counts its structure's cells (at least 1), doubled when it carves,
		// digs or goes into. A tunnel or bridge with a named end is taken as long as the map's
		// longest side. A keep counts 294.
		long cells=0;
		foreach(Piece p in map.Pieces)
		{
			long piece=p.Kind switch
			{
				"island" => (2L*p.RX+1)*(2L*p.RZ+1)*(p.Top+2),
				"pillar" => p.Top-p.Bottom+1,
				"fill" or "stairs" or "platform" => (long)(p.X2-p.X+1)*(long)(p.Y2-p.Y+1)*(p.Z2-p.Z+1),
				"place" => Math.Max(1L,Declared.Structures.Find(s=>s.Name==p.Structure)?.Cells??1)*(p.Carve||p.Depth>0||p.Into?2:1),
				"tunnel" or "bridge" => (long)(p.FromName!=null||p.ToName!=null?Math.Max(map.SizeX,map.SizeZ):Math.Max(Math.Abs(p.X2-p.X),Math.Max(Math.Abs(p.Y2-p.Y),Math.Abs(p.Z2-p.Z)))+1)*(long)p.Width*(p.Kind=="tunnel"?p.Height:1),
				"keep" => 294L,
				// A scatter's own area, or the whole map's when it is placed everywhere on it.
				"scatter" => p.Everywhere?map.SizeX*(long)map.SizeY*map.SizeZ:(long)(p.X2-p.X+1)*(long)(p.Y2-p.Y+1)*(p.Z2-p.Z+1),
				_ => 1,
			};
			cells+=piece;
			// The running total is checked after each piece, so the error names the piece that
			// pushed it over MostMapCells.
			if(cells>MostMapCells)
				throw new ScriptFail("map: its pieces cover more than "+MostMapCells.ToString("N0",CultureInfo.InvariantCulture)+" cells in all, which is four times the largest map; this "+p.Kind+" goes past it (is a big fill or island repeated in a loop?)",p.Line);
		}

		void Named(Dictionary<string,Piece> seen,string name,Piece p,string what)=>checks.UniqueName(seen,name,p,what);
		// A copy's names, "in site's name", take their places among the map's own.
		void CopyOut(Piece p,string shown,string what)=>new PieceCopy{p=p,checks=checks}.CopyName(shown.Substring(p.Structure!.Length+6),what);
		void PointOut(Piece p,string field,int x,int y,int z)=>checks.InsideMap(p,field,x,y,z);
		void Occupy(Piece p)=>checks.KnownTeam(p);
		void Inside(Piece p)=>checks.KnownBlock(p);
		void Shaped(Piece p,ShapeWords words)=>checks.ShapeAllowed(p,words);
	}
	/// <summary>
	/// Every kind must be a declared block that is not solid. The hint lists only the declared
	/// non-solid blocks. The optional on block may be any declared block, any built-in, or a team's
	/// "&lt;id&gt; cloth".
	/// </summary>
	void CheckScatter(Piece p,List<string> teamIds)
	{
		List<string> plants=Declared.Blocks.FindAll(b=>!b.Solid).ConvertAll(b=>b.Name);
		foreach(string kind in p.Kinds)
		{
			BlockDecl? block=Declared.Blocks.Find(b=>b.Name==kind);
			if(block is null)
				throw PieceFail(p,"block",plants.Count==0
					? "scatter.block \""+kind+"\" is not a kind of block, and the game declares no plant to scatter: declare one first, like blocks { tall_grass = { look = \"tall_grass\", shape = \"plant\" } }"
					:$"scatter.block \"{kind}\" is not a kind of block{Words.Suggest(kind,plants)}; the game's plants are {Words.List(plants)}");
			if(block.Solid)
				throw PieceFail(p,"block","scatter.block \""+kind+"\" is solid: scatter puts plants, blocks that are not solid (shape = \"plant\"), one here and there on the ground"+(plants.Count>0?"; the game's plants are "+Words.List(plants):"")+". A solid block goes in with fill");
		}
		if(p.On is null)
			return;
		List<string> grounds=Declared.Blocks.ConvertAll(b=>b.Name);
		grounds.AddRange(BuiltInNames);
		foreach(string id in teamIds)
			grounds.Add(id+" cloth");
		if(!grounds.Contains(p.On))
			throw PieceFail(p,"on",$"scatter.on \"{p.On}\" is not a kind of block{Words.Suggest(p.On,grounds)}; it names the block plants stand on, like on = \"grass\". There are {Words.List(grounds)}");
	}
	/// <summary>
	/// Only team marks are checked, since other teams must be able to break them. A built-in block
	/// name is not found among the declared blocks, so it skips the breakable test. With tools
	/// declared, some tool must either have an empty breaks list (which counts as breaking
	/// anything) or list this block.
	/// </summary>
	void CheckMarkBreakable(Piece p)
	{
		if(p.Team is null)
			return;
		BlockDecl? block=Declared.Blocks.Find(b=>b.Name==p.Block);
		if(block is not null&&!block.Breakable)
			throw PieceFail(p,"block",$"mark \"{p.Name}\" is a block of \"{p.Block}\", which cannot be broken (breakable = false): the other teams could never break it");
		List<ItemDecl> tools=Declared.Items.FindAll(i=>i.Kind=="tool");
		if(tools.Count>0 && !tools.Exists(t=>t.Breaks.Length==0||Array.IndexOf(t.Breaks,p.Block)>=0))
			throw PieceFail(p,"block",$"mark \"{p.Name}\" is a block of \"{p.Block}\", but no tool breaks it, and in a game with tools only a tool breaks blocks: "+$"add \"{p.Block}\" to a tool's breaks, like pick = {{ kind = \"tool\", breaks = {{ \"plank\", \"{p.Block}\" }} }}");
	}
	// The built-in blocks the map itself names, found by walking it piece by piece.
	List<BlockDef> BuiltInsNeeded()
	{
		// Names may repeat in this list; only membership is used below.
		var used=new List<string>();
		foreach(Piece p in Declared.Map.Pieces)
		{
			if(p.Kind=="island")
				used.AddRange(["grass","earth","stone"]);
			if(p.Kind=="keep")
				used.AddRange(["castle stone",p.Team+" cloth"]);
			if((p.Kind=="pillar"||p.Kind=="fill"||p.Kind=="mark"||p.Kind=="stairs")&&p.Block!="air")
				used.Add(p.Block);
			if(p.Kind=="zone"&&p.Show==ZoneShow.Pool)
				used.Add(p.Block);
			if(p.Kind=="passage")
				used.Add(p.Block);
		}
		// The worlds-only list is rebuilt on every call. When the source has worlds, every
		// built-in and every team cloth counts as used, and those the map never named are also
		// recorded in builtInsForWorldsOnly.
		builtInsForWorldsOnly.Clear();
		if(Source.Worlds.Count>0)
		{
			var used2=new HashSet<string>(used);
			var fromBuiltIns=new List<string>(BuiltInNames);
			foreach(TeamDecl team in Declared.Card.Teams)
				fromBuiltIns.Add(team.Id+" cloth");
			foreach(string m in fromBuiltIns)
			{
				if(!used2.Contains(m))
					builtInsForWorldsOnly.Add(m);
				used.Add(m);
			}
		}
		// Blocks named by the terrain formula's rules, its under and deep layers, and the blocks
		// its plants grow in also count as used.
		var ground=Declared.Terrain;
		if(ground is not null)
		{
			foreach((string s,GroundRule.When,long,string) r in ground.Rules)
			{
				string word=r.s;
				used.Add(word);
			}
			if(ground.Under is not null)
				used.Add(ground.Under);
			if(ground.Deep is not null)
				used.Add(ground.Deep);
			foreach((string name, int pairs, string inThe, int onEvery, string fruit) r in ground.Grows)
				if(r.inThe is not null)
					used.Add(r.inThe);
		}
		// A block the level declares itself is never added again as a built-in. Team cloth takes
		// the team's colour; other built-ins get 0.
		var builtIns=new List<BlockDef>();
		foreach(string name in BuiltInNames)
			if(used.Contains(name)&& !Declared.Blocks.Exists(b=>b.Name==name))
				builtIns.Add(BuiltIn(name,0));
		foreach(TeamDecl team in Declared.Card.Teams)
			if(used.Contains(team.Id+" cloth")&& !Declared.Blocks.Exists(b=>b.Name==team.Id+" cloth"))
				builtIns.Add(BuiltIn(team.Id+" cloth",team.Colour));
		return builtIns;
	}
	// Plants on the ground: each one lands on an empty cell whose floor is on, picked by a hash of its place and the scatter's seed,
	// taken for the whole map or for just one of its parts.
	void Scatter(GameMap map,Definitions defs,Piece p)
	{
		World world=map.Asking;
		ushort[] shows=Array.ConvertAll(p.Kinds,k=>defs.Block(k).Id);
		// An on of -1 means any floor will do. If on names a block the definitions lack, nothing
		// is scattered.
		int on=-1;
		if(p.On is not null)
		{
			BlockDef? floor=defs.Blocks.Find(b=>b.Name==p.On);
			if(floor is null)
				return;
			on=floor.Id;
		}
		// The box is clamped to the world. Everywhere covers the whole world.
		int bx0=p.Everywhere?0:Math.Max(0,p.X),by=p.Everywhere?0:Math.Max(0,p.Y),bz=p.Everywhere?0:Math.Max(0,p.Z);
		int bx1=p.Everywhere?world.SizeX-1:Math.Min(world.SizeX-1,p.X2),byHi=p.Everywhere?world.SizeY-1:Math.Min(world.SizeY-1,p.Y2),bzHi=p.Everywhere?world.SizeZ-1:Math.Min(world.SizeZ-1,p.Z2);
		List<(int Y,int Z,int X,ushort Id)> hits=new();
		// The columns are walked in 16×16 groups. y starts at 1 at the lowest, because the floor
		// is the cell at y-1.
		for(int sz=bz>>4;sz<=bzHi>>4;sz++)
			for(int sx=bx0>>4;sx<=bx1>>4;sx++)
				for(int z=Math.Max(bz,sz<<4);z<=Math.Min(bzHi,(sz<<4)+15);z++)
					for(int x=Math.Max(bx0,sx<<4);x<=Math.Min(bx1,(sx<<4)+15);x++)
					{
						// Plants are not written to the world until after the walk, so last stops
						// a second plant from landing directly on top of the one just chosen.
						int last=int.MinValue;
						for(int y=Math.Max(1,by);y<=byHi;y++)
						{
							// A cell qualifies only if it is empty and the cell below is
							// top-filled (and, when on is set, is the on block).
							if(last==y-1||world.Get(x,y,z)!=0||!world.TopFilled(x,y-1,z))
								continue;
							if(on>=0&&world.Get(x,y-1,z)!=on)
								continue;
							// The hash depends only on position and seed, so the same script
							// always picks the same cells. A cell is kept when the hash is
							// divisible by OneIn; with OneIn 8, about one eligible cell in eight.
							uint r=Mix(Mix((uint) (x*unchecked((int)0x9e3779b1)))^Mix((uint) (y+0x7f4a7c15))^Mix((uint) (z*unchecked((int)0x85ebca77)))^Mix((uint) (p.Seed*unchecked((int)0xc2b2ae3d)+0x27d4eb2f)));
							if(r%(uint) p.OneIn!=0)
								continue;
							// With several kinds, a second hash of r chooses which kind each
							// chosen cell gets.
							hits.Add((y,z,x,shows.Length==1?shows[0]:shows[(int)(Mix(r^0x5bd1e995)%(uint)shows.Length)]));
							last=y;
						}
					}
		// Sorting by y, then z, then x makes the writes go in a fixed order, whatever the order of
		// the walk.
		hits.Sort((a,b)=>a.Y!=b.Y?a.Y.CompareTo(b.Y):a.Z!=b.Z?a.Z.CompareTo(b.Z):a.X.CompareTo(b.X));
		foreach((int Y,int Z,int X,ushort Id)h in hits)
			map.Set(h.X,h.Y,h.Z,h.Id);
	}
}
