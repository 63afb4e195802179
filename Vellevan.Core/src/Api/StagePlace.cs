using Vellevan.Core;

namespace Vellevan.Api {
  /// <summary>Where something happens on the stage: in the listener's ears, at a point in the world, or on a point of a body.</summary>
  public struct StagePlace {
    /// <summary>
    /// A default StagePlace has all flags off, so it means the point 0, 0, 0.
    /// </summary>
    public bool Ears;
    public bool OnBody;
    public BodyRef Body;
    public BodyPoint Point;
    public double X, Y, Z;

    public static StagePlace InEars => new StagePlace { Ears = true };
    public static StagePlace At(double x, double y, double z) => new StagePlace { X = x, Y = y, Z = z };
    /// <summary>
    /// Body and Point are read only when OnBody is set.
    /// </summary>
    public static StagePlace On(BodyRef body, BodyPoint point) => new StagePlace { OnBody = true, Body = body, Point = point };
  }
}
