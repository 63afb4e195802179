using System;
using System.Collections.Generic;

namespace Vellevan.Core {

	public sealed class ItemDef {

		/// <summary>
		/// One-based: ItemDef Add sets this to the list position plus one, and Item(byte) reads it
		/// back that way, so zero is no item.
		/// </summary>
		public byte Id;
		public string Name = "";

		/// <summary>Numbers the item carries.</summary>
		public ItemNumber[] Numbers = Array.Empty<ItemNumber>();
		public ItemKind Kind;
		public ItemWhen When;
		public MovingLight Light;

		public double[] Attributes = Array.Empty<double>();
		public int Count = 1;

		/// <summary>What a Tool takes down (spec/move.md): an empty list is
		/// every block.</summary>
		public ushort[] Breaks = new ushort[0];
		public ushort Block;
		public string Look = "";

		/// <summary>Damage (spec/threat.md).</summary>
		public double Damage;

		/// <summary>Knockback along the aim.</summary>
		public double Knockback = 1;

		/// <summary>Reach, at scale 65 536 (spec/threat.md).</summary>
		public int Reach = Fix.From(3d);
		/// <summary>
		/// Default for CooldownMs below, in milliseconds.
		/// </summary>
		public const int DefaultCooldownMs = 100;
		public int CooldownMs = DefaultCooldownMs;
		public int DrawMs = 1000;
		public double Spread;
		public const double DefaultArrowSpeed = 60;
		public int Speed = Fix.From(DefaultArrowSpeed);

		/// <summary>The ammunition item a bow fires, or zero.</summary>
		public byte Ammo;
		/// <summary>
		/// Ammo is the item Id of the arrow a bow fires; zero makes a bow count as a stocked item
		/// itself (see Counted).
		/// </summary>
		public int Gravity = Combat.ArrowGravity;

		public int ArrowBackMs;
		public byte Tier;

		/// <summary>How many uses the item has, or zero (spec/econ.md).</summary>
		public int Uses;
		public bool KeepsWorn;
		public double Protection;
		public bool UsedUp;
		public const double CriticalHit = 1.5;
		public const double MostProtection = 0.8;
		public ChanceRule Chance;
		public double Heal;
		public Blast Explode;
		public ushort Trail;
		public int DigSpeed = 65536;
		public int TrailLength;
		public ItemOnOut OnOut;
		public byte LowerTo;
		public int[] Speeds = Array.Empty<int>();
		public PropDef[] Props = Array.Empty<PropDef>();

		/// <summary>How long eating holds the hand, in milliseconds.</summary>
		public const int EatMs = 1600;

		/// <summary>How long a Use holds the hand, in milliseconds
		/// (spec/threat.md).</summary>
		public const int DefaultUseMs = 200;
		public int ChargeMs;

		/// <summary>Whether holding the button goes on firing (spec/threat.md).</summary>
		public bool Auto;
		public bool Draws;

		/// <summary>Least milliseconds between two shots while the button
		/// is held.</summary>
		public int ShotCooldownMs;

		/// <summary>How the item is held (spec/readout.md).</summary>
		public GripDef Grip;

		public double BlockShare;

		/// <summary>Whether each item of this kind keeps a state of its own:
		/// uses or props.</summary>
		public bool OwnState {
			get {
				return Uses > 0 || Props.Length > 0;
			}
		}

		/// <summary>
		/// -1 is no wear slot.
		/// </summary>
		public int Wear = -1;

		/// <summary>The listed skin this item gives, by name (spec/server.md).</summary>
		public string Skin = "";

		/// <summary>The items a string of hits builds to, and the window a
		/// string holds open between blows (spec/threat.md).</summary>
		public int[] Combo = Array.Empty<int>();
		public int ComboGapMs = Weapons.DefaultComboGapMs;
		public int FliesWith = -1;

		public int Bursts = -1;

		/// <summary>What a Use on a block turns it to (spec/econ.md).</summary>
		public readonly Dictionary<ushort, ushort> UseOn = new Dictionary<ushort, ushort>();

		/// <summary>What a Use on an animal does (spec/folk.md).</summary>
		public readonly List<AnimalUse> UseOnAnimals = new List<AnimalUse>();
		public byte AreaX = 1;
		public byte AreaY = 1;
		public byte AreaZ = 1;

		/// <summary>Whether the item digs more than one block at once
		/// (spec/ITEMS.md).</summary>
		public bool DigsArea {
			get {
				return AreaX > 1 || AreaY > 1 || AreaZ > 1;
			}
		}
		/// <summary>
		/// Whether items of this kind stack as a counted number. A bow counts only when it needs no
		/// separate ammo, and a Use item only when it is used up.
		/// </summary>
		public bool Counted {
			get {
				return Kind == ItemKind.Ammo
				 || (Kind == ItemKind.Bow && Ammo == 0)
				 || Kind == ItemKind.Throw || Kind == ItemKind.Food
				 || (Kind == ItemKind.Use && UsedUp) || Kind == ItemKind.Material;
			}
		}

		/// <summary>Whether a use of this kind starts a cooldown.</summary>
		public bool HasUseCooldown {
			get {
				return Kind == ItemKind.Throw || Kind == ItemKind.Use;
			}
		}

		/// <summary>Whether this item breaks a block: only a Tool, and only
		/// what its list names, or anything when the list is empty.</summary>
		public bool CanBreak(ushort block) {
			if (Kind != ItemKind.Tool) {
				return false;
			}
			return Breaks.Length == 0 || Array.IndexOf(Breaks, block) >= 0;
		}

		/// <summary>Milliseconds to whole ticks, never rounded away.</summary>
		public static int Ticks(int ms, int tickRate) {
			// Rounds up and never gives less than one tick, so a short time never vanishes. For
			// example, 100 ms at 20 ticks a second gives (2000 + 999) / 1000 = 2 ticks, and 1 ms
			// gives 1 tick.
			return Math.Max(1, (ms * tickRate + 999) / 1000);
		}
		public string ShownLook {
			get {
				// Falls back to the kind's default picture when no Look is set.
				return Look.Length > 0 ? Look : ItemLooks.Default(Kind);
			}
		}
	}

	/// <summary>The item pictures the open game draws BY NAME, in
	/// client/assets/textures (spec/content.md).</summary>
	public static class ItemLooks {

		/// <summary>
		/// Looks in Newer need at least this content level to be drawn by older peers.
		/// </summary>
		public const int ContentLevel = 5;
		public static readonly string[] All = {
			"arrow", "axe", "big_sword", "bow", "club", "dagger", "hammer",
			"longbow", "pick", "sword", "leather_armour", "bronze_armour",
			"iron_armour", "gold_armour", "crystal_armour", "fireball", "egg",
			"magic_stone", "snowball", "feather", "spear", "mace", "war_hammer",
			"round_shield", "kite_shield"};
		public static readonly string[] Newer = {"leather_armour", "bronze_armour",
			"iron_armour", "gold_armour", "crystal_armour", "fireball", "egg",
			"magic_stone", "snowball", "feather"};
		public static readonly string[] Armour = {"leather_armour", "bronze_armour",
			"iron_armour", "gold_armour", "crystal_armour"};
		public static bool Has(string look) {
			return Array.IndexOf(All, look) >= 0;
		}
		public static string Default(ItemKind kind) {
			switch (kind) {
				case ItemKind.Sword:
					return "sword";
				case ItemKind.Bow:
					return "bow";
				case ItemKind.Ammo:
					return "arrow";
				case ItemKind.Tool:
					return "pick";
				case ItemKind.Armour:
					return "iron_armour";
				case ItemKind.Throw:
					return "snowball";
				case ItemKind.Use:
					return "feather";
				case ItemKind.Food:
					// These default names are not in All; Has reports false for them.
					return "apple";
				case ItemKind.Material:
					return "bag";
				case ItemKind.Shield:
					return "round_shield";
				case ItemKind.Charm:
					return "gem";
				default:
					return "";
			}
		}
	}
}
