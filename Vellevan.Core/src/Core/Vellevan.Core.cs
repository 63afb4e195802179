/*
 * Declares the plain value types shared by the core: enums that name reasons, states and options,
 * and structs of public fields that carry positions, per-player input, spawns, score rows and
 * screen bars. No type here has behaviour, only fields and constants. Most enums are byte-backed,
 * and a zero member, where one exists, is what a zero-initialised field of that type holds.
 */
using System;
using System.Runtime.CompilerServices;
#nullable enable
namespace Vellevan.Core {
/// <summary>
/// Byte-backed, so a default OutReason field reads as None until something sets it.
/// </summary>
public enum OutReason : byte {
  None = 0,
  Void = 1,
  Zone = 2,
  Rules = 3,
  Beaten = 4,
  Block = 5,
  Crushed = 6,
}
public enum PartMoves : byte {
  Still = 0,
  Leg = 1,
  Arm = 2,
  Head = 3,
  Tail = 4,
  Wing = 5,
  Roll = 6,
}
/// <summary>
/// The position is three long coordinates with a ushort yaw, while HomeX and HomeZ hold a second
/// point that has no height of its own.
/// </summary>
public struct PlacedAnimal {
  public int Kind;
  public long X;
  public long Y;
  public long Z;
  public ushort Yaw;
  public int Stays;
  public long HomeX;
  public long HomeZ;
}
public struct PlacedEffect {
  public int Kind;
  public long X;
  public long Y;
  public long Z;
}
public enum PlatformLoop : byte {
  Back = 0,
  Round = 1,
  Once = 2,
}
/// <summary>
/// PlayerInput is a struct, so assigning it copies every field, and a default instance has each
/// flag false, each number zero and each nested value at its own default.
/// </summary>
public struct PlayerInput {
  public MoveInput Move;
  public short Pitch;
  public EditKind Edit;
  public Cell Target;
  public ushort Block;
  public byte Slot;
  public bool Attack;
  public bool Met;
  public bool Use;
  public bool Interact;
  public Cell InteractAt;
  public InvAction Inv;
  public byte CraftTake;
  public EquipMove Equip;
  public byte Keeper;
  public ushort Animal;
  public byte ChooseMenu;
  public byte Choose;
  public bool CloseMenu;
  public uint Seen;
  public bool CraftOpen;
  public bool CraftClose;
  public byte Craft;
  public byte CraftCount;
  public byte Pick;
  public byte Spend;
  public ChestMove Chest;
  public bool ChestClose;
  public uint World;
  public AtlasMarkInput Mark;
  public bool AttackKey;
  public bool UseKey;
  public ushort Held;
}
public enum PlayerMeasure : byte {
  None = 0,
  Condition = 1,
  Speed = 2,
  Ahead = 3,
  Rising = 4,
  Falling = 5,
  Turning = 6,
  Altitude = 7,
  Height = 8,
  Holding = 9,
  Chance = 10,
}
public enum PropKind : byte {
  Number = 0,
  Flag = 1,
  Text = 2,
}
public struct RecipePart {
  public byte Item;
  public int Count;
}
public struct RegionTint {
  public ushort Kind;
  public int Colour;
}
public enum ResultKind : byte {
  None = 0,
  Team = 1,
  Player = 2,
  Draw = 3,
  Everyone = 4,
  Lost = 5,
}
/// <summary>
/// The constants come in bounds pairs: pitch runs from 0.25 to 4, and reach runs from 8 to 96, with
/// Reach at 28 inside that span.
/// </summary>
public static class RulesSounds {
  public const int MostLoops = 256;
  public const int MostOnceASecond = 16;
  public const int MostSetsASecond = 10;
  public const float MostPitch = 4;
  public const float LeastPitch = 0.25F;
  public const float LeastReach = 8;
  public const float MostReach = 96;
  public const float Reach = 28;
  public const float MostSeconds = 10;
}
public struct ScoreRow {
  public bool IsPlayer;
  public int Who;
  public int Score;
}
/// <summary>
/// Most and MostSlot are compile-time constants, so they take no space in each ScreenBar value.
/// </summary>
public struct ScreenBar {
  public string? Slot;
  public float Fill;
  public Text Text;
  public int Colour;
  public const int Most = 4;
  public const int MostSlot = 24;
}
public enum SeatPose : byte {
  Astride = 0,
  Sit = 1,
}
public enum ShadowRule : byte {
  Own = 0,
  On = 1,
  Off = 2,
}
public enum ShapeWay : byte {
  None = 0,
  Facing = 1,
  Corner = 2,
}
/// <summary>
/// Backed by int rather than byte, unlike most of the enums beside it.
/// </summary>
public enum SiteState : int {
  Unvisited = 0,
  Asleep = 1,
  Awake = 2,
}
public enum Situation : byte {
  Carried = 0,
  Sleep = 1,
  Fly = 2,
  Air = 3,
  Run = 4,
  Walk = 5,
  Stand = 6,
  Hurt = 7,
}
public enum SoundKind : byte {
  Background = 0,
  Music = 1,
}
public enum SoundWhere : byte {
  Ears = 0,
  Place = 1,
  Player = 2,
  Animal = 3,
}
public struct Spawn {
  public long X;
  public long Y;
  public long Z;
  public ushort Yaw;
  public int Team;
  public string? Name;
}
public struct Standing {
  public long X;
  public long Y;
  public long Z;
  public ushort On;
  public bool Roofed;
  public bool Wet;
}
public enum WatchRule : byte {
  All = 0,
  Team = 1,
  None = 2,
}
public enum WatchState : byte {
  None = 0,
  Running = 1,
  Stopped = 2,
}
/// <summary>
/// Also int-backed, with the members numbered 0 to 4 in order.
/// </summary>
public enum Wave : int {
  Sine = 0,
  Square = 1,
  Saw = 2,
  Triangle = 3,
  Noise = 4,
}
/// <summary>
/// The members are powers of two so they combine with bitwise OR; for example, NoBuild | Kill gives
/// 5, and None (0) means no effect is set.
/// </summary>
[Flags]
public enum ZoneEffect : int {
  None = 0,
  NoBuild = 1,
  NoBreak = 2,
  Kill = 4,
}
public enum ZoneShow : byte {
  None = 0,
  Wall = 1,
  Pool = 2,
}
}
