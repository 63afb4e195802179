/*
 * Builds the lobby screen with Unity's UI Toolkit. OnEnable creates the fixed layers, cards and
 * overlays once, and after that they are only shown, hidden and refilled. Each frame Update
 * decides whether the lobby is visible, routes Escape to Back, and calls Refresh only when a state
 * key changes. Refresh shows the card for the online step and, in the Lobby step, runs Draw
 * methods that clear their containers and rebuild them from party and client data. Button handlers
 * set local popup flags and then call Changed, whose counter is part of the key. LateUpdate moves
 * the party's name labels onto spots the stage reports.
 */
using System;
using System.Collections.Generic;
using Vellevan.Lobby;
using UnityEngine;
using UnityEngine.UIElements;

namespace Vellevan
{
    /// <summary>
    /// The lobby in the game itself: log in, your friends, your party, the match type, then the
    /// game everyone was waiting for.
    /// </summary>
    [RequireComponent(typeof(UIDocument))][DefaultExecutionOrder(120)]
    public sealed class LobbyScreen : MonoBehaviour
    {
        /// <summary>
        /// Scene references. Update and Refresh do nothing until both game and online are set. Only
        /// LateUpdate uses stage, to place the name labels. sounds may be left empty, since Click
        /// checks it before playing.
        /// </summary>
        public Game game;
        public Online online;
        public LobbyStage stage;
        public Sounds sounds;

        /// <summary>
        /// Layout sizes in pixels. Some are also reused as font sizes elsewhere (CornerRight for
        /// nicknames, Margin for a few lines and buttons), so changing one changes those too.
        /// FriendsWidth plus two Margins, 520 + 24 + 24 = 568, is the right inset that keeps the
        /// banner, seats and start area clear of the friends panel.
        /// </summary>
        const float FriendsWidth = 520f, Margin = 24f, TopBar = 84f, MakeWidth = 200f,
            SettingsWidth = 150f, QuitWidth = 260f, CornerRight = 28f, CornerRoom = 686f;

        /// <summary>
        /// Built once in OnEnable and kept. The Draw methods clear and refill places, seats,
        /// modeCard, friendsList, banner and the four overlays on each Refresh. The rest only have
        /// their text, display or enabled state changed.
        /// </summary>
        VisualElement root, lobby, main, top, friendsList, addBox, places, seats, modeCard,
            picker, invitePopup, movePopup, walletPopup, banner, corner;
        SettingsMenu menu;
        QuitButton quit;
        LobbyWorkshopPanel games;
        VisualElement starting, offline, nickname;
        Label nicknameLabel, liveLabel, partyTitle, waitingLine, note, addMessage, nicknameProblem,
            offlineProblem, offlineNote, pickerProblem;
        Button leaveButton, shuffleButton, goButton, makeButton, walletButton;
        TextField nicknameField, addField;
        /// <summary>
        /// Labels placed over the stage, in the order DrawParty laid them out, so entry i pairs
        /// with stage.Spot(i). The state is null for the open invite place. The list is cleared on
        /// every DrawParty and stays empty while teams are shown.
        /// </summary>
        readonly List<(VisualElement label, VisualElement state)> placeLabels =
            new List<(VisualElement, VisualElement)>();
        /// <summary>
        /// The start button's current background, set in DrawGo. The pointer enter and leave
        /// callbacks read it, so hovering lightens whichever colour is current instead of snapping
        /// back to gold.
        /// </summary>
        Color goBack = Ui.Gold;
        /// <summary>
        /// Whether the add-friend box is open. + Add toggles it, and Cancel or Escape closes it.
        /// </summary>
        bool adding;
        /// <summary>
        /// Each popup is drawn by its own Draw method while its flag is true. Refresh clears these
        /// three whenever the Lobby step or the client is gone, so none of them reopens by itself
        /// on return.
        /// </summary>
        bool pickerOpen;
        bool inviting;
        bool walletOpen;
        /// <summary>
        /// Text under the add box after asking for a friend; null hides the line. addSaidWell picks
        /// green for a success and gold for a refusal.
        /// </summary>
        string addSaid;
        string pickerSaid;
        bool addSaidWell;
        /// <summary>
        /// Account id of the friend whose × was pressed, so that one row shows the Yes/No question.
        /// Only one question can be open at a time, because pressing another friend's × replaces
        /// the id.
        /// </summary>
        string confirmRemove;
        /// <summary>
        /// Account id of the party member being moved, rather than the member itself. DrawMovePopup
        /// looks them up again on every redraw and drops the popup once they are gone.
        /// </summary>
        string moving;
        /// <summary>
        /// The picker's working options. When they are taken from the party they are copied into a
        /// new dictionary, so clicking choices does not edit the party's own options before Select
        /// sends them.
        /// </summary>
        Dictionary<string, object> pickedOptions = new Dictionary<string, object>();
        /// <summary>
        /// Id of the card highlighted in the picker. It stays null until OpenPicker finds a party
        /// mode or DrawPicker picks a first one.
        /// </summary>
        string pickedMode;
        /// <summary>
        /// Bumped by Changed. It is part of the key, so purely local changes such as opening a
        /// popup cause a redraw even when nothing online has changed.
        /// </summary>
        int uiVersion;
        /// <summary>
        /// Set once the client has greeted and never cleared here, so a later drop reads as
        /// reconnecting rather than connecting.
        /// </summary>
        bool greetedOnce;
        /// <summary>
        /// The key last drawn. OnEnable sets it to null, and the key is a string concatenation that
        /// is never null, so the first Update after enabling always refreshes.
        /// </summary>
        string shownKey;

        /// <summary>
        /// Unity's bool test on online also treats a destroyed component as absent, and then this
        /// gives null.
        /// </summary>
        LobbyClient Client => online ? online.Client : null;
        PartyView Party => Client?.Party;
        string Me => Client?.AccountId;
        /// <summary>
        /// True only when there is a party and its LeaderId equals this account's id. The
        /// leader-only controls hang off it: Change, Shuffle, the picker, the move buttons and
        /// START.
        /// </summary>
        bool Leading => Party != null && Party.LeaderId == Me;

        /// <summary>
        /// Builds the whole tree from nothing. Clearing the root first means disabling and
        /// re-enabling the component yields one copy rather than two. Children added later draw
        /// over earlier ones, so the overlays and the workshop panel sit above the main layer. The
        /// settings menu is added to root rather than lobby, so it is not hidden along with the
        /// lobby.
        /// </summary>
        void OnEnable()
        {
            root = GetComponent<UIDocument>().rootVisualElement;
            root.Clear();
            root.style.flexGrow = 1f;
            // Ignore lets pointer events pass through the empty parts of the root and layers. Only
            // elements with their own picking, such as buttons, take clicks.
            root.pickingMode = PickingMode.Ignore;

            lobby = new VisualElement { name = "lobby", pickingMode = PickingMode.Ignore };
            Ui.Fill(lobby);
            root.Add(lobby);
            lobby.Add(main = Main());
            lobby.Add(starting = Starting());
            lobby.Add(offline = Offline());
            lobby.Add(nickname = Nickname());
            lobby.Add(corner = Corner());
            lobby.Add(picker = Overlay("picker"));
            lobby.Add(invitePopup = Overlay("invite-popup"));
            lobby.Add(movePopup = Overlay("move-popup"));
            lobby.Add(walletPopup = Overlay("wallet-popup"));
            // The workshop panel gets the same click sound. Update ticks it, and closes it when
            // the lobby goes away.
            games = new LobbyWorkshopPanel(game, Click);
            lobby.Add(games.Root);
            shownKey = null;
            menu = new SettingsMenu(game, sounds, Click);
            root.Add(menu.Root);
            // Handed to the game only when one is assigned, so the game can reach the same menu.
            if (game) game.SettingsMenu = menu;
        }

        // ---- chrome: menus and quitting, in place for good ----

        VisualElement Corner()
        {
            // Sits absolutely in the top right over the top bar, with the same height; that is why
            // the top bar pads its right side by CornerRoom. Each button first resets the quit
            // button, so a pending quit question goes away when another panel opens.
            var bar = Ui.Row();
            bar.name = "corner";
            bar.pickingMode = PickingMode.Ignore;
            bar.style.position = Position.Absolute;
            bar.style.top = 0f;
            bar.style.right = CornerRight;
            bar.style.height = TopBar;

            // Starts hidden. Refresh shows it only in the Lobby and Offline steps.
            makeButton = B("my-games", "My games", () =>
            {
                quit.Reset();
                games.Open();
            }, Ui.Kind.Plain, 22f);
            makeButton.style.width = MakeWidth;
            makeButton.style.marginRight = 12f;
            makeButton.style.display = DisplayStyle.None;
            bar.Add(makeButton);
            var settings = B("settings", "Settings", () => { quit.Reset(); menu.Open(); }, Ui.Kind.Quiet, 22f);
            settings.style.width = SettingsWidth;
            settings.style.marginRight = 12f;
            bar.Add(settings);
            // QuitButton is given Click for its sound and Quitting.Quit to call. Back and Update
            // use its Asking, Reset and Tick.
            quit = new QuitButton("quit", "Quit the game", QuitWidth, 22f, Ui.Kind.Quiet, Click, Quitting.Quit);
            bar.Add(quit.Button);

            return bar;
        }

        /// <summary>
        /// Plays the click only when sounds is assigned, so every button still works without audio.
        /// </summary>
        void Click()
        {
            if (sounds) sounds.Play("ui_click", 1f);
        }

        /// <summary>
        /// Every button made through B plays the click before its action runs. ModeTile calls Click
        /// itself, and the disabled opponents button is made with Ui.Button directly.
        /// </summary>
        Button B(string name, string text, Action clicked, Ui.Kind kind = Ui.Kind.Plain, float size = 24f)
        {
            return Ui.Button(name, text, () =>
            {
                Click();
                clicked();
            }, kind, size);
        }

        /// <summary>
        /// Marks local UI state as changed. The redraw happens in the next Update, not here, so
        /// several changes in one frame cost one Refresh.
        /// </summary>
        void Changed() => uiVersion++;

        /// <summary>
        /// Left and top at 50% put the card's corner at the centre. The -50% translate is measured
        /// on the card's own size, so the card ends up centred whatever its height.
        /// </summary>
        static VisualElement CentreCard(string name, float width)
        {
            var card = Ui.Panel(name, 36f);
            card.style.position = Position.Absolute;
            card.style.left = Length.Percent(50f);
            card.style.top = Length.Percent(50f);
            card.style.width = width;
            card.style.translate = new Translate(Length.Percent(-50f), Length.Percent(-50f));
            card.style.alignItems = Align.Center;
            return card;
        }

        static Label Title(string text, float size = 56f)
        {
            var l = Ui.Text(text, size, Ui.Paper, bold: true);
            l.style.unityTextAlign = TextAnchor.MiddleCenter;
            return l;
        }

        static Label VersionLine()
        {
            var l = Ui.Text(GameInfo.Short, 18f, Ui.Soft, name: "version-line");
            l.style.unityTextAlign = TextAnchor.MiddleCenter;
            return l;
        }

        /// <summary>
        /// Normal white space lets the text wrap inside the card's width instead of running past
        /// it.
        /// </summary>
        static Label Wrapped(string text, float size, Color color, string name = null)
        {
            var l = Ui.Text(text, size, color, name: name);
            l.style.whiteSpace = WhiteSpace.Normal;
            l.style.unityTextAlign = TextAnchor.MiddleCenter;
            return l;
        }

        /// <summary>
        /// Shown while the online step is Starting.
        /// </summary>
        VisualElement Starting()
        {
            var card = CentreCard("starting", 640f);
            card.Add(Title("VELLEVAN"));
            card.Add(VersionLine());
            var l = Wrapped("Connecting to the lobby…", 28f, Ui.Soft);
            l.style.marginTop = 16f;
            card.Add(l);
            return card;
        }

        /// <summary>
        /// Shown in the Offline step. Refresh fills the two empty labels from online.Problem and
        /// online.Note, so their text changes without rebuilding the card.
        /// </summary>
        VisualElement Offline()
        {
            var card = CentreCard("offline", 760f);
            card.Add(Title("VELLEVAN"));
            card.Add(VersionLine());
            var l = Wrapped("The lobby cannot be reached right now.", 32f, Ui.Paper);
            l.style.unityFontStyleAndWeight = FontStyle.Bold;
            l.style.marginTop = 18f;
            card.Add(l);
            card.Add(offlineProblem = Wrapped("", 20f, Ui.Soft, "offline-problem"));
            offlineProblem.style.marginTop = 8f;
            var said = Wrapped("You can build alone on this computer while it is away, or try again.", Margin,
                Ui.Paper);
            said.style.marginTop = 18f;
            card.Add(said);
            // Neither button calls Changed. Any effect shows once the game or online values inside
            // the key change.
            var play = B("offline-play-alone", "Play alone", () => game.PlayAlone(), Ui.Kind.Main, 30f);
            play.style.marginTop = Margin;
            card.Add(play);
            var retry = B("offline-try-again", "Try again", () => online.TryAgain(), Ui.Kind.Quiet, 26f);
            retry.style.marginTop = 12f;
            card.Add(retry);
            card.Add(offlineNote = Wrapped("", 22f, Ui.Gold, "offline-note"));
            offlineNote.style.marginTop = 14f;
            return card;
        }

        /// <summary>
        /// Shown in the Nickname step. Field caps input at 16 characters, the stated upper limit.
        /// Nothing here checks the lower limit or the characters; the outcome comes back as
        /// online.Problem or Note, which Refresh shows under the field.
        /// </summary>
        VisualElement Nickname()
        {
            var card = CentreCard("nickname", 760f);
            card.Add(Title("VELLEVAN"));
            card.Add(VersionLine());
            var heading = Wrapped("Pick a nickname", 34f, Ui.Paper);
            heading.style.unityFontStyleAndWeight = FontStyle.Bold;
            heading.style.marginTop = 16f;
            card.Add(heading);
            var says = Wrapped("3 to 16 letters or digits (also _ and -). Your friends add you by it, so pick one you will tell them.",
                22f, Ui.Soft);
            says.style.marginTop = 6f;
            card.Add(says);
            nicknameField = Field("nickname-field", 34f);
            nicknameField.style.marginTop = 22f;
            // Registered in the trickle-down phase, so the handler sees Enter on its way down,
            // before the inner text input gets it.
            nicknameField.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) SubmitNickname();
            }, TrickleDown.TrickleDown);
            card.Add(nicknameField);
            var go = B("nickname-go", "Let's go", SubmitNickname, Ui.Kind.Main, 30f);
            go.style.marginTop = 18f;
            card.Add(go);
            card.Add(nicknameProblem = Wrapped("", Margin, Ui.Gold, "nickname-problem"));
            nicknameProblem.style.marginTop = 14f;
            return card;
        }

        void SubmitNickname()
        {
            // Ignored while a request is out, so Enter and the button together cannot send twice;
            // Refresh also disables the field while busy. The raw value is passed on untrimmed.
            if (online.Busy) return;
            online.CreateAccount(nicknameField.value);
        }

        /// <summary>
        /// Shared by the nickname and add-friend boxes, so both are capped at 16 characters. The
        /// inner input element is looked up by its USS name and styled only if found, since the
        /// look lives on it rather than on the TextField.
        /// </summary>
        static TextField Field(string name, float size)
        {
            var f = new TextField { name = name };
            f.maxLength = 16;
            f.style.fontSize = size;
            Ui.NoMargin(f);
            var input = f.Q(TextField.textInputUssName);
            if (input != null)
            {
                input.style.backgroundColor = new Color(0.97f, 0.98f, 1f);
                input.style.color = Ui.OnGold;
                input.style.fontSize = size;
                // Sized so the words fit inside the box and stay there.
                input.style.height = size * 1.8f;
                input.style.unityTextAlign = TextAnchor.MiddleLeft;
                Ui.Round(input, 10f);
                Ui.Border(input, 0f, Color.clear);
                Ui.Pad(input, 0f, 14f);
            }
            return f;
        }

        /// <summary>
        /// The Lobby-step layer, with everything absolutely placed. The top bar runs across the
        /// top; the party row, seats and start area take the left part; the mode card sits bottom
        /// left; the friends panel runs down the right side. Rows start below TopBar: for example,
        /// the party row is at 84 + 20 = 104 pixels.
        /// </summary>
        VisualElement Main()
        {
            var layer = new VisualElement { name = "main", pickingMode = PickingMode.Ignore };
            Ui.Fill(layer);

            top = Ui.Row();
            top.name = "top";
            top.style.position = Position.Absolute;
            top.style.left = 0f;
            top.style.right = 0f;
            top.style.top = 0f;
            // Padded on the right so its text stays clear of the menus and Quit in the corner.
            top.style.height = TopBar;
            // The card colour at 0.62 alpha, so whatever is behind shows through faintly.
            top.style.backgroundColor = new Color(Ui.Card.r, Ui.Card.g, Ui.Card.b, 0.62f);
            Ui.Pad(top, 0f, CornerRight);
            top.style.paddingRight = CornerRoom;
            top.Add(Ui.Text("VELLEVAN", 44f, Ui.Paper, bold: true));
            var versionMark = Ui.Text(GameInfo.Short, 18f, Ui.Soft, name: "version");
            versionMark.style.marginLeft = 18f;
            top.Add(versionMark);
            top.Add(Ui.Grow());
            top.Add(liveLabel = Ui.Text("", 20f, Ui.Gold, name: "live"));
            liveLabel.style.marginRight = Margin;
            top.Add(nicknameLabel = Ui.Text("", CornerRight, Ui.Paper, bold: true, name: "me"));
            // Opens the wallet popup and asks the client to load the wallet. DrawWallet shows a
            // loading line until Client.Wallet is set.
            walletButton = B("wallet", "Wallet", () =>
            {
                quit.Reset();
                walletOpen = true;
                Client?.LoadWallet();
                Changed();
            }, Ui.Kind.Quiet, 22f);
            walletButton.style.marginLeft = 20f;
            top.Add(walletButton);
            layer.Add(top);

            // Starts 18% from the left and stops 568 pixels from the right. DrawBanner decides
            // whether it shows.
            banner = Ui.Row();
            banner.name = "banner";
            banner.style.position = Position.Absolute;
            banner.style.top = TopBar + 12f;
            banner.style.left = Length.Percent(18f);
            banner.style.right = FriendsWidth + Margin + Margin;
            banner.style.backgroundColor = new Color(0.45f, 0.24f, 0.08f, 0.94f);
            Ui.Round(banner, 14f);
            Ui.Pad(banner, 12f, 20f);
            layer.Add(banner);

            var party = Ui.Row();
            party.style.position = Position.Absolute;
            party.style.left = Margin + 8f;
            party.style.top = TopBar + 20f;
            party.Add(partyTitle = Ui.Text("", 30f, Ui.Paper, bold: true, name: "party-title"));
            partyTitle.style.textShadow = new TextShadow { offset = new Vector2(0f, 2f), blurRadius = 6f, color = new Color(0f, 0f, 0f, 0.55f) };
            // Leave and Shuffle send their requests through online.Do. DrawParty decides when each
            // one is visible.
            leaveButton = B("party-leave", "Leave", () => online.Do(Client.Leave()), Ui.Kind.Quiet, 20f);
            leaveButton.style.marginLeft = 20f;
            party.Add(leaveButton);
            shuffleButton = B("party-shuffle", "Shuffle teams", () => online.Do(Client.Shuffle()),
                Ui.Kind.Plain, 20f);
            shuffleButton.style.marginLeft = 12f;
            party.Add(shuffleButton);
            layer.Add(party);

            // Full-size layer that holds the name labels, so LateUpdate can place each one by left
            // and top in pixels of the lobby.
            places = new VisualElement { name = "places", pickingMode = PickingMode.Ignore };
            Ui.Fill(places);
            layer.Add(places);

            // Runs from below the party row (84 + 84 = 168 pixels) down to 290 pixels above the
            // bottom, and stays left of the friends panel.
            seats = new VisualElement { name = "seats", pickingMode = PickingMode.Ignore };
            seats.style.position = Position.Absolute;
            seats.style.left = Margin;
            seats.style.right = FriendsWidth + Margin + Margin;
            seats.style.top = TopBar + 84f;
            // Room for the start button and the note above it.
            seats.style.bottom = 290f;
            seats.style.flexDirection = FlexDirection.Row;
            seats.style.justifyContent = Justify.Center;
            seats.style.alignItems = Align.FlexStart;
            // A mode with more than two teams has more of them than fit side by side on a screen:
            // the rest drop onto lower rows rather than being cut off beyond the right edge.
            seats.style.alignContent = Align.Center;
            seats.style.flexWrap = Wrap.Wrap;
            layer.Add(seats);

            modeCard = Ui.Panel("mode-card", 22f);
            modeCard.style.position = Position.Absolute;
            modeCard.style.left = Margin;
            modeCard.style.bottom = Margin;
            modeCard.style.width = 640f;
            layer.Add(modeCard);

            var ready = new VisualElement { name = "go" };
            ready.style.position = Position.Absolute;
            // The mode card spans 24 to 664 pixels from the left, so this area starts at 24 + 664
            // = 688, one Margin to its right.
            ready.style.left = Margin + 664f;
            ready.style.right = FriendsWidth + Margin + Margin;
            ready.style.bottom = Margin;
            ready.Add(note = Ui.Text("", 22f, Ui.Gold, bold: true, name: "note"));
            note.style.whiteSpace = WhiteSpace.Normal;
            note.style.marginBottom = 14f;
            // A shadow, so the note reads against a busy background.
            note.style.textShadow = new TextShadow { offset = new Vector2(0f, 1f), blurRadius = 4f, color = new Color(0f, 0f, 0f, 0.8f) };
            var goCard = Ui.Panel("go-card", 22f);
            // Go decides what a press means (rejoin, start or accept), and DrawGo sets the label
            // and colours to match.
            goButton = B("go-button", "START", Go, Ui.Kind.Main, 40f);
            goButton.style.height = 92f;
            // The hover colour follows goBack, so a green "accepted" button keeps its colour.
            goButton.RegisterCallback<PointerLeaveEvent>(_ => goButton.style.backgroundColor = goBack);
            // Lightens only while the button is enabled, so a disabled START does not look
            // pressable.
            goButton.RegisterCallback<PointerEnterEvent>(_ =>
            {
                if (goButton.enabledInHierarchy) goButton.style.backgroundColor = Color.Lerp(goBack, Color.white, 0.18f);
            });
            goCard.Add(goButton);
            goCard.Add(waitingLine = Ui.Text("", Margin, Ui.Paper, name: "waiting"));
            waitingLine.style.whiteSpace = WhiteSpace.Normal;
            waitingLine.style.marginTop = 12f;
            ready.Add(goCard);
            layer.Add(ready);

            var friends = Ui.Panel("friends", Margin);
            friends.style.position = Position.Absolute;
            friends.style.right = Margin;
            friends.style.top = TopBar + 24f;
            friends.style.bottom = Margin;
            friends.style.width = FriendsWidth;

            var head = Ui.Row();
            head.Add(Ui.Text("FRIENDS", 30f, Ui.Paper, bold: true));
            head.Add(Ui.Grow());
            // Toggles the box and clears the last message, so reopening starts fresh.
            head.Add(B("friends-add", "+ Add", () =>
            {
                adding = !adding;
                addSaid = null;
                Changed();
            }, Ui.Kind.Plain, 22f));
            friends.Add(head);

            // Shown only while adding is true; DrawFriends sets that on each refresh.
            addBox = new VisualElement { name = "add-box" };
            addBox.style.marginTop = 16f;
            var ask = Ui.Text("A friend's exact nickname:", 20f, Ui.Soft);
            ask.style.marginBottom = 8f;
            addBox.Add(ask);
            addField = Field("add-field", 26f);
            // Same trickle-down Enter handling as the nickname field.
            addField.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) AskFriend();
            }, TrickleDown.TrickleDown);
            addBox.Add(addField);
            var addButtons = Ui.Row();
            addButtons.style.marginTop = 10f;
            addButtons.Add(Ui.Grow());
            var cancel = B("add-cancel", "Cancel", () => { adding = false; addSaid = null; Changed(); },
                Ui.Kind.Quiet, 20f);
            cancel.style.marginRight = 10f;
            addButtons.Add(cancel);
            // Yes/No asking, not menu Save/Close: asking someone to be your friend is a question.
            addButtons.Add(B("add-ask", "Ask", AskFriend, Ui.Kind.Yes, 20f));
            addBox.Add(addButtons);
            friends.Add(addBox);

            // Visible only while addSaid is set, and coloured by addSaidWell.
            friends.Add(addMessage = Ui.Text("", 20f, Ui.Gold, name: "add-message"));
            addMessage.style.whiteSpace = WhiteSpace.Normal;
            addMessage.style.marginTop = 8f;

            var scroll = new ScrollView(ScrollViewMode.Vertical) { name = "friends-scroll" };
            scroll.style.flexGrow = 1f;
            scroll.style.marginTop = 8f;
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            // DrawFriends clears and refills the scroll view's content container, so the scroll
            // view itself is kept across refreshes.
            friendsList = scroll.contentContainer;
            friends.Add(scroll);

            layer.Add(friends);
            return layer;
        }

        /// <summary>
        /// Sends the trimmed nickname; an empty box sends nothing. Being async void, it carries on
        /// when the reply arrives, and Unity's null test after the await stops it before any field
        /// is touched if the component was destroyed.
        /// </summary>
        async void AskFriend()
        {
            var asked = (addField.value ?? "").Trim();
            if (asked.Length == 0) return;
            var reply = await Client.AskFriend(asked);
            if (this == null) return; // The screen went away while the request was out.
            addSaidWell = reply.Ok;
            if (reply.Ok)
            {
                // Prefers the nickname that the reply carries inside its account object, and falls
                // back to what was typed. A status of friends means the two are now friends; any
                // other status is read as a request sent.
                var them = LobbyJson.Str(LobbyJson.Obj(reply.Body, "account"), "nickname") ?? asked;
                addSaid = LobbyJson.Str(reply.Body, "status") == "friends"
                    ? "You and " + them + " are friends now."
                    : "Asked " + them + " to be your friend.";
                // Cleared only on success, so a refused name stays in the box to be corrected.
                addField.value = "";
            }
            else addSaid = LobbyWords.Sentence(reply.Error);
            // Needed because nothing in the key follows addSaid.
            Changed();
        }

        /// <summary>
        /// Reads Party once. Rejoin comes before every other case, matching DrawGo, which labels
        /// the button REJOIN then.
        /// </summary>
        void Go()
        {
            var party = Party;
            if (party == null) return;
            if (online.CanRejoin) { online.Rejoin(); return; }
            if (Leading)
            {
                // Opening a level or a world takes a while, so it is said.
                if (party.Mode != null && (party.Mode.Card.Level != null || party.Mode.Card.World != null))
                    online.Say(party.Mode.Card.World != null ? "Opening the world…"
                        : "Opening the level on a game server…", 60f);
                // The leader's Start is sent whether or not a message was said. DrawGo enables
                // START only when nobody is being waited for.
                online.Do(Client.Start());
            }
            else
            {
                var me = party.Find(Me);
                // A non-leader's press flips their own Accepted, so pressing ACCEPTED takes it
                // back. If the account is not found among the members, nothing is sent.
                if (me != null) online.Do(Client.Accept(!me.Accepted));
            }
        }

        /// <summary>
        /// A full-screen dim layer, hidden at first. Its Draw method shows it and puts a centred
        /// panel inside.
        /// </summary>
        static VisualElement Overlay(string name)
        {
            var o = new VisualElement { name = name };
            Ui.Fill(o);
            o.style.backgroundColor = new Color(0.02f, 0.04f, 0.08f, 0.68f);
            o.style.display = DisplayStyle.None;
            return o;
        }

        // ---- time ----

        string Key() => game.InLobby + "|" + online.Now + "|" + online.Busy + "|" + online.Problem + "|"
            + online.Note + "|" + online.CanRejoin + "|" + Client?.Version + "|" + Client?.Live + "|" + uiVersion;

        /// <summary>
        /// Runs even while the lobby is hidden, so the settings menu keeps ticking and the lobby
        /// can reappear. The key joins game.InLobby, the online step, Busy, Problem, Note,
        /// CanRejoin, the client's Version and Live, and uiVersion. Refresh runs only when that
        /// string differs from shownKey, so the Draw methods, which rebuild elements, do not run
        /// every frame.
        /// </summary>
        void Update()
        {
            if (root == null || !game || !online) return;
            var overSettings = menu.Tick(); // Whatever Escape closes, it belongs to the settings.
            // The lobby exists only while the game is in the lobby and the online side has moved
            // past Off. Outside that, nothing below the early return runs.
            bool alive = game.InLobby && online.Now != Online.Step.Off;
            Ui.Show(lobby, alive);
            // The panel closes when the settings menu opens for any reason: Escape, or Settings here.
            if (!alive || menu.IsOpen) quit.Reset();
            if (!alive && games.IsOpen) games.Close();
            // Only in Lobby or Offline, where the workshop panel can be seen. Both flags are
            // cleared before the panel opens, so the level's problem is shown once rather than
            // every frame.
            if (alive && game.CameFromLevel
                && (online.Now == Online.Step.Lobby || online.Now == Online.Step.Offline))
            {
                // It came back from the level it chose. Said here, where it is on screen.
                var said = game.LevelProblem;
                game.CameFromLevel = false;
                game.LevelProblem = null;
                games.Open(said);
            }
            // Below here runs only while alive: the quit and workshop ticks, Escape, and the
            // redraw check.
            if (!alive) return;

            quit.Tick();
            games.Tick();
            // Escape goes to Back only when the settings menu neither handled it this frame nor is
            // open.
            if (!overSettings && !menu.IsOpen && KeyBindings.EscapePressed()) Back();
            var key = Key();
            if (key == shownKey) return;
            shownKey = key;
            Refresh();
        }

        /// <summary>
        /// Closes one layer per Escape, topmost first: the quit question, the workshop panel, then
        /// the wallet, picker, move popup, invite popup and add box. The quit question and the
        /// workshop panel keep their own display, so they need no Changed. The others are flags
        /// drawn by Refresh, hence the Changed at the end. With nothing open it returns without a
        /// redraw.
        /// </summary>
        void Back()
        {
            if (quit.Asking) { quit.Reset(); return; }
            if (games.IsOpen) { games.Close(); return; }
            if (walletOpen) walletOpen = false;
            else if (pickerOpen) pickerOpen = false;
            else if (moving != null) moving = null;
            else if (inviting) inviting = false;
            else if (adding) adding = false;
            else return;
            Changed();
        }

        // ---- fill what is on screen ----

        void Refresh()
        {
            // Each of the four cards shows only in its own step, and My games only in Lobby or
            // Offline.
            var step = online.Now;
            Ui.Show(starting, step == Online.Step.Starting);
            Ui.Show(offline, step == Online.Step.Offline);
            Ui.Show(nickname, step == Online.Step.Nickname);
            Ui.Show(main, step == Online.Step.Lobby);
            Ui.Show(makeButton, step == Online.Step.Lobby || step == Online.Step.Offline);
            if (step == Online.Step.Offline)
            {
                offlineProblem.text = online.Problem ?? "";
                offlineNote.text = online.Note ?? "";
            }
            if (step == Online.Step.Nickname)
            {
                // Busy wins over Problem, and Problem over Note. Busy also turns the text Soft and
                // disables the field.
                nicknameProblem.text = online.Busy ? "Checking the nickname…" : online.Problem ?? online.Note ?? "";
                nicknameProblem.style.color = online.Busy ? Ui.Soft : Ui.Gold;
                nicknameField.SetEnabled(!online.Busy);
            }
            // Outside the Lobby step or without a client, the popups are closed and their flags
            // cleared, so none springs back on return. adding, confirmRemove and the messages are
            // left as they were.
            if (step != Online.Step.Lobby || Client == null)
            {
                pickerOpen = inviting = walletOpen = false;
                moving = null;
                Ui.Show(picker, false);
                Ui.Show(invitePopup, false);
                Ui.Show(movePopup, false);
                Ui.Show(walletPopup, false);
                return;
            }

            nicknameLabel.text = Client.Nickname ?? "";
            // Shows the balance once the wallet has been loaded, for example after the wallet
            // button's LoadWallet.
            walletButton.text = Client.Wallet == null ? "Wallet" : "Wallet " + LobbyJson.Money(Client.Wallet.Microcents);
            // greetedOnce latches here. In the label below, Open shows nothing, and Replaced shows
            // nothing because DrawBanner carries it. Closed shows the live problem as a sentence.
            if (Client.Greeted) greetedOnce = true;
            // Before the first greeting it is still connecting; after it, a lost connection is reconnecting.
            liveLabel.text = Client.Live == LiveState.Open || Client.Live == LiveState.Replaced ? ""
                : Client.Live == LiveState.Closed ? LobbyWords.Sentence(Client.LiveProblem)
                : greetedOnce ? "Reconnecting to the lobby…" : "Connecting…";
            // Each Draw method clears and rebuilds its own container from current data.
            // DrawMovePopup also clears moving when the move is no longer allowed.
            DrawBanner();
            note.text = online.Note ?? "";

            DrawParty();
            DrawMode();
            DrawGo();
            DrawFriends();
            DrawPicker();
            DrawInvitePopup();
            DrawMovePopup();
            DrawWallet();
        }

        /// <summary>The one thing only a person can do about a live lobby, shown where you are looking.</summary>
        void DrawBanner()
        {
            // Rebuilt on every refresh and shown only when the live state is Replaced. Its Play
            // here button calls online.PlayHere.
            banner.Clear();
            var wanted = Client.Live == LiveState.Replaced;
            Ui.Show(banner, wanted);
            if (!wanted) return;
            var said = Ui.Text("This account is now playing in another copy of the game.", 22f, Ui.Paper,
                bold: true);
            said.style.whiteSpace = WhiteSpace.Normal;
            said.style.flexShrink = 1f;
            banner.Add(said);
            banner.Add(Ui.Grow());
            banner.Add(B("live-play-here", "Play here", online.PlayHere, Ui.Kind.Main, 20f));
        }

        // ---- the party ----

        void DrawParty()
        {
            // Clears the stage labels and the seats first, so the two layouts never mix. With
            // teams, the seats are drawn and placeLabels stays empty, which stops LateUpdate.
            // Without teams, the labels are built.
            var party = Party;
            places.Clear();
            placeLabels.Clear();
            seats.Clear();
            if (party == null)
            {
                partyTitle.text = "YOUR PARTY";
                Ui.Show(leaveButton, false);
                Ui.Show(shuffleButton, false);
                Ui.Show(seats, false);
                return;
            }
            // For example, three members of four reads YOUR PARTY (3 of 4).
            partyTitle.text = "YOUR PARTY (" + party.Members.Count + " of " + party.Max + ")";
            // Leave shows only when someone else is in the party.
            Ui.Show(leaveButton, party.Members.Count > 1);
            bool splittable = party.Mode != null && party.Mode.Card.Teams.Count > 0;
            // Shuffle needs teams, leadership and no running match.
            Ui.Show(shuffleButton, splittable && Leading && party.MatchId == null);
            // Saying who is on which team is only useful while a mode is being played under it.
            Ui.Show(seats, splittable);
            if (splittable)
            {
                DrawSeats(party);
                return;
            }
            // Leader first, then the others in member order, then a null for one open place if
            // there is room. Example: leader A with B and C in a party of Max 4 gives [A, B, C,
            // null], four labels, so LateUpdate needs stage.Order.Count to be 4.
            var order = new List<string>();
            var leader = party.Leader;
            if (leader != null) order.Add(leader.AccountId);
            foreach (var m in party.Members) if (!m.Leader) order.Add(m.AccountId);
            if (party.Members.Count < party.Max) order.Add(null);

            foreach (var id in order)
            {
                if (id == null)
                {
                    var slot = new VisualElement { name = "place-plus", pickingMode = PickingMode.Ignore };
                    slot.style.position = Position.Absolute;
                    slot.style.alignItems = Align.Center;
                    slot.style.translate = new Translate(Length.Percent(-50f), Length.Percent(-50f));
                    // The round + button opens the invite popup.
                    var plus = B("plus", "+", () => { inviting = true; Changed(); }, Ui.Kind.Quiet, 44f);
                    plus.style.width = 104f;
                    plus.style.height = 104f;
                    plus.style.minWidth = 104f;
                    Ui.Round(plus, 52f);
                    Ui.Border(plus, 3f, new Color(1f, 1f, 1f, 0.7f));
                    plus.style.backgroundColor = new Color(0.07f, 0.12f, 0.19f, 0.55f);
                    slot.Add(plus);
                    // Bright words with a shadow, so the mark reads over a busy background.
                    var invite = Ui.Text("Invite a friend", 22f, Ui.Paper, bold: true);
                    invite.style.marginTop = 8f;
                    invite.style.textShadow = new TextShadow { offset = new Vector2(0f, 1f), blurRadius = 4f, color = new Color(0f, 0f, 0f, 0.8f) };
                    slot.Add(invite);
                    places.Add(slot);
                    // No state label for the open place. LateUpdate reads that null as the cue to
                    // centre it between both spots.
                    placeLabels.Add((slot, null));
                    continue;
                }
                var m = party.Find(id);
                // Ignore, so clicks pass through to what is behind the name.
                var place = new VisualElement { name = "place-" + m.Nickname, pickingMode = PickingMode.Ignore };
                place.style.position = Position.Absolute;
                place.style.alignItems = Align.Center;
                // Shifted up by its full height and left by half its width, so the plate's bottom
                // centre sits on its point. The state label below shifts only left by half, so its
                // top centre sits on its own point.
                place.style.translate = new Translate(Length.Percent(-50f), Length.Percent(-100f));
                var plate = new VisualElement { pickingMode = PickingMode.Ignore };
                plate.style.backgroundColor = new Color(Ui.Card.r, Ui.Card.g, Ui.Card.b, 0.8f);
                plate.style.alignItems = Align.Center;
                Ui.Round(plate, 12f);
                Ui.Pad(plate, 6f, 16f);
                plate.Add(Ui.Text(m.Nickname, CornerRight, Ui.Paper, bold: true));
                if (m.Leader) plate.Add(Ui.Text("leader", 18f, Ui.Gold, bold: true));
                place.Add(plate);
                places.Add(place);
                // The state line is placed on its own, under the name.
                var state = Ui.Text(StateOf(party, m), 22f, m.Accepted ? Ui.Green : Ui.Paper, bold: true,
                    name: "state-" + m.Nickname);
                state.pickingMode = PickingMode.Ignore;
                state.style.position = Position.Absolute;
                state.style.translate = new Translate(Length.Percent(-50f), Length.Pixels(0f));
                // A readable plate, so words do not get lost on a busy background.
                state.style.backgroundColor = new Color(Ui.Card.r, Ui.Card.g, Ui.Card.b, 0.7f);
                Ui.Round(state, 10f);
                Ui.Pad(state, 4f, 12f);
                // Hidden through display rather than visibility, because LateUpdate rewrites
                // visibility every frame and would otherwise show an empty plate.
                if (state.text.Length == 0) state.style.display = DisplayStyle.None;
                places.Add(state);
                placeLabels.Add((place, state));
            }
        }

        /// <summary>
        /// In the match comes first, even for the leader. Otherwise the leader has no line, and
        /// with no mode nobody does, since there is nothing to accept.
        /// </summary>
        static string StateOf(PartyView party, Member m)
        {
            if (m.InMatch) return "in the match";
            if (m.Leader || party.Mode == null) return "";
            return m.Accepted ? "accepted" : "waiting…";
        }

        /// <summary>
        /// Places the labels over the stage every frame, so they follow the people standing there.
        /// </summary>
        void LateUpdate()
        {
            // Nothing is placed when there are no labels (teams shown, or no party), no stage, or
            // the game is not in the lobby.
            if (root == null || stage == null || placeLabels.Count == 0 || !game.InLobby) return;
            // Nothing is placed until a frame is laid out, so the first one does not pile them in the corner.
            var size = lobby.layout.size;
            if (float.IsNaN(size.x) || size.x <= 0f) return;
            // Only while the stand shows the same people as the labels.
            bool standing = stage.Standing && stage.Order.Count == placeLabels.Count;
            // A label is hidden rather than moved when the stand does not match the labels, or
            // when Spot returns false for that place.
            for (var i = 0; i < placeLabels.Count; i++)
            {
                var (part, state) = placeLabels[i];
                Vector2 head = default, headWorld = default;
                bool shown = standing && stage.Spot(i, out head, out headWorld);
                part.style.visibility = shown ? Visibility.Visible : Visibility.Hidden;
                if (state != null) state.style.visibility = part.style.visibility;
                if (!shown) continue;
                if (state == null)
                {
                    // The open place sits between its two spots.
                    part.style.left = (head.x + headWorld.x) * 0.5f * size.x;
                    // Example: points (0.5, 0.7) and (0.5, 0.5) average to (0.5, 0.6), which gives
                    // left 960 and top 432 on a 1920 by 1080 lobby.
                    part.style.top = (1f - (head.y + headWorld.y) * 0.5f) * size.y;
                    continue;
                }
                // Spot gives each point as a fraction of the lobby, with y rising from the bottom,
                // so top is (1 - y) times the height. Example: head (0.25, 0.6) on 1920 by 1080
                // gives left 480 and top 0.4 × 1080 = 432. The state goes at its own point, 6
                // pixels lower.
                part.style.left = head.x * size.x;
                part.style.top = (1f - head.y) * size.y;
                state.style.left = headWorld.x * size.x;
                state.style.top = (1f - headWorld.y) * size.y + 6f;
            }
        }

        /// <summary>Every team's seats, side by side, with the people not seated noted beside them.</summary>
        void DrawSeats(PartyView party)
        {
            // More than two teams go to the narrower layout. One or two teams get wide 440-pixel
            // columns with a row per seat.
            var card = party.Mode.Card;
            if (card.Teams.Count > 2)
            {
                DrawManySeats(party);
                return;
            }
            var perTeam = party.Mode.Seats;
            var me = party.Find(Me);

            foreach (var team in card.Teams)
            {
                var colour = Ui.Hex(team.Color);
                var column = new VisualElement { name = "team-" + team.Id };
                column.style.width = 440f;
                column.style.marginLeft = 14f;
                column.style.marginRight = 14f;
                column.style.marginBottom = 18f;
                column.style.backgroundColor = Ui.Card;
                Ui.Round(column, 16f);
                column.style.overflow = Overflow.Hidden;
                // Members with this team's id. If more are seated than perTeam, the free-seat loop
                // below adds nothing.
                var seated = party.Members.FindAll(m => m.Team == team.Id);

                var band = Ui.Text(team.Name.ToUpperInvariant() + " TEAM  (" + seated.Count + " of " + perTeam + ")",
                    26f, Color.white, bold: true);
                band.style.backgroundColor = colour;
                Ui.Pad(band, 12f, 18f);
                column.Add(band);

                var sits = new VisualElement();
                Ui.Pad(sits, 10f, 14f);
                foreach (var m in seated)
                {
                    sits.Add(SeatRow(party, m));
                }
                // Already on this team, the spare seats are only noted; otherwise each offers a seat.
                bool open = me != null && me.Team == team.Id;
                // One line or button per empty seat. Example: perTeam 3 with one seated, and me on
                // another team, gives two buttons named seat-id-1 and seat-id-2, both sending Sit
                // for this team.
                for (var free = seated.Count; free < perTeam; free++)
                {
                    if (open)
                    {
                        var seat = Ui.Text("free seat", 22f, Ui.Soft);
                        // Tall enough to breathe: at 30px the name above it and the buttons below were
                        // nearly touching, which is exactly what the eye read as it being crowded.
                        seat.style.height = 56f;
                        seat.style.unityTextAlign = TextAnchor.MiddleLeft;
                        seat.style.paddingLeft = 6f;
                        sits.Add(seat);
                    }
                    else
                    {
                        var team0 = team;
                        var sit = B($"seat-{team0.Id}-{free}", "sit here",
                            () => online.Do(Client.Sit(team0.Id)), Ui.Kind.Plain, 22f);
                        Ui.Colour(sit, Color.Lerp(colour, Color.black, 0.35f), Color.white);
                        sit.style.marginTop = 6f;
                        sit.style.marginBottom = 6f;
                        sits.Add(sit);
                    }
                }
                column.Add(sits);
                seats.Add(column);
            }

            // Members with no team get a tray after the columns, and only when there are any.
            var loose = party.Members.FindAll(m => m.Team == null);
            if (loose.Count == 0) return;
            // The tray is wider when it carries move buttons.
            bool movable = loose.Exists(m => CanMove(party, m));
            var tray = new VisualElement { name = "not-seated" };
            tray.style.width = movable ? 340 : 300;
            tray.style.marginLeft = 14f;
            tray.style.marginRight = 14f;
            tray.style.backgroundColor = new Color(Ui.Card.r, Ui.Card.g, Ui.Card.b, 0.75f);
            Ui.Round(tray, 16f);
            Ui.Pad(tray, 12f, 18f);
            tray.Add(Ui.Text("NOT SEATED", 26f, Ui.Paper, bold: true));
            foreach (var m in loose)
            {
                var row = Ui.Row();
                row.style.marginTop = 12f;
                var name = Ui.Text(m.Nickname + (m.Leader ? "  (leader)" : ""), 24f, Ui.Paper);
                // A long name is visibly cut rather than running off the panel.
                name.style.flexShrink = 1f;
                name.style.overflow = Overflow.Hidden;
                name.style.textOverflow = TextOverflow.Ellipsis;
                row.Add(name);
                // The move button appears only for members CanMove allows.
                if (CanMove(party, m))
                {
                    row.Add(Ui.Grow());
                    var move = MoveButton(m, 18f);
                    move.style.marginLeft = 10f;
                    row.Add(move);
                }
                tray.Add(row);
            }
            seats.Add(tray);
        }

        /// <summary>
        /// Someone else may be moved by the leader while no match is running.
        /// </summary>
        bool CanMove(PartyView party, Member m) =>
            Leading && m.AccountId != Me && party.MatchId == null && !m.InMatch;

        /// <summary>
        /// Keeps only the account id, so the popup finds the member again whenever it draws.
        /// </summary>
        Button MoveButton(Member m, float size)
        {
            var id = m.AccountId;
            return B("move-" + m.Nickname, "move", () => { moving = id; Changed(); }, Ui.Kind.Quiet, size);
        }

        /// <summary>
        /// A mode with more than two teams cannot put them side by side in the seats: the rest have
        /// to go somewhere below the first row, still a column each, rather than off the screen.
        /// </summary>
        void DrawManySeats(PartyView party)
        {
            // The not-seated pill comes first at full width, so it takes its own row, and the
            // narrower 290-pixel team columns wrap below it.
            var card = party.Mode.Card;
            var perTeam = party.Mode.Seats;
            var me = party.Find(Me);

            var loose = party.Members.FindAll(m => m.Team == null);
            if (loose.Count > 0)
            {
                var tray = Ui.Row();
                tray.name = "not-seated";
                tray.style.width = Length.Percent(100f);
                tray.style.justifyContent = Justify.Center;
                tray.style.marginBottom = 14f;
                var pill = Ui.Row();
                pill.style.backgroundColor = new Color(Ui.Card.r, Ui.Card.g, Ui.Card.b, 0.82f);
                Ui.Round(pill, 14f);
                Ui.Pad(pill, 8f, 18f);
                var prefix = Ui.Text("NOT SEATED", 20f, Ui.Soft, bold: true);
                prefix.style.marginRight = 14f;
                pill.Add(prefix);
                // If anyone is movable, each name gets its own text and, where allowed, a move
                // button. Otherwise the names are joined into one line.
                if (loose.Exists(m => CanMove(party, m)))
                {
                    for (var i = 0; i < loose.Count; i++)
                    {
                        var m = loose[i];
                        var who = Ui.Text(m.Nickname + (m.Leader ? " (leader)" : ""), 22f, Ui.Paper, bold: true);
                        if (i > 0) who.style.marginLeft = 22f;
                        pill.Add(who);
                        if (CanMove(party, m))
                        {
                            var move = MoveButton(m, 16f);
                            move.style.marginLeft = 8f;
                            pill.Add(move);
                        }
                    }
                }
                else
                {
                    var names = new List<string>();
                    foreach (var m in loose) names.Add(m.Nickname + (m.Leader ? " (leader)" : ""));
                    pill.Add(Ui.Text(string.Join(",  ", names), 22f, Ui.Paper, bold: true));
                }
                tray.Add(pill);
                seats.Add(tray);
            }

            foreach (var team in card.Teams)
            {
                var colour = Ui.Hex(team.Color);
                var column = new VisualElement { name = "team-" + team.Id };
                column.style.width = 290f;
                column.style.marginLeft = 8f;
                column.style.marginRight = 8f;
                column.style.marginBottom = 14f;
                column.style.backgroundColor = Ui.Card;
                Ui.Round(column, 14f);
                column.style.overflow = Overflow.Hidden;
                var seated = party.Members.FindAll(m => m.Team == team.Id);

                var band = Ui.Row();
                band.style.backgroundColor = colour;
                Ui.Pad(band, 8f, 14f);
                var name = Ui.Text(team.Name.ToUpperInvariant(), 22f, Color.white, bold: true);
                // The name shrinks and is cut, so the count stays on the card.
                name.style.flexShrink = 1f;
                name.style.overflow = Overflow.Hidden;
                name.style.textOverflow = TextOverflow.Ellipsis;
                // For example, 2 of 4.
                var count = Ui.Text(seated.Count + " of " + perTeam, 18f, Color.white, bold: true);
                // Dark type on a light team colour, so it stays readable.
                if (Hud.Light(Ui.HexRgb(team.Color)))
                {
                    name.style.color = Ui.Card;
                    count.style.color = Ui.Card;
                }
                band.Add(name);
                band.Add(Ui.Grow());
                band.Add(count);
                column.Add(band);

                var sits = new VisualElement();
                Ui.Pad(sits, 6f, 12f);
                foreach (var m in seated) sits.Add(SeatLine(party, m));
                // One line or one button per team rather than per seat. Example: perTeam 4 with
                // one seated gives free 3. On my own team it reads 3 free seats; on another team
                // the button reads sit here  (3 free). When free is zero or below, neither
                // appears.
                var free = perTeam - seated.Count;
                bool open = me != null && me.Team == team.Id;
                if (free > 0 && open)
                {
                    var slack = Ui.Text(free == 1 ? "1 free seat" : free + " free seats", 18f, Ui.Soft);
                    slack.style.marginTop = 4f;
                    slack.style.marginBottom = 4f;
                    sits.Add(slack);
                }
                else if (free > 0)
                {
                    var team0 = team;
                    var left = free;
                    // Named by the seated count, which is the index of the first empty seat. This
                    // matches the name of the first seat button in DrawSeats.
                    var sit = B($"seat-{team0.Id}-{seated.Count}",
                        free == 1 ? "sit here" : $"sit here  ({left} free)",
                        () => online.Do(Client.Sit(team0.Id)), Ui.Kind.Plain, 20f);
                    Ui.Colour(sit, Color.Lerp(colour, Color.black, 0.35f), Color.white);
                    sit.style.marginTop = 4f;
                    sit.style.marginBottom = 4f;
                    sits.Add(sit);
                }
                column.Add(sits);
                seats.Add(column);
            }
        }

        /// <summary>One person where more than two teams are being crowded: who, and what you may do.</summary>
        VisualElement SeatLine(PartyView party, Member m)
        {
            var line = new VisualElement { name = "seated-" + m.Nickname };
            line.style.marginTop = 3f;
            line.style.marginBottom = 3f;
            var who = Ui.Text(m.Nickname, 22f, Ui.Paper, bold: true);
            who.style.overflow = Overflow.Hidden;
            who.style.textOverflow = TextOverflow.Ellipsis;
            line.Add(who);
            var state = Ui.Row();
            state.style.minHeight = 22f;
            // The leader shows leader where others show their state.
            var says = m.Leader ? "leader" : StateOf(party, m);
            if (says.Length > 0)
                state.Add(Ui.Text(says, 16f, m.Leader ? Ui.Gold : m.Accepted ? Ui.Green : Ui.Soft,
                    bold: m.Leader || m.Accepted));
            state.Add(Ui.Grow());
            if (m.AccountId == Me)
                state.Add(B("stand-up", "stand up", () => online.Do(Client.Sit(null)), Ui.Kind.Quiet, 16f));
            else if (CanMove(party, m))
                state.Add(MoveButton(m, 16f));
            // state always holds the Grow spacer, so more than one child means there is a word or
            // a button; otherwise the row is left out. Example: a non-leader with no mode, who is
            // not me and not movable, gets only the spacer.
            if (state.childCount > 1) line.Add(state);
            return line;
        }

        /// <summary>
        /// Row for the wide columns: the nickname, then leader, the state word, and either stand up
        /// on one's own row or move for a member the leader may move.
        /// </summary>
        VisualElement SeatRow(PartyView party, Member m)
        {
            var row = new VisualElement
            {
                name = "seated-" + m.Nickname,
                style =
                {
                    marginTop = 6f,
                    marginBottom = 6f,
                    // Where every free seat's words start below, so the rows line up.
                    paddingLeft = 6f
                }
            };
            row.Add(Ui.Text(m.Nickname, 26f, Ui.Paper, bold: true));
            var state = Ui.Row();
            state.style.marginTop = 2f;
            state.style.minHeight = 30f;
            if (m.Leader)
            {
                var leader = Ui.Text("leader", 20f, Ui.Gold, bold: true);
                leader.style.marginRight = 14f;
                state.Add(leader);
            }
            var says = StateOf(party, m);
            if (says.Length > 0) state.Add(Ui.Text(says, 20f, m.Accepted ? Ui.Green : Ui.Soft, bold: m.Accepted));
            state.Add(Ui.Grow());
            // stand up sends Sit with null, which leaves the team.
            if (m.AccountId == Me)
            {
                var stand = B("stand-up", "stand up", () => online.Do(Client.Sit(null)), Ui.Kind.Quiet, 18f);
                state.Add(stand);
            }
            else if (CanMove(party, m)) state.Add(MoveButton(m, 18f));
            row.Add(state);
            return row;
        }

        // ---- moving somebody to a different team ----

        void DrawMovePopup()
        {
            var party = Party;
            var who = moving != null && party != null ? party.Find(moving) : null;
            // Somebody can go while this is open, or the move stops being allowed, so it is
            // checked again from the party every time.
            bool shown = who != null && party != null && party.Mode != null
                && party.Mode.Card.Teams.Count > 0 && CanMove(party, who);
            // Clearing moving here keeps a popup that lost its member or permission closed, even
            // if the move would be allowed again later.
            if (!shown) moving = null;
            Ui.Show(movePopup, shown);
            movePopup.Clear();
            if (!shown) return;

            var card = party.Mode.Card;
            var perTeam = party.Mode.Seats;
            bool many = card.Teams.Count > 2;
            var who0 = who.AccountId;
            // Wider with more than two teams, to fit more of the 280-pixel buttons side by side.
            var panel = CentreCard("move-panel", many ? 1240 : 760);
            panel.style.backgroundColor = new Color(Ui.Card.r, Ui.Card.g, Ui.Card.b, 0.98f);
            // One line, so a long nickname is cut rather than wrapping under the title.
            var title = Ui.Text("Move " + who.Nickname, 36f, Ui.Paper, bold: true, name: "move-title");
            title.style.overflow = Overflow.Hidden;
            title.style.textOverflow = TextOverflow.Ellipsis;
            panel.Add(title);
            var asks = Ui.Text("Where should " + who.Nickname + " play?", 24f, Ui.Soft);
            asks.style.whiteSpace = WhiteSpace.Normal;
            asks.style.marginTop = 6f;
            panel.Add(asks);

            var pile = new VisualElement();
            pile.style.flexDirection = FlexDirection.Row;
            pile.style.flexWrap = Wrap.Wrap;
            pile.style.justifyContent = Justify.Center;
            pile.style.marginTop = 18f;
            foreach (var team in card.Teams)
            {
                var seated = party.Members.FindAll(m => m.Team == team.Id).Count;
                bool here = who.Team == team.Id;
                // A team counts as full once perTeam members sit on it, except the member's own
                // team, which is marked here now instead. Both cases get a greyed, disabled
                // button.
                bool full = !here && seated >= perTeam;
                var marks = here ? team.Name + " team: here now" : full ? team.Name + " team: full"
                    : team.Name + " team";
                var teamId = team.Id;
                // Sends SeatOther with the captured ids and closes the popup straight away.
                var go = B("move-to-" + team.Id, marks, () =>
                {
                    moving = null;
                    online.Do(Client.SeatOther(who0, teamId));
                    Changed();
                }, Ui.Kind.Plain, 26f);
                var colour = Ui.Hex(team.Color);
                bool live = !here && !full;
                // Live buttons use the team colour, with dark text on light colours.
                if (live) Ui.Colour(go, colour, Hud.Light(Ui.HexRgb(team.Color)) ? Ui.Card : Color.white);
                else Ui.Colour(go, Color.Lerp(colour, Ui.Card, 0.72f), new Color(Ui.Soft.r, Ui.Soft.g, Ui.Soft.b, 0.8f));
                go.style.width = many ? 280 : 320;
                go.style.height = 64f;
                go.style.marginLeft = 8f;
                go.style.marginRight = 8f;
                go.style.marginBottom = 14f;
                // Greyed rather than absent, so there is still a sign of the choices not open.
                go.SetEnabled(live);
                pile.Add(go);
            }
            panel.Add(pile);

            var back = Ui.Row();
            back.style.marginTop = 8f;
            // Not seated is offered only to someone sitting on a team. It sends SeatOther with
            // null.
            if (who.Team != null)
                back.Add(B("move-to-none", "Not seated", () =>
                {
                    moving = null;
                    online.Do(Client.SeatOther(who0, null));
                    Changed();
                }, Ui.Kind.Quiet, Margin));
            back.Add(Ui.Grow());
            back.Add(B("move-cancel", "Cancel", () => { moving = null; Changed(); }, Ui.Kind.Quiet, Margin));
            panel.Add(back);
            movePopup.Add(panel);
        }

        // ---- the match, and going into it ----

        void DrawMode()
        {
            // Rebuilt on each refresh. Only the leader gets the button: it reads Choose in the
            // Main style while there is no mode and Change otherwise, and both open the picker.
            modeCard.Clear();
            var mode = Party?.Mode;

            // The mode, its options, and who it is played with.
            var head = Ui.Row();
            head.Add(Ui.Text("MODE", 18f, Ui.Soft, bold: true));
            head.Add(Ui.Grow());
            if (Leading) head.Add(B("mode-change", mode == null ? "Choose" : "Change", OpenPicker,
                mode == null ? Ui.Kind.Main : Ui.Kind.Plain, 22f));
            modeCard.Add(head);

            var body = new VisualElement();
            if (mode != null)
            {
                var name = Ui.Text(mode.Card.Name, 38f, Ui.Paper, bold: true, name: "mode-name");
                name.style.marginTop = -6f;
                body.Add(name);
                var opts = Ui.Text(LobbyWords.Options(mode.Card, mode.Options), 22f, Ui.Paper, name: "mode-options");
                opts.style.whiteSpace = WhiteSpace.Normal;
                opts.style.marginTop = 4f;
                body.Add(opts);
                // Always shown with a mode, since it is the only way of playing offered.
                var partyOnly = Ui.Text("Party only: your party plays on its own", 18f, Ui.Soft);
                partyOnly.style.marginTop = 4f;
                body.Add(partyOnly);
            }
            else
            {
                body.Add(Ui.Text("No mode yet", 34f, Ui.Paper, bold: true, name: "mode-name"));
                var pick = Ui.Text(Leading ? "Choose what the party plays." : "The leader chooses what the party plays.",
                    22f, Ui.Soft);
                pick.style.marginTop = 4f;
                body.Add(pick);
            }
            modeCard.Add(body);
        }

        /// <summary>
        /// Sets the text, enabled state and colours of the one button Go acts on, using the same
        /// order of cases: no party, rejoin, leader, member.
        /// </summary>
        void DrawGo()
        {
            var party = Party;
            if (party == null)
            {
                goButton.text = "START";
                goButton.SetEnabled(false);
                waitingLine.text = "Looking for your party…";
                return;
            }
            var me = party.Find(Me);
            if (online.CanRejoin)
            {
                goButton.text = "REJOIN";
                goButton.SetEnabled(true);
                goButton.style.backgroundColor = goBack = Ui.Gold;
                goButton.style.color = Ui.OnGold;
                waitingLine.text = "Your party's match is still on.";
                return;
            }
            if (Leading)
            {
                goButton.text = "START";
                // START is enabled only when party.WaitingFor is empty.
                goButton.SetEnabled(party.WaitingFor.Count == 0);
            }
            else
            {
                bool accepted = me != null && me.Accepted;
                goButton.text = accepted ? "ACCEPTED" : "ACCEPT";
                // A member can press only once a mode is set and while not in a match. Being
                // accepted already leaves the button enabled, so acceptance can be taken back.
                goButton.SetEnabled(party.Mode != null && me != null && !me.InMatch);
            }
            // goBack is updated together with the background, so the hover callbacks use the green
            // too.
            bool green = !Leading && me != null && me.Accepted;
            goBack = green ? new Color(0.22f, 0.62f, 0.34f) : Ui.Gold;
            goButton.style.backgroundColor = goBack;
            goButton.style.color = green ? Color.white : Ui.OnGold;
            waitingLine.text = LobbyWords.Waiting(party, Me);
        }

        // ---- friends ----

        void DrawFriends()
        {
            Ui.Show(addBox, adding);
            addMessage.text = addSaid ?? "";
            addMessage.style.color = addSaidWell ? Ui.Green : Ui.Gold;
            Ui.Show(addMessage, addSaid != null);

            friendsList.Clear();
            var party = Party;
            // The empty hint shows only when friends, both request lists and invites are all
            // empty.
            if (Client.Friends.Count == 0 && Client.Incoming.Count == 0 && Client.Outgoing.Count == 0
                && Client.Invites.Count == 0)
            {
                var empty = Ui.Text("No friends yet. Press + Add and type a friend's exact nickname.",
                    22f, Ui.Soft);
                empty.style.whiteSpace = WhiteSpace.Normal;
                empty.style.marginTop = 12f;
                friendsList.Add(empty);
            }

            var ordered = new List<Friend>(Client.Friends);
            // Online friends come first, then nicknames in ordinal order, which is case-sensitive.
            // For example, online ant and Cat with offline bee sort as Cat, ant, bee, because
            // capitals come before small letters.
            ordered.Sort((a, b) => a.Online == b.Online
                ? string.CompareOrdinal(a.Nickname, b.Nickname) : a.Online ? -1 : 1);
            foreach (var f in ordered) friendsList.Add(FriendRow(f, party));

            if (Client.Incoming.Count > 0 || Client.Outgoing.Count > 0)
            {
                friendsList.Add(Section("REQUESTS"));
                foreach (var who in Client.Incoming)
                {
                    var id = who.AccountId;
                    friendsList.Add(TwoLines("request-" + who.Nickname, who.Nickname + " wants to be friends",
                        B("request-accept-" + who.Nickname, "Accept", () => online.Do(Client.AcceptFriend(id)),
                            Ui.Kind.Yes, 20f),
                        B("request-decline-" + who.Nickname, "Decline",
                            () => online.Do(Client.DeclineFriend(id)), Ui.Kind.Quiet, 20f)));
                }
                // Taking back an outgoing request also goes through DeclineFriend, with that
                // account's id.
                foreach (var who in Client.Outgoing)
                {
                    var id = who.AccountId;
                    friendsList.Add(TwoLines("asked-" + who.Nickname, "You asked " + who.Nickname,
                        B("request-cancel-" + who.Nickname, "Take back",
                            () => online.Do(Client.DeclineFriend(id)), Ui.Kind.Quiet, 20f)));
                }
            }
            // Join on an invite sends JoinFriend with the inviter's id.
            if (Client.Invites.Count > 0)
            {
                friendsList.Add(Section("INVITES"));
                foreach (var invite in Client.Invites)
                {
                    var id = invite.From.AccountId;
                    friendsList.Add(TwoLines("invite-" + invite.From.Nickname, invite.From.Nickname + " invited you",
                        B("invite-join-" + invite.From.Nickname, "Join",
                            () => online.Do(Client.JoinFriend(id)), Ui.Kind.Yes, 20f),
                        B("invite-decline-" + invite.From.Nickname, "Decline",
                            () => online.Do(Client.DeclineInvite(id)), Ui.Kind.Quiet, 20f)));
                }
            }
        }

        /// <summary>
        /// A heading with a thin top line that separates requests and invites from the friends
        /// above.
        /// </summary>
        static VisualElement Section(string title)
        {
            var l = Ui.Text(title, 20f, Ui.Soft, bold: true);
            l.style.marginTop = 22f;
            l.style.marginBottom = 4f;
            l.style.borderTopWidth = 1f;
            l.style.borderTopColor = Ui.Line;
            l.style.paddingTop = 14f;
            return l;
        }

        /// <summary>
        /// A wrapped line of text over a right-aligned row of buttons. Every button after the first
        /// gets a 10-pixel gap.
        /// </summary>
        static VisualElement TwoLines(string name, string text, params Button[] buttons)
        {
            var box = new VisualElement { name = name };
            box.style.marginTop = 10f;
            var l = Ui.Text(text, 22f, Ui.Paper);
            l.style.whiteSpace = WhiteSpace.Normal;
            box.Add(l);
            var row = Ui.Row();
            row.style.marginTop = 8f;
            row.Add(Ui.Grow());
            for (var i = 0; i < buttons.Length; i++)
            {
                if (i > 0) buttons[i].style.marginLeft = 10f;
                row.Add(buttons[i]);
            }
            box.Add(row);
            return box;
        }

        VisualElement FriendRow(Friend f, PartyView party)
        {
            // True when the friend is already a party member. That removes Invite and Join, and it
            // is passed to the presence text.
            bool alreadyHere = party != null && party.Find(f.AccountId) != null;
            var row = new VisualElement { name = "friend-" + f.Nickname };
            row.style.marginTop = 12f;

            var main = Ui.Row();
            var dot = Ui.Dot(f.Online ? Ui.Green : new Color(0.5f, 0.55f, 0.62f), 14f);
            dot.style.marginRight = 12f;
            main.Add(dot);
            var text = new VisualElement();
            // Allowed to shrink, so the buttons keep their room.
            text.style.flexShrink = 1f;
            text.Add(Ui.Text(f.Nickname, 24f, f.Online ? Ui.Paper : Ui.Soft, bold: true));
            text.Add(Ui.Text(LobbyWords.Presence(f, alreadyHere), 18f, Ui.Soft,
                name: "presence-" + f.Nickname));
            main.Add(text);
            main.Add(Ui.Grow());

            var id = f.AccountId;
            bool room = party != null && party.Members.Count < party.Max;
            // Invite needs the friend to be in the lobby or a party, and room in one's own party.
            // Join shows when the friend is in a party, so both can show at once.
            if (!alreadyHere && f.State is "lobby" or "party" && room)
            {
                var invite = B("friend-invite-" + f.Nickname, "Invite",
                    () => online.Do(Client.InviteFriend(id)), Ui.Kind.Plain, 20f);
                invite.style.marginLeft = 8f;
                main.Add(invite);
            }
            if (!alreadyHere && f.State == "party")
            {
                var join = B("friend-join-" + f.Nickname, "Join",
                    () => online.Do(Client.JoinFriend(id)), Ui.Kind.Yes, 20f);
                join.style.marginLeft = 8f;
                main.Add(join);
            }
            // Two presses to remove a friend: the second confirms.
            var remove = B("friend-remove-" + f.Nickname, "×", () =>
            {
                // Pressing × on the same friend again clears the question; pressing it on another
                // friend moves the question there.
                confirmRemove = confirmRemove == id ? null : id;
                Changed();
            }, Ui.Kind.Quiet, 20f);
            // The mark rather than the word, kept small.
            remove.style.minWidth = 40f;
            Ui.Pad(remove, 0f, 8f);
            remove.style.marginLeft = 8f;
            main.Add(remove);
            row.Add(main);

            // The question row: Yes sends RemoveFriend, and No only closes it.
            if (confirmRemove == id)
            {
                var confirm = Ui.Row();
                confirm.style.marginTop = 8f;
                confirm.Add(Ui.Text("Stop being friends with " + f.Nickname + "?", 20f, Ui.Gold));
                confirm.Add(Ui.Grow());
                confirm.Add(B("friend-remove-yes-" + f.Nickname, "Yes", () =>
                {
                    confirmRemove = null;
                    online.Do(Client.RemoveFriend(id));
                    Changed();
                }, Ui.Kind.Plain, 18f));
                var no = B("friend-remove-no-" + f.Nickname, "No", () => { confirmRemove = null; Changed(); },
                    Ui.Kind.Quiet, 18f);
                no.style.marginLeft = 8f;
                confirm.Add(no);
                row.Add(confirm);
            }
            return row;
        }

        // ---- choosing what the party plays ----

        void OpenPicker()
        {
            // Starts from the party's current mode and a copy of its options, and clears any old
            // refusal. It then asks the client to load modes and worlds; the picker shows whatever
            // the client holds until then.
            pickerOpen = true;
            pickerSaid = null;
            // Start from what the party is already set to; with no mode yet, the picker chooses the first.
            var mode = Party?.Mode;
            pickedMode = mode != null ? mode.Card.Id : null;
            pickedOptions = mode != null
                ? new Dictionary<string, object>(mode.Options) : new Dictionary<string, object>();
            Client.LoadModes();
            Client.LoadWorlds();
            Changed();
        }

        /// <summary>
        /// Null when nothing is picked, or when the picked id is not among the client's modes.
        /// </summary>
        ModeCard Picked => Client.Modes.Find(m => m.Id == pickedMode);

        void Pick(ModeCard card)
        {
            // Clicking the tile that is already picked keeps its edited options instead of
            // resetting them.
            if (card.Id == pickedMode) return;
            pickedMode = card.Id;
            // Keep what the party is already set to if it is the same card, else start from the mode's own.
            pickedOptions = Party?.Mode != null && Party.Mode.Card.Id == card.Id
                ? new Dictionary<string, object>(Party.Mode.Options) : card.StartingOptions();
            Changed();
        }

        void DrawPicker()
        {
            // Shown only to the leader; pickerOpen itself is left as it is.
            bool shown = pickerOpen && Leading;
            Ui.Show(picker, shown);
            picker.Clear();
            if (!shown) return;

            // Whatever shows first is already the one chosen, so Select never has to guess.
            if (Picked == null)
            {
                // Prefers the first plain mode that does not need an update, then any non-world
                // mode that does not, levels included. If none is found, card stays null and
                // Select stays disabled.
                var first = Client.Modes.Find(m => m.Level == null && m.World == null && !LobbyWords.NeedsUpdate(m))
                    ?? Client.Modes.Find(m => m.World == null && !LobbyWords.NeedsUpdate(m));
                if (first != null)
                {
                    pickedMode = first.Id;
                    pickedOptions = first.StartingOptions();
                }
            }
            var card = Picked;

            var panel = CentreCard("picker-panel", 1320f);
            panel.style.maxHeight = Length.Percent(94f);
            panel.style.backgroundColor = new Color(Ui.Card.r, Ui.Card.g, Ui.Card.b, 0.98f);

            var head = Ui.Row();
            head.Add(Ui.Text("CHOOSE A MODE", 36f, Ui.Paper, bold: true));
            panel.Add(head);

            var cards = new ScrollView(ScrollViewMode.Horizontal) { name = "mode-cards" };
            cards.style.marginTop = 18f;
            cards.style.flexShrink = 0f;
            cards.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            cards.contentContainer.style.flexDirection = FlexDirection.Row;
            // The empty note counts non-world modes, the only ones listed as tiles.
            if (!Client.Modes.Exists(m => m.World == null))
            {
                var none = Ui.Text("No game server offers a mode right now. Try again in a moment.", 24f, Ui.Soft);
                none.style.whiteSpace = WhiteSpace.Normal;
                cards.Add(none);
            }
            // Two passes keep plain modes ahead of levels, whatever order the client holds them
            // in. World modes get no tile and appear only through the Worlds list.
            foreach (var m in Client.Modes)
            {
                // Plain modes first, then levels; worlds are listed further down.
                if (m.Level == null && m.World == null) cards.Add(ModeTile(m, m.Id == pickedMode));
            }
            foreach (var m in Client.Modes)
            {
                if (m.Level != null) cards.Add(ModeTile(m, m.Id == pickedMode));
            }
            panel.Add(cards);

            // The blurb, one option row per option and the Play with row appear only when a card
            // is picked.
            if (card != null)
            {
                var blurb = Ui.Text(card.Blurb, 24f, Ui.Paper, name: "mode-blurb");
                blurb.style.whiteSpace = WhiteSpace.Normal;
                blurb.style.marginTop = 18f;
                blurb.style.marginBottom = 6f;
                panel.Add(blurb);
                foreach (var o in card.Options) panel.Add(OptionRow(card, o));
                var teamsTitle = Ui.Row();
                teamsTitle.style.marginTop = 14f;
                var titleL = Ui.Text("Play with", 22f, Ui.Paper, bold: true);
                titleL.style.width = QuitWidth;
                teamsTitle.Add(titleL);
                // Party only is the one choice there is, drawn as Main. Its action is empty, so
                // pressing it only plays the click.
                teamsTitle.Add(B("play-party", "Party only", () => { }, Ui.Kind.Main, 22f));
                // Matchmaking for opponents is shown, but not offered yet.
                var opponents = Ui.Button("play-opponents", "Find opponents: coming later", () => { },
                    Ui.Kind.Quiet, 22f);
                opponents.style.marginLeft = 10f;
                opponents.SetEnabled(false);
                teamsTitle.Add(opponents);
                panel.Add(teamsTitle);
            }

            var worlds = Worlds();
            if (worlds != null) panel.Add(worlds);

            // Holds the refusal from the last Select, ContinueWorld or NewWorld; OpenPicker clears
            // it.
            panel.Add(pickerProblem = Ui.Text(pickerSaid ?? "", 22f, Ui.Gold, bold: true,
                name: "picker-problem"));
            pickerProblem.style.whiteSpace = WhiteSpace.Normal;
            pickerProblem.style.marginTop = 12f;

            var foot = Ui.Row();
            foot.style.marginTop = 16f;
            foot.Add(Ui.Grow());
            var cancel = B("picker-cancel", "Cancel", () => { pickerOpen = false; Changed(); },
                Ui.Kind.Quiet, 26f);
            cancel.style.marginRight = 14f;
            foot.Add(cancel);
            var select = B("picker-select", "Select", Select, Ui.Kind.Main, 26f);
            // Select stays disabled when there is no card, or the card needs an update.
            select.SetEnabled(card != null && !LobbyWords.NeedsUpdate(card));
            foot.Add(select);
            panel.Add(foot);

            picker.Add(panel);
        }

        /// <summary>
        /// The whole tile is one Button with empty text. A blocked tile still plays the click but
        /// does not change the pick.
        /// </summary>
        Button ModeTile(ModeCard m, bool chosen)
        {
            bool blocked = LobbyWords.NeedsUpdate(m);
            // The whole tile is the button; the labels inside it ignore the pointer.
            var card = new Button(() =>
            {
                Click();
                if (!LobbyWords.NeedsUpdate(m)) Pick(m);
            }) { name = "mode-" + m.Id };
            card.text = "";
            Ui.NoMargin(card);
            card.style.width = 290f;
            card.style.height = 214f; // Measured now that a level tile carries its server and version.
            card.style.marginRight = 16f;
            card.style.flexShrink = 0f;
            card.style.alignItems = Align.FlexStart;
            card.style.justifyContent = Justify.FlexStart;
            Ui.Pad(card, 16f, 18f);
            Ui.Round(card, 16f);
            // Chosen tiles get a blue fill and a gold border; the others are nearly clear.
            card.style.backgroundColor = chosen
                ? new Color(0.2f, 0.3f, 0.44f) : new Color(1f, 1f, 1f, 0.06f);
            Ui.Border(card, 4f, chosen ? Ui.Gold : new Color(1f, 1f, 1f, 0.16f));

            var name = Ui.Text(m.Name.ToUpperInvariant(), 26f, blocked ? Ui.Soft : Ui.Paper, bold: true);
            name.style.whiteSpace = WhiteSpace.Normal;
            name.pickingMode = PickingMode.Ignore;
            card.Add(name);
            foreach (var line in LobbyWords.CardLines(m))
            {
                var text = Ui.Text(line, 20f, Ui.Soft);
                text.style.marginTop = 6f;
                text.pickingMode = PickingMode.Ignore;
                card.Add(text);
            }
            if (blocked)
            {
                var need = Ui.Text("update needed", 20f, Ui.Gold, bold: true);
                need.style.marginTop = 8f;
                need.pickingMode = PickingMode.Ignore;
                card.Add(need);
            }
            // Level tiles add one line: the level's version when at least one server offers it,
            // otherwise that no server does.
            if (m.Level != null)
            {
                var where = Ui.Text(m.Servers > 0
                    ? $"your level  ·  version {m.Level.Version}" : "no server for it now",
                    18f, Ui.Gold, bold: true, name: "mode-level-" + m.Level.GameId);
                where.style.marginTop = 8f;
                where.style.whiteSpace = WhiteSpace.Normal;
                where.pickingMode = PickingMode.Ignore;
                card.Add(where);
            }
            return card;
        }

        /// <summary>
        /// The saved worlds, each with a way back into it, and your own levels that keep worlds,
        /// each with a way to start a new one.
        /// </summary>
        VisualElement Worlds()
        {
            // Saved worlds come from Client.Worlds, and mine holds the levels whose Level.Stays is
            // set. With neither, the method returns null and the picker adds no section.
            var mine = Client.Modes.FindAll(m => m.Level != null && m.Level.Stays);
            if (Client.Worlds.Count == 0 && mine.Count == 0) return null;

            var box = new VisualElement { name = "worlds" };
            box.style.marginTop = 16f;
            box.style.flexShrink = 1f;
            box.Add(Ui.Text("WORLDS", 22f, Ui.Soft, bold: true));
            var list = new ScrollView(ScrollViewMode.Vertical) { name = "worlds-list" };
            list.style.maxHeight = 190f;
            list.style.marginTop = 6f;

            // Each saved world shows its name, when it was last played and who is in it, with a
            // Continue button.
            foreach (var w in Client.Worlds)
            {
                var row = Ui.Row();
                row.name = "world-" + w.WorldId;
                row.style.marginTop = 6f;
                var label = new VisualElement();
                label.style.flexGrow = 1f;
                label.style.flexShrink = 1f;
                label.Add(Ui.Text(w.Name, Margin, Ui.Paper, bold: true));
                var names = new List<string>();
                foreach (var m in w.Members) names.Add(m.Nickname);
                var about = Ui.Text(LobbyWords.LastPlayed(w.LastPlayedAt, Client.Now) + "  ·  "
                    + LobbyWords.Names(names), 18f, Ui.Soft, name: "world-about-" + w.WorldId);
                about.style.whiteSpace = WhiteSpace.Normal;
                label.Add(about);
                row.Add(label);
                var worldId = w.WorldId;
                row.Add(B("world-continue-" + w.WorldId, "Continue", () => ContinueWorld(worldId),
                    Ui.Kind.Plain, 20f));
                list.Add(row);
            }
            // Each of these levels offers New world, which creates a world and then continues into
            // it.
            foreach (var m in mine)
            {
                var row = Ui.Row();
                row.style.marginTop = 6f;
                var name = Ui.Text(m.Name, 22f, Ui.Paper);
                name.style.flexGrow = 1f;
                row.Add(name);
                var gameId = m.Level.GameId;
                row.Add(B("world-new-" + gameId, "New world", () => NewWorld(gameId), Ui.Kind.Quiet, 20f));
                list.Add(row);
            }
            box.Add(list);
            return box;
        }

        /// <summary>
        /// Picks the world as a mode whose id is world: followed by the world id, with no options.
        /// Success closes the picker; a refusal is worded for a world and shown in the picker.
        /// </summary>
        async void ContinueWorld(string worldId)
        {
            var reply = await Client.PickMode("world:" + worldId,
                new Dictionary<string, object>());
            if (this == null) return; // The screen went away while the reply travelled.
            if (reply.Ok) pickerOpen = false;
            else pickerSaid = LobbyWords.Refused(reply, true);
            Changed();
        }

        /// <summary>
        /// Asks the client to make a world for the level, then continues into it using the id from
        /// the reply's world object. A refusal is shown in the picker; if the reply has no id,
        /// nothing further happens.
        /// </summary>
        async void NewWorld(string gameId)
        {
            var made = await Client.NewWorld(gameId);
            if (this == null) return;
            if (!made.Ok)
            {
                pickerSaid = LobbyWords.Refused(made, true);
                Changed();
                return;
            }
            var world = LobbyJson.Str(LobbyJson.Obj(made.Body, "world"), "worldId");
            if (world != null) ContinueWorld(world);
        }

        /// <summary>
        /// One button per choice, with the current choice drawn as Main.
        /// </summary>
        VisualElement OptionRow(ModeCard card, ModeOption o)
        {
            var row = Ui.Row();
            row.name = "option-" + o.Id;
            row.style.marginTop = 10f;
            var label = Ui.Text(o.Name, 22f, Ui.Paper, bold: true);
            label.style.width = QuitWidth;
            row.Add(label);
            // A missing or null picked value falls back to the option's Start, the same rule
            // Select applies when sending.
            pickedOptions.TryGetValue(o.Id, out var current);
            if (current == null) current = o.Start;
            foreach (var raw in o.Choices)
            {
                var value = raw;
                // Compared with LobbyJson.Same rather than ==, because == on object compares only
                // references.
                bool on = LobbyJson.Same(value, current);
                // Clicking stores the value in pickedOptions and redraws, which moves the Main
                // highlight. Nothing is sent until Select.
                var choice = B("option-" + o.Id + "-" + LobbyWords.Value(null, value),
                    LobbyWords.Choice(card, o, value),
                    () => { pickedOptions[o.Id] = value; Changed(); },
                    on ? Ui.Kind.Main : Ui.Kind.Plain, 22f);
                choice.style.marginRight = 10f;
                choice.style.minWidth = 96f;
                row.Add(choice);
            }
            return row;
        }

        /// <summary>
        /// Builds the options from the card's own list: each gets the picked value, or Start if
        /// that is missing or null. Picked values for ids the card does not have are dropped.
        /// Example: options size and speed, with pickedOptions holding only size 3, sends size 3
        /// and speed at its Start.
        /// </summary>
        async void Select()
        {
            var card = Picked;
            if (card == null) return;
            var chosen = new Dictionary<string, object>();
            foreach (var o in card.Options)
            {
                chosen[o.Id] = pickedOptions.TryGetValue(o.Id, out var v) && v != null ? v : o.Start;
            }
            // On success the picker closes. A refusal is worded by whether the card is a world and
            // stays on screen.
            var reply = await Client.PickMode(card.Id, chosen);
            if (this == null) return; // The screen went away while the reply travelled.
            if (reply.Ok) pickerOpen = false;
            else pickerSaid = LobbyWords.Refused(reply, card.World != null);
            Changed();
        }

        // ---- the wallet ----

        void DrawWallet()
        {
            // Rebuilt on each refresh while open. A loading line shows until Client.Wallet
            // arrives. After that the popup shows the balance, the held part if any, the lines,
            // and a button for older lines when the wallet says there are more.
            Ui.Show(walletPopup, walletOpen);
            walletPopup.Clear();
            if (!walletOpen) return;

            var wallet = Client.Wallet;
            var panel = CentreCard("wallet-panel", 860f);
            panel.style.backgroundColor = new Color(Ui.Card.r, Ui.Card.g, Ui.Card.b, 0.98f);
            panel.Add(Ui.Text("YOUR WALLET", 32f, Ui.Paper, bold: true));
            if (wallet == null)
            {
                var wait = Wrapped("Loading the wallet…", 22f, Ui.Soft);
                wait.style.marginTop = 14f;
                panel.Add(wait);
            }
            else
            {
                var balance = Ui.Text(LobbyJson.Money(wallet.Microcents), 56f, Ui.Gold, bold: true,
                    name: "wallet-balance");
                balance.style.marginTop = 8f;
                panel.Add(balance);
                // The split into free and held is shown only when something is held.
                if (wallet.Held > 0)
                    panel.Add(Ui.Text(LobbyJson.Money(wallet.Free) + " free to spend, "
                        + LobbyJson.Money(wallet.Held) + " held for things being made",
                        20f, Ui.Soft, name: "wallet-held"));
                var explains = Ui.Text(
                    "This pays for the sounds and music your coding agent has made for your levels. "
                    + "Every line is listed here.", 20f, Ui.Soft);
                explains.style.whiteSpace = WhiteSpace.Normal;
                explains.style.marginTop = 6f;
                panel.Add(explains);

                var lines = new ScrollView(ScrollViewMode.Vertical) { name = "wallet-lines" };
                lines.style.maxHeight = 480f;
                lines.style.marginTop = 14f;
                if (wallet.Lines.Count == 0)
                {
                    var none = Ui.Text("Nothing here yet.", 22f, Ui.Soft, name: "wallet-empty");
                    none.style.marginTop = 6f;
                    lines.Add(none);
                }
                foreach (var line in wallet.Lines) lines.Add(WalletRow(line));
                panel.Add(lines);
                // Older lines are fetched through online.Do; the list then shows whatever
                // wallet.Lines holds.
                if (wallet.More)
                {
                    var older = B("wallet-older", "Show older lines",
                        () => online.Do(Client.LoadOlderWalletLines()), Ui.Kind.Quiet, 20f);
                    older.style.marginTop = 10f;
                    panel.Add(older);
                }
            }
            var close = B("wallet-close", "Close", () => { walletOpen = false; Changed(); },
                Ui.Kind.Quiet, 22f);
            close.style.marginTop = 18f;
            panel.Add(close);
            walletPopup.Add(panel);
        }

        VisualElement WalletRow(WalletLine line)
        {
            var row = Ui.Row();
            row.name = "wallet-line-" + line.Seq;
            row.style.alignItems = Align.FlexStart;
            row.style.marginTop = 12f;
            var left = new VisualElement();
            left.style.flexGrow = 1f;
            left.style.flexShrink = 1f;
            var what = Ui.Text(line.What + (line.Note.Length > 0 ? ": " + line.Note : ""), 22f,
                Ui.Paper, bold: true);
            // Wrapped, so a long line keeps to its own column and the amount stays put.
            what.style.whiteSpace = WhiteSpace.Normal;
            left.Add(what);
            if (line.Words.Length > 0)
            {
                // What the agent said, in its own words.
                var said = Ui.Text("“" + line.Words + "”", 18f, Ui.Soft);
                said.style.whiteSpace = WhiteSpace.Normal;
                left.Add(said);
            }
            // The time is shown relative to Client.Now, through LobbyWords.When.
            left.Add(Ui.Text(LobbyWords.When(line.At, Client.Now), 16f, Ui.Soft));
            row.Add(left);
            // Positive amounts get a plus sign. Negative amounts are gold and all others green, so
            // zero shows with no sign, in green.
            var money = Ui.Text((line.Microcents > 0 ? "+" : "") + LobbyJson.Money(line.Microcents), 24f,
                line.Microcents < 0 ? Ui.Gold : Ui.Green, bold: true, name: "wallet-amount-" + line.Seq);
            money.style.marginLeft = 16f;
            money.style.minWidth = 120f;
            money.style.unityTextAlign = TextAnchor.UpperRight;
            row.Add(money);
            return row;
        }

        // ---- one friend into the party ----

        void DrawInvitePopup()
        {
            // Lists only friends who are online, not in a match and not already members. shown
            // counts them, so the empty note appears when none qualify.
            Ui.Show(invitePopup, inviting);
            invitePopup.Clear();
            if (!inviting) return;

            var party = Party;
            var panel = CentreCard("invite-panel", 620f);
            panel.Add(Ui.Text("INVITE A FRIEND", 32f, Ui.Paper, bold: true));
            int shown = 0;
            foreach (var f in Client.Friends)
            {
                if (!f.Online || f.State == "match") continue;
                if (party != null && party.Find(f.AccountId) != null) continue;
                shown++;
                var row = Ui.Row();
                row.style.marginTop = 14f;
                row.Add(Ui.Dot(Ui.Green, 14f));
                var name = Ui.Text(f.Nickname, Margin, Ui.Paper, bold: true);
                name.style.marginLeft = 12f;
                row.Add(name);
                row.Add(Ui.Grow());
                var id = f.AccountId;
                // One press sends the invite, says who was invited, and closes the popup.
                row.Add(B("popup-invite-" + f.Nickname, "Invite", () =>
                {
                    online.Do(Client.InviteFriend(id));
                    online.Say("Invited " + f.Nickname + ".", 7f);
                    inviting = false;
                    Changed();
                }, Ui.Kind.Yes, 20f));
                panel.Add(row);
            }
            if (shown == 0)
            {
                var none = Ui.Text("None of your friends is in the lobby right now. Add friends with + Add on the right.",
                    22f, Ui.Soft);
                none.style.whiteSpace = WhiteSpace.Normal;
                none.style.marginTop = 14f;
                panel.Add(none);
            }
            var close = B("invite-close", "Close", () => { inviting = false; Changed(); }, Ui.Kind.Quiet, 22f);
            close.style.marginTop = 22f;
            panel.Add(close);
            invitePopup.Add(panel);
        }
    }
}
