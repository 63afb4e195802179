using System;

namespace Vellevan.Api;

/// <summary>The shape of a lobby.</summary>
public sealed class LobbySpec
{
    /// <summary>Seats per team, or the whole lobby with no teams.</summary>
    public int Seats;

    /// <summary>
    /// Team names; an empty array means free for all, and Seats then counts the whole lobby.
    /// </summary>
    public string[] Teams = Array.Empty<string>();

    /// <summary>One id per team.</summary>
    public string[] TeamIds = Array.Empty<string>();

    /// <summary>The colour of each team.</summary>
    public int[] TeamColors = Array.Empty<int>();

    /// <summary>The fewest players needed to start.</summary>
    public int MinPlayers = 1;

    /// <summary>The most teams a lobby can have.</summary>
    public const int MostTeams = 8;

    /// <summary>How many players fit at once.</summary>
    public int MaxPlayers =>
        Teams.Length == 0 ? Seats : Seats * Teams.Length;

    /// <summary>The team with this id, or -1.</summary>
    public int TeamIndex(string? id) => id == null ? -1 : System.Array.IndexOf(TeamIds, id);

    /// <summary>Free for all, with this many seats and this many needed.</summary>
    public static LobbySpec NoTeams(int seats, int minPlayers = 1) =>
        new() { Seats = seats, MinPlayers = minPlayers };

    /// <summary>Two teams of a given size.</summary>
    public static LobbySpec TwoTeams(
        string firstId, string first, int firstColor,
        string secondId, string second, int secondColor,
        int seatsEach)
    {
        // Teams, TeamIds and TeamColors are kept index-aligned, and two teams need at least two
        // players to start.
        return new()
        {
            Teams = new[] { first, second },
            TeamIds = new[] { firstId, secondId },
            TeamColors = new[] { firstColor, secondColor },
            Seats = seatsEach,
            MinPlayers = 2,
        };
    }
}
