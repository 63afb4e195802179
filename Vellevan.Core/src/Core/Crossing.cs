namespace Vellevan.Core;

/// <summary>
/// How a place in one world becomes a place in another through a passage: turned by quarter
/// turns (as yaw goes, +z toward +x) about the origin, then moved by X, Y, Z whole blocks.
/// </summary>
public struct Crossing
{
    public int Turns;
    public int X, Y, Z;

    /// <summary>A flat x, z turned by quarter turns.</summary>
    public static void Turn(int turns, double x, double z, out double tx, out double tz)
    {
        tx = x; tz = z;
        for (int i = 0; i < (turns & 3); i++) (tx, tz) = (tz, -tx);
    }

    /// <summary>Where a point, in blocks, comes out on the other side.</summary>
    public void Apply(double x, double y, double z, ref double tx, ref double ty, ref double tz)
    {
        Turn(Turns, x, z, out tx, out tz);
        tx += X; ty = y + Y; tz += Z;
    }

    /// <summary>A yaw (in Fix.Turn steps) turned the same way.</summary>
    public int Yaw(int yaw) => (yaw + Turns * (Fix.Turn / 4)) & (Fix.Turn - 1);
}
