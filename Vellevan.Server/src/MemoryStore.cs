namespace Vellevan.Server;

using System;
using System.Collections.Generic;
using Vellevan.Core;
using Vellevan.Net;

/// In-memory implementation of the asynchronous commit contract.
public sealed class MemoryStore : IWorldStore
{
  private readonly object gate = new object();

  private readonly Dictionary<string, byte[]> committed
    = new Dictionary<string, byte[]>(StringComparer.Ordinal);

  private long seq;

  /// When set, the next write fails and the flag is cleared.
  public bool FailBeforeIndex;

  public int Writes;
  public int NonEmptyWrites;
  public int PartsWritten;

  /// Part keys of the last non-empty write submitted to `Write`.
  public readonly List<string> LastKeys = new List<string>();

  /// True once the host has handed the store back.
  public bool Closed;

  /// Returns the committed parts as of the last successful write.
  public SaveImage Load()
  {
    lock (gate) {
      if (committed.Count == 0) {
        return null;
      }

      var parts = new List<SavePart>();
      foreach (KeyValuePair<string, byte[]> p in committed) {
        parts.Add(new SavePart { Key = p.Key, Data = p.Value });
      }

      // The image reports the seq of the last non-empty committed write.
      return SaveCodec.Read(parts, seq);
    }
  }

  /// Applies a write after recording it as submitted.
  public void Write(
    long at,
    IReadOnlyList<SavePart> parts,
    IReadOnlyList<string> gone,
    Action<bool> done)
  {
    bool ok;
    lock (gate) {
      Writes++;
      if (parts.Count > 0 || gone.Count > 0) {
        NonEmptyWrites++;
        PartsWritten += parts.Count;
        LastKeys.Clear();
        foreach (SavePart p in parts) {
          LastKeys.Add(p.Key);
        }
      }

      // The failure flag is used once: it is cleared even when this write fails.
      ok = !FailBeforeIndex;
      FailBeforeIndex = false;
      // A write whose seq is not above the last committed one changes nothing, but done is still
      // called with ok.
      if (ok && at > seq) {
        foreach (SavePart p in parts) {
          committed[p.Key] = p.Data;
        }

        foreach (string key in gone) {
          committed.Remove(key);
        }

        if (parts.Count > 0 || gone.Count > 0) {
          // A superseded write still reports success, but cannot overwrite a
          // newer committed payload for the same unchanged keys.
          seq = at;
        }
      }
    }

    // The callback is invoked after the lock is released, so it can call back into the store
    // without deadlock.
    done?.Invoke(ok);
  }

  /// Marks the store released by the host.
  public void Close()
  {
    lock (gate) {
      Closed = true;
    }
  }

  /// Returns a copy of currently committed parts for fault-injection tests.
  public Dictionary<string, byte[]> Parts()
  {
    lock (gate) {
      return new Dictionary<string, byte[]>(committed, StringComparer.Ordinal);
    }
  }

  public long Seq {
    get {
      lock (gate) {
        return seq;
      }
    }
  }
}
