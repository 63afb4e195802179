namespace Vellevan.Core;

/// <summary>
/// One move a body state plays: a built-in one with its amount (80 is whole) and speed (40 is
/// normal), or, where Written is above zero, the game's own move Written - 1.
/// </summary>
public struct MoveUse
{
    public BodyMove Move;
    public byte Amount, Speed;
    public int Written;

    public MoveUse(BodyMove move, byte amount, byte speed)
    {
        Move = move; Amount = amount; Speed = speed; Written = 0;
    }

    public float AmountValue => Amount / 80f;
    public float SpeedValue => Speed / 40f;
}
