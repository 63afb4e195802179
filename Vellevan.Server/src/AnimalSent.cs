namespace Vellevan.Server;

/// The last state of an animal sent to a client.
public struct AnimalSent {
  /// <summary>
  /// While Has is false, the other fields contain no sent state.
  /// </summary>
  public bool Has;
  public uint Tick;
  public uint Born;
  public long X;
  public long Y;
  public long Z;
  public byte Yaw;
  public bool Grounded;
  public byte Times;
}
