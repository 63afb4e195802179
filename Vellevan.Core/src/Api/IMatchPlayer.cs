/*
 * Declares how a mod reads and changes one player in a match: place, team and out state, spawning
 * and movement, health, counters, items and kits, stats and attributes, looks and visibility, and
 * riding an animal. Items and recipes appear as numbers in Has, Knows and Learn, while kits and
 * given items are named by string.
 */
using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Api;

/// <summary>One player in a match, as a mod sees them.</summary>
public interface IMatchPlayer
{
    /// <summary>
    /// A byte id is what AnimalState.Carrier stores for a carried animal, with 255 set aside there
    /// as NotCarried for no one.
    /// </summary>
    byte Id { get; }
    string Name { get; }
    int Team { get; }
    bool Out { get; }
    long X { get; }
    long Y { get; }
    long Z { get; }
    bool OutForGood { get; }
    int Region { get; }
    int Platform { get; }

    /// <summary>
    /// Spawn is passed with in, so the callee reads the caller's struct by reference and cannot
    /// assign to it.
    /// </summary>
    void MoveTo(in Spawn spawn);
    void Spawn(in Spawn spawn, double after);
    void PutOut();
    void Freeze(double seconds);
    void SetSpeed(double factor);
    void SetJump(double factor);
    void Equip(string kit);
    void Give(string item, int count);
    void Take(string item, int count);
    void Tell(Text text);

    double Health { get; }
    double MaxHealth { get; }
    void Hurt(double amount, IMatchPlayer? by);
    void Heal(double amount);
    void SetMaxHealth(double most);

    int Count(int counter);
    int AddCount(int counter, int add);
    void OpenMenu(int menu);

    int Carrying { get; }
    void Carry(int kind);
    byte Worn { get; }
    void Wear(string item);

    void SetStat(Stat stat, double value);
    /// <summary>
    /// SetStat and Stat use the Api Stat enum, whose members run from Damage at 0 to Dodge at 14.
    /// </summary>
    double Stat(Stat stat);
    void SetStatFor(Stat stat, double value, double seconds);

    bool Become(string name);
    string Character { get; }
    double Attribute(string name);
    void ChangeAttribute(string name, double x, bool set);
    void AttributeFor(string name, double x, double seconds);

    int Points { get; }
    void GivePoints(int n);

    Felt Physics { get; }
    /// <summary>
    /// LightOn is the only property in this interface with a setter; everything else changes
    /// through methods such as SetLook or HideName.
    /// </summary>
    bool LightOn { get; set; }
    void SetOwnLight(MovingLight light);
    void Move(long x, long y, long z);
    string Travel(string world, string spawn);
    string World { get; }
    void Refill(string kit);

    IMatchAnimal? CarriedAnimal { get; }
    void PickUp(IMatchAnimal animal);
    IMatchAnimal? PutDown();
    void Push(long x, long y, long z, double strength);

    bool Sneaking { get; }
    int ControlsHeld { get; }
    double Pace { get; }
    ItemDef Holding { get; }
    bool Swimming { get; }
    ushort Liquid { get; }
    double Under { get; }

    int Has(byte item);
    bool Knows(int recipe);
    void Learn(int recipe, bool learnt);
    void OpenCraft(int station);

    Memory Memory { get; }

    string Look { get; }
    void SetLook(string look);
    double Condition(string name);
    void SetCondition(string name, double value);
    IReadOnlyDictionary<string, double> Conditions { get; }

    uint Tint { get; }
    void Mark(int rgb);
    bool NameHidden { get; }
    void HideName(bool hidden);
    bool Hidden { get; }
    void Hide(bool hidden);

    double AttackSpeed { get; }
    void SetAttackSpeed(double factor);
    ItemDef Fist { get; }
    void SetFist(ItemDef fist);
    void SetSound(SoundKind kind, string name);

    bool Ride(IMatchAnimal animal, int seat);
    void Dismount();
    IMatchAnimal? Riding { get; }
    int Seat { get; }
}
