namespace Vellevan.Core;

/// <summary>Fixed numbers of this build.</summary>
public static class Build
{
    public const string Game = "Vellevan";
    /// <summary>
    /// Both ends must have the same protocol to play together.
    /// </summary>
    public const int Protocol = 84;
    public const int MostTeams = 8;
    public const int ContentLevel = 76;
    public const int DefaultPort = 7778;
    public const int DefaultTickRate = 60;
}

/// <summary>Limits on a mod's client script.</summary>
public static class ClientScripts
{
    /// <summary>
    /// Client scripts need at least this content level; the main build is at 76.
    /// </summary>
    public const int ContentLevel = 69;
    public const string File = "client.lua";
    /// <summary>
    /// The script file may be at most 256 KiB.
    /// </summary>
    public const int MostBytes = 262144;
}
