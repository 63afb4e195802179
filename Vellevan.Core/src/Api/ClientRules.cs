using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Api {
  /// <summary>What a mod does on the client: it hears bodies come and go, controls and changes, and is stepped once a frame.</summary>
  public abstract class ClientRules {
    public abstract void Start(IStage stage);
    public abstract void Seen(BodyRef body);
    public abstract void Gone(BodyRef body);
    public abstract void Control(BodyRef player, int control, bool down);
    /// <summary>
    /// Presumably Changed is only called for changes this answers true to; the shown code does not
    /// prove it.
    /// </summary>
    public abstract bool Hears(BodyChange change);
    public abstract void Changed(BodyRef body, BodyChange change, int now, int before);
    public abstract void Frame(double seconds);
    public abstract void Stop();
    /// <summary>
    /// Why and Mistakes describe what stopped it.
    /// </summary>
    public abstract bool Stopped { get; }
    public abstract string Why { get; }
    public abstract IReadOnlyList<string> Mistakes { get; }
    public abstract int MistakesMade { get; }
  }
}
