using Vellevan.Core;

namespace Vellevan.Api;

// The round as a cabinet that speaks sees it - labels aloft, head words, where a player
// points, screen lines and bars, and a stopwatch.
public interface IWordsMatch
{
    // Sets a label's words.
    bool SetLabel(MapLabel label, Text text);

    // Puts a label aloft or out.
    bool ShowLabel(MapLabel label, bool shown);

    // A player's words aloft above their head.
    bool SetHeadWords(IMatchPlayer player, Text text);

    // What a player's words aloft say.
    Text HeadWords(IMatchPlayer player);

    // Sets where a player is pointing.
    bool SetMarker(IMatchPlayer player, MarkerAim aim);

    // Where a player is pointing now.
    MarkerAim Marker(IMatchPlayer player);

    // A line of a player's own screen.
    void SetOwnLine(IMatchPlayer player, string slot, Text text);

    // A bar of a player's own screen.
    void SetOwnBar(IMatchPlayer player, string slot, double value, double most, Text text, int colour);

    // A bar everyone in the round sees.
    void SetBar(string slot, double value, double most, Text text, int colour);

    // Starts a player's stopwatch.
    void StartStopwatch(IMatchPlayer player);

    // Stops a player's stopwatch and returns its time.
    double StopStopwatch(IMatchPlayer player);

    // Clears a player's stopwatch.
    void ClearStopwatch(IMatchPlayer player);

    // A stopwatch's time taken up until now.
    double StopwatchSeconds(IMatchPlayer player);
}
