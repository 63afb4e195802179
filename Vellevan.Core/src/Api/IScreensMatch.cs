using Vellevan.Core;

namespace Vellevan.Api;

/// <summary>Playing video on a screen block.</summary>
public interface IScreensMatch
{
    /// <summary>Play a video on a screen.</summary>
    bool PlayScreen(MapScreen screen, string video, bool once);

    /// <summary>Stop a screen showing a video.</summary>
    bool StopScreen(MapScreen screen);

    /// <summary>The video on a screen, or null.</summary>
    string? ScreenVideo(MapScreen screen);
}
