/*
 * Plain holders with public fields and starting values: a card with its name, blurb, player
 * bounds, teams and options, and the team, option and control entries it lists.
 */
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting
{
    public sealed class CardDecl
    {
        public string Name = "", Blurb = "";
        public int MinPlayers, MaxPlayers;
        public bool Stays;
        /// <summary>
        /// A card starts as Play.PartyOnly; Teams and Options start empty and cannot be replaced.
        /// </summary>
        public Play Play = Play.PartyOnly;
        public readonly List<TeamDecl> Teams = new List<TeamDecl>();
        public readonly List<OptionDecl> Options = new List<OptionDecl>();
    }

    public sealed class TeamDecl { public string Id = "", Name = ""; public int Colour; }

    public sealed class OptionDecl { public string Id = ""; public int[] Choices = new int[0]; public int Start; }

    public sealed class ControlDecl { public string Name = ""; public bool Others = true; public string Key, Text; public int Line; }
}
