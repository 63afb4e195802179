/*
 * Declares how a mod steers one animal in a match: reading its place and state, giving it movement
 * orders, tuning speed, fight numbers, riding and meters, and hurting, healing, flying, sleeping
 * and playing states on it. AnimalFight names the three fight numbers that SetFight writes and
 * Fight reads.
 */
using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Api;

/// <summary>What an animal's fighting numbers are.</summary>
public enum AnimalFight : int
{
    /// <summary>
    /// These numbers differ from Stat's, where Accuracy is 13 and Dodge is 14, so casting between
    /// AnimalFight and Stat lands on a different member.
    /// </summary>
    Accuracy = 0,
    Dodge = 1,
    Aim = 2,
}

/// <summary>One animal in a match, as a mod sees it.</summary>
public interface IMatchAnimal
{
    ushort Id { get; }
    int Kind { get; }
    bool Gone { get; }
    long X { get; }
    long Y { get; }
    long Z { get; }
    /// <summary>
    /// The five AnimalMove values, Stand, Wander, Flee, Follow and Go, line up with the order
    /// methods of the same names below.
    /// </summary>
    AnimalMove Move { get; }
    bool Told { get; }
    int Walk { get; }
    int Run { get; }

    void Stand();
    void Wander(long x, long z, int radius);
    void Flee(AnimalAim from);
    void Follow(AnimalAim whom, int distance);
    void Go(AnimalAim to, int speed);
    void Free();
    void Jump();
    void MoveTo(long x, long y, long z);
    void SetSpeed(int walk, int run);
    void SetFight(AnimalFight what, double value);
    double Fight(AnimalFight what);

    IReadOnlyList<IMatchPlayer> Riders { get; }
    IMatchPlayer? Driver { get; }
    void ThrowOff(double strength);
    void TuneRiding(RideRule rule);
    RideRule Ride { get; }

    double Meter(string name);
    void SetMeter(string name, double value);
    void TuneMeter(string name, MeterRule rule);
    MeterRule MeterRuleOf(string name);

    Memory Memory { get; }

    void Feed(int item);
    void Remove();

    double Health { get; }
    void Hurt(double amount, IMatchPlayer? by);
    void Heal(double amount);

    IMatchPlayer? Carrier { get; }
    void Become(int kind);
    uint Tint { get; }
    void Mark(int rgb);
    void Lights(int n, bool on);
    void Call();

    bool Flying { get; }
    void Fly();
    void Land();
    void Swoop(AnimalAim at);
    void SetHeight(int height);

    bool Asleep { get; }
    void Sleep(double seconds);
    void Wake();

    bool Swimming { get; }
    ushort Liquid { get; }
    double Under { get; }

    string StateName { get; }
    int Playing { get; }
    bool Play(int state, int rounds);
    double Moving { get; }
    void Push(long x, long y, long z, double strength, double lift);
}
