/*
 * Checks game modes that are given as factory functions, keeps the ones that pass, and builds a
 * JSON card for each. Add and Check both start with Describe, which makes a probe mod, fills its
 * ModInfo and asks it for a default LobbySpec. CardProblem then tests the static limits.
 * SeatsProblem runs only if those pass: it asks the probe's lobby again for every single option
 * choice and compares the result with the card. Add also prefixes the id, rejects a duplicate id
 * or a catalogue that is already full, and stores the result, which CardsJson later joins into one
 * array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Server
{
    public sealed class Catalogue
    {
        /// <summary>
        /// Goes in front of every id in Add, so prefix "t-" and mode id "race" give "t-race". When
        /// it is not empty, Add also appends TestMark to the mode's name.
        /// </summary>
        private readonly string prefix;
        private readonly List<OfferedMode> modes = new List<OfferedMode>();

        public const string TestMark = " (test)";

        private const int MostModes = 32;
        private const int MostOptions = 8;
        private const int MostChoices = 16;
        private const int MostTeams = 8;
        private const int MostSeats = 64;

        /// <summary>
        /// A null prefix becomes empty, so modes keep their own ids and names.
        /// </summary>
        public Catalogue(string idPrefix = "") { prefix = idPrefix ?? ""; }

        public IReadOnlyList<OfferedMode> Modes => modes;

        public bool TryGet(string id, out OfferedMode mode)
        {
            // Linear search by exact id. Add rejects duplicate ids, so at most one mode can match.
            mode = modes.Find(m => m.Id == id);
            return mode != null;
        }

        /// <summary>
        /// Карточки JSON-массивом, готовые лечь в пакет входа.
        /// </summary>
        public string CardsJson()
        {
            // Each card is already a JSON object and is appended as it is. An empty catalogue
            // gives "[]".
            var Sb = new StringBuilder("[");
            for (var I = 0; I < modes.Count; I++)
                Sb.Append(I > 0 ? "," : "").Append(modes[I].Card);
            return Sb.Append(']').ToString();
        }

        /// <summary>
        /// Берёт мод только если он говорит карточку, которую пишет: иначе сервер бы её предлагал, а играл
        /// без неё — телефон отвечал бы на слово, что сервер не сдержал. Ошибка — на английском, без точки:
        /// это слово сервера о том, что с режимом, и он печатается в журнале.
        /// </summary>
        /// <returns>Что пошло не так, или null.</returns>
        public string Add(Func<Mod> make)
        {
            // A failed description returns its message without the "mode '…':" lead, because the
            // id is not known yet.
            if (!Describe(make, out var probe, out var info, out var lobby, out var why)) return why;

            var id = prefix + info.Id;
            // The name changes before it is validated, so the 40-character limit counts the mark.
            // A 35-character name becomes 42 characters and is rejected.
            if (prefix.Length > 0) info.Name = info.Name.Trim() + TestMark;
            // The lobby is probed for every choice only after the card's static limits pass.
            why = CardProblem(id, info, lobby) ?? SeatsProblem(probe, info, lobby);
            if (why == null && modes.Exists(m => m.Id == id)) why = "another mode has that id already";
            if (why == null && modes.Count >= MostModes)
                why = $"a server offers at most {MostModes} modes";
            // Example: "mode 't-race': another mode has that id already".
            if (why != null) return "mode '" + id + "': " + why;

            modes.Add(new OfferedMode(id, info, lobby, Card(id, info, lobby), make, probe));
            return null;
        }

        /// <summary>
        /// Like Add, but with no prefix, no id format check, no duplicate or count check, and
        /// nothing stored. An error comes back without the mode lead.
        /// </summary>
        public static string Check(string id, Func<Mod> make, out OfferedMode mode)
        {
            mode = null;
            if (!Describe(make, out var probe, out var info, out var lobby, out var why)) return why;

            why = CardProblem(id, info, lobby, checkId: false) ?? SeatsProblem(probe, info, lobby);
            if (why != null) return why;

            mode = new OfferedMode(id, info, lobby, Card(id, info, lobby), make, probe);
            return null;
        }

        /// <summary>
        /// То, что один вызов Mod.Describe/Lobby требует от сборки. Проверка намеренно рыхлая: за ней
        /// лежит не приёмщик, а разговор с человеком, какой режим получил.
        /// </summary>
        private static bool Describe(Func<Mod> make, out Mod probe, out ModInfo Info, out LobbySpec Lobby, out string why)
        {
            Info = new ModInfo();
            probe = null;
            Lobby = null;
            why = null;
            try
            {
                // Any exception is caught, from the factory, Describe or Lobby. A null mod from
                // the factory fails as a NullReferenceException on the next line.
                probe = make();
                probe.Describe(Info);
                // The default lobby is asked with a null choice map, while SeatsProblem passes a
                // map holding one option's choice. Add and Check keep this lobby as what the card
                // promises.
                Lobby = probe.Lobby(new Options(Info, null));
                return true;
            }
            catch (Exception E)
            {
                why = "a mode could not describe itself: " + E.Message;
                return false;
            }
        }

        /// <summary>
        /// Слово о режиме для лобби и для входа. <paramref name="id"/> пишется, только если он задан.
        /// </summary>
        internal static string Card(string id, ModInfo info, LobbySpec lobby)
        {
            // Add and Check always pass an id. With a null id the card has no "id" field.
            var Sb = new StringBuilder("{");
            if (id != null) { Sb.Append("\"id\":"); Json.Quote(Sb, id); Sb.Append(','); }
            // Names and labels are trimmed here, just as Text trims them before measuring.
            Sb.Append("\"name\":"); Json.Quote(Sb, info.Name.Trim());
            Sb.Append(",\"blurb\":"); Json.Quote(Sb, (info.Blurb ?? "").Trim());
            Sb.Append(",\"options\":[");
            for (var I = 0; I < info.Options.Count; I++)
            {
                var O = info.Options[I];
                Sb.Append(I > 0 ? ",{\"id\":" : "{\"id\":"); Json.Quote(Sb, O.Id);
                Sb.Append(",\"name\":"); Json.Quote(Sb, O.Label.Trim());
                Sb.Append(",\"choices\":[");
                for (var J = 0; J < O.Choices.Length; J++)
                    Sb.Append(J > 0 ? "," : "").Append(Json.Number(O.Choices[J]));
                Sb.Append("],\"start\":").Append(Json.Number(O.Start)).Append('}');
            }
            Sb.Append("],\"teams\":[");
            for (var I = 0; I < lobby.Teams.Length; I++)
            {
                Sb.Append(I > 0 ? ",{\"id\":" : "{\"id\":"); Json.Quote(Sb, lobby.TeamIds[I]);
                Sb.Append(",\"name\":"); Json.Quote(Sb, lobby.Teams[I].Trim());
                // The colour is written as '#' and six uppercase hex digits, so 255 becomes
                // "#0000FF".
                Sb.Append(",\"color\":\"#").Append(lobby.TeamColors[I].ToString("X6", CultureInfo.InvariantCulture)).Append("\"}");
            }
            Sb.Append("],\"seats\":").Append(Json.Number(lobby.Seats));
            if (info.SeatsFrom != null) { Sb.Append(",\"seatsFrom\":"); Json.Quote(Sb, info.SeatsFrom); }
            Sb.Append(",\"minPlayers\":").Append(Json.Number(lobby.MinPlayers));
            // True only when the Matchmaking flag is set in info.Play.
            Sb.Append(",\"matchmaking\":").Append((info.Play & Play.Matchmaking) != 0 ? "true" : "false");
            Sb.Append(",\"contentLevel\":").Append(Json.Number(info.ContentLevel));
            return Sb.Append('}').ToString();
        }

        /// <summary>То, чем карточка рискует лгать, решается здесь, до первого телефона.</summary>
        private static string CardProblem(string id, ModInfo info, LobbySpec lobby, bool checkId = true)
        {
            // Check turns the id test off because it gets no prefixed id to hold to the
            // catalogue's rule.
            if (checkId && !Id(id, 48, optionId: false, dash: true))
                return "its id '" + id + "' must be 1 to 48 small letters, digits, _ or -, starting with a letter or digit";
            if (!Text(info.Name, 1, 40)) return "its name must be 1 to 40 characters";
            if (!Text(info.Blurb ?? "", 0, 200)) return "its blurb must be at most 200 characters";
            if (info.Options.Count > MostOptions)
                return $"it has {info.Options.Count} options; a card shows at most {MostOptions}";

            // This set finds repeated option ids. It is cleared and used again for team ids.
            var Names = new HashSet<string>();
            foreach (var O in info.Options)
            {
                if (!Id(O.Id, 32, optionId: true)) return "option '" + O.Id + "': an option's id must be a letter then up to 31 letters, digits or _";
                if (!Names.Add(O.Id)) return "option '" + O.Id + "' is there twice";
                if (!Text(O.Label, 1, 40)) return "option '" + O.Id + "': its name must be 1 to 40 characters";
                // Пустой список не уполномочивает выбирать: телефон отвечал бы значением, которого сервер не имеет.
                if (O.Choices.Length == 0 || O.Choices.Length > MostChoices)
                    return $"option '{O.Id}' must have 1 to {MostChoices} choices";
                // A set smaller than the array means a value repeats: choices {2, 4, 2} give a set
                // of 2 against a length of 3.
                if (new HashSet<int>(O.Choices).Count != O.Choices.Length)
                    return "option '" + O.Id + "' repeats a choice";
                foreach (var C in O.Choices)
                    if (C < -1000000 || C > 1000000)
                        return "option '" + O.Id + "': a choice must be from -1000000 to 1000000";
                // The start value must be one of the choices, so the card never offers a default
                // that cannot be chosen.
                if (Array.IndexOf(O.Choices, O.Start) < 0)
                    return $"option '{O.Id}' starts on {O.Start}, which is not one of its choices";
            }

            var Groups = lobby.Teams.Length;
            // Zero teams is allowed and means a mode without teams. One team, or more than eight,
            // is rejected.
            if (Groups is 1 or > MostTeams) return $"it has {Groups} teams; a mode has none or 2 to {MostTeams}";
            // Card reads Teams, TeamIds and TeamColors at the same index, so all three must be the
            // same length.
            if (lobby.TeamIds.Length != Groups || lobby.TeamColors.Length != Groups)
                return "its lobby must give every team an id and a colour";

            Names.Clear();
            for (var I = 0; I < Groups; I++)
            {
                // Team ids may start with a digit, like mode ids. The length limit is 16.
                if (!Id(lobby.TeamIds[I], 16, optionId: false, dash: true))
                    return "team '" + lobby.TeamIds[I] + "': a team's id must be 1 to 16 small letters, digits, _ or -";
                if (!Names.Add(lobby.TeamIds[I])) return "team '" + lobby.TeamIds[I] + "' is there twice";
                if (!Text(lobby.Teams[I], 1, 24)) return "team '" + lobby.TeamIds[I] + "': its name must be 1 to 24 characters";
                // The colour must fit in 24 bits, so Card's six hex digits cover it.
                if (lobby.TeamColors[I] is < 0 or > 0xFFFFFF)
                    return "team '" + lobby.TeamIds[I] + "': its colour must be 0xRRGGBB";
            }

            if (lobby.Seats is < 1 or > MostSeats) return $"it has {lobby.Seats} seats; a mode has 1 to {MostSeats}";
            if (lobby.MinPlayers is < 1 or > MostSeats)
                return $"it needs {lobby.MinPlayers} players to start; that must be 1 to {MostSeats}";
            if (info.ContentLevel is < 0 or > 1_000_000)
                return "its content level must be 0 to 1000000";

            // Места, зависящие от выбора, должны быть названы, и каждый их вариант — в границах, какие
            // телефон ответ только что проверял: иначе лобби показало бы одно, а играли бы с другим.
            if (info.SeatsFrom != null)
            {
                // Takes the first option whose id matches SeatsFrom.
                var Chosen = info.Options.Find(o => o.Id == info.SeatsFrom);
                if (Chosen == null) return "its seats come from option '" + info.SeatsFrom + "', which it does not have";
                foreach (var C in Chosen.Choices)
                    if (C is < 1 or > MostSeats)
                        return $"its seats come from '{info.SeatsFrom}', whose choices must all be 1 to {MostSeats}";
            }
            return null;
        }

        /// <summary>
        /// For each option and each of its choices, builds Options holding only that one choice and
        /// asks the probe's lobby again. Any exception from the lobby becomes the returned message.
        /// </summary>
        private static string SeatsProblem(Mod probe, ModInfo info, LobbySpec lobby)
        {
            try
            {
                foreach (var O in info.Options)
                    foreach (var C in O.Choices)
                    {
                        var Other = probe.Lobby(new Options(info, new Dictionary<string, int> { [O.Id] = C }));
                        // Without SeatsFrom, every variant must keep the default seat count. When
                        // the option being tried is SeatsFrom, the seats must equal that choice.
                        // For any other option, they must equal what default Options give for
                        // SeatsFrom. Example: trying "size" = 2 promises 2 seats.
                        var Promised = info.SeatsFrom == null ? lobby.Seats
                            : O.Id == info.SeatsFrom ? C
                            : new Options(info, null).Int(info.SeatsFrom);
                        if (Other.Seats != Promised)
                            return $"with {O.Id} {C} it has {Other.Seats} seats, but its card says {Promised}"
                                   + (info.SeatsFrom == null ? ": name the option its seats come from (SeatsFrom)" : "");
                        // Team ids are compared in order, as comma-joined strings. A change in
                        // team order or team ids, or in the minimum player count, rejects the
                        // mode.
                        if (string.Join(",", Other.TeamIds) != string.Join(",", lobby.TeamIds)
                            || Other.MinPlayers != lobby.MinPlayers)
                            return $"with {O.Id} {C} its teams or the players it needs change, which a card cannot say";
                    }
                return null;
            }
            catch (Exception E)
            {
                return "its lobby failed for some options: " + E.Message;
            }
        }

        /// <summary>
        /// Option ids must start with a letter of either case and may not contain a dash. Mode and
        /// team ids use only small letters and may start with a digit. Later characters may be
        /// letters, digits, '_', or '-' when dash is set. So "2v2" is a valid mode id but not a
        /// valid option id.
        /// </summary>
        private static bool Id(string s, int longest, bool optionId, bool dash = false)
        {
            if (string.IsNullOrEmpty(s) || s.Length > longest) return false;
            for (var I = 0; I < s.Length; I++)
            {
                var C = s[I];
                var Letter = optionId ? C is >= 'a' and <= 'z' or >= 'A' and <= 'Z' : C is >= 'a' and <= 'z';
                var Digit = C is >= '0' and <= '9';
                // At the first character this allows a letter, or a digit only when optionId is
                // false.
                if (I == 0 && !Letter && !(!optionId && Digit)) return false;
                if (!Letter && !Digit && C != '_' && !(dash && C == '-')) return false;
            }
            return true;
        }

        /// <summary>
        /// Null fails. Length is measured after trimming, and any control character below space, or
        /// DEL, fails the text.
        /// </summary>
        private static bool Text(string s, int shortest, int longest)
        {
            if (s == null) return false;
            s = s.Trim();
            if (s.Length < shortest || s.Length > longest) return false;
            foreach (var C in s)
                if (C is < ' ' or '\u007f') return false;
            return true;
        }
    }
}
