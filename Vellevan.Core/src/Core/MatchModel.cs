/*
 * Holds the match phases, one tick's movement input and how characters are chosen.
 */
namespace Vellevan.Core;

public enum MatchPhase : byte { Gathering, Playing, Over }

public struct MoveInput
{
    /// <summary>
    /// MoveX and MoveZ are sbyte, so each ranges from -128 to 127.
    /// </summary>
    public sbyte MoveX;
    public sbyte MoveZ;
    public ushort Yaw;
    public bool Jump, Sprint, Sneak, Fly;
    public byte FlySpeed;
    public short Pitch;
}

/// <summary>How a player's character is chosen.</summary>
public enum CharacterRule : byte
{
    None = 0,
    Pick = 1,
    First = 2,
    Rules = 3,
}
