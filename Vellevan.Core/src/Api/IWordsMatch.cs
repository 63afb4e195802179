using Vellevan.Core;

namespace Vellevan.Api;

/// <summary>What a mod puts in and about a player's head.</summary>
public interface IWordsMatch
{
    /// <summary>Put words on a known map label.</summary>
    bool SetLabel(MapLabel label, Text text);

    /// <summary>Show or hide a known map label.</summary>
    bool ShowLabel(MapLabel label, bool shown);

    /// <summary>Set a player's head words, or clear them with <c>null</c>.</summary>
    bool SetHeadWords(IMatchPlayer player, Text? text);

    /// <summary>A player's head words, if they have any.</summary>
    Text? HeadWords(IMatchPlayer player);

    /// <summary>Set a player's marker.</summary>
    bool SetMarker(IMatchPlayer player, MarkerAim aim);

    /// <summary>A player's marker right now.</summary>
    MarkerAim Marker(IMatchPlayer player);

    /// <summary>Set a line on a player's own window.</summary>
    void SetOwnLine(IMatchPlayer player, string slot, Text? text);

    /// <summary>Set a bar on a player's own window.</summary>
    void SetOwnBar(IMatchPlayer player, string slot, double value, double most, Text? text, int colour);

    /// <summary>Set a bar on everyone's window.</summary>
    void SetBar(string slot, double value, double most, Text? text, int colour);

    /// <summary>Start a player's own time clock.</summary>
    void StartStopwatch(IMatchPlayer player);

    /// <summary>Stop a player's own time clock, and say how long it ran.</summary>
    double StopStopwatch(IMatchPlayer player);

    /// <summary>Clear a player's own time clock.</summary>
    void ClearStopwatch(IMatchPlayer player);

    /// <summary>How long a player's own time clock has run.</summary>
    double StopwatchSeconds(IMatchPlayer player);
}
