using System;
using System.Collections.Generic;
using System.Globalization;

using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Server
{
    /// <summary>One game the lobby offers: the mod's id, its answer about
    /// itself, its lobby, the card shown to players, and how to make a fresh
    /// instance of it.</summary>
    public sealed class OfferedMode
    {
        public readonly string Id;
        public readonly ModInfo Info;
        public readonly LobbySpec Lobby;
        public readonly string Card;
        private readonly Func<Mod> make;
        private readonly Mod probe;

        internal OfferedMode(string id, ModInfo info, LobbySpec lobby, string card, Func<Mod> make, Mod probe)
        {
            Id = id;
            Info = info;
            Lobby = lobby;
            Card = card;
            this.make = make;
            this.probe = probe;
        }

        public Mod Make()
        {
            return make();
        }

        /// <summary>The card without the mode's id at its head.</summary>
        public string CardWithoutId
        {
            get { return Catalogue.Card(null, Info, Lobby); }
        }

        /// <summary>The lobby the mod asks for with the given options.</summary>
        public LobbySpec LobbyFor(IDictionary<string, int> chosen)
        {
            // The probe is one instance of the mod kept for asking questions, apart from the fresh
            // ones Make returns.
            return probe.Lobby(new Options(Info, chosen));
        }

        /// <summary>Checks the options a player gave against the mod's own:
        /// every one must exist and take one of its choices. False with the
        /// reason in why otherwise.</summary>
        public bool Choose(Dictionary<string, object> given, out Dictionary<string, int> chosen, out string why)
        {
            chosen = new Dictionary<string, int>();
            why = null;
            foreach (var pair in given)
            {
                // Options the player leaves out are not added here; chosen holds only what was
                // given.
                var option = Info.Options.Find(o => o.Id == pair.Key);
                if (option == null)
                {
                    why = Info.Name + " has no option '" + pair.Key + "'";
                    return false;
                }
                // The value must be a whole number inside int's range before the cast, so a large
                // value cannot wrap around onto a valid choice.
                if (!Json.Whole(pair.Value, out long value) || value < int.MinValue || value > int.MaxValue
                    || Array.IndexOf(option.Choices, (int)value) < 0)
                {
                    why = option.Label + " cannot be " + Shown(pair.Value) + " in " + Info.Name + ": it is one of " + string.Join<int>(", ", option.Choices);
                    return false;
                }
                chosen[pair.Key] = (int)value;
            }
            return true;
        }

        // A value a player gave, as it is shown back to them
        private static string Shown(object v)
        {
            // JSON numbers come in as doubles, so they are shown without a trailing fraction when
            // whole.
            if (v is double number)
                return number.ToString("0.###", CultureInfo.InvariantCulture);
            if (v is string text)
                return "\"" + text + "\"";
            return v != null ? v.ToString() : "nothing";
        }
    }
}
