/*
 * Plain holders for what game.lua declares. GameDeclarations gathers the atlas, card, sound, map,
 * terrain and rules, along with lists of blocks, items, animals, menus and the rest. The classes
 * after it hold each kind as public fields with their starting values. None of them reads or
 * checks anything, and Pushed is the only member that works a value out.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting
{
    /// <summary>
    /// What game.lua declares, before any of it becomes game objects.
    /// </summary>
    public sealed class GameDeclarations
    {
        /// <summary>
        /// Atlas, Card, Map, Terrain and the other plain references start null, while Sound and
        /// Rules start as new objects; none of these is readonly, so any can be replaced.
        /// </summary>
        public AtlasDecl Atlas;
        public CardDecl Card;

        public SoundDecl Sound = new SoundDecl();
        public readonly List<SoundPlace> SoundPlaces = new List<SoundPlace>();
        public MoodChange Mood;
        public MapDecl Map;
        public TerrainDecl Terrain;
        public MemoryShape Remembers;
        public readonly List<(string, double, int)> Fuel = new List<(string, double, int)>();
        /// <summary>
        /// Keys are kept in ordinal, case-sensitive order, and setting a key again replaces its
        /// text.
        /// </summary>
        public readonly SortedDictionary<string, string> Texts = new SortedDictionary<string, string>(StringComparer.Ordinal);
        public readonly List<BlockDecl> Blocks = new List<BlockDecl>();
        public readonly List<ShapeDecl> Shapes = new List<ShapeDecl>();
        public readonly List<ItemDecl> Items = new List<ItemDecl>();
        public readonly List<KitDecl> Kits = new List<KitDecl>();
        public readonly List<CharacterDef> Characters = new List<CharacterDef>();
        public readonly List<PickupDecl> Pickups = new List<PickupDecl>();
        public readonly List<CounterDecl> Counters = new List<CounterDecl>();
        public readonly List<MenuDecl> Menus = new List<MenuDecl>();
        public readonly List<ControlDecl> Controls = new List<ControlDecl>();
        public RulesDecl Rules = new RulesDecl();
        public readonly List<EffectDef> Effects = new List<EffectDef>();
        public readonly List<MadeSoundDef> Sounds = new List<MadeSoundDef>();
        public readonly List<BodyDecl> Bodies = new List<BodyDecl>();
        public readonly List<AnimalDecl> Animals = new List<AnimalDecl>();
        /// <summary>
        /// These lists are internal, so only code in this assembly can reach them.
        /// </summary>
        internal readonly List<StructureDecl> Structures = new List<StructureDecl>();
        internal readonly List<TreeDecl> Trees = new List<TreeDecl>();
        public readonly List<RecipeDecl> Recipes = new List<RecipeDecl>();
        internal readonly List<SiteDecl> Sites = new List<SiteDecl>();
        internal readonly List<MoveDecl> Moves = new List<MoveDecl>();
        internal readonly List<GripDecl> Grips = new List<GripDecl>();
        public readonly List<SlotDecl> Slots = new List<SlotDecl>();
    }

    public sealed class SoundDecl { public string Background, Music; }

    public sealed class RulesDecl
    {
        /// <summary>
        /// Each bool on this line starts false; the ones set to true come further down.
        /// </summary>
        public bool Collapse, KeepMapBlocks, FallDamage, FriendlyFire, Flying, Compass, DamageNumbers;
        public List<PlayerStateDecl> States;
        public int Health; public double Regen;
        /// <summary>
        /// Nullable, so null means not declared and stays apart from a declared 0.
        /// </summary>
        public int? VoidHeight, BuildHeight;
        public double? Reach, Walk, Run, Sneak, Jump;
        public bool VoidKills = true, Building = true, Respawn = true, PickAgain, CharacterSheet, Nametags = true;
        public string Characters = ""; public double? Gravity, HitGap;
        /// <summary>
        /// Drop is set to false explicitly, the same as its default.
        /// </summary>
        public int Backpack; public bool Drop = false; public bool Drops, BackpackSaid;
        public PunchDecl Punch; public ItemDecl Fist; public bool HealthBars;
        /// <summary>
        /// These three start at 1, where the other numbers in the rules start at 0.
        /// </summary>
        public double DigHand = 1, DigInWater = 1, DigFlying = 1;
        public string Aim = "block"; public int AimColour = -1;
        public string Watch = "all";
        public string OnOut = "keep";
        /// <summary>
        /// Skins and Looks are readonly lists that start empty, while States above is null until
        /// assigned.
        /// </summary>
        public readonly List<string> Skins = new List<string>();
        public bool Crafting = true;
        public bool CraftUnknown = true;
        public readonly List<string> Looks = new List<string>();
    }

    public sealed class BlockDecl
    {
        /// <summary>
        /// These names start empty rather than null, while Material and OwnShape start null.
        /// </summary>
        public string Name = "", Look = "", Top = "", Side = "", Bottom = "", Sound = "", Effect = "";
        public int Tint = 0xFFFFFF, BreakMs = 500;
        public bool Breakable = true;
        public int Span = 4;
        public bool Solid = true;
        public bool Aimed = true;
        /// <summary>
        /// Speed and Jump start at 1, Swim at 0.55 and See at 12.
        /// </summary>
        public double Speed = 1, Jump = 1, Swim = 0.55, See = 12;
        public int LightColour = -1;
        public string Material;
        public int Tier;
        public int Grid;
        public bool StationFuel = true;
        public bool StationFuelSaid;
        /// <summary>
        /// States and Hears start empty and cannot be replaced; Drops, Holds and Remembers below
        /// are null until assigned, so a reader has to check them.
        /// </summary>
        public readonly List<StateDecl> States = new List<StateDecl>();
        public readonly List<HearDecl> Hears = new List<HearDecl>();
        public ReactionDecl Used, Stepped;
        public int Light;
        public bool Glow;
        public MovingLight Beam;
        public float BeamTilt, BeamTurn;
        public int Varies;
        public BlockShape Shape;
        public bool Shaped, KeepsContents, Bouncy, Slippery;
        public string OwnShape;
        public double Slide, Bounce, Launch, Hurts;
        public bool Kills;
        public bool Acting, BlastProof;
        public double Fuse;
        public BlastDecl Explode;
        public List<DropDecl> Drops;
        public bool Hard;
        public DigDecl Dig;
        public int HoldsLine, StationFuelLine;
        public List<HoldPart> Holds; public List<MemoryName> Remembers;
    }

    public sealed class BlastDecl
    {
        public double Power, Damage, Knockback;
    }

    public sealed class DigDecl
    {
        public DigWay Way;
        public string Effect, Sound;
    }

    public sealed class ItemDecl
    {
        /// <summary>
        /// The doubles here start at these values; Spread, ArrowBack, Damage and the others not
        /// given start at 0.
        /// </summary>
        public double Knockback = 1, Reach = 3, Cooldown = 0.1, Draw = 1, Speed = 60, Gravity = 1;
        public ToolDecl Tool;
        public MovingLight Light;
        public ChanceRule Chance;
        public double Spread, ArrowBack;
        /// <summary>
        /// An empty array, not null, at the start.
        /// </summary>
        public string[] Breaks = new string[0];
        public double DigSpeed = 1;
        public string Wear;
        public string Skin; public double Damage, Heal, Protection;
        public int Arrows, Count;
        /// <summary>
        /// Name, Kind and When start empty; Look, Ammo, Block, OnOut and LowerTo start null.
        /// </summary>
        public string Look, Ammo, Name = "", Kind = "", Block, OnOut, LowerTo, When = "";
        public BlastDecl Explode;
        public string Trail; public int TrailLength;
        public bool UsedUp;
        public double Charge, ShotCooldown;
        public bool Auto, Draws, SaysWeapon;
        /// <summary>
        /// Combo starts null, and ComboGap, being nullable, can tell not declared from 0.
        /// </summary>
        public double[] Combo; public double? ComboGap;
        public GripUse Grip;
        public double BlockShare;
        public string FliesWith, Bursts;
        /// <summary>
        /// Unlike most lists here, Numbers is not readonly, so the list itself can be swapped.
        /// </summary>
        public List<ItemNumber> Numbers = new List<ItemNumber>();
    }

    /// <summary>
    /// Items starts as an empty array.
    /// </summary>
    public sealed class KitDecl { public string Name = ""; public string[] Items = new string[0]; }

    public sealed class PickupDecl
    {
        public string Look = "", Name = "";
        public double Slows = 1;
        /// <summary>
        /// A pickup starts with Count 1 and Slows 1.
        /// </summary>
        public int Count = 1;
        public bool Carry;
        public string Counts, Gives;
    }

    public sealed class CounterDecl { public string Name = "", Look = ""; public OnOut OnOut; }

    public sealed class BodyDecl { public string Name = ""; public Figure Figure; public int Line; }

    public sealed class AnimalDecl
    {
        public string Name = "", Body = "", Look = "";
        public Figure Figure;
        /// <summary>
        /// An animal starts at size 1, speed 2, run 3.5 and within 6, jumping, doing "stand" toward
        /// "players", with Accuracy 1 and VoiceEvery 8.
        /// </summary>
        public double Size = 1, Speed = 2, Run = 3.5, Within = 6;
        public bool Jumps = true;
        public string Does = "stand", Whom = "players";
        public double Accuracy = 1;
        public int VoiceEvery = 8;
        public int HalfWidth, Height, Steps;
        public bool Still, Flies, FliesAlways, Swims, Wades, Water;
        public double FlySpeed, FlyHeight = 6;
        public List<BodyStateDef> States = new List<BodyStateDef>();
        /// <summary>
        /// Written and StateSounds are internal and readonly; States above is public and can be
        /// swapped.
        /// </summary>
        internal readonly List<WrittenUse> Written = new List<WrittenUse>();
        internal readonly List<(BodyStateDef State, int Sound)> StateSounds = new List<(BodyStateDef, int)>();
        public double Health, Harms;
        public ChanceRule Chance;
        public string Drops, Voice;
        public List<DropDecl> ItemDrops;
        public ShootsDecl Shoots;
        public string Like;
        public bool SaysStates;
        public double Dodge;
        public double Rolls;
        public double Bounce;
        public double Kicked;
        /// <summary>
        /// Worked out on each read, not stored: true when any of Rolls, Bounce or Kicked is above
        /// 0, so Rolls 0, Bounce 0.5 and Kicked 0 give true, while all three at 0 give false.
        /// </summary>
        public bool Pushed
        {
            get { return Rolls > 0 || Bounce > 0 || Kicked > 0; }
        }
        public string HoldsRight, HoldsLeft;
        public RideRule Ride;
        public double RideJump;
        public bool MoreRiding, DrawnRiding, Vehicles;
        public List<MeterRule> Meters;
        public List<EatDecl> Eats;
        public List<MemoryName> Remembers;
    }

    public sealed class EntryDecl
    {
        public string Item, Text, Look; public int Count;
        public int Line;
        public string Id = "";
        /// <summary>
        /// Each part of a price is an item name with a count; the list starts empty.
        /// </summary>
        public readonly List<(string Item, int Count)> Price = new List<(string, int)>();
    }
    /// <summary>
    /// Name starts empty while Title starts null; Entries starts empty and cannot be replaced.
    /// </summary>
    public sealed class MenuDecl { public string Name = "", Title; public int Line; public readonly List<EntryDecl> Entries = new List<EntryDecl>(); }
}
