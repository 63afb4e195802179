using System;
using Vellevan.Lobby;
using UnityEngine;

namespace Vellevan
{
    /// <summary>The lobby in the game: signs in, keeps the lobby client polled, and sends the game into the
    ///     match a ticket names when the game is waiting in the lobby (Game.InLobby).</summary>
    public sealed class Online : MonoBehaviour
    {
        /// <summary>The backend asked when nothing else is named.</summary>
        public const string DefaultBackend = "https://lobby.backend.example/api/game";

        /// <summary>Set before the lobby connects; wins over the command line.</summary>
        public static string BackendOverride;

        public Game game;

        public string Problem { get; private set; }
        /// <summary>A request is in flight.</summary>
        public bool Busy { get; private set; }
        /// <summary>A note shown to the player for a few seconds.</summary>
        public string Note { get; private set; }
        public enum Step { Off, Starting, Offline, Nickname, Lobby }
        public Step Now { get; private set; }
        /// <summary>The lobby client, once Begin has made it.</summary>
        public LobbyClient Client { get; private set; }
        /// <summary>Where the backend is: the override, then "-backend" on the command line, then the default.</summary>
        public static string BackendUrl
        {
            get
            {
                if (!string.IsNullOrEmpty(BackendOverride)) return BackendOverride;
                string[] args = System.Environment.GetCommandLineArgs();
                int i = System.Array.IndexOf(args, "-backend");
                // A trailing "-backend" with no value falls back to the default.
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : DefaultBackend;
            }
        }

        /// <summary>Ask the backend to let this computer in.</summary>
        public void Begin()
        {
            // A connect in progress or already done is not started twice; Offline and Off may
            // retry.
            if (Now == Step.Lobby || Now == Step.Starting || Now == Step.Nickname) return;
            if (Client == null)
            {
                Client = new LobbyClient(BackendUrl, new PrefsKeep());
                Client.Trace = text => Debug.Log("[Lobby] " + text);
            }
            Connect();
        }

        public void TryAgain() => Connect();

        private async void Connect()
        {
            Now = Step.Starting;
            Problem = null;
            Busy = true;
            Reply health = await Client.Health();
            // The await can finish after the object is destroyed; Unity's null check stops work on
            // a dead component.
            if (this == null) return;
            Busy = false;
            if (!health.Ok)
            {
                Offline(health);
                return;
            }
            // With no kept account the player must pick a nickname before sign-in.
            if (!Client.HasAccount)
            {
                Now = Step.Nickname;
                return;
            }
            Busy = true;
            Reply signed = await Client.SignIn();
            if (this == null) return;
            Busy = false;
            if (signed.Ok)
            {
                EnterLobby();
                return;
            }
            // A 401 means the kept account is gone, so a new one is asked for rather than showing
            // the backend as down.
            if (signed.Status == 401)
            {
                // The kept token was not found.
                Now = Step.Nickname;
                Problem = "The account kept on this computer was not found any more. Pick a nickname to start again.";
                return;
            }
            Offline(signed);
        }

        private void Offline(Reply why)
        {
            Now = Step.Offline;
            Problem = LobbyWords.Sentence(why.Error);
        }

        public async void CreateAccount(string nickname)
        {
            // Ignored while another request runs or before Begin has made the client.
            if (Busy || Client == null) return;
            Busy = true;
            Problem = null;
            Reply reply = await Client.CreateAccount(nickname);
            if (this == null) return;
            Busy = false;
            if (reply.Ok) EnterLobby();
            else Problem = LobbyWords.Sentence(reply.Error);
        }

        private void EnterLobby()
        {
            Now = Step.Lobby;
            Problem = null;
            Client.GoLive();
            Client.LoadParty();
            Client.LoadFriends();
            Client.LoadModes();
        }

        /// <summary>Stops the lobby's live feed and starts it again.</summary>
        public void PlayHere()
        {
            Client.StopLive();
            Client.GoLive();
        }

        /// <summary>Runs a lobby call, and tells the player if it was refused.</summary>
        public async void Do(System.Threading.Tasks.Task<Reply> call)
        {
            Reply reply = await call;
            // This may be gone by the time the reply comes.
            if (this != null && !reply.Ok) Say(LobbyWords.Refused(reply, (Client?.Party?.Mode?.Card.Id ?? "").StartsWith("world:", StringComparison.Ordinal)), 7f);
        }

        /// <summary>Tell the player what happened, where they are looking.</summary>
        public void Say(string text, float seconds = 7f)
        {
            Note = text;
            noteUntil = Time.unscaledTime + seconds;
        }

        private float noteUntil;
        private int refusalsSeen;
        private bool owesReturn, returning, retried;
        private float nextReturn;
        private string joining;   // the match the last ticket was for
        private readonly WorkshopAccount workshopAccount = new WorkshopAccount();

        private void Update()
        {
            if (Client == null) return;
            Client.Poll();
            if (Note != null && Time.unscaledTime > noteUntil) Note = null;
            if (Now != Step.Lobby) return;

            workshopAccount.Tick(Client, Time.unscaledTime);

            // A ticket handed over while the game waits in the lobby: go where it says.
            if (Client.Ticket != null && game.InLobby)
            {
                MatchTicket ticket = Client.TakeTicket();
                joining = ticket.MatchId;
                Note = null;
                Debug.Log($"[Lobby] joining match {ticket.MatchId} on {ticket.ServerId} ({ticket.Address}:{ticket.Port}), " +
                          $"team {ticket.Team ?? "none"}" +
                          (ticket.GameId != null ? $", level {ticket.GameId} v{ticket.Version}" : ""));
                // A ticket naming a game goes to a level, else straight to the address and port.
                if (ticket.GameId != null) game.JoinLevel(ticket, Client.Nickname, ticket.World ? WorldName(ticket.MatchId, ticket.GameId) : null);
                else game.JoinMatch(ticket.Address, ticket.Port, Client.Nickname, ticket.Ticket);
            }

            // A start the host refused.
            if (Client.StartRefusals != refusalsSeen)
            {
                refusalsSeen = Client.StartRefusals;
                string modeId = Client.Party?.Mode?.Card.Id ?? "";
                Say(LobbyWords.NotOpened(Client.StartRefused, modeId.StartsWith("world:", StringComparison.Ordinal)), 9f);
            }

            // Only one return is in flight at a time; failed tries wait for nextReturn.
            if (owesReturn && !returning && Time.unscaledTime >= nextReturn) SendReturn();
        }

        /// <summary>Tells the lobby the player is back, trying again in three seconds while it cannot be reached.</summary>
        private async void SendReturn()
        {
            returning = true;
            Reply reply = await Client.Return();
            if (this == null) return;
            returning = false;
            // Only an unreachable lobby is retried; any other reply, even a refusal, settles the
            // debt.
            if (!reply.Unreachable) owesReturn = false;
            else nextReturn = Time.unscaledTime + 3f;
        }

        /// <summary>A world's printed name, from the party's mode or the public list of worlds.</summary>
        private string WorldName(string worldId, string gameId)
        {
            var card = Client.Party?.Mode?.Card;
            if (card?.World != null && card.World.WorldId == worldId && !string.IsNullOrEmpty(card.Name))
                return card.Name;
            string named = Client.Worlds.Find(w => w.WorldId == worldId)?.Name;
            if (!string.IsNullOrEmpty(named)) return named;
            return card?.Level != null && card.Level.GameId == gameId && !string.IsNullOrEmpty(card.Name)
                ? card.Name : null;
        }

        // The match-over path.

        /// <summary>Whether the lobby is still owed word that the player is back from a match.</summary>
        public bool OwesReturn => owesReturn;

        public bool CanRejoin => Now == Step.Lobby
            && Client?.Party?.Find(Client.AccountId) is { InMatch: true }
            && !owesReturn && game.InLobby;

        public void Rejoin()
        {
            // Marked as retried so a failed rejoin ends the match quietly rather than asking
            // again.
            retried = true;
            Do(Client.NewTicket());
        }

        public void MatchOver(string why, bool joined)
        {
            // A ticket answered but never accepted is no ticket at all: ask for one more before
            // telling the player it is over, and say nothing about it when the second one comes.
            if (!joined && !retried && joining != null)
            {
                retried = true;
                Debug.Log($"[Lobby] could not join ({why}): asking for a fresh ticket");
                AskAgain(why);
                return;
            }
            retried = false;
            joining = null;
            if (why != null) Say(why, 9f);
            owesReturn = true;
            // Zero sends the return on the next Update.
            nextReturn = 0f;
        }

        private async void AskAgain(string why)
        {
            Reply reply = await Client.NewTicket();
            if (this == null || reply.Ok) return;
            // If the new ticket is refused, retried is now set, so this call ends the match.
            MatchOver(why, false);
        }

        private void OnDestroy() => Client?.Dispose();
    }
}
