namespace Vellevan.Server;

/// How much of life an animal has, by how near the nearest player is (Room.LifeOf).
public enum Life {
  Asleep = 2,
}
