namespace Vellevan.Api {
  /// <summary>A startup option a mod asks for.</summary>
  public sealed class OptionDef {
    /// <summary>The value it starts at.</summary>
    public int Start;
    public string Id = "", Label = "";
    /// <summary>
    /// Empty, never null, by default.
    /// </summary>
    public int[] Choices = new int[0];
  }
}
