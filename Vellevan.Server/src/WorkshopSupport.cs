namespace Vellevan.Server;

using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;

/// Hooks for compiling and validating mods.
public sealed class WorkshopSupport
{
  /// <summary>
  /// Starts out empty, so an unset host sees no starters instead of a null.
  /// </summary>
  public IReadOnlyDictionary<string, string> Starters
    = new Dictionary<string, string>();

  /// Compiles one mod by content key, mod kind, and source.
  public Func<string, string, string, Func<Mod>> Load;

  /// Validates one mod without instantiating it. Null is acceptance.
  public Func<string, string, string> Check;

  /// Compiles a mod from a directory.
  public Func<string, string, Func<Mod>> LoadFolder;

  /// Validates a mod directory. Null is acceptance.
  public Func<string, string, string> CheckFolder;

  /// <summary>
  /// Number of seconds allowed for a check; nothing in this class enforces it.
  /// </summary>
  public double CheckSeconds = 6;
}

/// Serializes saves for one store shared by several worlds.
public sealed class SharedStore : IWorldStore
{
  /// <summary>
  /// Points to itself for the root end; prefixed ends share the root's seq and open count.
  /// </summary>
  private readonly SharedStore root;
  private readonly IWorldStore real;
  private readonly object gate;
  private readonly string prefix;
  private long seq;
  private bool closed;
  /// <summary>
  /// Counts the ends still open; For raises it and Close lowers it, and the underlying store closes
  /// when it reaches zero.
  /// </summary>
  private int open = 1;

  /// Wraps the underlying store with one shared sequence line.
  public SharedStore(IWorldStore real, long seq)
  {
    root = this;
    this.real = real;
    this.seq = seq;
    gate = new object();
  }

  private SharedStore(SharedStore root, string prefix)
  {
    this.root = root;
    real = root.real;
    gate = root.gate;
    this.prefix = prefix;
  }

  /// The store every prefixed save part reaches.
  public IWorldStore Real => real;

  /// The prefix on every save key, or null for the root end.
  public string Prefix => prefix;

  /// Another world's end of this line, sequenced with it for as long as both
  /// stay open.
  public SharedStore For(string world)
  {
    // Counted under the shared gate so that a concurrent Close cannot reach zero and close the
    // real store while this end is being created.
    lock (gate) {
      root.open++;
    }

    return new SharedStore(root, Worlds.WorldPrefix(world));
  }

  /// Returns the underlying image for the root end; a prefixed end loads
  /// nothing.
  public SaveImage Load()
  {
    if (prefix != null) {
      return null;
    }

    return real.Load();
  }

  /// Prefixes keys for the underlying store and writes in seq order.
  public void Write(
    long at,
    IReadOnlyList<SavePart> parts,
    IReadOnlyList<string> gone,
    Action<bool> done)
  {
    IReadOnlyList<SavePart> part = parts;
    IReadOnlyList<string> deleted = gone;
    // A prefixed end rewrites its save and delete keys into its own namespace, so worlds sharing
    // the store never clash on keys.
    if (prefix != null) {
      var prefixed = new List<SavePart>(parts.Count);
      foreach (SavePart p in parts) {
        prefixed.Add(new SavePart { Key = prefix + p.Key, Data = p.Data });
      }

      var removed = new List<string>(gone.Count);
      foreach (string key in gone) {
        removed.Add(prefix + key);
      }

      part = prefixed;
      deleted = removed;
    }

    // The seq number is taken and the write submitted under one lock, so the underlying store
    // receives writes in strictly rising seq order across all worlds.
    lock (gate) {
      real.Write(++root.seq, part, deleted, done);
    }
  }

  /// Closes the underlying store only when this is the last end of it.
  public void Close()
  {
    bool last;
    lock (gate) {
      // Repeated Close calls on the same end are ignored, so one end cannot decrement the open
      // count twice.
      if (closed) {
        return;
      }

      closed = true;
      last = --root.open == 0;
    }

    // The real store is closed outside the lock, so its Close never runs while the gate is held.
    if (last) {
      real.Close();
    }
  }
}
