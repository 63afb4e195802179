using System;
using System.Collections.Generic;

namespace Vellevan.Core {

	/// <summary>The block looks the open game draws by name.</summary>
	public static class Looks {
		public static bool Has(string look) {
			return Array.IndexOf(All, look) >= 0;
		}
		public static readonly string[] All = {
			"brick", "cloth", "dirt", "grass", "leaves", "log", "planks", "sand",
			"snow", "stone", "glass", "bomb"
		};
		public static readonly string[] Newer = {"glass", "bomb"};
	}

	/// <summary>Everything a match defines: its blocks, items, rules, and the
	/// art and sound they name (spec/data.md).</summary>
	public sealed class Definitions {

		/// <summary>
		/// The index is the block id: Add sets Id to the list position, and entry zero is always
		/// air.
		/// </summary>
		public readonly List<BlockDef> Blocks;

		public PlayerTuning Tuning;
		public WorldRules World;

		/// <summary>The player characters the match makes available, in the
		/// order a player's pick byte names (spec/match.md).</summary>
		public readonly List<CharacterDef> CharacterDefs;
		/// <summary>
		/// Starting base movement values; the constructor sets walk at about 4.317 and run at about
		/// 5.612.
		/// </summary>
		public CharacterRule CharacterRule;

		public bool PickAgain;
		public double BaseWalk;
		public double BaseRun;
		public double BaseSneak;
		public double BaseJump;
		public AttributeRules Attributes;
		public readonly List<ItemDef> Items;

		/// <summary>The per-match breaking tables (spec/ITEMS.md).</summary>
		public readonly Dictionary<int, DigTable> DigTables;

		/// <summary>Sound material names, appended never removed and never
		/// reordered: an index is a hashed byte (spec/movement.md).</summary>
		public readonly List<String> Materials;

		/// <summary>The match's kits, by name (spec/data.md).</summary>
		public readonly Dictionary<string, byte[]> Kits;

		/// <summary>The corner bar's lines, by key (spec/COMMAND.md).</summary>
		public readonly List<TextDef> Texts;

		/// <summary>The sky picture a match names.</summary>
		public string Background;

		/// <summary>The loop a match plays: a song name, or empty for silence.</summary>
		public string Music;
		public readonly List<SoundPlace> SoundPlaces;
		public string FilesAt;
		public string FilesName;

		public readonly List<String> OwnSounds;
		/// <summary>
		/// Caps on the own sound, made sound and skin lists. MostMadeSeconds bounds a made sound's
		/// length in seconds.
		/// </summary>
		public const int MostOwnSounds = 32;
		public readonly List<String> OwnVideos;
		public readonly List<MadeSoundDef> Sounds;
		public const int MostMadeSounds = 32;
		public const float MostMadeSeconds = 240f;
		public readonly List<String> Skins;
		public const int MostSkins = 16;
		public Mood Mood;
		public readonly List<EffectDef> Effects;
		public const int MostEffects = 32;
		public string ClientScript;
		public bool TellsControls;
		public readonly List<ControlDef> Controls;
		public readonly List<CounterDef> Counters;
		public readonly List<ThingDef> Things;
		public readonly List<MenuDef> Menus;
		public const int MostCounters = 8;
		public const int MostThings = 32;
		public const int MostMenus = 8;
		public const int MostEntries = 24;
		public const int MostPrices = 4;
		public const int MostCount = 1000000;
		public readonly List<AnimalDef> Animals;
		public readonly List<Figure> Figures;
		public readonly List<MoveDef> Moves;
		public readonly List<ShapeDef> Shapes;
		/// <summary>
		/// Block ids are ushort, so 65535 kinds fit in ids 0 to 65534.
		/// </summary>
		public const int MostKinds = 65535;
		public readonly List<RecipeDef> Recipes;
		public readonly List<SlotDef> Slots;
		public bool ArmourBoxKnown;
		public int ArmourBoxAt;
		public readonly Dictionary<byte, int> Fuel;
		public AtlasDef Atlas;
		/// <summary>
		/// Item ids are a byte starting at one, so this cap stays within byte range.
		/// </summary>
		public const int MostItems = 250;
		public const int MostRecipes = 250;
		/// <summary>
		/// Content levels at which crafting, the compass, reach and tags first appear in the shared
		/// data.
		/// </summary>
		public const int CraftingContentLevel = 22;
		public const int CompassContentLevel = 25;
		public const int ReachContentLevel = 39;
		public readonly List<String> GivenLooks;
		public const int MostLooks = 32;
		public const int TagContentLevel = 32;
		public ItemDef Fist;
		/// <summary>
		/// Built on demand by Weapons.PlainFist and kept for later reads.
		/// </summary>
		private ItemDef plainFist;
		public readonly List<PlayerStateDef> PlayerStates;
		public readonly List<String> PlayerConditions;

		/// <summary>A material's index in Materials; zero for none or unknown.</summary>
		public byte MaterialIndex(string name) {
			// Index zero is the empty entry, so a null, empty or unknown name all give zero.
			int index = Materials.IndexOf(name ?? "");
			return index <= 0 ? (byte)0 : (byte)index;
		}
		public int ControlIndex(string name) {
			return Controls.FindIndex(c => c.Name == name);
		}

		public bool HasVideo(string name) {
			return !string.IsNullOrEmpty(name) && OwnVideos.Contains(name);
		}
		public MadeSoundDef MadeSound(string name) {
			return Sounds.Find(s => s.Name == name);
		}
		public bool HasSound(string name) {
			return !string.IsNullOrEmpty(name) && (OwnSounds.Contains(name) || MadeSound(name) != null);
		}
		public bool SoundFits(string value, SoundKind kind) {
			// An own sound fits any kind; a made sound fits only when it loops.
			return SoundLibrary.Fits(value, kind) || OwnSounds.Contains(value)
				|| (MadeSound(value)?.Loop ?? false);
		}
		public int EffectIndex(string name) {
			return Effects.FindIndex(e => e.Name == name);
		}
		public int AnimalIndex(string name) {
			return Animals.FindIndex(a => a.Name == name);
		}
		public int FigureIndex(string name) {
			return Figures.FindIndex(f => f.Name == name);
		}
		public int CounterIndex(string name) {
			return Counters.FindIndex(c => c.Name == name);
		}
		public int ThingIndex(string name) {
			return Things.FindIndex(t => t.Name == name);
		}
		public int MenuIndex(string name) {
			return Menus.FindIndex(m => m.Name == name);
		}

		/// <summary>The block an id names; air for an id off the list.</summary>
		public BlockDef Block(int id) {
			// An out-of-range id gives air rather than throwing, so bad ids from a peer degrade to
			// empty space.
			return id < 0 || id >= Blocks.Count ? Blocks[0] : Blocks[id];
		}
		public BlockDef Block(string name) {
			foreach (BlockDef def in Blocks) {
				if (def.Name == name) {
					return def;
				}
			}
			// Unlike the id lookup, an unknown name throws, so callers must hold a name the match
			// defines.
			throw new ArgumentException("no block named '" + name + "'");
		}
		public BlockDef Add(BlockDef def) {
			if (Blocks.Count >= MostKinds) {
				throw new InvalidOperationException(
					$"a match has at most {MostKinds} kinds of block");
			}
			// Ids are given in the order blocks are added, so every peer must add blocks in the
			// same order to agree on ids.
			def.Id = (ushort)Blocks.Count;
			Blocks.Add(def);
			return def;
		}

		/// <summary>The shape list a match starts with: id zero is no shape,
		/// then the ready shapes.</summary>
		private static List<ShapeDef> NewShapes() {
			// The null in slot zero keeps shape ids equal to list positions, with zero meaning no
			// shape.
			List<ShapeDef> shapes = new List<ShapeDef> { null };
			shapes.AddRange(Vellevan.Core.Shapes.Ready);
			return shapes;
		}

		/// <summary>The shape an id names (spec/maps.md): id zero, or an id past
		/// the list's end, is no shape.</summary>
		public ShapeDef Shape(int id) {
			return id > 0 && id < Shapes.Count ? Shapes[id] : null;
		}

		/// <summary>The shape a definition names, by its name, or none (spec/maps.md).</summary>
		public ShapeDef Shape(string name) {
			return string.IsNullOrEmpty(name) ? null : Shapes.Find(s => s != null && s.Name == name);
		}

		/// <summary>Where the own shapes begin: one past the ready ones.</summary>
		public int OwnShapesFrom {
			get {
				// Plus one for the empty slot zero.
				return Vellevan.Core.Shapes.Ready.Count + 1;
			}
		}

		/// <summary>Adds one own shape under a name, after every shape already
		/// listed (spec/maps.md).</summary>
		public ShapeDef AddShape(string name, Box[] boxes) {
			if (Shapes.Count >= MostKinds) {
				throw new InvalidOperationException(
					"a match has too many shapes");
			}
			// The id is the list position, so own shapes stay after the ready ones and must be
			// added in the same order everywhere.
			ShapeDef def = new ShapeDef {
				Id = Shapes.Count, Name = name, Boxes = boxes, Tall = Vellevan.Core.Shapes.Tall(boxes),
			};
			Shapes.Add(def);
			return def;
		}
		public ItemDef Item(byte id) {
			// Id zero is no item, and ids above the count are unknown; both give null.
			if (id < 1 || id > Items.Count) {
				return null;
			}
			return Items[id - 1];
		}
		public ItemDef Item(string name) {
			return Items.Find(i => i.Name == name);
		}
		public ItemDef Add(ItemDef def) {
			if (Items.Count >= MostItems) {
				throw new InvalidOperationException(
					$"a match has at most {MostItems} kinds of item");
			}
			// Ids start at one, so the 250th item gets id 250 and still fits a byte.
			def.Id = (byte)(Items.Count + 1);
			Items.Add(def);
			return def;
		}
		public bool ToolsNeeded {
			get {
				// Tools are required only when bare hands cannot break blocks and the match
				// defines at least one tool.
				return !World.HandsBreak && Items.Exists(i => i.Kind == ItemKind.Tool);
			}
		}

		/// <summary>Which line a key names; -1 is none (spec/COMMAND.md).</summary>
		public int TextIndex(string key) {
			return Texts.FindIndex(t => t.Key == key);
		}

		public int RecipeIndex(string name) {
			return Recipes.FindIndex(r => r.Name == name);
		}
		/// <summary>Whether a block of that name is defined.</summary>
		public bool Has(string name) => Blocks.Exists(b => b.Name == name);
		/// <summary>A move's index by its name; -1 for none or unknown.</summary>
		public int MoveOwn(string name) => name == null ? -1 : Moves.FindIndex(m => m.Name == name);
		public bool IsStation(ushort block) {
			// Block zero is never a station, since a recipe with At zero is made by hand.
			return block != 0 && Recipes.Exists(r => r.At == block);
		}

		/// <summary>Whether any recipe the match has is made by hand, so a by-hand
		/// bar is worth showing.</summary>
		public bool MadeByHand {
			get {
				return World.Crafting && Recipes.Exists(r => r.At == 0);
			}
		}

		/// <summary>A listed look's name by its number: skins first, then given
		/// looks; null at zero or off the list (spec/glb.md).</summary>
		public string LookNamed(int look) {
			if (look <= 0) {
				return null;
			}
			// Numbers 1 to Skins.Count name skins, and the numbers after that name given looks.
			// With 3 skins, 4 names GivenLooks[0].
			if (look <= Skins.Count) {
				return Skins[look - 1];
			}
			look -= Skins.Count;
			return look <= GivenLooks.Count ? GivenLooks[look - 1] : null;
		}

		/// <summary>Where a look sits in the list a match carries: the number
		/// LookNamed reads, or zero for none (spec/glb.md).</summary>
		public int LookNumber(string look) {
			if (string.IsNullOrEmpty(look)) {
				return 0;
			}
			int skin = Skins.IndexOf(look);
			if (skin >= 0) {
				return skin + 1;
			}
			skin = GivenLooks.IndexOf(look);
			return skin < 0 ? 0 : Skins.Count + skin + 1;
		}

		/// <summary>The match's own fist, or the plain one its world rules make.</summary>
		public ItemDef FistNow {
			get {
				return Fist ?? Weapons.PlainFist(World, ref plainFist);
			}
		}

		public PlayerStateDef PlayerState(string name) {
			return PlayerStates.Find(x => x.Name == name);
		}
		public Definitions() {
			// Block zero is always air.
			Blocks = new List<BlockDef> {
					new BlockDef { Id = 0, Name = "air", Solid = false, Aimed = false,
						BreakMs = 0, Span = 0 },
				};
			Tuning = new PlayerTuning();
			World = new WorldRules();
			CharacterDefs = new List<CharacterDef>();
			BaseWalk = 4.317;
			BaseRun = 5.612;
			BaseSneak = 1.295;
			BaseJump = 1.252;
			Attributes = new AttributeRules();
			Items = new List<ItemDef>();
			DigTables = new Dictionary<int, DigTable>();
			// The empty first entry takes index zero, so MaterialIndex can use zero for none.
			Materials = new List<String> {""};
			Kits = new Dictionary<string, byte[]>();
			Texts = new List<TextDef>();
			Background = "";
			Music = "";
			SoundPlaces = new List<SoundPlace>();
			FilesAt = "";
			FilesName = "";
			OwnSounds = new List<String>();
			OwnVideos = new List<String>();
			Sounds = new List<MadeSoundDef>();
			Skins = new List<String>();
			Mood = new Mood();
			Effects = new List<EffectDef>();
			Controls = new List<ControlDef>();
			Counters = new List<CounterDef>();
			Things = new List<ThingDef>();
			Menus = new List<MenuDef>();
			Animals = new List<AnimalDef>();
			Figures = new List<Figure>();
			Moves = new List<MoveDef>();
			Shapes = NewShapes();
			Recipes = new List<RecipeDef>();
			Slots = new List<SlotDef>();
			Fuel = new Dictionary<byte, int>();
			GivenLooks = new List<String>();
			PlayerStates = new List<PlayerStateDef>();
			PlayerConditions = new List<String>();
		}
	}
}
