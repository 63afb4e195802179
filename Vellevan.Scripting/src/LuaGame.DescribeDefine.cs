/*
 * Turns a card's parsed declarations in Declared into what the host asks for at each stage.
 * Describe fills the mod's metadata and works out the content level the card needs. Lobby lays out
 * teams and seats. Define registers shapes, blocks, items, rules, menus and the other definitions
 * in dependency order. BuildMap hands off to Build, and the match callbacks forward start, join
 * and leave events to Lua handlers through Fire. Lobby and Define both call UseOptions first, so
 * optionValues holds the options chosen for that call. Players live in the players dictionary from
 * Joined until Left.
 */
using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Lua;
using Lua.Standard;

namespace Vellevan.Scripting;

/// <summary>One card: its declarations and the code around them.</summary>
public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>
    /// Copies the card's identity and options into info, then works out ContentLevel from the
    /// features the card uses. The first run of checks assigns plainly and is ordered by rising
    /// level, so the last true check wins. The later checks are not in rising order (55 comes
    /// before 48, for example), so they go through Math.Max and can only raise the level. For
    /// example, a card with animals (6) and terrain (15) ends at 15, and adding a tag raises it to
    /// 32.
    /// </summary>
    public override void Describe(ModInfo info)
    {
        CardDecl card = Declared.Card;
        info.Id = Id;
        info.Name = card.Name;
        info.Blurb = card.Blurb;
        info.Play = card.Play;
        foreach (OptionDecl o in card.Options) info.Option(o.Id, Words.Label(o.Id), o.Choices, o.Start);
        // Gathers is always the inverse of Stays.
        info.Gathers = !card.Stays;
        info.Stays = card.Stays;

        // each later feature raises the content level the card needs
        if (Declared.Rules.Health > 0 || Declared.Items.Exists(i => i.Kind == "sword" || i.Kind == "bow" || i.Kind == "ammo" || i.Look != null))
            info.ContentLevel = 2;
        if (Declared.Sound.Background != null || Declared.Sound.Music != null || changesSound) info.ContentLevel = 3;
        if (UsesThings()) info.ContentLevel = 4;
        if (UsesNewer()) info.ContentLevel = 5;
        if (Declared.Animals.Count > 0) info.ContentLevel = 6;
        if (usesSky) info.ContentLevel = 7;
        if (usesHaze) info.ContentLevel = 8;

        // A "place" piece adds its structure's animals once, whatever the piece's own Count. Two
        // place pieces of a structure holding 3 animals add 6. A place piece naming an unknown
        // structure adds nothing.
        int animals = 0;                                // animals laid on the map, directly or inside a placed structure
        if (Declared.Map != null)
            foreach (Piece p in Declared.Map.Pieces)
            {
                if (p.Kind == "animal") animals += p.Count;
                else if (p.Kind == "place")
                {
                    StructureDecl? s = Declared.Structures.Find(x => x.Name == p.Structure);
                    if (s != null)
                        foreach (Piece n in s.Pieces)
                            if (n.Kind == "animal") animals += n.Count;
                }
            }
        // The animal limit is strict: exactly 128 animals does not reach level 9, but 129 does.
        if (Declared.Bodies.Count > 0 || animals > 128) info.ContentLevel = 9;

        if (Declared.Blocks.Exists(b => b.Shaped) || Declared.Map != null && Declared.Map.Pieces.Exists(p => p.Kind == "scatter"))
            info.ContentLevel = 10;
        if (Declared.Blocks.Exists(b => b.Acting)) info.ContentLevel = 11;
        if (usesFlight || Declared.Animals.Exists(k => k.Flies)) info.ContentLevel = 12;
        if (cutsByRules || Declared.Shapes.Count > 0 || Declared.Blocks.Exists(b => b.OwnShape != null)
            || Declared.Map != null && Declared.Map.Pieces.Exists(LaysShapes)
            || Declared.Structures.Exists(x => x.Pieces.Exists(LaysShapes)))
            info.ContentLevel = 14;
        if (Declared.Terrain != null) info.ContentLevel = 15;
        if (Declared.Blocks.Exists(b => b.States.Count > 0 || b.Used != null || b.Stepped != null || b.Hears.Count > 0))
            info.ContentLevel = 16;
        if (Declared.Terrain != null && Declared.Terrain.Newer) info.ContentLevel = 17;
        if (Declared.Trees.Count > 0 || Declared.Terrain != null && Declared.Terrain.Grows.Exists(g => g.Item5 != null))
            info.ContentLevel = 18;
        if (Declared.Terrain != null && Declared.Terrain.UsesGroundWhere) info.ContentLevel = 19;
        if (Declared.Terrain != null && Declared.Terrain.UsesShade || Declared.Blocks.Exists(b => b.Shape == BlockShape.Glass))
            info.ContentLevel = 20;
        if (Declared.Blocks.Exists(b => b.Shape == BlockShape.Liquid || b.Sound == "water")
            || Declared.Terrain != null && Declared.Terrain.UsesWater || Declared.Animals.Exists(k => k.Swims))
            info.ContentLevel = 21;
        if (UsesMaking()) info.ContentLevel = 22;
        if (card.Stays || Declared.Remembers != null) info.ContentLevel = 23;
        if (Declared.Rules.Compass) info.ContentLevel = 25;
        if (Declared.Sites.Count > 0) info.ContentLevel = 26;
        if (Declared.Animals.Exists(k => k.SaysStates || k.Like != null)) info.ContentLevel = 27;
        if (UsesShooting()) info.ContentLevel = 28;
        if (UsesMoves()) info.ContentLevel = 29;
        if (UsesZoneMoves()) info.ContentLevel = 33;

        if (UsesTag()) info.ContentLevel = Math.Max(info.ContentLevel, 32);
        if (UsesWords()) info.ContentLevel = Math.Max(info.ContentLevel, 35);
        if (UsesBreath()) info.ContentLevel = Math.Max(info.ContentLevel, 36);
        if (WritesKitBody()) info.ContentLevel = Math.Max(info.ContentLevel, 37);
        if (UsesBalls()) info.ContentLevel = Math.Max(info.ContentLevel, 38);
        if (UsesReach()) info.ContentLevel = Math.Max(info.ContentLevel, 39);
        if (UsesCharacters()) info.ContentLevel = Math.Max(info.ContentLevel, 45);
        if (UsesPhysics()) info.ContentLevel = Math.Max(info.ContentLevel, 46);
        if (UsesMovingLights()) info.ContentLevel = Math.Max(info.ContentLevel, 47);
        if (UsesLightAim()) info.ContentLevel = Math.Max(info.ContentLevel, 55);
        if (UsesChance()) info.ContentLevel = Math.Max(info.ContentLevel, 48);
        if (Declared.SoundPlaces.Count > 0) info.ContentLevel = Math.Max(info.ContentLevel, 49);
        if (UsesRiding()) info.ContentLevel = Math.Max(info.ContentLevel, 50);
        if (UsesMoreRiding()) info.ContentLevel = Math.Max(info.ContentLevel, 51);
        if (Declared.Terrain != null && Declared.Terrain.Fields.Count > 0) info.ContentLevel = Math.Max(info.ContentLevel, 52);
        // The null-conditional lets a card with no terrain still reach level 57 through a "region"
        // handler alone.
        if (Declared.Terrain?.Regions != null || handlers.ContainsKey("region")) info.ContentLevel = Math.Max(info.ContentLevel, 57);
        if (UsesUnderground(Declared.Terrain)) info.ContentLevel = Math.Max(info.ContentLevel, 60);
        if (UsesAirFrames) info.ContentLevel = Math.Max(info.ContentLevel, 62);
        if (UsesInside) info.ContentLevel = Math.Max(info.ContentLevel, 72);
        if (Declared.Animals.Exists(k => k.DrawnRiding || k.States.Exists(st => (st.When & 16) != 0)))
            info.ContentLevel = Math.Max(info.ContentLevel, 53);
        if (Declared.Animals.Exists(k => k.Vehicles)) info.ContentLevel = Math.Max(info.ContentLevel, 54);
        if (Declared.Bodies.Exists(b => b.Figure?.Blocks != null)) info.ContentLevel = Math.Max(info.ContentLevel, 56);
        if (UsesChests()) info.ContentLevel = Math.Max(info.ContentLevel, 58);
        if (UsesPlatforms()) info.ContentLevel = Math.Max(info.ContentLevel, 68);
        if (UsesAtlas()) info.ContentLevel = Math.Max(info.ContentLevel, 61);
        if (handlers.ContainsKey("atlas")) info.ContentLevel = Math.Max(info.ContentLevel, 76);
        if (UsesVideos()) info.ContentLevel = Math.Max(info.ContentLevel, 63);
        if (UsesScreens()) info.ContentLevel = Math.Max(info.ContentLevel, 67);
        if (UsesTools()) info.ContentLevel = Math.Max(info.ContentLevel, 64);
        if (UsesGrids()) info.ContentLevel = Math.Max(info.ContentLevel, 65);
        if (UsesSlots()) info.ContentLevel = Math.Max(info.ContentLevel, 66);
        if (UsesLightColour()) info.ContentLevel = Math.Max(info.ContentLevel, 40);
        if (UsesWeapons()) info.ContentLevel = Math.Max(info.ContentLevel, 41);
        if (UsesHolding()) info.ContentLevel = Math.Max(info.ContentLevel, 42);
        if (UsesLayers()) info.ContentLevel = Math.Max(info.ContentLevel, 43);
        if (Declared.Sounds.Exists(x => Pictures.IsSiteName(x.Name))) info.ContentLevel = Math.Max(info.ContentLevel, 44);
        if (clientText != null) info.ContentLevel = Math.Max(info.ContentLevel, 69);
        if (UsesControls()) info.ContentLevel = Math.Max(info.ContentLevel, 70);
        if (Declared.Controls.Exists(c => Controls.NewerKey(c.Key))) info.ContentLevel = Math.Max(info.ContentLevel, 75);
        if (Declared.Rules.States != null) info.ContentLevel = Math.Max(info.ContentLevel, 72);
        if (WorldNames.Count > 0) info.ContentLevel = Math.Max(info.ContentLevel, 73);
        if (Declared.Map != null && !Declared.Map.Sky) info.ContentLevel = Math.Max(info.ContentLevel, 73);
        if (Declared.Terrain?.WaterHeight != null) info.ContentLevel = Math.Max(info.ContentLevel, 74);

        // SeatsFrom names the team_size option only when the card both has teams and declares that
        // option; otherwise it is null.
        info.SeatsFrom = card.Teams.Count > 0 && card.Options.Exists(o => o.Id == "team_size") ? "team_size" : null;
    }

    /// <summary>
    /// Without teams, up to MaxPlayers (8 if unset) may join, with a minimum of 1 for a staying
    /// card, else MinPlayers or 1. With teams, seats per team come from the team_size option, else
    /// from MaxPlayers split evenly, else 4.
    /// </summary>
    public override LobbySpec Lobby(Options options)
    {
        UseOptions(options);
        CardDecl card = Declared.Card;
        if (card.Teams.Count == 0)
            return LobbySpec.NoTeams(card.MaxPlayers > 0 ? card.MaxPlayers : 8, card.Stays ? 1 : card.MinPlayers > 0 ? card.MinPlayers : 1);
        // UseOptions stores every declared option, so this lookup succeeds whenever the card
        // declares team_size. Otherwise, MaxPlayers 10 over 3 teams gives 3 seats, and MaxPlayers
        // 2 over 3 teams gives 0, which Math.Max lifts to 1.
        int seats = optionValues.TryGetValue("team_size", out int size) ? size
            : card.MaxPlayers > 0 ? Math.Max(1, card.MaxPlayers / card.Teams.Count) : 4;
        return new LobbySpec
        {
            Teams = card.Teams.ConvertAll(t => t.Name).ToArray(),
            TeamIds = card.Teams.ConvertAll(t => t.Id).ToArray(),
            TeamColors = card.Teams.ConvertAll(t => t.Colour).ToArray(),
            Seats = seats,
            MinPlayers = card.Stays ? 1 : card.MinPlayers > 0 ? card.MinPlayers : card.Teams.Count
        };
    }

    /// <summary>
    /// Registers the card's definitions in an order where each lookup by name finds something
    /// already added. Shapes come before blocks, blocks before the items that name them, and all
    /// items before the ammo and lower-to links. Counters and texts come before the pickups and
    /// menus that index them. The remaining Define helpers run last, once those tables are filled.
    /// </summary>
    public override void Define(Definitions defs, Options options)
    {
        UseOptions(options);
        foreach (ShapeDecl s in Declared.Shapes) defs.AddShape(s.Name, s.Boxes);   // before blocks: a shape: line names one
        foreach (BlockDecl b in Declared.Blocks)
        {
            // OwnShape falls back to 0 both when the block has no own shape and when the named
            // shape is not found. A breakable block never gets a BreakMs of 0, which is kept for
            // unbreakable ones. The fuse is converted from seconds to milliseconds only when the
            // block explodes, so a 1.5 s fuse becomes 1500.
            BlockDef d = defs.Add(new BlockDef
            {
                OwnShape = b.OwnShape == null ? 0 : defs.Shape(b.OwnShape)?.Id ?? 0,
                Name = b.Name, Look = b.Look,
                Top = b.Top, Side = b.Side, Bottom = b.Bottom,
                Sound = b.Sound, Light = b.Light, Glow = b.Glow, Effect = b.Effect,
                LightColour = b.LightColour,
                Beam = b.Beam?.Copy(), BeamTilt = b.BeamTilt, BeamTurn = b.BeamTurn,
                Tint = b.Tint,
                BreakMs = b.Breakable ? Math.Max(1, b.BreakMs) : 0,
                Span = b.Span, Varies = b.Varies,
                Shape = b.Shape, Solid = b.Solid, Aimed = b.Aimed, BlastProof = b.BlastProof,
                FuseMs = b.Explode != null ? (int)Math.Round(b.Fuse * 1000) : 0,
                Explode = ToBlast(b.Explode),
                Slide = (int)Math.Round(b.Slide * 100), Bounce = (int)Math.Round(b.Bounce * 100),   // in hundredths
                Launch = (int)Math.Round(b.Launch * 10),   // in tenths
                SpeedOn = (int)Math.Round(b.Speed * 100), JumpOn = (int)Math.Round(b.Jump * 100),   // in hundredths
                Hurts = b.Hurts, Kills = b.Kills
            });
            // Runs after defs.Add so the states can attach to the registered BlockDef d.
            DefineStates(defs, b, d);
            if (b.Shape == BlockShape.Liquid)
            {
                d.Swim = (int)Math.Round(b.Swim * 100);   // in hundredths
                // See is stored in quarters, so a value of 2.5 becomes 10.
                d.See = (int)Math.Round(b.See * 4);
            }
        }
        // Built-in blocks the card depends on are added after all of its own blocks.
        foreach (BlockDef extra in BuiltInsNeeded()) defs.Add(extra);
        RulesDecl r = Declared.Rules;
        defs.World.Collapse = r.Collapse;
        defs.World.KeepMapBlocks = r.KeepMapBlocks;
        defs.World.Building = r.Building;
        defs.World.Flying = r.Flying;
        defs.World.Compass = r.Compass;
        // "face" selects Face and NoWord selects None; any other value, including an unset one,
        // falls back to Block.
        defs.World.Aim = r.Aim == "face" ? AimLines.Face : r.Aim == NoWord ? AimLines.None : AimLines.Block;
        defs.World.AimColour = r.AimColour;
        // Gravity and reach are written only when the card gives them, leaving the World's
        // existing values otherwise.
        if (r.Gravity is { } cg) defs.World.Gravity = Fix.From(cg);
        if (r.Reach is { } reachBlocks) defs.World.Reach = Fix.From(reachBlocks);
        // Tuning runs only if at least one of the four speeds is set, and the missing ones are
        // derived from the walk speed (default 4.317). Run and sneak keep their default ratios to
        // walk. For example, a walk of 8.634 gives a run of 11.224 and a sneak of 2.59, and jump
        // defaults to 1.252.
        if (r.Walk is not null || r.Run is not null || r.Sneak is not null || r.Jump is not null)
            Characters.Tune(defs.Tuning, r.Walk ?? 4.317, r.Run ?? (r.Walk ?? 4.317) * 5.612 / 4.317, r.Sneak ?? (r.Walk ?? 4.317) * 1.295 / 4.317, r.Jump ?? 1.252);
        defs.World.VoidKills = r.VoidKills;
        defs.World.Health = r.Health;
        defs.World.Regen = r.Regen;
        defs.World.FallDamage = r.FallDamage;
        defs.World.FriendlyFire = r.FriendlyFire;
        defs.World.DamageNumbers = r.DamageNumbers;
        // A gap left unset on the card is stored as -1.
        defs.World.HitGapMs = r.HitGap is { } hg ? (int)Math.Round(hg * 1000) : -1;   // card says seconds; World keeps the cooldown in ms
        // Both mappings fall through to a default: Watch to All, OnOut to Keep.
        defs.World.Watch = r.Watch == "team" ? WatchRule.Team : r.Watch == NoWord ? WatchRule.None : WatchRule.All;
        defs.World.OnOut = r.OnOut == "lose" ? OnOut.Lose : r.OnOut == "drop" ? OnOut.Drop : OnOut.Keep;
        // Any kind not listed maps to Food. Block and trail names are resolved against blocks
        // registered above, and 0 stands for none. Food always takes 1600 ms to draw, ignoring
        // Draw. Arrow gravity is the item's factor times Combat.ArrowGravity.
        foreach (ItemDecl it in Declared.Items)
            defs.Add(new ItemDef
            {
                Name = it.Name,
                Kind = it.Kind switch
                {
                    "block" => ItemKind.Block, "sword" => ItemKind.Sword, "bow" => ItemKind.Bow,
                    "ammo" => ItemKind.Ammo, "tool" => ItemKind.Tool, "armour" => ItemKind.Armour,
                    "throw" => ItemKind.Throw, "use" => ItemKind.Use, "material" => ItemKind.Material,
                    "shield" => ItemKind.Shield, "charm" => ItemKind.Charm, _ => ItemKind.Food
                },
                Numbers = it.Numbers.ToArray(),
                When = it.When == "held" ? ItemWhen.Held : it.When == "worn" ? ItemWhen.Worn : ItemWhen.Carried,
                Light = it.Light?.Copy(),
                Block = it.Block != null ? defs.Block(it.Block).Id : (ushort)0,
                // Count is how many, for stackable kinds; a bow without its own ammo carries its arrows
                Count = it.Kind == "block" || it.Kind == "ammo" || it.Kind == "throw" || it.Kind == "food" || it.Kind == "use" || it.Kind == "material"
                    ? it.Count : it.Kind == "bow" && it.Ammo == null ? it.Arrows : 1,
                Breaks = Array.ConvertAll(it.Breaks, b => defs.Block(b).Id),
                Look = it.Look ?? "",
                Damage = it.Damage, Chance = it.Chance, Spread = it.Spread, Knockback = it.Knockback,
                Reach = Fix.From(it.Reach), CooldownMs = (int)Math.Round(it.Cooldown * 1000),
                DrawMs = it.Kind == "food" ? 1600 : (int)Math.Round(it.Draw * 1000),
                Speed = Fix.From(it.Speed), Gravity = (int)Math.Round(Combat.ArrowGravity * it.Gravity),
                ArrowBackMs = (int)Math.Round(it.ArrowBack * 1000),
                DigSpeed = Fix.From(it.DigSpeed), Protection = it.Protection, UsedUp = it.UsedUp,
                Heal = it.Heal, Explode = ToBlast(it.Explode),
                Trail = it.Trail != null ? defs.Block(it.Trail).Id : (ushort)0, TrailLength = it.TrailLength,
                OnOut = it.OnOut switch
                {
                    "keep" => ItemOnOut.Keep, "lose" => ItemOnOut.Lose, "drop" => ItemOnOut.Drop, "lower" => ItemOnOut.Lower,
                    _ => ItemOnOut.AsRules
                }
            });
        foreach (ItemDecl it in Declared.Items)
        {                                                           // after every item has an id: the name refers to one written either way round
            // Both links are looked up by name only after every item is registered, so an item may
            // name one declared after it.
            if (it.Ammo != null) defs.Item(it.Name).Ammo = defs.Item(it.Ammo).Id;
            if (it.LowerTo != null) defs.Item(it.Name).LowerTo = defs.Item(it.LowerTo).Id;
        }
        DefineBlockItems(defs);
        // Kits are keyed by name, so a later kit with the same name replaces an earlier one.
        foreach (KitDecl k in Declared.Kits) defs.Kits[k.Name] = Array.ConvertAll(k.Items, i => defs.Item(i).Id);
        foreach (KeyValuePair<string, string> t in Declared.Texts) defs.Texts.Add(new TextDef { Key = t.Key, Template = t.Value });
        if (r.VoidHeight is { } voidBlocks) defs.World.VoidY = voidBlocks;
        // The build ceiling defaults to the map's height when the rules give none.
        defs.World.BuildMaxY = r.BuildHeight ?? Declared.Map.SizeY;
        defs.Background = Declared.Sound.Background ?? "";
        defs.Music = Declared.Sound.Music ?? "";
        DefineSoundPlaces(defs);
        if (Declared.Mood != null) defs.Mood = Declared.Mood.Over(new Mood());   // the card's own colours or the engine's, field by field
        defs.Effects.AddRange(Declared.Effects);
        defs.Sounds.AddRange(Declared.Sounds);
        defs.Skins.AddRange(Declared.Rules.Skins);
        DefineTag(defs);
        // the level's own files, if this card came from a folder
        if (Folder != null)
        {
            defs.FilesAt = Folder.Path;
            defs.FilesName = Folder.Name;
            defs.OwnSounds.AddRange(Folder.Sounds);
            defs.OwnVideos.AddRange(Folder.Videos);
        }
        // These two are set here because UsesThings treats a non-zero Backpack or a true Drop as
        // needing the things feature.
        defs.World.Backpack = r.Backpack; defs.World.Drop = r.Drop;
        // Counters are registered before pickups and menus, because both resolve counter names
        // through CounterIndex.
        foreach (CounterDecl c in Declared.Counters) defs.Counters.Add(new CounterDef { Name = c.Name, Look = c.Look, OnOut = c.OnOut });
        // A pickup without a counter gets Counts -1, and one that gives no item gets Gives 0.
        foreach (PickupDecl p in Declared.Pickups)
            defs.Things.Add(new ThingDef { Name = p.Name, Look = p.Look, Carry = p.Carry, Slows = Fix.From(p.Slows), Count = p.Count,
                                           Counts = p.Counts != null ? defs.CounterIndex(p.Counts) : -1,
                                           Gives = p.Gives != null ? defs.Item(p.Gives).Id : (byte)0 });
        // A menu without a title gets Title -1. An entry's Count is 0 when it has no item, its own
        // Count when positive, and otherwise the item's default Count. Each price pair becomes a
        // counter index and an amount.
        foreach (MenuDecl m in Declared.Menus)
        {
            MenuDef md = new MenuDef { Name = m.Name, Title = m.Title != null ? defs.TextIndex(m.Title) : -1 };
            foreach (EntryDecl e in m.Entries)
            {
                ItemDef? i = e.Item != null ? defs.Item(e.Item) : null;
                md.Entries.Add(new MenuEntry
                {
                    Id = e.Id, Item = i?.Id ?? 0, Count = i == null ? 0 : e.Count > 0 ? e.Count : i.Count,
                    Text = e.Text != null ? defs.TextIndex(e.Text) : -1, Look = e.Look ?? "",
                    Price = e.Price.ConvertAll(c => new Cost { Counter = defs.CounterIndex(c.Item1), Amount = c.Item2 }).ToArray()
                });
            }
            defs.Menus.Add(md);
        }
        DefineAnimals(defs);
        DefineMoves(defs);
        DefineWeapons(defs);
        DefinePlayerStates(defs);
        DefineCrafting(defs);
        DefineGrids(defs);
        DefineSlots(defs);
        DefineControls(defs);
        DefineChests(defs);
        DefineTools(defs);
        DefineAtlas(defs);
        DefineHolding(defs);
        DefineLayered(defs);
        DefineCharacters(defs);
        DefineAttributes(defs);
        // The client script text and control flag are passed through unchanged from this class's
        // own fields.
        defs.ClientScript = clientText;
        defs.TellsControls = clientControls;
    }

    /// <summary>
    /// The first flag passed to Build is true only when trialOf is null.
    /// </summary>
    public override Vellevan.Core.GameMap BuildMap(Definitions defs, Options options) => Build(defs, trialOf == null, false);

    /// <summary>
    /// A missing blast declaration stays null, so blocks and items without one get no Blast.
    /// </summary>
    static Blast? ToBlast(BlastDecl? b) => b == null ? null : new Blast { Power = b.Power, Damage = b.Damage, Knockback = b.Knockback };

    /// <summary>
    /// Reports whether the card uses any of the newer content, which Describe maps to level 5. The
    /// usesNewer flag short-circuits. Otherwise the card needs it if it has newer item kinds, a
    /// DigSpeed other than 1, explosive or blast-proof blocks, or any look listed in the Newer
    /// tables for items, blocks, counters, pickups or menu entries.
    /// </summary>
    bool UsesNewer()
    {
        GameDeclarations d = Declared;
        if (usesNewer) return true;
        if (d.Items.Exists(i => i.Kind is "armour" or "throw" or "use" or "food"
            || i.DigSpeed != 1 || i.Look != null && Array.IndexOf(ItemLooks.Newer, i.Look) >= 0)) return true;
        if (d.Blocks.Exists(b => b.Explode != null || b.BlastProof || Array.IndexOf(Looks.Newer, b.Look) >= 0)) return true;
        if (d.Counters.Exists(c => Array.IndexOf(ItemLooks.Newer, c.Look) >= 0)) return true;
        if (d.Pickups.Exists(p => Array.IndexOf(ItemLooks.Newer, p.Look) >= 0)) return true;
        return d.Menus.Exists(m => m.Entries.Exists(e => e.Look != null && Array.IndexOf(ItemLooks.Newer, e.Look) >= 0));
    }

    /// <summary>
    /// True when the card declares any counters, pickups or menus, gives a backpack or allows
    /// dropping, gives an item a thing look, or lays generator or keeper pieces on its map.
    /// </summary>
    bool UsesThings()
    {
        GameDeclarations d = Declared;
        if (d.Counters.Count > 0 || d.Pickups.Count > 0 || d.Menus.Count > 0) return true;
        if (d.Rules.Backpack > 0 || d.Rules.Drop) return true;
        if (d.Items.Exists(i => i.Look != null && ThingLooks.Has(i.Look))) return true;
        return d.Map != null && d.Map.Pieces.Exists(p => p.Kind is "generator" or "keeper");
    }

    /// <summary>
    /// Rebuilds optionValues from scratch on each call, holding one entry per declared option read
    /// as an int. If two options share an id, the later one's value is kept.
    /// </summary>
    void UseOptions(Options options)
    {
        optionValues = new Dictionary<string, int>();
        foreach (OptionDecl option in Declared.Card.Options) optionValues[option.Id] = options.Int(option.Id);
    }

    /// <summary>
    /// The match is stored before firing, so handlers run against the current match.
    /// </summary>
    public override void Start(Vellevan.Api.IMatch m) { match = m; Fire("start"); }
    public override void RoundStart(Vellevan.Api.IMatch m) { match = m; Fire("round_start"); }

    /// <summary>
    /// When copy is set, the player is passed to Register and no join event fires. Otherwise the
    /// player gets a Lua wrapper with its own data table and the shared player metatable. The
    /// wrapper's Value wraps the wrapper itself, and it is stored in players before "join" fires,
    /// so the handler can already find it.
    /// </summary>
    public override void Joined(Vellevan.Api.IMatch m, IMatchPlayer player)
    {
        match = m;
        if (copy != null) { Register(player); return; }
        LuaPlayer lp = new LuaPlayer { Player = player, Data = new LuaTable(), Metatable = playerMeta };
        lp.Value = new LuaValue(lp);
        players[player] = lp;
        Fire("join", lp.Value);
    }

    /// <summary>
    /// "leave" fires only when copy is null and the player has a wrapper. Removal comes after the
    /// event, so the handler can still reach the player, and it happens in every case.
    /// </summary>
    public override void Left(Vellevan.Api.IMatch m, IMatchPlayer player)
    {
        match = m;
        if (copy == null && players.TryGetValue(player, out LuaPlayer? lp)) Fire("leave", lp.Value);
        players.Remove(player);
    }
}
