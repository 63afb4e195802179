/*
 * Refers to a player or an animal by kind and id; equality, hashing and text all use both, so a
 * player and an animal with one id stay apart.
 */
using System;

namespace Vellevan.Api {
  /// <summary>A player or an animal, by id.</summary>
  public readonly struct BodyRef : IEquatable<BodyRef> {
    public readonly bool IsAnimal;
    public readonly ushort Id;

    BodyRef(bool animal, ushort id) {
      IsAnimal = animal;
      Id = id;
    }

    public static BodyRef Player(byte id) => new BodyRef(false, id);
    public static BodyRef Animal(ushort id) => new BodyRef(true, id);

    public bool IsPlayer => !IsAnimal;

    public bool Equals(BodyRef other) => IsAnimal == other.IsAnimal && Id == other.Id;
    public override bool Equals(object obj) => obj is BodyRef b && Equals(b);
    /// <summary>
    /// Animals set bit 16, so animal 5 hashes to 65541 and player 5 to 5.
    /// </summary>
    public override int GetHashCode() => IsAnimal ? 65536 | Id : Id;
    public override string ToString() => IsAnimal ? "animal " + Id : "player " + Id;
  }
}
