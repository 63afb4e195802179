using System;
using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Lobby
{
    /// <summary>An account, by id and nickname.</summary>
    public sealed class Who
    {
        public string AccountId = "";
        public string Nickname = "";
    }

    /// <summary>
    /// A choice within a mode, and a team. Choice ids are the keys that go on the wire.
    /// <c>Start</c> is a parsed json value, so a string id, a number, or a bool all work.
    /// </summary>
    public sealed class ModeOption
    {
        public string Id = "";
        public string Name = "";
        public object Start;
        public List<object> Choices = new List<object>();
    }

    public sealed class ModeTeam
    {
        public string Id = "";
        public string Name = "";
        public string Color = "#888888";
    }

    /// <summary>
    /// A mode as the lobby describes it: how it's played, what it fits, what can be tuned before the
    /// group is seated.
    /// </summary>
    public sealed class ModeCard
    {
        public string Id = "";
        public string Name = "";
        public string Blurb = "";

        public int Seats;
        public string SeatsFrom;            // an option id
        public int MinPlayers = 1;

        public bool Matchmaking;
        public int ContentLevel;
        public int Servers;

        public List<ModeOption> Options = new List<ModeOption>();
        public List<ModeTeam> Teams = new List<ModeTeam>();

        public LevelMode Level;
        public WorldMode World;

        public ModeOption Option(string id) => Options.Find(o => o.Id == id);
        public ModeTeam Team(string id) => Teams.Find(t => t.Id == id);
        /// <summary>Seats the level is tuned to; falls back to the coarse count when it isn't.</summary>
        public int SeatsWith(IDictionary<string, object> options)
        {
            // Only a double option value is used; an int, string or missing value falls back to
            // Seats. The cast truncates 3.7 to 3.
            if (SeatsFrom != null && options != null && options.TryGetValue(SeatsFrom, out object v) && v is double n)
                return (int)n;
            return Seats;
        }
        public Dictionary<string, object> StartingOptions()
        {
            var o = new Dictionary<string, object>();
            // A later option with a duplicate id overwrites the earlier one.
            foreach (var opt in Options) o[opt.Id] = opt.Start;
            return o;
        }
    }

    public sealed class Member
    {
        public string AccountId = "";
        public string Nickname = "";
        public bool Leader;
        public bool Accepted;
        public string Team;
        public bool InMatch;
    }

    /// <summary>
    /// A party's chosen mode, as the lobby reports it back — the card itself plus how it's being
    /// played this time. <see cref="Card"/> is never null: a reply without one degrades to an
    /// empty card instead.
    /// </summary>
    public sealed class PartyMode
    {
        public ModeCard Card = new ModeCard();
        public Dictionary<string, object> Options = new Dictionary<string, object>();
        public int Pick;
        public int Seats;
    }

    /// <summary>One of this account's parties. <c>Id</c> is null until a party exists.</summary>
    public sealed class PartyView
    {
        public string Id;
        public int Rev;
        public int Max = 8;
        public string LeaderId = "";
        public List<Member> Members = new List<Member>();
        public List<string> WaitingFor = new List<string>();

        // The chosen mode: a card plus the option values being played this time. Null until one is chosen.
        public PartyMode Mode;

        public string MatchId;

        public Member Find(string accountId) => Members.Find(m => m.AccountId == accountId);
        public Member Leader => Members.Find(m => m.Leader);
    }

    /// <summary>
    /// Everything the game needs to seat a match: which server, on which address, for how long,
    /// and under which ticket. <c>Options</c> are the values the mode was tuned to.
    /// </summary>
    public sealed class MatchTicket
    {
        public string MatchId = "";
        public string ModeId = "";
        public string Team;                         // which team the lobby seated this account on
        public string ServerId = "";
        public string Address = "";
        public int Port;
        public string Ticket = "";
        public Dictionary<string, object> Options = new Dictionary<string, object>();
        public long ExpiresAt;

        public string GameId;                        // filled by LevelClaims from the ticket's own claims
        public int Version;
        public bool World;
    }

    /// <summary>The level a mode plays.</summary>
    public sealed class LevelMode
    {
        public string GameId = "";
        public int Version;
        public bool Stays;
    }

    /// <summary>The world a mode plays.</summary>
    public sealed class WorldMode
    {
        public string WorldId = "";
        public string GameId = "";
        public int Version;
        public long LastPlayedAt;
    }

    /// <summary>A world, with its owner and members.</summary>
    public sealed class WorldEntry
    {
        public string WorldId = "";
        public string GameId = "";
        public string Name = "";
        public Who Owner = new Who();
        public List<Who> Members = new List<Who>();
        public long CreatedAt;
        public long LastPlayedAt;
    }
}
