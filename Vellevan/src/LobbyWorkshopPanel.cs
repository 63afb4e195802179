/*
 * Builds a full-screen lobby overlay that lists the levels on this computer, lets the player play,
 * build or reset each one, open a coding agent, start a new level from a starter, and put a level
 * on the servers. Open installs the workshop, reads the levels and draws. Tick then rereads them
 * once a second and redraws only when the Key string of everything shown has changed. Draw throws
 * the whole card away and rebuilds it, carrying over the scroll offset, search text, focus and
 * caret. Every button goes through B, which plays the click before its action, and most actions
 * change the shared message fields and then call Draw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace Vellevan;

/// <summary>
/// The lobby's "My games" panel: the game's own levels, and how to change one.
/// </summary>
public sealed class LobbyWorkshopPanel
{
    public const string Title = "MY GAMES";

    /// <summary>Shown in the list when there are no levels.</summary>
    public const string EmptyWords =
        "No levels yet. Open your agent and tell it what game you want to make.";

    /// <summary>Shown above "Start a new world" until it is answered.</summary>
    public const string NewWorldQuestion =
        "Start a new world? The one you have is put aside, not deleted.";

    /// <summary>A new world that is being asked about, by level id.</summary>
    string? askingNewWorld;

    /// <summary>Shown under the buttons for a while after Claude is opened.</summary>
    public const string ClaudeOpeningWords =
        "Claude is opening. Say yes to the folder, then press Enter.";

    /// <summary>
    /// Chosen over ClaudeOpeningWords in OpenAgent when the agent is Codex.
    /// </summary>
    public const string CodexOpeningWords =
        "Codex is opening in the ChatGPT app. Press Enter to start. If it asks, trust the Vellevan folder.";

    /// <summary>
    /// Added to Time.unscaledTime in OpenAgent; Tick clears the words once that moment passes.
    /// </summary>
    public const float OpeningWordsSeconds = 20f;

    /// <summary>Words for the choice of agent that has not been downloaded.</summary>
    public static string MissingWords(string agent) =>
        AgentApps.IsCodex(agent)
            ? "Codex isn't on this computer yet. It comes in the ChatGPT app."
            : "Claude isn't on this computer yet.";

    /// <summary>How to start the agent from a terminal instead.</summary>
    public static string TerminalWords(string agent, string folder) =>
        $"Or, in a terminal: go to {folder} and start {AgentApps.Command(agent)}.";

    /// <summary>When a level was last played, in words a child can follow.</summary>
    public static string LastPlayed(long unixSeconds)
    {
        // Both sides are compared as local calendar dates, so the wording does not depend on how
        // many hours have passed. For example, 23:50 yesterday read at 00:10 today gives
        // "yesterday at 23:50".
        DateTimeOffset at = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime();
        DateTime day = DateTimeOffset.Now.Date;
        string time = at.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (at.Date == day) return $"today at {time}";
        if (at.Date == day.AddDays(-1)) return $"yesterday at {time}";
        // Anything not today or yesterday, later dates included, shows only day and month, such as
        // "on 3 March", in the invariant culture.
        return $"on {at.ToString("d MMMM", CultureInfo.InvariantCulture)}";
    }

    /// <summary>Words shown after an agent was opened, until they time out.</summary>
    string? openingWords;
    /// <summary>
    /// Time.unscaledTime after which openingWords is dropped, so a paused time scale does not
    /// freeze it.
    /// </summary>
    float openingWordsUntil;
    /// <summary>
    /// Agent name whose app was reported missing; while it is set, Bottom adds the Missing notice.
    /// </summary>
    string? missingApp;

    public readonly VisualElement Root;
    readonly Game game;
    /// <summary>
    /// Invoked before the action of every button made through B; it may be null.
    /// </summary>
    readonly Action click;
    readonly VisualElement card;
    /// <summary>
    /// Text for the gold notice under the heading. It comes from Open's argument, a failed
    /// Workshop.Install, a failed OpenAgent or a failed NewLevel.
    /// </summary>
    string? problem;
    /// <summary>
    /// True only when Workshop.Install reported no issue. While false, no levels are read and the
    /// card offers only Close.
    /// </summary>
    bool ready;
    /// <summary>
    /// Unscaled time of the next reread; Read sets it one second ahead.
    /// </summary>
    float nextRead;
    /// <summary>
    /// Key() as of the last Draw; Tick redraws only when the current key differs from it.
    /// </summary>
    string? drawnKey;
    public readonly LevelLines Servers;
    /// <summary>
    /// The list from the last Draw, kept so its scroll offset can be saved before the next rebuild.
    /// </summary>
    ScrollView? shownList;
    Vector2 scrolled;
    readonly TextField searchField;
    /// <summary>
    /// Stays null when there are no levels, so Filter then leaves it alone.
    /// </summary>
    Label? noMatch;

    public bool IsOpen { get; private set; }
    List<Workshop.Level> levels = [];
    string search = "";
    /// <summary>
    /// Rebuilt by every Draw, so Filter can show or hide rows while someone types without a full
    /// redraw.
    /// </summary>
    readonly List<(Workshop.Level, VisualElement)> rows = [];

    public LobbyWorkshopPanel(Game game, Action click)
    {
        this.game = game;
        this.click = click;
        // The client is handed over only while the online step is Lobby; at any other step, or
        // with no game or connection, the provider yields null.
        Servers = new LevelLines(() =>
        {
            if (game != null && game.online != null && game.online.Now == Online.Step.Lobby)
            {
                return game.online.Client;
            }
            return null;
        }, new PrefsKeep(), CheckHere);

        Root = new VisualElement { name = "games" };
        Ui.Fill(Root);
        Root.style.backgroundColor = Dim;
        // Starts hidden; Draw shows it only while IsOpen.
        Root.style.display = DisplayStyle.None;

        card = Ui.Panel("games-panel", 36f);
        card.style.position = Position.Absolute;
        card.style.left = Length.Percent(50);
        card.style.top = Length.Percent(50);
        // Placing the top-left corner at 50% and moving it back by half its own size centres the
        // card for any size.
        card.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
        card.style.width = 1180f;
        card.style.maxWidth = Length.Percent(96);
        card.style.maxHeight = Length.Percent(94);
        // Same colour as Ui.Card but fully opaque, so the dim overlay does not show through.
        card.style.backgroundColor = new Color(Ui.Card.r, Ui.Card.g, Ui.Card.b, 1f);
        Root.Add(card);

        // Made once and added back to the card on each Draw, so its text and callback survive
        // card.Clear.
        searchField = SearchField();
        searchField.RegisterValueChangedCallback(e =>
        {
            // Typing only refilters the rows already built; search is not part of Key, so no
            // redraw happens.
            search = e.newValue ?? "";
            Filter();
        });
    }

    static TextField SearchField()
    {
        TextField field = new TextField { name = "games-search" };
        field.maxLength = 40;
        field.textEdition.placeholder = SearchWords;
        field.textEdition.hidePlaceholderOnFocus = true;
        field.style.fontSize = 22f;
        Ui.NoMargin(field);
        field.style.marginTop = 16f;
        // The inner text element may not be found; in that case the field keeps its default look.
        VisualElement? text = field.Q(TextInputBaseField<string>.textInputUssName);
        if (text != null)
        {
            text.style.backgroundColor = new Color(0.97f, 0.98f, 1f);
            text.style.color = Ui.OnGold;
            text.style.fontSize = 22f;
            text.style.height = 40f;
            text.style.unityTextAlign = TextAnchor.MiddleLeft;
            Ui.Round(text, 10f);
            Ui.Border(text, 0f, Color.clear);
            Ui.Pad(text, 0f, 14f);
        }
        return field;
    }

    void Filter()
    {
        // Case-insensitive substring match on the trimmed search against either the name or the
        // id; an empty search shows every row. For example, "lan" matches name "Lantern Night" and
        // id "lantern-night".
        string shown = search.Trim();
        int matches = 0;
        foreach ((Workshop.Level level, VisualElement row) in rows)
        {
            bool match = shown.Length == 0
                || level.Name.IndexOf(shown, StringComparison.OrdinalIgnoreCase) >= 0
                || level.Id.IndexOf(shown, StringComparison.OrdinalIgnoreCase) >= 0;
            Ui.Show(row, match);
            if (match) matches++;
        }
        // The no-match line shows only when there are rows and every one of them is hidden.
        if (noMatch != null) Ui.Show(noMatch, rows.Count > 0 && matches == 0);
    }

    /// <param name="levelProblem">
    /// What is wrong with the level being opened, shown above the list.
    /// Null when it opened fine.
    /// </param>
    public void Open(string? levelProblem = null)
    {
        // Each opening starts at the top with an empty search; SetValueWithoutNotify clears the
        // field without firing the filter callback.
        IsOpen = true;
        problem = levelProblem;
        scrolled = Vector2.zero;
        search = "";
        searchField.SetValueWithoutNotify("");
        string? issue = Workshop.Install();
        ready = issue == null;
        // An install issue replaces any level problem passed in, and ready stays false.
        if (issue != null) problem = issue;
        Read();
        Draw();
    }

    public void Close()
    {
        // Draw with IsOpen false hides the root and empties the card. askingNewWorld is left as it
        // is.
        IsOpen = false;
        problem = null;
        openingWords = null;
        missingApp = null;
        Draw();
    }

    public void Tick()
    {
        // Nothing runs while closed or while the workshop is not installed.
        if (!IsOpen || !ready) return;
        if (openingWords != null && Time.unscaledTime >= openingWordsUntil) openingWords = null;
        // Levels are reread at most once a second. Between rereads, a redraw is checked for only
        // while some level is uploading, so upload progress can appear sooner.
        bool reread = Time.unscaledTime >= nextRead;
        if (reread) Read();
        else if (!Uploading()) return;
        // Redraws only when something shown has changed, so the list is not rebuilt every frame.
        if (Key() != drawnKey) Draw();
    }

    bool Uploading()
    {
        // True when any listed level's server line has an upload in progress.
        foreach (Workshop.Level level in levels)
        {
            if (Servers.Of(level.Id)?.Upload != null) return true;
        }
        return false;
    }

    void Read()
    {
        nextRead = Time.unscaledTime + 1f;
        // When not ready the list is emptied and Servers is not ticked.
        levels = ready ? Workshop.Levels() : [];
        if (ready) Servers.Tick(levels);
    }

    /// <summary>Null while the level's own check passes; else why it does not.</summary>
    static string? CheckHere(string levelId)
    {
        (int status, string words) = Workshop.Tool("check", levelId);
        // Exit status 0 means the check passed. Otherwise the tool's own output is returned, or a
        // fixed sentence when the output is empty.
        if (status == 0) return null;
        return words.Length > 0 ? words : "the level's check did not pass";
    }

    string Key()
    {
        // Joins every value that Draw puts on screen with separators, so any change shows up as a
        // different string.
        StringBuilder key = new StringBuilder();
        key.Append(IsOpen).Append('|').Append(ready).Append('|').Append(problem).Append('|').Append(Settings.Agent).Append('|')
            .Append(Servers.SignedIn).Append('|').Append(askingNewWorld).Append('|').Append(openingWords).Append('|').Append(missingApp);
        foreach (Workshop.Level level in levels)
        {
            // WorldSavedAt is divided by 60 so that saves within the same minute do not force a
            // redraw; LastPlayed only shows hours and minutes anyway.
            key.Append('|').Append(level.Id).Append(':').Append(level.Name).Append(':')
                .Append(level.LastNumber).Append(':').Append(level.LastTitle).Append(':')
                .Append(level.EditedSince).Append(':')
                .Append(Servers.Key(Servers.Of(level.Id))).Append(':')
                .Append(level.Stays).Append(':').Append(level.WorldSavedAt / 60);
        }
        return key.ToString();
    }

    /// <summary>
    /// Wraps a button's action so the shared click runs first.
    /// </summary>
    Button B(string name, string text, Action clicked, Ui.Kind kind, float size) => Ui.Button(name, text, () =>
    {
        click?.Invoke();
        clicked();
    }, kind, size);

    void Draw()
    {
        // The key is taken before building, so the next Tick compares against what this Draw
        // shows.
        drawnKey = Key();
        if (shownList != null) scrolled = shownList.scrollOffset;
        // card.Clear removes the search field from the panel and loses its focus, so whether it
        // was focused and where the caret was are saved first.
        VisualElement? focused = searchField.focusController?.focusedElement as VisualElement;
        bool typing = focused != null && (ReferenceEquals(focused, searchField) || searchField.Contains(focused));
        int caret = searchField.cursorIndex;
        shownList = null;
        rows.Clear();
        noMatch = null;
        card.Clear();
        // Hides the root when closed; the card has already been emptied.
        Ui.Show(Root, IsOpen);
        if (!IsOpen) return;

        Label titleWords = Ui.Text(Title, 44f, Ui.Paper, true, "games-title");
        titleWords.style.unityTextAlign = TextAnchor.MiddleCenter;
        card.Add(titleWords);

        Label about = Ui.Text(
            "Levels you are making on this computer. Only you can play them here; " +
            "put one on our servers to play it with your party.",
            22f, Ui.Soft, false, "games-about");
        about.style.unityTextAlign = TextAnchor.MiddleCenter;
        about.style.whiteSpace = WhiteSpace.Normal;
        about.style.marginTop = 4f;
        card.Add(about);

        if (problem != null)
        {
            VisualElement notice = new VisualElement { name = "games-problem-box" };
            notice.style.marginTop = 16f;
            notice.style.backgroundColor = new Color(1f, 0.78f, 0.18f, 0.12f);
            Ui.Round(notice, 12f);
            Ui.Pad(notice, 12f, 18f);
            Label words = Ui.Text(problem, 22f, Ui.Gold, true, "games-problem");
            words.style.whiteSpace = WhiteSpace.Normal;
            notice.Add(words);
            if (ready)
            {
                Label tell = Ui.Text("Tell your agent what it says here. The level was not opened.",
                    20f, Ui.Soft);
                tell.style.whiteSpace = WhiteSpace.Normal;
                tell.style.marginTop = 6f;
                notice.Add(tell);
            }
            card.Add(notice);
        }

        if (ready)
        {
            if (levels.Count > 0)
            {
                card.Add(searchField);
                // Gives focus and the caret position back so that typing is not interrupted by a
                // periodic redraw.
                if (typing)
                {
                    searchField.Focus();
                    searchField.SelectRange(caret, caret);
                }
            }

            // flexShrink lets the list take the space left in the height-capped card and scroll
            // instead of pushing Bottom off the card.
            ScrollView list = new ScrollView(ScrollViewMode.Vertical) { name = "games-list" };
            list.style.marginTop = 18f;
            list.style.flexShrink = 1;

            if (levels.Count == 0)
            {
                Label empty = Ui.Text(EmptyWords, 26f, Ui.Paper, false, "games-empty");
                empty.style.whiteSpace = WhiteSpace.Normal;
                empty.style.unityTextAlign = TextAnchor.MiddleCenter;
                empty.style.marginTop = 30f;
                empty.style.marginBottom = 30f;
                list.Add(empty);
            }

            // Only the first row gets the Main style on its Play button.
            for (int i = 0; i < levels.Count; i++)
            {
                VisualElement row = Row(levels[i], i == 0);
                rows.Add((levels[i], row));
                list.Add(row);
            }
            if (levels.Count > 0)
            {
                noMatch = Ui.Text(NoMatchWords, 24f, Ui.Soft, false, "games-no-match");
                noMatch.style.unityTextAlign = TextAnchor.MiddleCenter;
                noMatch.style.marginTop = 24f;
                noMatch.style.marginBottom = 24f;
                list.Add(noMatch);
            }
            // Applies the current search to the new rows before they are shown.
            Filter();
            card.Add(list);
            card.Add(Bottom());
            shownList = list;

            // The saved offset is applied from a one-shot geometry callback, which unregisters
            // itself, so it lands once the new content has been laid out. A zero offset needs no
            // restore.
            Vector2 keep = scrolled;
            if (keep != Vector2.zero)
            {
                EventCallback<GeometryChangedEvent>? back = null;
                back = e =>
                {
                    list.contentContainer.UnregisterCallback(back!);
                    list.scrollOffset = keep;
                };
                list.contentContainer.RegisterCallback(back);
            }
        }
        else
        {
            // Without a working workshop, the card shows only the heading, the problem and Close.
            VisualElement row = Ui.Row();
            row.style.marginTop = 26f;
            row.Add(Ui.Grow());
            row.Add(B("games-close", "Close", Close, Ui.Kind.Quiet, 26f));
            card.Add(row);
        }
    }

    VisualElement Row(Workshop.Level level, bool first)
    {
        VisualElement row = Ui.Row();
        // The level id makes element names unique per row.
        row.name = "level-" + level.Id;
        row.style.marginBottom = 10f;
        row.style.backgroundColor = new Color(1f, 1f, 1f, 0.06f);
        Ui.Round(row, 14f);
        Ui.Pad(row, 12f, 18f);

        VisualElement words = new VisualElement();
        words.style.flexGrow = 1;
        words.style.flexShrink = 1;
        words.style.marginRight = 16f;
        VisualElement nameLine = Ui.Row();
        Label name = Ui.Text(level.Name, 30f, Ui.Paper, true, "level-name-" + level.Id);
        name.style.flexShrink = 1;
        name.style.overflow = Overflow.Hidden;
        name.style.textOverflow = TextOverflow.Ellipsis;
        nameLine.Add(name);
        Label mode = Ui.Text("Development", 16f, Ui.OnGold, true, "level-state-" + level.Id);
        mode.style.backgroundColor = Ui.Soft;
        Ui.Round(mode, 9f);
        Ui.Pad(mode, 2f, 10f);
        mode.style.marginLeft = 12f;
        mode.style.flexShrink = 0;
        nameLine.Add(mode);
        words.Add(nameLine);

        Label detail = Ui.Text(level.Changes == 0
                ? "No saved change yet"
                : $"#{level.LastNumber}  {level.LastTitle}",
            20f, Ui.Soft, false, "level-change-" + level.Id);
        detail.style.marginTop = 2f;
        detail.style.overflow = Overflow.Hidden;
        detail.style.textOverflow = TextOverflow.Ellipsis;
        words.Add(detail);
        // Shown only when the level already has at least one saved change.
        if (level.EditedSince && level.Changes > 0)
        {
            Label edited = Ui.Text("Being changed: not saved yet", 18f, Ui.Gold, false, "level-edited-" + level.Id);
            edited.style.marginTop = 2f;
            words.Add(edited);
        }
        ServersLine(words, level);
        row.Add(words);

        // A kept world counts only when the level keeps one and a save time was recorded.
        bool stays = level.Stays && level.WorldSavedAt > 0;
        if (stays)
        {
            Label kept = Ui.Text("World last played " + LastPlayed(level.WorldSavedAt),
                18f, Ui.Soft, false, "level-world-" + level.Id);
            kept.style.marginTop = 2f;
            words.Add(kept);
        }

        // While a new world is being confirmed, the row shows only the question with Start and
        // Keep buttons and returns early, leaving out the agent, play and build buttons.
        if (askingNewWorld == level.Id)
        {
            Label ask = Ui.Text(NewWorldQuestion, 18f, Ui.Gold, false, "level-ask-" + level.Id);
            ask.style.marginTop = 4f;
            ask.style.whiteSpace = WhiteSpace.Normal;
            words.Add(ask);
            Button reset = B("new-world-yes-" + level.Id, "Start a new world", () =>
            {
                askingNewWorld = null;
                // Same call as Play, but with true as the third argument.
                game.PlayLevel(level.Id, false, true);
            }, Ui.Kind.Main, 22f);
            reset.style.marginRight = 10f;
            reset.style.flexShrink = 0;
            row.Add(reset);
            Button keep = B("new-world-no-" + level.Id, "Keep it", () =>
            {
                askingNewWorld = null;
                Draw();
            }, Ui.Kind.Quiet, 22f);
            keep.style.flexShrink = 0;
            row.Add(keep);
            return row;
        }

        Button agent = B("agent-" + level.Id, "Open agent", () => OpenAgent(level.Id), Ui.Kind.Plain, 22f);
        agent.style.marginRight = 10f;
        agent.style.flexShrink = 0;
        row.Add(agent);
        // With a kept world the button reads "Continue" and its name starts with "continue-";
        // otherwise "Play here".
        Button play = B((stays ? "continue-" : "play-") + level.Id, stays ? "Continue" : "Play here",
            () => game.PlayLevel(level.Id, false, false), first ? Ui.Kind.Main : Ui.Kind.Plain, 22f);
        play.style.flexShrink = 0;
        row.Add(play);
        if (stays)
        {
            Button reset = B("new-world-" + level.Id, "New world", () =>
            {
                // Clicking only marks the row as asking; the next Draw builds the question.
                askingNewWorld = level.Id;
                Draw();
            }, Ui.Kind.Plain, 22f);
            reset.style.marginLeft = 10f;
            reset.style.flexShrink = 0;
            row.Add(reset);
        }
        // Same call as Play, but with true as the second argument.
        Button build = B("build-" + level.Id, "Build", () => game.PlayLevel(level.Id, true, false), Ui.Kind.Plain, 22f);
        build.style.marginLeft = 10f;
        build.style.flexShrink = 0;
        row.Add(build);
        return row;
    }

    VisualElement Bottom()
    {
        VisualElement messages = new VisualElement();
        messages.style.marginTop = 14f;
        messages.style.flexShrink = 0;

        VisualElement agentLine = Ui.Row();
        Label chooser = Ui.Text("My agent:", 22f, Ui.Soft);
        chooser.style.marginRight = 12f;
        agentLine.Add(chooser);
        // The button of the current Settings.Agent gets the Main style. Choosing one clears the
        // opening and missing-app messages, because they were about the previous choice.
        foreach ((string name, string words) in new[] { ("claude", "Claude"), ("codex", "Codex") })
        {
            string chosen = name;
            Button choice = B("games-agent-" + name, words, () =>
            {
                Settings.Agent = chosen;
                openingWords = null;
                missingApp = null;
                Draw();
            }, Settings.Agent == name ? Ui.Kind.Main : Ui.Kind.Quiet, 20f);
            choice.style.marginRight = 8f;
            agentLine.Add(choice);
        }
        messages.Add(agentLine);

        VisualElement starters = Ui.Row();
        starters.style.marginTop = 10f;
        Label newFrom = Ui.Text("New level from:", 22f, Ui.Soft);
        newFrom.style.marginRight = 4f;
        starters.Add(newFrom);
        foreach ((string name, string words) in new[]
        {
            ("bridge-rush", "Bridge Rush"), ("keepfall", "Keepfall"),
            ("lantern-night", "Lantern Night"), ("chicken-chase", "Chicken Chase"),
        })
        {
            string from = name;
            // Each starter name is passed to NewLevel, which shows any error in place of the
            // current problem.
            Button pick = B("games-new-" + name, words, () => NewLevel(from), Ui.Kind.Plain, 20f);
            pick.style.marginLeft = 8f;
            starters.Add(pick);
        }
        messages.Add(starters);

        VisualElement buttons = Ui.Row();
        buttons.style.marginTop = 16f;
        // Opens the agent with no level. The button is styled Main when the list is empty, as the
        // way to begin.
        buttons.Add(B("games-open-agent", "Open agent", () => OpenAgent(null), levels.Count == 0 ? Ui.Kind.Main : Ui.Kind.Plain, 26f));
        Button folder = B("games-show-folder", "Show folder", Workshop.ShowFolder, Ui.Kind.Quiet, 22f);
        folder.style.marginLeft = 10f;
        buttons.Add(folder);
        buttons.Add(Ui.Grow());
        Button close = B("games-close", "Close", Close, Ui.Kind.Quiet, 26f);
        close.style.minWidth = 150f;
        buttons.Add(close);
        messages.Add(buttons);

        if (openingWords != null)
        {
            Label opened = Ui.Text(openingWords, 22f, Ui.Gold, true, "games-agent-words");
            opened.style.whiteSpace = WhiteSpace.Normal;
            opened.style.marginTop = 12f;
            messages.Add(opened);
        }
        if (missingApp != null) messages.Add(Missing(missingApp));
        return messages;
    }

    /// <summary>Says the chosen agent's app is missing and offers to get it.</summary>
    VisualElement Missing(string agent)
    {
        VisualElement notice = new VisualElement
        {
            name = "games-no-app",
            style =
            {
                marginTop = 12f,
                backgroundColor = new Color(1f, 0.78f, 0.18f, 0.12f),
            },
        };
        Ui.Round(notice, 12f);
        Ui.Pad(notice, 12f, 18f);

        VisualElement line = Ui.Row();
        Label words = Ui.Text(MissingWords(agent), 22f, Ui.Gold, true, "games-no-app-words");
        words.style.whiteSpace = WhiteSpace.Normal;
        words.style.flexShrink = 1;
        line.Add(words);
        line.Add(Ui.Grow());
        Button get = B("games-get-app", "Get " + AgentApps.AppName(agent),
            () => AgentApps.OpenPlace(AgentApps.DownloadPage(agent)), Ui.Kind.Plain, 20f);
        get.style.flexShrink = 0;
        get.style.marginLeft = 12f;
        line.Add(get);
        notice.Add(line);

        Label terminal = Ui.Text(TerminalWords(agent, Workshop.Home), 18f, Ui.Soft, false, "games-terminal-words");
        terminal.style.whiteSpace = WhiteSpace.Normal;
        terminal.style.marginTop = 6f;
        notice.Add(terminal);
        return notice;
    }

    void ServersLine(VisualElement words, Workshop.Level level)
    {
        LevelLines.Line? line = Servers.Of(level.Id);
        string status = Servers.Words(line);
        // An empty status adds nothing for this level, not even the put button.
        if (status.Length == 0) return;

        // Green when the server state stands with no upload and no problem; gold when not
        // uploading but there is a problem or a failing state; soft otherwise. Only the first two
        // are bold.
        bool fine = line?.State is { Stands: true } && line.Upload == null && line.Problem == null;
        bool held = line != null && line.Upload == null && (line.Problem != null || line.State is { Fails: true });
        Label left = Ui.Text(status, 20f, fine ? Ui.Green : held ? Ui.Gold : Ui.Soft, fine || held, "level-servers-" + level.Id);
        left.style.marginTop = 4f;
        left.style.whiteSpace = WhiteSpace.Normal;
        words.Add(left);

        string? reasons = Servers.Reasons(line);
        if (reasons != null)
        {
            VisualElement notice = new VisualElement { name = "level-reasons-box-" + level.Id };
            notice.style.marginTop = 6f;
            // When all is fine, the reasons box is fainter, its text is soft, and the line telling
            // the player to ask their agent is left out.
            notice.style.backgroundColor = new Color(1f, 0.78f, 0.18f, fine ? 0.06f : 0.12f);
            Ui.Round(notice, 10f);
            Ui.Pad(notice, 8f, 12f);
            Label reasonWords = Ui.Text(reasons, 18f, fine ? Ui.Soft : Ui.Gold, false, "level-reasons-" + level.Id);
            reasonWords.style.whiteSpace = WhiteSpace.Normal;
            notice.Add(reasonWords);
            if (!fine)
            {
                Label tell = Ui.Text("Tell your agent what it says here.", 16f, Ui.Soft);
                tell.style.marginTop = 4f;
                notice.Add(tell);
            }
            words.Add(notice);
        }

        if (Servers.CanPut(line))
        {
            // "Put it again" when the level already has a game id and a server version above zero.
            bool again = line!.GameId != null && line.State is { Version: > 0 };
            Button put = B("put-" + level.Id, again ? "Put it again" : "Put on our servers",
                () =>
                {
                    Servers.Put(level.Id, level.Name);
                    // Redraws right away so the new upload state shows without waiting for Tick.
                    Draw();
                }, Ui.Kind.Plain, 18f);
            put.style.marginTop = 8f;
            put.style.alignSelf = Align.FlexStart;
            words.Add(put);
        }
    }

    void OpenAgent(string? levelId)
    {
        string agent = Settings.Agent;
        AgentApps.Result result = Workshop.OpenAgent(levelId, agent, out string error);
        // All three messages are cleared first, so after the switch exactly one outcome is on
        // screen: opening words with their timeout, the missing-app notice, or the error as the
        // problem.
        problem = null;
        openingWords = null;
        missingApp = null;
        switch (result)
        {
            case AgentApps.Result.Opened:
                openingWords = AgentApps.IsCodex(agent) ? CodexOpeningWords : ClaudeOpeningWords;
                openingWordsUntil = Time.unscaledTime + OpeningWordsSeconds;
                break;
            case AgentApps.Result.NoApp:
                missingApp = agent;
                break;
            default:
                problem = error;
                break;
        }
        Draw();
    }

    void NewLevel(string starter)
    {
        // A null error clears an earlier problem. Read runs at once so a new level appears without
        // waiting for Tick.
        Workshop.NewLevel(starter, out string? error);
        problem = error;
        Read();
        Draw();
    }

    public const string SearchWords = "Search your games";
    public const string NoMatchWords = "No game has those words in its name.";

    /// <summary>
    /// Translucent dark backdrop behind the card.
    /// </summary>
    static readonly Color Dim = new Color(0.02f, 0.04f, 0.08f, 0.72f);
}
