namespace Vellevan.Core;

/// <summary>A level's videos: each an mp4 in its videos folder, named like a picture.</summary>
public static class Videos
{
    public static bool IsName(string name) => Pictures.IsName(name);

    /// <summary>Where a video's file lives in its level, by its name.</summary>
    public static string PathOf(string name) => "videos/" + name + ".mp4";
}
