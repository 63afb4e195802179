/*
 * Plain data holders for maker codes, invites, friends and wallets, filled in by LobbyJson's
 * readers; their defaults are empty strings, zero amounts and an offline friend.
 */
using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Lobby
{
    public sealed class MakerCode
    {
        public string Code = "";
        public long ExpiresAt;
        public string Page = "";
        public string Link = "";
    }

    public sealed class Invite
    {
        public Who From = new Who();
        public long ExpiresAt;
    }

    public sealed class Friend
    {
        public string AccountId = "";
        public string Nickname = "";
        public string State = "offline";
        public int PartySize;
        /// <summary>
        /// Any state other than exactly "offline" counts as online, including an empty or unknown
        /// one.
        /// </summary>
        public bool Online => State != "offline";
    }

    public sealed class WalletView
    {
        public long Microcents;
        public long Free;
        public long Held;
        public bool More;
        /// <summary>
        /// The list field is readonly, but the list itself can change: Wallet fills it, while
        /// TakeWallet leaves it alone.
        /// </summary>
        public readonly List<WalletLine> Lines = new List<WalletLine>();
    }

    public sealed class WalletLine
    {
        public long Seq;
        public string Kind = "";
        public long Microcents;
        public long BalanceAfter;
        public string What = "";
        public string Note = "";
        public string Words = "";
        public long At;
    }
}
