using System;
using System.Collections.Generic;

namespace Vellevan.Core {

	/// <summary>A block's picture by its name (spec/COMMAND.md). `Block.Top`/`Side`/
	/// `Bottom`, `Recipe.Look`, `Animal.Look`, `Item.Look` and `Screen.Look` are
	/// such names.</summary>
	public static class Pictures {

		/// <summary>The directory a name's picture lives in. A site's own
		/// pictures live at sites/&lt;site&gt;/textures (spec/sandbox.md).</summary>
		public const string Folder = "textures";
		public const string Ending = ".png";

		/// <summary>A picture's RELIEF companion, same name with this
		/// ending (spec/ATLAS.md).</summary>
		public const string ReliefEnding = "_relief";

		/// <summary>Whether a name is one a picture's file may carry: a letter
		/// first, then letters, digits and underscores, at most 32 (spec/sandbox.md).
		/// No slash, no dot: a name never leaves its own folder.</summary>
		public static bool IsName(string name) {
			// The first character must be a lowercase letter, so an empty name or one starting
			// with a digit or underscore fails.
			if (string.IsNullOrEmpty(name) || name.Length > 32 || name[0] < 'a' || name[0] > 'z') {
				return false;
			}
			// Only lowercase letters, digits and underscores pass. A dot or slash fails, which
			// keeps a name inside its own folder.
			foreach (char c in name) {
				if (c < 'a' || c > 'z') {
					if (c < '0' || c > '9') {
						if (c != '_') {
							return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>Whether a name is a SITE name: one SITE DOT one OWN NAME, both
		/// names (spec/sandbox.md).</summary>
		public static bool IsSiteName(string name) {
			return SiteOf(name, out _, out _);
		}

		/// <summary>Whether a name is either this map's own picture or a site's.</summary>
		public static bool IsAnyName(string name) {
			return IsName(name) || IsSiteName(name);
		}

		/// <summary>The two names a SITE name carries, split at its first dot, or
		/// false. Validated by shape only, not that the site exists.</summary>
		public static bool SiteOf(string name, out string site, out string own) {
			// Both outputs are null whenever the result is false.
			site = own = null;
			int dot = name == null ? -1 : name.IndexOf('.');
			// The name is split at the first dot only. A second dot makes the second part fail
			// IsName, so "a.b.c" is refused, and a leading dot (dot 0) is refused too.
			if (dot <= 0 || !IsName(name.Substring(0, dot)) || !IsName(name.Substring(dot + 1))) {
				return false;
			}
			site = name.Substring(0, dot);
			own = name.Substring(dot + 1);
			return true;
		}

		/// <summary>Where a picture's file lives, by its name.</summary>
		public static string PathOf(string name, bool relief = false) {
			string site, own;
			bool inSite = SiteOf(name, out site, out own);
			// A site name keeps only its own part in the file name, and the site goes into the
			// folder. For example, "castle.wall" becomes sites/castle/textures/wall.png, and with
			// relief it becomes wall_relief.png.
			string file = (relief ? Relief(inSite ? own : name) : inSite ? own : name)
				+ Ending;
			return inSite ? "sites/" + site + "/" + Folder + "/" + file
				: Folder + "/" + file;
		}

		/// <summary>Where a sound's file lives, by its name: the game's own
		/// sounds/, or a site's own sounds/ (spec/sandbox.md).</summary>
		public static string SoundPathOf(string name, string ending) {
			string site, own;
			if (!SiteOf(name, out site, out own)) {
				// Unlike PathOf, the name here is not checked; anything that is not a site name
				// goes under sounds/ as it stands.
				return "sounds/" + name + ending;
			}
			return "sites/" + site + "/sounds/" + own + ending;
		}

		/// <summary>A picture's relief companion's name, beside its own
		/// (spec/ATLAS.md): the `_relief` ending on a picture that has one.</summary>
		public static string Relief(string picture) {
			return picture + ReliefEnding;
		}

		/// <summary>The picture a relief NAME accompanies, or none
		/// (spec/ATLAS.md): the ending on a name is all it is.</summary>
		public static bool IsRelief(string name, out string picture) {
			picture = null;
			if (name == null || !name.EndsWith(ReliefEnding, StringComparison.Ordinal)) {
				return false;
			}
			// The bare part must itself be a valid name. "x_relief" gives "x", but "_relief" alone
			// gives an empty name and is refused.
			string bare = name.Substring(0, name.Length - ReliefEnding.Length);
			if (!IsName(bare)) {
				return false;
			}
			picture = bare;
			return true;
		}

		/// <summary>Which picture a block shows on a face (spec/COMMAND.md). Order:
		/// `Top`/`Side`/`Bottom`, then the block's own look with `_top`, `_bottom`
		/// or `_side` where `has` holds it, else the look. Empty from a block with
		/// none is no picture at all.</summary>
		public static string Face(BlockDef def, int face, Func<string, bool> has) {
			// Face 4 is the top and 5 the bottom; every other face uses the side picture.
			string own = face == 4 ? def.Top : face == 5 ? def.Bottom : def.Side;
			if (own.Length > 0) {
				return own;
			}
			if (def.Look.Length == 0) {
				return "";
			}
			string card = def.Look + (face == 4 ? "_top" : face == 5 ? "_bottom" : "_side");
			if (has(card)) {
				return card;
			}
			// A bottom face with no _bottom picture reuses the _top one before falling back to the
			// plain look.
			if (face == 5 && has(def.Look + "_top")) {
				return def.Look + "_top";
			}
			return def.Look;
		}

		/// <summary>Which picture a block shows on a face IN A STATE: the state's
		/// face picture where it names one, else the state's own look, else
		/// `Face`'s own order.</summary>
		public static string StateFace(BlockDef def, int state, int face, Func<string, bool> has) {
			// A state index outside the list falls back to the block's own faces, so a stale state
			// is not an error.
			if (state < 0 || state >= def.States.Count) {
				return Face(def, face, has);
			}
			BlockStateDef own = def.States[state];
			string faced = face == 4 ? own.Top : face == 5 ? own.Bottom : own.Side;
			if (faced.Length > 0) {
				return faced;
			}
			if (own.Look.Length > 0) {
				// A temporary BlockDef carrying only the state's look reuses Face's _top, _side
				// and _bottom search without the block's explicit faces.
				return Face(new BlockDef { Look = own.Look }, face, has);
			}
			return Face(def, face, has);
		}

		/// <summary>The names one block's art asks for and `has` lacks, each once, in
		/// order (spec/COMMAND.md).</summary>
		public static List<string> Missing(BlockDef def, Func<string, bool> has) {
			List<string> missing = new List<string>();
			// Top, one side and bottom cover every distinct picture, because all side faces share
			// one.
			int[] faces = { 4, 0, 5 };
			foreach (int face in faces) {
				string name = Face(def, face, has);
				if (name.Length > 0 && !has(name) && !missing.Contains(name)) {
					missing.Add(name);
				}
			}
			return missing;
		}

		/// <summary>Every picture name a match's art needs, each once
		/// (spec/ATLAS.md).</summary>
		public static List<string> Needed(Definitions defs, Func<string, bool> has) {
			List<string> names = new List<string>();
			void add(string name) {
				if (name.Length > 0 && !names.Contains(name)) {
					names.Add(name);
				}
			}
			// Starts at one to skip air, which has no art.
			for (int i = 1; i < defs.Blocks.Count; i++) {
				int[] faces = { 4, 0, 5 };
				foreach (int face in faces) {
					add(Face(defs.Blocks[i], face, has));
				}
				for (int n = 0; n < defs.Blocks[i].States.Count; n++) {
					if (defs.Blocks[i].States[n].OwnLook) {
						foreach (int face in faces) {
							add(StateFace(defs.Blocks[i], n, face, has));
						}
					}
				}
			}
			foreach (ItemDef item in defs.Items) {
				// Swords are left out here, so their picture is not added to this list.
				if (item.Kind != ItemKind.Sword) {
					add(item.ShownLook);
				}
			}
			foreach (ThingDef thing in defs.Things) {
				add(thing.Look);
			}
			foreach (CounterDef counter in defs.Counters) {
				add(counter.Look);
			}
			foreach (MenuDef menu in defs.Menus) {
				foreach (MenuEntry entry in menu.Entries) {
					add(entry.ShownLook(defs));
				}
			}
			foreach (RecipeDef recipe in defs.Recipes) {
				add(recipe.Look);
			}
			// A bow's arrow is drawn even when no ammo item names the arrow look.
			if (defs.Items.Exists(item => item.Kind == ItemKind.Bow)) {
				add("arrow");
			}
			add(defs.Mood.Falling);
			add(defs.Mood.Floating);
			foreach (EffectDef effect in defs.Effects) {
				add(effect.Picture);
				foreach (EffectLayer layer in effect.Layers) {
					add(layer.Picture);
				}
			}
			foreach (AnimalDef animal in defs.Animals) {
				// A character look is added only when `has` already holds its picture, or the
				// animal does not use a person figure. A figure built from blocks needs no skin
				// picture.
				if (animal.Look.Length > 0
				 && (!(animal.Figure >= 0 && animal.Figure < defs.Figures.Count
				   && defs.Figures[animal.Figure].Person)
				  || !CharacterLooks.Has(animal.Look) || has(Skin.PictureOf(animal.Look)))
				 && (animal.Figure < 0 || animal.Figure >= defs.Figures.Count
				  || defs.Figures[animal.Figure].Blocks == null)) {
					add(Skin.PictureOf(animal.Look));
				}
			}
			foreach (string look in defs.GivenLooks) {
				// A built-in character look is added only when its picture is present.
				if (!CharacterLooks.Has(look) || has(Skin.PictureOf(look))) {
					add(Skin.PictureOf(look));
				}
			}
			return names;
		}

		/// <summary>The open game's sound materials (spec/movement.md).</summary>
		public static readonly string[] Materials = {
			"stone", "wood", "sand", "snow", "leaves", "cloth", "soft", "water"
		};

		/// <summary>The material a block sounds like: its Sound when one is named,
		/// water for a liquid, otherwise read off its look (spec/movement.md).</summary>
		public static string Material(BlockDef def) {
			// An explicit Sound always wins, even over the liquid rule.
			if (def.Sound.Length > 0) {
				return def.Sound;
			}
			if (def.Shape == BlockShape.Liquid) {
				return "water";
			}
			string look = def.Look;
			// The checks run in order and match substrings, so the first group matched wins. For
			// example, "sandstone" sounds like stone, not sand.
			if (look.Contains("stone") || look.Contains("brick") || look.Contains("glass")
			 || look.Contains("rock") || look.Contains("metal") || look.Contains("iron")
			 || look.Contains("ice")) {
				return "stone";
			}
			if (look.Contains("plank") || look.Contains("log") || look.Contains("wood") || look.Contains("bomb")) {
				return "wood";
			}
			if (look.Contains("sand") || look.Contains("gravel")) {
				return "sand";
			}
			if (look.Contains("snow")) {
				return "snow";
			}
			if (look.Contains("leaves") || look.Contains("leaf")) {
				return "leaves";
			}
			if (look.Contains("cloth") || look.Contains("wool") || look.Contains("carpet")) {
				return "cloth";
			}
			return "soft";
		}
	}
}
