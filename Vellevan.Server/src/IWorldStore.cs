namespace Vellevan.Server;

using System;
using System.Collections.Generic;
using Vellevan.Core;

/// Durable storage for a world's save parts.
public interface IWorldStore
{
  /// <summary>
  /// Returns null when nothing has been committed yet.
  /// </summary>
  SaveImage Load();

  void Write(
    long seq,
    IReadOnlyList<SavePart> parts,
    IReadOnlyList<string> gone,
    Action<bool> done);

  void Close();
}
