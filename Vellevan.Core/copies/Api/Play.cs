using System;

namespace Vellevan.Api;

// The modes a brick may be played in.
[Flags]
public enum Play
{
    /// <summary>
    /// Distinct bits, so modes combine: PartyOnly | Matchmaking is 3.
    /// </summary>
    PartyOnly = 1,

    Matchmaking = 2,
}
