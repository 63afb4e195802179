using Vellevan.Core;

namespace Vellevan.Server;

/// <summary>
/// A shot reported from an animal, aimed at a player or an animal.
/// </summary>
public struct ShotReport {
  public Animal By;
  public ItemDef Item;
  /// <summary>
  /// Arrow and Tick identify this shot for later matching with its hit.
  /// </summary>
  public ushort Arrow;
  public uint Tick;
  public Flight Flight;
  public Session AtPlayer;
  public Animal AtAnimal;
}

/// <summary>
/// One hit on a player or animal, and whether it was blocked or missed.
/// </summary>
public struct Strike {
  public Session By;
  public Session Target;
  public Animal Animal;
  public uint Seq;
  public uint Tick;
  /// <summary>
  /// Refused, Blocked and Missed describe the outcome; Amount is the damage before that outcome.
  /// </summary>
  public bool Arrow, Refused, InGap, Sprinting, Critical;
  public double Amount;
  public Animal ShotBy;
  public int Strength;
  public int Row;
  public bool Blocked, Missed;
}
