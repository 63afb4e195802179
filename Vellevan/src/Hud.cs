/*
 * Builds the in-match heads-up display on a UI Toolkit document and keeps it in step with the
 * running GameClient. OnEnable clears the root and rebuilds every element in back-to-front order,
 * keeping each element in a field. From then on the per-frame code only restyles or retexts those
 * elements. Update handles Esc and the menu, and while a match is playing it calls the Show
 * methods one after another against the same client; when play stops it hides or tears down what
 * they made and resets their caches. LateUpdate runs after every Update and places the
 * world-anchored tags for players, shopkeepers and fuses by projecting their spots through the
 * player's camera. Most rebuilds are keyed on a string or a version compared with the last one
 * drawn, so layout work happens only when something changed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Vellevan.Core;
using Vellevan.Net;
using Vellevan.Scripting;

namespace Vellevan
{
    /// <summary>
    /// Everything on screen over the match: crosshair, hotbar, health, scores, name tags and the
    /// match menu, built in UI Toolkit.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    [DefaultExecutionOrder(100)]
    public sealed class Hud : MonoBehaviour
    {
        /// <summary>
        /// Wired up in the scene. Update does nothing until game and player are set, and Click and
        /// Sound stay silent while sounds is empty.
        /// </summary>
        public Game game;
        public PlayerView player;
        public Sounds sounds;
        public Puppets puppets;
        public KeepersView keepers;

        /// <summary>How close a shopkeeper's name is shown, so a crowd of players isn't a wall of
        /// them. The same range as a player's.</summary>
        public const float NamesWithin = 40;

        /// <summary>
        /// Element handles filled in by OnEnable. Every Show method assumes they exist, so none of
        /// them may run before OnEnable has built the tree.
        /// </summary>
        VisualElement crosshair, hotbar, menu, names;
        VisualElement top, lines, banners, centre;
        QuitButton quit;
        /// <summary>
        /// centred is set by ShowCentre while a centre message is up, and it hides the crosshair
        /// and the station hint. quitting stops QuitFromMatch from starting a second wait.
        /// </summary>
        bool centred, quitting;
        Label status, numbers;
        Label centreBig, centreSmall, clock, round;
        VisualElement watchBar;
        Label watchName, watchHint;
        /// <summary>
        /// The per-slot parts of the hotbar are index-aligned with each other and with the player's
        /// slots. BuildHotbar clears and refills all six lists together, so ShowHotbar can walk
        /// them all with one index.
        /// </summary>
        readonly List<VisualElement> slots = new();
        readonly List<Label> counts = new();
        readonly List<VisualElement> swatches = new(), wears = new(), cools = new();
        readonly List<Label> coolTexts = new();
        /// <summary>
        /// Countdown labels keyed by the fusing block's cell. fusesGone is scratch space, so the
        /// dictionary is never changed while it is being enumerated.
        /// </summary>
        readonly Dictionary<Cell, Label> fuseTags = new();
        readonly List<Cell> fusesGone = new();
        /// <summary>
        /// The blow count the hurt flash last saw. It is -1 until the first playing frame, so a
        /// count carried over from before is not read as a new blow.
        /// </summary>
        int flashBlowsSeen = -1;
        readonly List<Label> counterNumbers = new();
        /// <summary>
        /// Shopkeeper tags are keyed by keeper index. tagTeams holds the team each player's tag was
        /// last coloured for, so a tag is restyled only when that team changes.
        /// </summary>
        readonly Dictionary<int, VisualElement> keeperTags = new();
        readonly Dictionary<byte, int> tagTeams = new();
        /// <summary>
        /// The last SlotsNow description, chosen slot and slot count drawn. null or -1 makes the
        /// next ShowHotbar rebuild the slots or redraw their borders.
        /// </summary>
        string shownSlots;
        int shownChosen = -1, shownCount = -1;
        /// <summary>
        /// The ArtStamp used when the arrow picture was last looked up, so the picture is fetched
        /// again after new art loads.
        /// </summary>
        int arrowsPictureOf = -1;
        const float BannerSeconds = 3, EnteringSeconds = 2.5f;
        /// <summary>
        /// The View.Version ShowView last drew. 0 means nothing has been drawn: the next view is
        /// then rebuilt, and Update reads anything else as a match left to clear.
        /// </summary>
        uint shownView;
        /// <summary>
        /// Each banner label with the unscaled time at which it disappears.
        /// </summary>
        readonly List<(Label Label, float Until)> shownBanners = new();
        /// <summary>
        /// Player name tags keyed by player id. gone is scratch space for the ids LateUpdate
        /// removes, filled before any removal so the dictionary is not changed mid-loop.
        /// </summary>
        readonly Dictionary<byte, Label> nameTags = new();
        readonly List<byte> gone = new();
        /// <summary>
        /// The player's camera. LateUpdate fetches it once and then uses it to project world spots
        /// into the names layer.
        /// </summary>
        Camera eye;

        // The player's own body, as far as the hotbar is concerned.
        VisualElement flash, health, healthFill, aim, aimFill, arrows;
        /// <summary>
        /// One pip for each of the Pips steps. They are made once in ArmourBox and recoloured by
        /// ShowArmour.
        /// </summary>
        readonly List<VisualElement> armourPips = new();
        Label healthText, arrowsText;
        VisualElement arrowsPicture, armour, armourPicture;
        /// <summary>
        /// The item id whose picture and pips are drawn. 0 means none, so the first worn item is
        /// always drawn in full.
        /// </summary>
        byte shownWorn;
        const int Pips = 8;
        /// <summary>
        /// hurtsSeen follows client.Hurts. flashUntil is the unscaled time by which the red
        /// vignette has faded out.
        /// </summary>
        int hurtsSeen;
        float flashUntil;
        const float FlashSeconds = 0.45f;
        const int ShownCooldownMs = 300;
        /// <summary>
        /// Frame counting for the fps readout: frames over framesSince, turned into fps every half
        /// second.
        /// </summary>
        int frames;
        float framesSince, fps;

        // The screens the server sends, and the words and bars placed in the world.
        ScreensView screensView;
        WordsView words;
        HealthBars bars;
        AnimalsView animalsView;

        VisualElement counterBox, carry, carryPicture;
        Label carryWords;
        InventoryScreen inventory;
        AtlasScreen atlas;
        ShopScreen shop;
        PickScreen pick;
        SheetScreen sheet;
        Label pointsHint;
        VisualElement stationHint;
        Label stationName;
        /// <summary>
        /// The counter indices last laid out, joined with commas. ShowCounters compares against it
        /// to decide whether to rebuild.
        /// </summary>
        string shownCounters;

        /// <summary>
        /// Rebuilds the whole tree every time the component is enabled. Later children draw over
        /// earlier ones, so elements are added back to front: nameplates, the hurt flash, the
        /// crosshair and meters, the bars, the hotbar and text, then the screens, and the menu last
        /// so it covers everything. Each element ignores picking, so clicks pass through to the
        /// game unless a screen or the menu takes them.
        /// </summary>
        void OnEnable()
        {
            var doc = GetComponent<UIDocument>();
            var screen = doc.rootVisualElement;
            // Clearing first means a second enable never leaves the old elements under the new
            // ones. The per-element dictionaries further down are emptied for the same reason.
            screen.Clear();
            screen.style.flexGrow = 1;
            screen.pickingMode = PickingMode.Ignore;

            // Reuses a VideoScreen already on this object and adds one otherwise. Either way it is
            // handed the game again.
            if (!TryGetComponent<VideoScreen>(out var video)) video = gameObject.AddComponent<VideoScreen>();
            video.game = game;

            // The screens object is made once per Hud and kept across later enables. Only its game
            // reference is refreshed.
            if (screensView == null) screensView = new GameObject("Screens").AddComponent<ScreensView>();
            screensView.game = game;

            // The nameplates go in first, beneath every other readout.
            names = new VisualElement { name = "names", pickingMode = PickingMode.Ignore };
            names.style.position = Position.Absolute;
            names.style.left = names.style.right = names.style.top = names.style.bottom = 0;
            screen.Add(names);
            nameTags.Clear();

            flash = new VisualElement { name = "hurt-flash", pickingMode = PickingMode.Ignore };
            flash.style.position = Position.Absolute;
            flash.style.left = flash.style.right = flash.style.top = flash.style.bottom = 0;
            // The vignette texture is white, and it is tinted red here so one cached texture can
            // serve any colour. Opacity 0 keeps it invisible until ShowFight raises it after a
            // hurt.
            flash.style.backgroundImage = new StyleBackground(Vignette());
            flash.style.backgroundSize = new BackgroundSize(Length.Percent(100), Length.Percent(100));
            flash.style.backgroundRepeat = new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat);
            flash.style.unityBackgroundImageTintColor = new Color(0.86f, 0.06f, 0.04f);
            flash.style.opacity = 0;
            screen.Add(flash);

            crosshair = new VisualElement { name = "crosshair", pickingMode = PickingMode.Ignore };
            // A 22 by 22 box centred on the screen, holding one horizontal and one vertical bar
            // that are also centred, so together they form a plus sign.
            Centre(crosshair, 22, 22);
            crosshair.Add(Bar(22, 2)); crosshair.Add(Bar(2, 22));
            screen.Add(crosshair);

            // These builders also store their parts in fields (aim, readiness, blowMark,
            // stationHint, compass) that the Show methods use, and WordsView is later handed the
            // compass. They must therefore run here, before the end of OnEnable.
            screen.Add(AimMeter());
            screen.Add(ReadinessArc());
            screen.Add(BlowMark());
            screen.Add(StationHint());
            screen.Add(Compass());

            screen.Add(HealthBar());
            screen.Add(ArmourBox());
            screen.Add(BarStack());

            // Hidden until Update finds sheet points to spend. At 150 px from the bottom it sits
            // above the health bar.
            pointsHint = Shadowed(new Label { name = "points-hint", pickingMode = PickingMode.Ignore }, 22, Gold);
            pointsHint.style.position = Position.Absolute;
            pointsHint.style.left = pointsHint.style.right = 0;
            pointsHint.style.bottom = 150;
            pointsHint.style.unityTextAlign = TextAnchor.MiddleCenter;
            pointsHint.style.display = DisplayStyle.None;
            screen.Add(pointsHint);

            hotbar = new VisualElement { name = "hotbar", pickingMode = PickingMode.Ignore };
            hotbar.style.position = Position.Absolute;
            hotbar.style.left = hotbar.style.right = 0;
            hotbar.style.bottom = 28;
            hotbar.style.flexDirection = FlexDirection.Row;
            hotbar.style.justifyContent = Justify.Center;
            screen.Add(hotbar);

            status = new Label { name = "status", pickingMode = PickingMode.Ignore };
            status.style.position = Position.Absolute;
            status.style.left = status.style.right = 0;
            // At 42% from the top, the same height as the centre messages. Update fills it only
            // when there is neither a match nor a lobby.
            status.style.top = Length.Percent(42);
            status.style.unityTextAlign = TextAnchor.MiddleCenter;
            status.style.fontSize = 34;
            status.style.color = Paper;
            status.style.unityFontStyleAndWeight = FontStyle.Bold;
            status.style.textShadow = new TextShadow { offset = new Vector2(0, 2), blurRadius = 6, color = new Color(0, 0, 0, 0.6f) };
            screen.Add(status);

            top = new VisualElement { name = "scoreboard", pickingMode = PickingMode.Ignore };
            top.style.position = Position.Absolute;
            top.style.left = top.style.right = 0;
            top.style.top = 18;
            top.style.flexDirection = FlexDirection.Row;
            top.style.justifyContent = Justify.Center;
            top.style.alignItems = Align.FlexStart;
            screen.Add(top);

            lines = new VisualElement { name = "lines", pickingMode = PickingMode.Ignore };
            lines.style.position = Position.Absolute;
            lines.style.left = lines.style.right = 0;
            lines.style.top = 118;
            lines.style.alignItems = Align.Center;
            screen.Add(lines);

            banners = new VisualElement { name = "banners", pickingMode = PickingMode.Ignore };
            banners.style.position = Position.Absolute;
            banners.style.left = banners.style.right = 0;
            banners.style.top = Length.Percent(24);
            banners.style.alignItems = Align.Center;
            screen.Add(banners);

            centre = new VisualElement { name = "centre", pickingMode = PickingMode.Ignore };
            centre.style.position = Position.Absolute;
            centre.style.left = Length.Percent(50);
            centre.style.top = Length.Percent(42);
            // left 50% with a translate of -50% centres the block whatever the width of its text.
            // The watch bar, player list and menu use the same pair.
            centre.style.translate = new Translate(Length.Percent(-50), 0);
            centre.style.alignItems = Align.Center;
            centreBig = Shadowed(new Label { name = "centre-big", pickingMode = PickingMode.Ignore }, 64, Paper);
            centreSmall = Shadowed(new Label { name = "centre-small", pickingMode = PickingMode.Ignore }, 26, Paper);
            centreSmall.style.marginTop = 4;
            centre.Add(centreBig); centre.Add(centreSmall);
            screen.Add(centre);

            watchBar = new VisualElement { name = "watching", pickingMode = PickingMode.Ignore };
            watchBar.style.position = Position.Absolute;
            watchBar.style.left = Length.Percent(50);
            watchBar.style.bottom = 40;
            watchBar.style.translate = new Translate(Length.Percent(-50), 0);
            watchBar.style.alignItems = Align.Center;
            watchBar.style.backgroundColor = new Color(Ink.r, Ink.g, Ink.b, 0.8f);
            Ui.Round(watchBar, 16);
            Ui.Pad(watchBar, 10, 28);
            var watching = new VisualElement { pickingMode = PickingMode.Ignore };
            watching.style.flexDirection = FlexDirection.Row;
            watching.style.alignItems = Align.Center;
            var you = Shadowed(new Label("YOU ARE OUT  ·  WATCHING") { pickingMode = PickingMode.Ignore }, 20, Ui.Soft);
            you.style.marginRight = 12; watching.Add(you);
            watchName = Shadowed(new Label { name = "watching-name", pickingMode = PickingMode.Ignore }, 30, Paper);
            Ui.Pad(watchName, 2, 14); Ui.Round(watchName, 10);
            watching.Add(watchName); watchBar.Add(watching);
            watchHint = Shadowed(new Label("Click to watch the next player") { name = "watching-hint", pickingMode = PickingMode.Ignore }, 18, Ui.Soft);
            watchHint.style.marginTop = 4; watchBar.Add(watchHint);
            // Hidden until ShowWatching finds the player spectating someone.
            watchBar.style.display = DisplayStyle.None;
            screen.Add(watchBar);

            // Forces ShowView and ShowHotbar to rebuild on the first frame, because the scoreboard
            // and hotbar elements were just recreated empty.
            shownView = 0;
            shownSlots = null;
            shownBanners.Clear();

            numbers = new Label { name = "numbers", pickingMode = PickingMode.Ignore };
            numbers.style.position = Position.Absolute;
            numbers.style.left = 16;
            numbers.style.bottom = 10;
            numbers.style.fontSize = 16;
            numbers.style.color = Paper;
            numbers.style.textShadow = new TextShadow { offset = new Vector2(0, 1), blurRadius = 3, color = new Color(0, 0, 0, 0.7f) };
            screen.Add(numbers);

            // The screenshot notice. Update rewrites it every frame from the player's SavedAs and
            // SavedUntil.
            saved = Shadowed(new Label { name = "screenshot-saved", pickingMode = PickingMode.Ignore }, 20, Paper);
            saved.style.position = Position.Absolute;
            saved.style.left = 16;
            saved.style.bottom = 34;
            screen.Add(saved);

            // The level tried from My games, top left: whether it is being built, a block the
            // rules own, how to get around, and why it did not load again.
            levelBar = new VisualElement { name = "level-bar", pickingMode = PickingMode.Ignore };
            levelBar.style.position = Position.Absolute;
            levelBar.style.left = 16;
            levelBar.style.top = 14;
            levelBar.style.maxWidth = 430;
            levelBar.style.alignItems = Align.FlexStart;
            levelBar.style.display = DisplayStyle.None;

            // The building line, the mark line and the note share one look: a dark blue fill, bold
            // text, rounded and padded. Update shows the first two only while the level is being
            // built, and the note only when there is a reload mistake or a world note to show.
            buildingLine = new Label(BuildingWords) { name = "level-building", pickingMode = PickingMode.Ignore, enableRichText = false };
            buildingLine.style.fontSize = 18;
            buildingLine.style.color = Ui.Gold;
            buildingLine.style.unityFontStyleAndWeight = FontStyle.Bold;
            buildingLine.style.whiteSpace = WhiteSpace.Normal;
            buildingLine.style.backgroundColor = new Color(0.07f, 0.12f, 0.19f, 0.88f);
            buildingLine.style.marginBottom = 6;
            Ui.Round(buildingLine, 10);
            Ui.Pad(buildingLine, 8, 12);
            buildingLine.style.display = DisplayStyle.None;
            levelBar.Add(buildingLine);

            markLine = new Label(MarkWords) { name = "level-mark", pickingMode = PickingMode.Ignore, enableRichText = false };
            markLine.style.fontSize = 18;
            markLine.style.color = Paper;
            markLine.style.unityFontStyleAndWeight = FontStyle.Bold;
            markLine.style.whiteSpace = WhiteSpace.Normal;
            markLine.style.backgroundColor = new Color(0.07f, 0.12f, 0.19f, 0.88f);
            markLine.style.marginBottom = 6;
            Ui.Round(markLine, 10);
            Ui.Pad(markLine, 8, 12);
            markLine.style.display = DisplayStyle.None;
            levelBar.Add(markLine);

            levelLine = Shadowed(new Label { name = "level-line", pickingMode = PickingMode.Ignore }, 18, Paper);
            levelLine.style.unityTextAlign = TextAnchor.UpperLeft;
            levelLine.style.whiteSpace = WhiteSpace.Normal;
            levelBar.Add(levelLine);

            levelNote = new Label { name = "level-note", pickingMode = PickingMode.Ignore, enableRichText = false };
            levelNote.style.fontSize = 18;
            levelNote.style.color = Ui.Gold;
            levelNote.style.unityFontStyleAndWeight = FontStyle.Bold;
            levelNote.style.whiteSpace = WhiteSpace.Normal;
            levelNote.style.backgroundColor = new Color(0.07f, 0.12f, 0.19f, 0.88f);
            levelNote.style.marginTop = 6;
            Ui.Round(levelNote, 10);
            Ui.Pad(levelNote, 8, 12);
            levelNote.style.display = DisplayStyle.None;
            levelBar.Add(levelNote);
            screen.Add(levelBar);

            // Hidden until the player holds the list open. ShowPlayerList fills it and decides
            // when to redraw it.
            playerList = Ui.Panel("player-list", 18);
            playerList.pickingMode = PickingMode.Ignore;
            playerList.style.position = Position.Absolute;
            playerList.style.left = Length.Percent(50);
            playerList.style.top = 90;
            playerList.style.translate = new Translate(Length.Percent(-50), 0);
            playerList.style.minWidth = 360;
            playerList.style.display = DisplayStyle.None;
            screen.Add(playerList);

            // The counters sit under the hotbar's layer, bottom right.
            counterBox = new VisualElement { name = "counters", pickingMode = PickingMode.Ignore };
            counterBox.style.position = Position.Absolute;
            counterBox.style.right = 28;
            counterBox.style.bottom = 28;
            counterBox.style.alignItems = Align.FlexEnd;
            // Inserted at the hotbar's index instead of appended, so it lands just beneath the
            // hotbar in drawing order.
            screen.Insert(screen.IndexOf(hotbar), counterBox);

            carry = new VisualElement { name = "carrying", pickingMode = PickingMode.Ignore };
            carry.style.position = Position.Absolute;
            carry.style.left = 28;
            carry.style.bottom = 28;
            carry.style.flexDirection = FlexDirection.Row;
            carry.style.alignItems = Align.Center;
            carry.style.backgroundColor = new Color(Ink.r, Ink.g, Ink.b, 0.8f);
            Ui.Round(carry, 14);
            Ui.Pad(carry, 6, 14);
            carryPicture = new VisualElement { pickingMode = PickingMode.Ignore };
            carryPicture.style.width = 56; carryPicture.style.height = 56;
            carry.Add(carryPicture);
            carryWords = Shadowed(new Label { name = "carrying-words", pickingMode = PickingMode.Ignore }, 26, Gold);
            carryWords.style.marginLeft = 10;
            carry.Add(carryWords);
            carry.style.display = DisplayStyle.None;
            screen.Add(carry);
            // The shopkeeper tags lived in the names layer that was just cleared, so their map is
            // emptied to match. ShowKeepers makes them again on demand.
            keeperTags.Clear();

            // The screens that hang off the hotbar or draw their own elements.
            inventory = new InventoryScreen(this);
            screen.Add(inventory.Root);
            shop = new ShopScreen(this);
            screen.Add(shop.Root);
            // The crafting screen belongs to the inventory screen. This field only points at it,
            // so Update can hide its root when play stops.
            craft = inventory.Craft; // the view's own, so nobody constructs a second one
            pick = new PickScreen(this);
            screen.Add(pick.Root);
            sheet = new SheetScreen(this);
            screen.Add(sheet.Root);
            atlas = new AtlasScreen(this);
            // The mini atlas goes in just below the inventory, so an open inventory covers it. The
            // full atlas is appended after the other screens.
            screen.Insert(screen.IndexOf(inventory.Root), atlas.Mini);
            screen.Add(atlas.Root);

            // Appended last, so the menu draws over every other part of the HUD.
            screen.Add(menu = MatchMenu());

            // Made last: both draw into the names layer, and WordsView also takes the lines box
            // and the compass built above.
            words = new WordsView(names, lines, compass);
            bars = new HealthBars(names);
        }

        public HealthBars Bars => bars;
        public WordsView Words => words;
        public AtlasScreen Atlas => atlas;
        public InventoryScreen Inventory => inventory;
        public ShopScreen Shop => shop;
        public CraftScreen Craft => craft;
        public PickScreen Pick => pick;
        public SheetScreen Sheet => sheet;

        /// <summary>The value bars this client shows, how full each is drawn and whether it is
        /// flashing, so a test can read them rather than a pixel.</summary>
        public IEnumerable<(string Slot, float Fill, bool Flashing)> BarsShown()
        {
            // Yields one tuple for each bar row currently kept, keyed as ShowBars names them
            // (all:, own: or mount: and then the slot). Fill is the eased value actually drawn,
            // not the target. Flashing stays true for BarFlash seconds after the bar reached full.
            foreach (var pair in barsShown)
                yield return (pair.Key, pair.Value.Shown, Time.unscaledTime - pair.Value.FlashedAt < BarFlash);
        }

        /// <summary>Value bars ride one column above the bottom, so a game can show any number of
        /// them.</summary>
        const float BarWide = 320, BarTall = 16;

        /// <summary>How long a bar flashes once it fills.</summary>
        const float BarFlash = 0.7f;

        VisualElement barStack;
        Label saved;
        VisualElement levelBar;
        Label levelLine;
        Label levelNote;
        Label buildingLine;
        Button reloadButton, leaveButton, buildButton, playButton, backButton;

        /// <summary>The line at the top of the level bar while a level is being built.</summary>
        public const string BuildingWords = "Building: what you place and break is kept in the level";

        /// <summary>What the menu says under its title: in a match, while a level is being built,
        /// and in a world.</summary>
        public const string MatchGoesOn = "The match goes on while this menu is open.";
        public const string BuildingKept = "What you build is kept as you go.";
        public const string WorldKept = "Your world is kept on our servers as you play.";

        /// <summary>
        /// Update retexts menuHint and worldLine. markLine shows MarkWords for MarkWordsStay
        /// seconds after the player takes hold of a block the level's rules own.
        /// </summary>
        Label menuHint, markLine, worldLine;

        /// <summary>Shown for a while after he takes hold of a block the level's rules own.</summary>
        public const string MarkWords = "This block belongs to the level's rules, like a team's heart. Ask your agent to move it.";

        /// <summary>How long the marked block's words stay.</summary>
        const float MarkWordsStay = 2.5f;
        /// <summary>
        /// How long "World kept." is put in front of the level line after the world is saved.
        /// </summary>
        const float WorldKeptStays = 3f;

        /// <summary>Every player in the room, while the list is asked for.</summary>
        VisualElement playerList;
        /// <summary>
        /// The roster key last drawn into playerList. null forces a rebuild the next time the list
        /// is shown.
        /// </summary>
        string shownList;
        VisualElement readiness;
        VisualElement blowMark;
        readonly Dictionary<string, BarShown> barsShown = new();
        readonly List<VisualElement> barOrder = new();
        /// <summary>
        /// blowUntil is the unscaled time at which the blow arrow disappears. blowWay is the world
        /// direction of the last blow, in degrees.
        /// </summary>
        float blowUntil, blowWay;
        /// <summary>
        /// The fill the readiness ring draws, read by its paint callback. It is -1 while the ring
        /// is hidden, so the next showing always repaints.
        /// </summary>
        float readinessFill = -1;
        /// <summary>
        /// -1 until ShowWeapon's first frame sets it from client.Blows.
        /// </summary>
        int blowsSeen = -1;
        /// <summary>
        /// BlowSeconds is how long the arrow stays. BlowOut is its distance from centre as a
        /// fraction of the screen's width and height, so at 0.38 it ranges from 12% to 88% along
        /// each axis.
        /// </summary>
        public const float BlowSeconds = 1.1f;
        public const float BlowOut = 0.38f;

        /// <summary>
        /// The state of one value bar row: its elements, the eased fill drawn (Shown), the last
        /// target, when it last flashed, and whether ShowBars visited it this frame.
        /// </summary>
        sealed class BarShown
        {
            public VisualElement Row, Fill, Flash;
            public Label Words;
            public float Shown;
            /// <remarks>-1 until the first frame, so a bar that starts out full stays still — only a
            /// fill the player watched happen is marked.</remarks>
            public float Target = -1;
            /// <summary>
            /// Starts at -10 so that now - FlashedAt is far beyond BarFlash, and no flash shows
            /// until a real fill happens.
            /// </summary>
            public float FlashedAt = -10;
            public bool Seen;
        }

        /// <summary>
        /// Sits 178 px above the bottom, over the health bar. Clearing barsShown here keeps the
        /// dictionary in step with the new, empty stack.
        /// </summary>
        VisualElement BarStack()
        {
            barStack = new VisualElement { name = "bars", pickingMode = PickingMode.Ignore };
            barStack.style.position = Position.Absolute;
            barStack.style.left = barStack.style.right = 0;
            barStack.style.bottom = 178;
            barStack.style.alignItems = Align.Center;
            barsShown.Clear();
            return barStack;
        }

        /// <summary>
        /// Builds the ordered list of rows again every frame: the match's shared bars, then the
        /// player's own, then the ridden animal's meters. Each goes through ShowBar, which creates
        /// or updates its row. Rows not visited lose their element and their entry. The stack's
        /// children are replaced only when the new order differs from the current one.
        /// </summary>
        void ShowBars(GameClient client)
        {
            var now = Time.unscaledTime;
            // Frame time is clamped to 0.1 s, so after a long hitch the eased fill takes one large
            // step instead of jumping straight to its target.
            var was = Mathf.Clamp(Time.unscaledDeltaTime, 0, 0.1f);

            // Every row starts out unvisited, and ShowBar marks the ones still wanted.
            foreach (var bar in barsShown.Values) bar.Seen = false;

            barOrder.Clear();

            // The match's bars above the player's own, each listed from the last one up.
            var shared = client.View.Bars;
            var own = client.Own.Bars;
            // The prefix keeps a shared bar and an own bar with the same slot as separate rows.
            // Walking each list from its end adds the last listed bar first, so it sits highest in
            // the column.
            for (var i = shared.Count - 1; i >= 0; i--) barOrder.Add(ShowBar(client, "all:" + shared[i].Slot, shared[i], now, was));
            for (var i = own.Count - 1; i >= 0; i--) barOrder.Add(ShowBar(client, "own:" + own[i].Slot, own[i], now, was));

            // What the animal he rides has left, by the meters its kind defines.
            var ride = client.State.Ride;
            // Meters show only while the ride drives, has a meter array, and names a kind inside
            // the animal definitions. Otherwise rule is null and no mount bars appear.
            var rule = ride.Drives && ride.Meter != null && ride.Kind >= 0 && ride.Kind < client.Defs.Animals.Count
                ? client.Defs.Animals[ride.Kind].Meters : null;
            if (rule != null)
            {
                // Stops at the shorter of the kind's rules and the live meter values, so a short
                // array is never read past its end.
                for (var i = 0; i < rule.Count && i < ride.Meter.Length; i++)
                {
                    var tuned = Meters.RuleOf(rule, ride.TunedMeters, i);
                    // A meter with no shown text is left off the HUD.
                    if (string.IsNullOrEmpty(rule[i].Shown)) continue;

                    var word = client.Defs.TextIndex(rule[i].Shown);
                    // A meter of 30 against a tuned max of 120 gives a fill of 0.25. A max of zero
                    // or less draws the bar empty instead of dividing by it.
                    var fill = tuned.Max > 0 ? Mathf.Clamp01(ride.Meter[i] / (float)tuned.Max) : 0;
                    // Red to yellow up to half full, yellow to green above that. A fill of 0.25
                    // lands halfway between red and yellow, and 0.75 halfway between yellow and
                    // green.
                    var colour = fill > 0.5f
                        ? Color.Lerp(new Color(0.93f, 0.80f, 0.20f), new Color(0.30f, 0.80f, 0.30f), (fill - 0.5f) * 2)
                        : Color.Lerp(new Color(0.85f, 0.20f, 0.18f), new Color(0.93f, 0.80f, 0.20f), fill * 2);
                    // The colour is packed into an int as 0xRRGGBB, the same form ShowBar unpacks
                    // for shared bars. A text index below zero leaves the row with no words.
                    barOrder.Add(ShowBar(client, "mount:" + rule[i].Name, new ScreenBar
                    {
                        Slot = rule[i].Name, Fill = fill,
                        Text = word >= 0 ? new Text(word) : null,
                        Colour = Mathf.RoundToInt(colour.r * 255) << 16 | Mathf.RoundToInt(colour.g * 255) << 8 | Mathf.RoundToInt(colour.b * 255),
                    }, now, was));
                }
            }

            // A row not shown this frame is gone.
            List<string> removed = null;
            // Keys are collected first, because removing from barsShown while it is enumerated
            // would throw. The list is only allocated when something needs removing.
            foreach (var pair in barsShown)
                if (!pair.Value.Seen) (removed ??= new()).Add(pair.Key);
            if (removed != null)
                foreach (var key in removed)
                {
                    barsShown[key].Row.RemoveFromHierarchy();
                    barsShown.Remove(key);
                }

            // Laid out again only when the order changed.
            var reordered = barStack.childCount == barOrder.Count;
            for (var i = 0; reordered && i < barOrder.Count; i++) reordered = barStack[i] == barOrder[i];
            if (!reordered)
            {
                barStack.Clear();
                foreach (var row in barOrder) barStack.Add(row);
            }
        }

        /// <summary>
        /// Returns the row for key, first creating it with its label, rounded track, fill and white
        /// flash overlay if needed, then updating the fill's width and colour, the flash's opacity
        /// and the words. A new row starts drawn at its current value, so it does not grow in from
        /// empty.
        /// </summary>
        VisualElement ShowBar(GameClient client, string key, in ScreenBar bar, float now, float dt)
        {
            if (!barsShown.TryGetValue(key, out var shown))
            {
                shown = new BarShown();
                // A row: the bar's words, then the bar.
                shown.Row = new VisualElement { name = "bar-" + key.Replace(':', '-'), pickingMode = PickingMode.Ignore };
                shown.Row.style.flexDirection = FlexDirection.Row;
                shown.Row.style.alignItems = Align.Center;
                shown.Row.style.marginTop = 6;

                shown.Words = Shadowed(new Label { pickingMode = PickingMode.Ignore }, 22, Paper);
                shown.Words.style.marginRight = 12;
                shown.Row.Add(shown.Words);

                var track = new VisualElement { pickingMode = PickingMode.Ignore };
                track.style.width = BarWide;
                track.style.height = BarTall;
                track.style.backgroundColor = new Color(Ink.r, Ink.g, Ink.b, 0.85f);
                // Hidden overflow clips the fill and the flash to the track's rounded shape.
                track.style.overflow = Overflow.Hidden;
                Ui.Round(track, BarTall / 2);
                Ui.Border(track, 2, new Color(1, 1, 1, 0.25f));

                shown.Fill = new VisualElement { pickingMode = PickingMode.Ignore };
                shown.Fill.style.height = Length.Percent(100);
                Ui.Round(shown.Fill, BarTall / 2);
                track.Add(shown.Fill);

                shown.Flash = new VisualElement { pickingMode = PickingMode.Ignore };
                shown.Flash.style.position = Position.Absolute;
                shown.Flash.style.left = shown.Flash.style.right = 0;
                shown.Flash.style.top = shown.Flash.style.bottom = 0;
                shown.Flash.style.backgroundColor = Color.white;
                shown.Flash.style.opacity = 0;
                track.Add(shown.Flash);

                shown.Row.Add(track);
                barsShown[key] = shown;
                shown.Shown = bar.Fill;
            }

            // Target is -1 on a new row, so a bar that arrives already full never flashes. Only a
            // step from below 0.999 to 0.999 or more sets FlashedAt, because the check runs before
            // Target is overwritten.
            shown.Seen = true;
            // A fill that reaches full from below is flashed; a row that arrives full is not.
            if (shown.Target >= 0 && shown.Target < 0.999f && bar.Fill >= 0.999f) shown.FlashedAt = now;

            // The drawn fill eases toward the value.
            shown.Target = bar.Fill;
            // Exponential easing that does not depend on frame rate. At 60 fps dt is about 0.0167,
            // so each step closes about 11% of the gap. Within 0.001 the fill snaps to the target,
            // so it settles exactly.
            shown.Shown += (shown.Target - shown.Shown) * (1 - Mathf.Exp(-7 * dt));
            if (Mathf.Abs(shown.Target - shown.Shown) < 0.001f) shown.Shown = shown.Target;
            // The track is BarWide wide with a 2 px border on each side, so a full fill is BarWide
            // - 4 = 316 px.
            shown.Fill.style.width = (BarWide - 4) * Mathf.Clamp01(shown.Shown);
            // A colour below zero means none was given, and the fill falls back to gold.
            shown.Fill.style.backgroundColor = bar.Colour >= 0
                ? new Color(((bar.Colour >> 16) & 255) / 255f, ((bar.Colour >> 8) & 255) / 255f, (bar.Colour & 255) / 255f)
                : Gold;

            // One flash that fades out.
            var lit = now - shown.FlashedAt;
            // Opacity starts at 0.85 and falls linearly to 0 over BarFlash. 0.35 s after filling
            // it is 0.425.
            shown.Flash.style.opacity = lit < BarFlash ? 0.85f * (1 - lit / BarFlash) : 0;

            var words = bar.Text != null ? client.Shown(bar.Text) : "";
            if (shown.Words.text != words) shown.Words.text = words;
            // The label is hidden when there are no words, so no empty gap is left beside the
            // track.
            Ui.Show(shown.Words, words.Length > 0);
            return shown.Row;
        }

        /// <summary>The name of the crafting station under the crosshair, with how to use it.</summary>
        VisualElement StationHint()
        {
            // Centred 44 px below the middle of the screen, under the crosshair. Update shows it
            // only while the player aims at a crafting station and nothing else holds the centre.
            stationHint = new VisualElement { name = "station-hint", pickingMode = PickingMode.Ignore };
            stationHint.style.position = Position.Absolute;
            stationHint.style.left = Length.Percent(50);
            stationHint.style.top = Length.Percent(50);
            stationHint.style.translate = new Translate(Length.Percent(-50), 44);
            stationHint.style.alignItems = Align.Center;
            stationHint.style.backgroundColor = new Color(Gold.r, Gold.g, Gold.b, 0.92f);
            Ui.Round(stationHint, 10);
            Ui.Pad(stationHint, 3, 12);

            stationName = Ui.Text("", 20, Ui.OnGold, true, "station-hint-name");
            stationName.pickingMode = PickingMode.Ignore;
            stationHint.Add(stationName);

            var how = Ui.Text("Right click", 16, Ui.OnGold, true, "station-hint-how");
            how.style.opacity = 0.75f;
            how.pickingMode = PickingMode.Ignore;
            stationHint.Add(how);

            stationHint.style.display = DisplayStyle.None;
            return stationHint;
        }

        /// <summary>Plays a named sound, when there are sounds to play it.</summary>
        public void Sound(string name)
        {
            if (sounds) sounds.Play(name, 1);
        }

        /// <summary>The art's picture for a look, or none.</summary>
        Texture2D PictureOf(string look) =>
            string.IsNullOrEmpty(look) || !game || game.Art == null ? null : game.Art.Picture(look);

        /// <summary>The art's generation, so a picture its background owned before it loaded is
        /// rebuilt once it has — boxes only rebuild when what they show changes.</summary>
        int ArtStamp => game && game.Art != null ? game.Art.GetHashCode() : 0;

        /// <summary>
        /// Fills box with an item's picture, and does nothing more when the box already shows the
        /// same item, look and art generation; the box's userData holds that stamp. It falls back
        /// in order: the art's picture for the look; for a block, its face or its colour swatch;
        /// and last a drawn shape for the item's kind. A null item clears the box.
        /// </summary>
        public void ItemPicture(VisualElement box, ItemDef item, Definitions defs, float opacity)
        {
            box.style.opacity = opacity;
            // The stamp joins the id, the look and ArtStamp, so loading new art changes it and
            // forces a redraw. The empty string stands for no item.
            var stamp = item == null ? "" : $"{item.Id}:{item.ShownLook}:{ArtStamp}";
            if ((string)box.userData == stamp) return;
            box.userData = stamp;
            box.Clear();
            box.style.backgroundImage = StyleKeyword.None;
            box.style.backgroundColor = Color.clear;
            if (item == null) return;

            var picture = PictureOf(item.ShownLook);
            if (picture)
            {
                box.style.backgroundImage = new StyleBackground(picture);
                return;
            }
            if (item.Kind == ItemKind.Block)
            {
                // The block's own picture, or its colour when the art has none.
                var block = BlockPicture(defs.Block(item.Block));
                if (block) box.style.backgroundImage = new StyleBackground(block);
                else box.style.backgroundColor = Swatch(defs.Block(item.Block));
                Ui.Round(box, 8);
                return;
            }
            Picture(box, item.Kind);
        }

        /// <summary>A catalogue entry's icon; an entry with no look of its own shows its item's.</summary>
        public void EntryPicture(VisualElement box, MenuEntry e, Definitions defs)
        {
            // An entry with no look of its own but a valid item shows exactly what that item
            // would.
            if (e.Look.Length == 0 && defs.Item(e.Item) != null)
            {
                ItemPicture(box, defs.Item(e.Item), defs, 1);
                return;
            }
            var picture = PictureOf(e.ShownLook(defs));
            if (picture) box.style.backgroundImage = new StyleBackground(picture);
            else box.style.backgroundColor = Gold;
        }

        /// <summary>A counter's picture, or a gold dot when it was given none.</summary>
        public void CounterPicture(VisualElement box, int counter, Definitions defs)
        {
            // An index outside the counter definitions gets no picture, and so takes the gold dot.
            var picture = counter >= 0 && counter < defs.Counters.Count ? PictureOf(defs.Counters[counter].Look) : null;
            if (picture)
                box.style.backgroundImage = new StyleBackground(picture);
            else
            {
                box.style.backgroundColor = Gold;
                Ui.Round(box, 20);
            }
        }

        /// <summary>
        /// Shows one picture and one number for each counter definition in row. The row's children
        /// alternate picture and number, so counter i's number is child i*2+1. That layout is
        /// guaranteed because the row is rebuilt whenever the joined counter names change.
        /// </summary>
        public void ShowHave(VisualElement row, GameClient client, bool all)
        {
            var defs = client.Defs;
            // The joined names describe the set of counters. When they differ from the set the row
            // was built for, the row is cleared and built again.
            var shapes = string.Join(",", defs.Counters.ConvertAll(c => c.Name));

            // Built once while the shape holds: the counts move many times a second.
            if ((string)row.userData != shapes)
            {
                row.userData = shapes;
                row.Clear();
                for (var i = 0; i < defs.Counters.Count; i++)
                {
                    var mark = new VisualElement { pickingMode = PickingMode.Ignore };
                    mark.style.width = mark.style.height = 44;
                    mark.style.marginLeft = i > 0 ? 18 : 0;
                    CounterPicture(mark, i, defs);
                    row.Add(mark);

                    var number = Ui.Text("", 34, Ui.Paper, true, $"{row.name}-{defs.Counters[i].Name}");
                    number.style.marginLeft = 6;
                    row.Add(number);
                }
            }

            for (var i = 0; i < defs.Counters.Count; i++)
            {
                var number = (Label)row[i * 2 + 1];
                var text = client.Own.Count(i).ToString();
                if (number.text != text) number.text = text;
            }
        }

        // The player's own counters the match asks to show, one row each, bottom right.
        void ShowCounters(GameClient client)
        {
            // wanted lists the counter indices the match asks to show. A key made from them
            // decides whether the rows are laid out again, and invalid indices are skipped when
            // the rows are built.
            var wanted = client.View.Counters;
            var key = string.Join(",", wanted);
            if (key != shownCounters)
            {
                shownCounters = key;
                counterBox.Clear();
                counterNumbers.Clear();
                foreach (var index in wanted)
                {
                    if (index < 0 || index >= client.Defs.Counters.Count) continue;
                    var dot = Ui.Row();
                    dot.name = "counter-" + client.Defs.Counters[index].Name;
                    dot.AddToClassList("counter");
                    dot.pickingMode = PickingMode.Ignore;
                    dot.style.backgroundColor = new Color(Ink.r, Ink.g, Ink.b, 0.85f);
                    dot.style.marginTop = 8;
                    dot.style.minWidth = 150;
                    Ui.Pad(dot, 6, 16); Ui.Round(dot, 16);
                    Ui.Border(dot, 3, new Color(1, 1, 1, 0.25f));

                    var art = new VisualElement { pickingMode = PickingMode.Ignore };
                    art.style.width = 56; art.style.height = 56;
                    CounterPicture(art, index, client.Defs);
                    dot.Add(art);

                    var number = Shadowed(new Label { name = "counter-" + client.Defs.Counters[index].Name + "-value", pickingMode = PickingMode.Ignore }, 44, Paper);
                    number.style.marginLeft = 12;
                    number.style.unityTextAlign = TextAnchor.MiddleLeft;
                    dot.Add(number);
                    counterBox.Add(dot);
                    counterNumbers.Add(number);
                }
            }

            // Placed after the rebuild above, so a change never waits a frame to be read.
            var at = 0;
            // Invalid indices are skipped here too, and at counts only the valid ones, so it stays
            // aligned with counterNumbers, which holds one label per valid index.
            foreach (var index in wanted)
            {
                if (index < 0 || index >= client.Defs.Counters.Count || at >= counterNumbers.Count) continue;
                var text = client.Own.Count(index).ToString();
                if (counterNumbers[at].text != text) counterNumbers[at].text = text;
                at++;
            }
            // The whole box hides while the player is out.
            counterBox.style.display = client.State.Out ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>
        /// Finds the first thing whose carrier is this client. Carrying nothing, or being out,
        /// hides the box. The picture and words are redone only when the carried kind's look
        /// changes, tracked in the picture's userData.
        /// </summary>
        void ShowCarrying(GameClient client)
        {
            ThingState? mine = null;
            foreach (var each in client.Things.Values)
                if (each.Carrier == client.Id) { mine = each; break; }

            carry.style.display = mine == null || client.State.Out ? DisplayStyle.None : DisplayStyle.Flex;
            if (mine is not { } thing) return;
            var kind = thing.Kind >= 0 && thing.Kind < client.Defs.Things.Count ? client.Defs.Things[thing.Kind] : null;
            var look = kind?.Look ?? "";
            if ((string)carryPicture.userData != look)
            {
                carryPicture.userData = look;
                var picture = PictureOf(look);
                carryPicture.style.backgroundImage = picture ? new StyleBackground(picture) : StyleKeyword.None;
                // Underscores in the kind's name become spaces, so a kind named gold_chest reads
                // "Carrying the gold chest". An unknown kind just says "Carrying".
                carryWords.text = kind != null ? "Carrying the " + kind.Name.Replace('_', ' ') : "Carrying";
            }
        }

        /// <summary>Every shopkeeper's name over them, within the same range as players' names.</summary>
        void ShowKeepers(GameClient client, Vector3 from, Vector3 ahead)
        {
            // Tags are made on first need for each keeper index and then kept. Each frame a tag
            // shows only when the keepers view reports a name spot within NamesWithin that lies in
            // front of the camera's near plane.
            var keepers = client.World.Keepers;
            for (var i = 0; i < keepers.Count; i++)
            {
                if (!keeperTags.TryGetValue(i, out var tag))
                {
                    tag = new VisualElement { name = $"keeper-{i}", pickingMode = PickingMode.Ignore };
                    tag.AddToClassList("keeper-tag");
                    tag.style.position = Position.Absolute;
                    tag.style.translate = new Translate(Length.Percent(-50), Length.Percent(-100));
                    tag.style.alignItems = Align.Center;
                    tag.style.backgroundColor = new Color(Gold.r, Gold.g, Gold.b, 0.92f);
                    Ui.Round(tag, 10);
                    Ui.Pad(tag, 3, 12);

                    var name = Ui.Text(ShopScreen.Shown(keepers[i].Name), 20, Ui.OnGold, true, $"keeper-{i}-name");
                    name.pickingMode = PickingMode.Ignore;
                    tag.Add(name);

                    var how = Ui.Text("Right click", 16, Ui.OnGold, true, $"keeper-{i}-how");
                    how.style.opacity = 0.75f;
                    how.pickingMode = PickingMode.Ignore;
                    tag.Add(how);

                    names.Add(tag);
                    keeperTags[i] = tag;
                }

                // The dot product with the camera's forward gives the spot's depth along the view.
                // A spot at or behind the near plane would project mirrored onto the screen, so it
                // is hidden.
                var shown = this.keepers && this.keepers.NameSpot(i, out var spot)
                            && Vector3.Distance(spot, from) < NamesWithin
                            && Vector3.Dot(spot - from, ahead) > eye.nearClipPlane;
                // Before its first layout the names layer has a NaN or zero size, and the tags
                // stay hidden until it has a real one.
                var size = names.layout.size;
                if (shown && !float.IsNaN(size.x) && size.x > 0)
                {
                    this.keepers.NameSpot(i, out spot);
                    var v = eye.WorldToViewportPoint(spot);
                    // Viewport y runs up from the bottom while UI top runs down, hence 1 - v.y.
                    // The tag's translate of -50%, -100% puts its bottom centre on the spot.
                    tag.style.left = v.x * size.x;
                    tag.style.top = (1 - v.y) * size.y;
                    // Fades over the last 8 units of range: at distance 36 opacity is (40 - 36) /
                    // 8 = 0.5, and at 32 or nearer it is full.
                    tag.style.opacity = Mathf.Clamp01((NamesWithin - Vector3.Distance(spot, from)) / 8);
                }
                else shown = false;
                tag.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
                // No shop while a level is being built, so no hint of one.
                if (tag.Q<Label>($"keeper-{i}-how") is { } hint)
                    hint.style.display = game.Building ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        /// <summary>Everyone in the room, by team and then by name.</summary>
        void ShowPlayerList(GameClient client)
        {
            // Hidden, and its key dropped, whenever the player is not holding the list open, so
            // the next opening builds it fresh.
            Ui.Show(playerList, player.ListShown);
            if (!player.ListShown) { shownList = null; return; }

            var roster = new List<RosterEntry>(client.Roster);
            // Sorted by team number and then by name in ordinal order, so the order does not
            // depend on the machine's culture.
            roster.Sort((a, b) => a.Team != b.Team ? a.Team.CompareTo(b.Team) : string.CompareOrdinal(a.Name, b.Name));

            // Rebuilt when who is in the room changes, not every frame.
            var key = string.Join("|", roster.ConvertAll(e => $"{e.Id}:{e.Team}:{e.Name}:{(client.Others.ContainsKey(e.Id) || e.Id == client.Id ? 1 : 0)}"));
            // The key also records whether each entry is present, either as this client or as one
            // of its others, so someone arriving or leaving redraws the list even when the roster
            // is the same.
            if (key == shownList) return;
            shownList = key;

            playerList.Clear();
            var heading = Ui.Text($"PLAYING  ·  {roster.Count}", 22, Ui.Soft, true);
            heading.style.marginBottom = 8;
            playerList.Add(heading);

            foreach (var entry in roster)
            {
                var row = Ui.Row();
                row.pickingMode = PickingMode.Ignore;
                row.style.marginTop = 4;
                // Team colours are 0xRRGGBB ints written out as six hex digits. A team out of
                // range gets a paper dot.
                var colour = entry.Team >= 0 && entry.Team < client.Teams.Count
                    ? Ui.Hex($"#{client.Teams[entry.Team].Colour:X6}") : Paper;
                row.Add(Ui.Dot(colour, 14));
                // This client's own name is drawn bold.
                var name = Ui.Text(entry.Name, 24, Paper, entry.Id == client.Id, $"player-list-{entry.Name}");
                name.style.marginLeft = 10;
                row.Add(name);
                playerList.Add(row);
            }
        }

        /// <summary>The menu Esc opens during a match, a level being tried, or a world.</summary>
        VisualElement MatchMenu()
        {
            // Built hidden; Update shows it while playing with the menu open and the settings
            // shut. The build, play and reload buttons stay hidden until Update finds a level
            // being tried, and Update renames the leave and back buttons for a world or a level.
            var panel = Ui.Panel("match-menu", 30);
            panel.style.position = Position.Absolute;
            panel.style.left = Length.Percent(50);
            panel.style.top = Length.Percent(50);
            panel.style.width = 520;
            panel.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
            panel.style.display = DisplayStyle.None;

            var header = Ui.Text("MENU", 40, Paper, true);
            header.style.unityTextAlign = TextAnchor.MiddleCenter; header.style.marginBottom = 8;
            panel.Add(header);

            // The world's name, while one is open.
            worldLine = Ui.Text("", 28, Ui.Gold, true, "menu-world");
            worldLine.style.unityTextAlign = TextAnchor.MiddleCenter; worldLine.style.whiteSpace = WhiteSpace.Normal;
            worldLine.style.marginBottom = 6; worldLine.style.display = DisplayStyle.None;
            panel.Add(worldLine);

            menuHint = Ui.Text(MatchGoesOn, 20, Ui.Soft, false, "menu-hint");
            menuHint.style.unityTextAlign = TextAnchor.MiddleCenter; menuHint.style.whiteSpace = WhiteSpace.Normal;
            menuHint.style.marginBottom = 18;
            panel.Add(menuHint);

            var resume = backButton = Ui.Button("menu-back", "Back to the match", () =>
            {
                Click();
                game.MenuOpen = false;
                // In batch mode there is no cursor to lock.
                if (!Application.isBatchMode) Cursor.lockState = CursorLockMode.Locked;
            }, Ui.Kind.Main, 30);
            panel.Add(resume);
            // Resets the quit question first, so it is not left armed behind the settings.
            var settings = Ui.Button("menu-settings", "Settings", () => { Click(); quit.Reset(); game.SettingsMenu?.Open(); }, Ui.Kind.Plain, 28);
            settings.style.marginTop = 14; panel.Add(settings);
            // Both switch the level's mode and then close the menu, handing the cursor back to
            // play.
            buildButton = Ui.Button("menu-build", "Build by hand", () => { Click(); game.BuildLevel(); BackToLevel(); }, Ui.Kind.Plain, 28);
            buildButton.style.marginTop = 14; buildButton.style.display = DisplayStyle.None;
            panel.Add(buildButton);
            playButton = Ui.Button("menu-play", "Play the level", () => { Click(); game.PlayBuilt(); BackToLevel(); }, Ui.Kind.Plain, 28);
            playButton.style.marginTop = 14; playButton.style.display = DisplayStyle.None;
            panel.Add(playButton);
            reloadButton = Ui.Button("menu-reload", "Load the level again", () =>
            {
                Click();
                game.ReloadLevel();
                game.MenuOpen = false;
                if (!Application.isBatchMode) Cursor.lockState = CursorLockMode.Locked;
            }, Ui.Kind.Plain, 28);
            reloadButton.style.marginTop = 14; reloadButton.style.display = DisplayStyle.None;
            panel.Add(reloadButton);
            leaveButton = Ui.Button("menu-leave", "Leave the match", () => { Click(); game.LeaveMatch(); }, Ui.Kind.Quiet, 28);
            leaveButton.style.marginTop = 30;
            panel.Add(leaveButton);

            // QuitButton gets Click for its sound and QuitFromMatch for what to do once confirmed.
            // Update ticks it while the menu shows and resets it otherwise.
            quit = new QuitButton("menu-quit", "Quit the game", 460, 28, Ui.Kind.Quiet, Click, QuitFromMatch);
            quit.Button.style.marginTop = 14;
            panel.Add(quit.Button);
            return panel;
        }

        /// <summary>Shuts the menu and takes the cursor back for the level.</summary>
        void BackToLevel()
        {
            game.MenuOpen = false;
            if (!Application.isBatchMode) Cursor.lockState = CursorLockMode.Locked;
        }

        /// <summary>Leaving the match first, so the server hears of it, and quitting once it has
        /// or a moment has passed.</summary>
        void QuitFromMatch()
        {
            // The flag keeps a second confirmation from starting a second coroutine.
            if (quitting) return;
            quitting = true;
            game.LeaveMatch();
            StartCoroutine(QuitWhenLeft());
        }

        System.Collections.IEnumerator QuitWhenLeft()
        {
            // Waits at most 1.5 unscaled seconds, checking each frame whether the online session
            // still owes a return, and then quits either way.
            var until = Time.unscaledTime + 1.5f;
            while (game.online != null && game.online.OwesReturn && Time.unscaledTime < until)
                yield return null;
            quitting = false;
            Quitting.Quit();
        }

        public void Click()
        {
            if (sounds) sounds.Play("ui_click", 1);
        }

        /// <summary>The draw meter under the crosshair, with the arrows left beside it.</summary>
        VisualElement AimMeter()
        {
            // 64 by 8 px, 26 px below the centre. The arrows row sits inside the meter 46 px from
            // its left edge, so the count shows beside the bar. Both stay hidden until ShowFight
            // asks for them.
            var meter = new VisualElement { name = "aim", pickingMode = PickingMode.Ignore };
            meter.style.position = Position.Absolute;
            meter.style.left = Length.Percent(50);
            meter.style.top = Length.Percent(50);
            meter.style.width = 64;
            meter.style.height = 8;
            meter.style.translate = new Translate(Length.Percent(-50), 26);
            meter.style.backgroundColor = new Color(Ink.r, Ink.g, Ink.b, 0.55f);
            Ui.Round(meter, 4);

            aimFill = new VisualElement { name = "aim-fill", pickingMode = PickingMode.Ignore };
            aimFill.style.height = Length.Percent(100);
            aimFill.style.width = Length.Percent(0);
            aimFill.style.backgroundColor = Paper;
            Ui.Round(aimFill, 4);
            meter.Add(aimFill);
            meter.style.display = DisplayStyle.None;
            aim = meter;

            arrows = new VisualElement { name = "arrows", pickingMode = PickingMode.Ignore };
            arrows.style.position = Position.Absolute;
            arrows.style.left = 46;
            arrows.style.top = -14;
            arrows.style.flexDirection = FlexDirection.Row;
            arrows.style.alignItems = Align.Center;
            arrowsPicture = new VisualElement { pickingMode = PickingMode.Ignore };
            arrowsPicture.style.width = 30; arrowsPicture.style.height = 30;
            arrows.Add(arrowsPicture);
            arrowsText = Shadowed(new Label { name = "arrows-left", pickingMode = PickingMode.Ignore }, 22, Paper);
            arrows.Add(arrowsText);
            arrows.style.display = DisplayStyle.None;
            meter.Add(arrows);
            return meter;
        }

        /// <summary>
        /// Counts the fuse tags whose resolved display is flex, so it reports what the layout
        /// applied, not only what was set this frame.
        /// </summary>
        public int FusesShown
        {
            get
            {
                var shown = 0;
                foreach (var tag in fuseTags.Values)
                    if (tag.resolvedStyle.display == DisplayStyle.Flex) shown++;
                return shown;
            }
        }

        (string Name, int Team) NameAndTeam(byte id)
        {
            // A linear search of the roster. An unknown id gives an empty name and team -1;
            // LateUpdate then leaves the tag hidden and uncoloured.
            foreach (var entry in game.Client.Roster)
                if (entry.Id == id) return (entry.Name, entry.Team);
            return ("", -1);
        }

        /// <summary>One name's place on screen while its puppet can be seen: over its head, in
        /// its team's colour.</summary>
        Label NameTag(byte id)
        {
            // Created hidden and registered under id. LateUpdate fills in its text and colour and
            // shows it once the puppet's name spot is in range.
            var tag = new Label { name = $"name-{id}", pickingMode = PickingMode.Ignore };
            tag.AddToClassList("name-tag");
            tag.enableRichText = false;
            tag.style.position = Position.Absolute;
            // The translate puts the tag's bottom centre on the projected spot, so the tag sits
            // just above the head.
            tag.style.translate = new Translate(Length.Percent(-50), Length.Percent(-100));
            tag.style.marginLeft = tag.style.marginRight = tag.style.marginTop = tag.style.marginBottom = 0;
            tag.style.paddingLeft = tag.style.paddingRight = 8;
            tag.style.paddingTop = 1; tag.style.paddingBottom = 2;
            tag.style.fontSize = 16;
            tag.style.unityFontStyleAndWeight = FontStyle.Bold;
            tag.style.color = Paper;
            tag.style.backgroundColor = new Color(Ink.r, Ink.g, Ink.b, 0.5f);
            tag.style.whiteSpace = WhiteSpace.NoWrap;
            tag.style.display = DisplayStyle.None;
            Ui.Round(tag, 9);
            names.Add(tag);
            nameTags[id] = tag;
            return tag;
        }

        /// <summary>
        /// Read-only views of what the HUD is showing, drawn from the elements' resolved styles and
        /// timers.
        /// </summary>
        public bool ReadinessShown => readiness != null && readiness.resolvedStyle.display == DisplayStyle.Flex;
        public float ReadinessFill => readinessFill;
        public bool BlowShown => blowMark != null && blowMark.resolvedStyle.display == DisplayStyle.Flex && blowMark.resolvedStyle.opacity > 0;
        public bool HurtFlashShown => flashUntil > Time.unscaledTime;

        /// <summary>The ring around the aim point that fills as the held weapon readies.</summary>
        VisualElement ReadinessArc()
        {
            // The ring is painted, not laid out. The callback draws a faint full circle of radius
            // 19 in the 46 px box, then a clockwise arc from twelve o'clock for readinessFill,
            // gold once full. It runs only when the element repaints, which ShowWeapon asks for
            // when the fill moves.
            readiness = new VisualElement { name = "readiness", pickingMode = PickingMode.Ignore };
            Centre(readiness, 46, 46);
            readiness.generateVisualContent += ctx =>
            {
                var p = ctx.painter2D;
                var center = new Vector2(23, 23);
                p.lineWidth = 3.5f; p.lineCap = LineCap.Round;
                p.strokeColor = new Color(Ink.r, Ink.g, Ink.b, 0.45f);
                p.BeginPath();
                p.Arc(center, 19, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                p.Stroke();

                var fill = Mathf.Clamp01(readinessFill);
                // Below 0.002 the arc would be little more than the dot of its round cap, so only
                // the faint ring is drawn.
                if (fill <= 0.002f) return;
                p.strokeColor = fill >= 1 ? Gold : Paper;
                p.BeginPath();
                // -90 degrees is the top. A fill of 0.25 ends the arc at 0 degrees, the three
                // o'clock point, and a fill of 1 closes the circle.
                p.Arc(center, 19, Angle.Degrees(-90), Angle.Degrees(-90 + 360 * fill), ArcDirection.Clockwise);
                p.Stroke();
            };
            readiness.style.display = DisplayStyle.None;
            return readiness;
        }

        /// <summary>A red arrowhead around the crosshair, pointing where the last blow came from.</summary>
        VisualElement BlowMark()
        {
            // A 74 by 34 arrowhead pointing up in its own space, with its tip at (37, 2) and its
            // notch at (37, 20). ShowWeapon rotates it to the blow's bearing and moves it around
            // the centre, and the translate keeps its middle on the point it is placed at.
            blowMark = new VisualElement { name = "blow-mark", pickingMode = PickingMode.Ignore };
            blowMark.style.position = Position.Absolute;
            blowMark.style.width = 74; blowMark.style.height = 34;
            blowMark.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
            blowMark.generateVisualContent += ctx =>
            {
                var p = ctx.painter2D;
                p.fillColor = new Color(0.9f, 0.1f, 0.06f, 0.9f);
                p.strokeColor = new Color(0.25f, 0.02f, 0.01f, 0.7f);
                p.lineWidth = 2; p.lineJoin = LineJoin.Round;
                p.BeginPath();
                p.MoveTo(new Vector2(37, 2));
                p.LineTo(new Vector2(72, 32));
                p.LineTo(new Vector2(37, 20));
                p.LineTo(new Vector2(2, 32));
                p.ClosePath();
                p.Fill();
                p.Stroke();
            };
            blowMark.style.display = DisplayStyle.None;
            return blowMark;
        }

        void ShowWeapon(GameClient client)
        {
            // The charge is shown while the held weapon is readying.
            var fill = player.Readiness(out var held, out var loosing);
            // Readiness gives the held weapon's fill from 0 to 1, whether a readying weapon is
            // held, and whether it is being loosed. Since | binds tighter than &&, the condition
            // reads held and not out and (fill below 1 or loosing): the ring shows while readying
            // or releasing, and hides once full and idle.
            var wants = held && !client.State.Out && fill < 1 | loosing;
            readiness.style.display = wants ? DisplayStyle.Flex : DisplayStyle.None;
            // Repaints only when the fill moved by more than 0.003, because each repaint redraws
            // the whole arc.
            if (wants && Mathf.Abs(fill - readinessFill) > 0.003f)
            {
                readinessFill = fill;
                readiness.MarkDirtyRepaint();
            }
            if (!wants) readinessFill = -1;

            // On the first frame the current count is taken as already seen, so a blow from before
            // is not shown.
            if (blowsSeen < 0) blowsSeen = client.Blows;
            if (client.Blows != blowsSeen)
            {
                blowsSeen = client.Blows;
                // BlowFrom counts 64 steps around the circle, 5.625 degrees each, so 16 gives 90
                // degrees. A negative value still updates the count seen but shows no arrow.
                if (client.BlowFrom >= 0) { blowUntil = Time.unscaledTime + BlowSeconds; blowWay = client.BlowFrom * 360f / 64; }
            }
            var left = blowUntil - Time.unscaledTime;
            if (left <= 0 || client.State.Out) { blowMark.style.display = DisplayStyle.None; return; }

            // Made relative to where the player faces and wrapped into 0..360. A blow from 90 with
            // a yaw of 60 gives 30: ahead and a little to the right.
            var towards = Mathf.Repeat(blowWay - player.Yaw, 360);
            BlowAngle = towards;
            var way = towards * Mathf.Deg2Rad;
            blowMark.style.display = DisplayStyle.Flex;
            // Sine for x and minus cosine for y put 0 degrees at the top and turn clockwise. At 90
            // degrees the arrow sits at 88% across and 50% down, on the right of the ring.
            blowMark.style.left = Length.Percent(50 + Mathf.Sin(way) * BlowOut * 100);
            blowMark.style.top = Length.Percent(50 - Mathf.Cos(way) * BlowOut * 100);
            blowMark.style.rotate = new Rotate(new Angle(towards));
            // Fully opaque while at least 1/1.6 of BlowSeconds is left, about 0.69 s, and then
            // fading linearly to zero.
            blowMark.style.opacity = Mathf.Clamp01(left / BlowSeconds * 1.6f);
        }

        /// <summary>Where the last blow came from, in degrees clockwise from where he faces.</summary>
        public float BlowAngle { get; private set; }

        /// <summary>
        /// A heart, a 300 px track with its fill, and the number, centred 132 px above the bottom.
        /// ShowFight sets the fill's width as a percentage, so the track's pixel size never has to
        /// be known there.
        /// </summary>
        VisualElement HealthBar()
        {
            health = new VisualElement { name = "health", pickingMode = PickingMode.Ignore };
            health.style.position = Position.Absolute;
            health.style.left = Length.Percent(50);
            health.style.bottom = 132;
            health.style.translate = new Translate(Length.Percent(-50), 0);
            health.style.flexDirection = FlexDirection.Row;
            health.style.alignItems = Align.Center;
            health.style.display = DisplayStyle.None;
            health.Add(Heart(34));

            var track = new VisualElement { pickingMode = PickingMode.Ignore };
            track.style.width = 300; track.style.height = 22; track.style.marginLeft = 8;
            track.style.backgroundColor = new Color(Ink.r, Ink.g, Ink.b, 0.7f);
            Ui.Round(track, 11); Ui.Border(track, 2, new Color(1, 1, 1, 0.35f));
            healthFill = new VisualElement { name = "health-fill", pickingMode = PickingMode.Ignore };
            healthFill.style.height = Length.Percent(100);
            healthFill.style.backgroundColor = new Color(0.93f, 0.22f, 0.24f);
            Ui.Round(healthFill, 9);
            track.Add(healthFill);
            health.Add(track);

            healthText = Shadowed(new Label { name = "health-value", pickingMode = PickingMode.Ignore }, 24, Paper);
            healthText.style.marginLeft = 10; healthText.style.minWidth = 48;
            healthText.style.unityTextAlign = TextAnchor.MiddleLeft;
            health.Add(healthText);
            return health;
        }

        /// <summary>The armour he wears: its picture, and how much it protects as a row of pips.</summary>
        VisualElement ArmourBox()
        {
            // Starts at the screen's centre line and is pushed 216 px to the right by its
            // translate, which places it beside the health bar.
            armour = new VisualElement { name = "armour", pickingMode = PickingMode.Ignore };
            armour.style.position = Position.Absolute;
            // Beside the health bar, to its right.
            armour.style.left = Length.Percent(50);
            armour.style.bottom = 120;
            armour.style.translate = new Translate(216, 0);
            armour.style.flexDirection = FlexDirection.Row;
            armour.style.alignItems = Align.Center;
            armour.style.backgroundColor = new Color(Ink.r, Ink.g, Ink.b, 0.7f);
            Ui.Round(armour, 12);
            Ui.Border(armour, 2, new Color(1, 1, 1, 0.35f));
            Ui.Pad(armour, 4, 8);

            armourPicture = new VisualElement { name = "armour-picture", pickingMode = PickingMode.Ignore };
            armourPicture.style.width = armourPicture.style.height = 64;
            armour.Add(armourPicture);

            var pips = new VisualElement { name = "armour-pips", pickingMode = PickingMode.Ignore };
            pips.style.flexDirection = FlexDirection.Row;
            // 72 px of width fits four pips of 18 px each (14 plus 2 px of margin on each side),
            // so the eight pips wrap into two rows of four.
            pips.style.flexWrap = Wrap.Wrap;
            pips.style.width = 72; pips.style.marginLeft = 6;
            for (var i = 0; i < Pips; i++)
            {
                var pip = new VisualElement { name = $"armour-pip-{i}", pickingMode = PickingMode.Ignore };
                pip.style.width = 14; pip.style.height = 16;
                pip.style.marginLeft = pip.style.marginRight = 2;
                pip.style.marginTop = pip.style.marginBottom = 2;
                pip.style.borderTopLeftRadius = pip.style.borderTopRightRadius = 3;
                pip.style.borderBottomLeftRadius = pip.style.borderBottomRightRadius = 7; // a soft point
                pips.Add(pip);
                armourPips.Add(pip);
            }
            armour.Add(pips);

            armour.style.display = DisplayStyle.None;
            return armour;
        }

        /// <summary>
        /// Visibility is decided every frame. The picture and the pips are redrawn only when the
        /// worn item's id differs from the one drawn.
        /// </summary>
        void ShowArmour(GameClient client)
        {
            var worn = client.State.Worn != 0 ? client.Defs.Item(client.State.Worn) : null;
            var wants = worn != null && !client.State.Out && !player.ScreenOpen;
            armour.style.display = wants ? DisplayStyle.Flex : DisplayStyle.None;
            if (worn == null || shownWorn == worn.Id) return;

            shownWorn = worn.Id;
            ItemPicture(armourPicture, worn, client.Defs, 1);
            // Protection times ten, rounded, gives the number of pips lit, held between 1 and Pips
            // when there is any protection. 0.3 lights 3, 0.04 still lights 1, and 1.2 is held at
            // 8.
            var lit = Mathf.Clamp(Mathf.RoundToInt((float)(worn.Protection * 10)), worn.Protection > 0 ? 1 : 0, Pips);
            for (var i = 0; i < armourPips.Count; i++)
                armourPips[i].style.backgroundColor = i < lit
                    ? new Color(0.55f, 0.85f, 1f)
                    : new Color(1, 1, 1, 0.16f);
        }

        /// <summary>A heart made of three pieces: two round lumps at the top over one square
        /// turned corner down.</summary>
        static VisualElement Heart(float size)
        {
            // Three absolutely placed pieces in a size-by-size box, all the same red as the health
            // fill.
            var heart = new VisualElement { pickingMode = PickingMode.Ignore };
            heart.style.width = size; heart.style.height = size;
            var red = new Color(0.93f, 0.22f, 0.24f);

            // Places one piece by its top-left corner, rotated about its own centre, and adds it
            // to the heart.
            VisualElement Piece(float x, float y, float w, float h, float round, float turn)
            {
                var d = new VisualElement { pickingMode = PickingMode.Ignore };
                d.style.position = Position.Absolute;
                d.style.left = x; d.style.top = y; d.style.width = w; d.style.height = h;
                d.style.backgroundColor = red;
                d.style.rotate = new Rotate(Angle.Degrees(turn));
                Ui.Round(d, round);
                heart.Add(d);
                return d;
            }

            // The square turned corner down, then the two lumps over it.
            var lumpA = size * 0.56f; var bridge = size * 0.56f;
            // For size 34: the square is 19.04 px, at x 7.48 and y 10.88, turned 45 degrees so
            // that one corner points down. The lumps are 19.04 px circles at x 2.72 and x 12.24,
            // both 2.72 px from the top, drawn after the square so they cover its upper corners.
            Piece((size - bridge) / 2, size * 0.32f, bridge, bridge, 2, 45);
            Piece(size * 0.08f, size * 0.08f, lumpA, lumpA, lumpA / 2, 0);
            Piece(size * 0.92f - lumpA, size * 0.08f, lumpA, lumpA, lumpA / 2, 0);
            return heart;
        }

        /// <summary>
        /// Shared by every Hud and built on first use. Later calls return the same texture.
        /// </summary>
        static Texture2D vignette;

        /// <summary>
        /// A 64 by 64 white texture whose alpha rises toward the edges. Colour comes from the tint
        /// where it is used.
        /// </summary>
        static Texture2D Vignette()
        {
            if (vignette) return vignette;
            vignette = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Hurt vignette", wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[64 * 64];
            for (var y = 0; y < 64; y++)
                for (var x = 0; x < 64; x++)
                {
                    // Pixel centres are mapped into -1..1 on each axis. Dividing the distance by
                    // 1.25 puts the corners, at about 1.39, just past r 1.1.
                    var nx = (x + 0.5f) / 64 * 2 - 1;
                    var ny = (y + 0.5f) / 64 * 2 - 1;
                    var r = Mathf.Sqrt(nx * nx + ny * ny) / 1.25f;
                    // The alpha ramps between r = 0.45 and r = 1.1. The middle stays nearly clear
                    // (alpha 0.03) and the edges reach 0.85.
                    var edge = Mathf.InverseLerp(0.45f, 1.1f, r);
                    // At the centre r is about 0.02, below 0.45, so alpha is 0.03 (byte 7). At a
                    // corner r is about 1.11, so alpha is 0.85 (byte 216). Halfway along an edge r
                    // is about 0.79 and edge about 0.52, giving an alpha near 0.46.
                    var alpha = Mathf.Lerp(0.03f, 0.85f, Mathf.SmoothStep(0, 1, edge));
                    pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(255 * alpha));
                }
            vignette.SetPixels32(pixels);
            vignette.Apply();
            return vignette;
        }

        /// <summary>
        /// Runs the player's own combat readouts each frame: the health bar and number, the red
        /// hurt flash, armour, the weapon ring and blow arrow, and the bow's meter and arrow count.
        /// </summary>
        void ShowFight(GameClient client)
        {
            // A negative health or a most health that is not positive means this match shows no
            // health, so the bar stays hidden.
            var visible = client.Health >= 0 && client.MostHealth > 0;
            health.style.display = visible && !client.State.Out ? DisplayStyle.Flex : DisplayStyle.None;
            if (visible)
            {
                // The bar's length is against this player's largest, so it can be read as HP/max_HP.
                var share = Mathf.Clamp01((float)(client.Health / client.MostHealth));
                // 37 out of 50 fills 74% of the track. At 25% or less the fill turns orange.
                healthFill.style.width = Length.Percent(share * 100);
                healthFill.style.backgroundColor = share <= 0.25f ? new Color(1, 0.42f, 0.2f) : new Color(0.93f, 0.22f, 0.24f);
                // Rounded up, so 0.2 health reads 1 and not 0 while the player is still standing.
                var text = Mathf.CeilToInt((float)client.Health).ToString();
                if (healthText.text != text) healthText.text = text;
            }

            // Taken from the client on the first frame, like blowsSeen, so the check below has a
            // previous count to compare with.
            if (flashBlowsSeen < 0) flashBlowsSeen = client.Blows;
            // A hurt flashes red, unless it came with a new blow that was blocked.
            if (client.Hurts != hurtsSeen)
            {
                hurtsSeen = client.Hurts;
                // A hurt that was not blocked always flashes. A blocked one flashes only when no
                // new blow arrived since the last frame. That is why flashBlowsSeen is updated
                // only after this check: it must still hold last frame's count here.
                if (!client.BlowBlocked || client.Blows == flashBlowsSeen) flashUntil = Time.unscaledTime + FlashSeconds;
            }
            flashBlowsSeen = client.Blows;
            var left = flashUntil - Time.unscaledTime;
            // Opacity falls linearly from 1 to 0 over FlashSeconds.
            flash.style.opacity = left > 0 ? left / FlashSeconds : 0;

            // Both hide their own parts while the player is out, so they are called every frame
            // whether or not health shows.
            ShowArmour(client);
            ShowWeapon(client);

            // The draw meter while aiming, and the arrows left while a bow is held.
            var held = player.HeldItem;
            // The meter shows while a draw is under way, and also while a bow is held so that the
            // arrow count beside it stays on screen.
            var draw = player.Draw;
            var loose = 1f;
            // The arrow count and its picture show whenever the held item is a bow.
            var has = held != null && held.Kind == ItemKind.Bow;
            var aiming = !client.State.Out && (draw > 0 || loose < 1);
            aim.style.display = aiming || has ? DisplayStyle.Flex : DisplayStyle.None;
            aim.style.backgroundColor = new Color(Ink.r, Ink.g, Ink.b, aiming ? 0.55f : 0);
            aimFill.style.width = Length.Percent((draw > 0 ? draw : aiming ? loose : 0) * 100);
            aimFill.style.backgroundColor = draw >= 1 ? Gold : Paper;

            arrows.style.display = has ? DisplayStyle.Flex : DisplayStyle.None;
            if (has)
            {
                // The count of arrows the rules give for the held bow in the chosen slot, retexted
                // only when it changes.
                var left_ = Vellevan.Core.Player.ArrowsFor(client.State.Hotbar, player.Chosen, held, client.Defs).ToString();
                if (arrowsText.text != left_) arrowsText.text = left_;
                // The arrow picture is looked up again only when the art generation changes.
                if (arrowsPictureOf != ArtStamp)
                {
                    arrowsPictureOf = ArtStamp;
                    var picture = PictureOf("arrow");
                    arrowsPicture.style.backgroundImage = picture ? new StyleBackground(picture) : StyleKeyword.None;
                }
            }
        }

        //
        // Small pieces
        //

        static void Centre(VisualElement e, float width, float height)
        {
            // Puts the element's centre at the centre of its parent, whatever its size.
            e.style.position = Position.Absolute;
            e.style.left = Length.Percent(50);
            e.style.top = Length.Percent(50);
            e.style.width = width;
            e.style.height = height;
            e.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
        }

        static VisualElement Bar(float width, float height)
        {
            var b = new VisualElement { pickingMode = PickingMode.Ignore };
            Centre(b, width, height);
            b.style.backgroundColor = Paper;
            return b;
        }

        /// <summary>
        /// Block face textures made by BlockPicture, keyed by id, look and tint, together with the
        /// art object they were cut from.
        /// </summary>
        readonly Dictionary<string, Texture2D> blockPictures = new();
        LevelArt blockPicturesOf;

        /// <summary>A block's face as one flat picture for slots and boxes, tinted as the block is.
        /// Nothing when the level has no art.</summary>
        Texture2D BlockPicture(BlockDef def)
        {
            // A null definition has no picture. The caller then falls back to a colour swatch.
            if (def == null) return null;
            var art = game ? game.Art : null;
            // A different art object, or none at all, makes every cached texture stale. They are
            // destroyed before the cache is emptied so they are not left behind.
            if (!ReferenceEquals(art, blockPicturesOf))
            {
                foreach (var old in blockPictures.Values)
                    if (old) Destroy(old);
                blockPictures.Clear();
                blockPicturesOf = art;
            }

            // Tint is part of the key, so two blocks sharing a look but tinted differently get
            // separate pictures.
            var key = $"{def.Id}:{def.Look}:{def.Tint}";
            if (blockPictures.TryGetValue(key, out var cached)) return cached;

            Texture2D picture = null;
            try
            {
                var array = art != null ? art.Blocks : null;
                var layer = art != null ? art.Layer(def.Id, 0) : 0;
                // Only a readable array can hand its pixels back, and the layer must exist within
                // it.
                if (array && array.isReadable && layer < array.depth)
                {
                    // A smaller mip is plenty for a slot.
                    var mip = Mathf.Min(2, array.mipmapCount - 1);
                    // Mip 2 is a quarter of the width on each side, so a 64 px array gives 16 px
                    // pictures. Arrays with fewer mips use their last one.
                    var pixels = array.GetPixels32(layer, mip);
                    var side = Mathf.Max(1, array.width >> mip);

                    // 0xFFFFFF is white, the untinted value, so the multiply is skipped.
                    if (def.Tint != 0xFFFFFF)
                    {
                        // Multiplied rather than recoloured: the pixel's own shading is kept.
                        var rt = (def.Tint >> 16) & 255;
                        // Each channel is scaled by tint/255: a red of 200 under a tint red of 128
                        // becomes 200 * 128 / 255 = 100. Cube faces are forced opaque, while other
                        // shapes keep their own alpha so cut-out parts stay clear.
                        var gt = (def.Tint >> 8) & 255;
                        var bt = def.Tint & 255;
                        for (var i = 0; i < pixels.Length; i++)
                            pixels[i] = new Color32(
                                (byte)(pixels[i].r * rt / 255), (byte)(pixels[i].g * gt / 255),
                                (byte)(pixels[i].b * bt / 255), def.Shape == BlockShape.Cube ? (byte)255 : pixels[i].a);
                    }

                    // The texture is made only when the pixel count is exactly side squared.
                    // Otherwise the picture stays null, and the null is still cached below.
                    if (pixels.Length == side * side)
                    {
                        picture = new Texture2D(side, side, TextureFormat.RGBA32, false) { name = "Block picture " + def.Name, wrapMode = TextureWrapMode.Clamp };
                        picture.SetPixels32(pixels);
                        picture.Apply();
                    }
                }
            }
            catch (System.Exception) { picture = null; /* the flat swatch remains */ }

            blockPictures[key] = picture; // cached even when none, so a layer is not re-read each frame
            return picture;
        }

        /// <summary>
        /// A block's flat colour: its tint unpacked from 0xRRGGBB when it has one, otherwise a
        /// fixed colour for each known look, and white for any other.
        /// </summary>
        public static Color Swatch(BlockDef def)
        {
            if (def.Tint != 0xFFFFFF) return new Color(((def.Tint >> 16) & 255) / 255f, ((def.Tint >> 8) & 255) / 255f, (def.Tint & 255) / 255f);
            return def.Look switch
            {
                "grass" => new Color(0.36f, 0.66f, 0.22f),
                "dirt" => new Color(0.5f, 0.31f, 0.17f),
                "stone" => new Color(0.68f, 0.66f, 0.64f),
                "planks" => new Color(0.92f, 0.66f, 0.2f),
                "brick" => new Color(0.93f, 0.89f, 0.76f),
                "sand" => new Color(0.96f, 0.86f, 0.55f),
                "leaves" => new Color(0.27f, 0.62f, 0.2f),
                "log" => new Color(0.55f, 0.35f, 0.2f),
                "snow" => new Color(0.95f, 0.97f, 1f),
                "glass" => new Color(0.72f, 0.89f, 0.98f),
                "bomb" => new Color(0.86f, 0.2f, 0.17f),
                _ => Color.white
            };
        }

        CraftScreen craft;

        VisualElement compass, compassTape;
        Label flyHint;
        /// <summary>
        /// The compass box, exposed for code outside this class. The band and the fly hint sit
        /// inside it.
        /// </summary>
        internal VisualElement CompassBox { get; private set; }

        /// <summary>The compass band's width, and how many pixels of tape a degree takes.</summary>
        internal const float CompassWidth = 260;
        /// <summary>
        /// Two pixels per degree: the full circle is 720 px of tape, and the 260 px band shows 130
        /// degrees, 65 on either side of the heading.
        /// </summary>
        internal const float CompassPerDegree = 2;

        /// <summary>
        /// Lays three copies of a 360-degree tape side by side, 2160 px = 3 * 360 * 2, with a word
        /// every 45 degrees and a tick every 15 degrees in between. ShowCompass slides the tape so
        /// the heading sits under the mark in the middle of the band.
        /// </summary>
        VisualElement Compass()
        {
            var box = new VisualElement { name = "compass-box", pickingMode = PickingMode.Ignore };
            CompassBox = box;
            box.style.position = Position.Absolute;
            box.style.right = 18; box.style.top = 14;
            box.style.alignItems = Align.FlexEnd;

            compass = new VisualElement { name = "compass", pickingMode = PickingMode.Ignore };
            compass.style.width = CompassWidth; compass.style.height = 30;
            compass.style.overflow = Overflow.Hidden;
            compass.style.backgroundColor = new Color(0.06f, 0.08f, 0.12f, 0.55f);
            // Rounded corners and a faint frame.
            compass.style.borderTopLeftRadius = compass.style.borderTopRightRadius = 7;
            compass.style.borderBottomLeftRadius = compass.style.borderBottomRightRadius = 7;
            compass.style.borderTopWidth = compass.style.borderBottomWidth = 1;
            compass.style.borderLeftWidth = compass.style.borderRightWidth = 1;
            var frame = new Color(1, 1, 1, 0.18f);
            compass.style.borderTopColor = compass.style.borderBottomColor = frame;
            compass.style.borderLeftColor = compass.style.borderRightColor = frame;

            // The band runs on a tape laid along where he is facing, re-set every frame rather
            // than animated. Three copies side by side: the middle one is the band.
            compassTape = new VisualElement { name = "compass-tape", pickingMode = PickingMode.Ignore };
            compassTape.style.position = Position.Absolute;
            compassTape.style.top = 0; compassTape.style.height = 30;
            compassTape.style.width = 2160;
            for (var copy = 0; copy < 3; copy++)
                for (var at = 0; at < 360; at += 15)
                {
                    var offset = (copy * 360 + at) * CompassPerDegree;
                    // Multiples of 45 get the direction's word in place of a tick, with N in gold.
                    // Two-letter words get a smaller size.
                    if (at % 45 == 0)
                    {
                        var word = CompassWords[at / 45];
                        var label = Shadowed(new Label(word) { pickingMode = PickingMode.Ignore }, word.Length == 1 ? 17 : 12, word == "N" ? Gold : Paper);
                        label.style.position = Position.Absolute;
                        label.style.left = offset - NamesWithin / 2; label.style.width = 40;
                        label.style.top = 0; label.style.height = 30;
                        compassTape.Add(label);
                        continue;
                    }

                    var gradation = new VisualElement { pickingMode = PickingMode.Ignore };
                    gradation.style.position = Position.Absolute;
                    // Each tick is 2 px wide and centred on its degree, in the middle third of the
                    // band's height.
                    gradation.style.left = offset - 1; gradation.style.width = 2;
                    gradation.style.top = 11; gradation.style.height = 8;
                    gradation.style.backgroundColor = new Color(1, 1, 1, 0.45f);
                    compassTape.Add(gradation);
                }
            compass.Add(compassTape);

            var mark = new VisualElement { name = "compass-mark", pickingMode = PickingMode.Ignore };
            mark.style.position = Position.Absolute;
            // 128.5 plus half of 3 is 130, half of CompassWidth, so the mark sits over the band's
            // centre.
            mark.style.left = 128.5f; mark.style.width = 3;
            mark.style.top = 0; mark.style.height = 6;
            mark.style.backgroundColor = Gold;
            compass.Add(mark);

            box.Add(compass);

            // How to fly, and how fast, where the world allows flying.
            flyHint = Shadowed(new Label { name = "fly-hint", pickingMode = PickingMode.Ignore }, 14, Paper);
            flyHint.style.unityTextAlign = TextAnchor.UpperRight;
            flyHint.style.marginTop = 6;
            box.Add(flyHint);

            // Both stay hidden until ShowCompass finds a world that asks for them.
            Ui.Show(compass, false); Ui.Show(flyHint, false);
            return box;
        }

        /// <summary>
        /// Drives the compass band and the fly hint from the camera and the world's rules. playing
        /// gates both, and inLevel keeps the fly hint off while the level bar already explains
        /// flying.
        /// </summary>
        void ShowCompass(bool playing, bool inLevel)
        {
            var showing = playing ? game.Client?.Defs : null;
            // Shown only when the world's definitions ask for a compass and neither the menu nor
            // the settings are open.
            var wanted = showing != null && showing.World.Compass && !game.MenuOpen && !game.SettingsOpen;
            Ui.Show(compass, wanted);
            if (wanted)
            {
                // The band follows the camera's own facing, so it reads the same way the
                // crosshair does.
                var camera = Camera.main;
                var heading = 0f;
                if (camera)
                {
                    var forward = camera.transform.forward;
                    // Atan2 of x over z reads 0 facing +z and 90 facing +x, so headings run
                    // clockwise seen from above, as the words on the tape do.
                    heading = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
                }
                heading = Mathf.Repeat(heading, 360);
                // Offsetting by 360 uses the middle copy. Heading 90 gives left = 130 - 450 * 2 =
                // -770, and E on the middle copy, at tape 900, then lands at 130, under the mark.
                // Wrapping into 0..360 first keeps the visible span inside the three copies.
                compassTape.style.left = (CompassWidth / 2) - (360 + heading) * CompassPerDegree;
            }

            // Shown only where the world allows flying, and not while a level is being tried,
            // since the level bar carries its own flying words.
            var flying = playing && showing != null && showing.World.Flying && !inLevel && !game.MenuOpen && !game.SettingsOpen;
            Ui.Show(flyHint, flying);
            if (flying)
            {
                // The speed multiplier comes from Motion.FlySpeeds at the player view's FlySpeed
                // index.
                var text = game.Client.State.Motion.Flying
                    ? $"Flying ×{Motion.FlySpeeds[PlayerView.FlySpeed]}: + faster, - slower\nSpace up, Shift down. Tap Space twice to land"
                    : "Tap Space twice to fly";
                if (flyHint.text != text) flyHint.text = text;
            }
        }

        //
        // Shared
        //

        static readonly Color Ink = Ui.Ink;
        static readonly Color Paper = Ui.Paper;
        static readonly Color Gold = Ui.Gold;

        /// <summary>
        /// Eight words, one for every 45 degrees clockwise from north, indexed by at / 45.
        /// </summary>
        static readonly string[] CompassWords = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        /// <summary>
        /// Bold, centred, no rich text and no margins, with a soft drop shadow so the text reads
        /// over the world. Returns the same label for chaining.
        /// </summary>
        internal static Label Shadowed(Label label, float size, Color colour)
        {
            label.enableRichText = false;
            label.style.fontSize = size;
            label.style.color = colour;
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
            label.style.unityTextAlign = TextAnchor.MiddleCenter;
            label.style.textShadow = new TextShadow { offset = new Vector2(0, 3), blurRadius = 8, color = new Color(0, 0, 0, 0.65f) };
            Ui.NoMargin(label);
            return label;
        }

        /// <summary>
        /// Unpacks 0xRRGGBB: 0x3366CC with alpha 1 gives (0.2, 0.4, 0.8, 1).
        /// </summary>
        static Color Rgb(int rgb, float alpha = 1f) => new(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, alpha);

        /// <summary>Whether a colour is light enough that ink rather than paper should be set on it.</summary>
        public static bool Light(int rgb)
        {
            // Weights red, green and blue as the eye does: 0xFFFF00 scores 0.886 and takes ink,
            // while 0xFF0000 scores 0.299 and takes paper.
            var luminance = (0.299f * ((rgb >> 16) & 255) + 0.587f * ((rgb >> 8) & 255) + 0.114f * (rgb & 255)) / 255f;
            return luminance > 0.65f;
        }

        /// <summary>
        /// A light background gets ink with no shadow, since a dark halo would blur dark text. A
        /// dark one gets paper with a soft shadow.
        /// </summary>
        static void OnColour(Label label, int rgb)
        {
            var light = Light(rgb);
            label.style.color = light ? Ink : Paper;
            label.style.textShadow = light
                ? new TextShadow { color = Color.clear }
                : new TextShadow { offset = new Vector2(0, 2), blurRadius = 5, color = new Color(0, 0, 0, 0.6f) };
        }

        /// <summary>
        /// Describes the hotbar as i or b (items or blocks) followed by item:block ids for each
        /// slot, so three slots might read i3:0,0:0,0:12,. Any change of contents or slot count
        /// changes the string.
        /// </summary>
        string SlotsNow()
        {
            var describe = new System.Text.StringBuilder();
            describe.Append(player.HasItems ? 'i' : 'b');
            for (var i = 0; i < player.SlotCount; i++)
            {
                var item = player.ItemIn(i);
                var block = player.BlockIn(i);
                describe.Append(item?.Id ?? 0).Append(':').Append(block?.Id ?? 0).Append(',');
            }
            return describe.ToString();
        }

        /// <summary>
        /// Rebuilds every slot from nothing: a rounded box with a picture, a wear bar, a name line,
        /// a count over the picture, a cooldown cover and its seconds. Each part is appended to its
        /// list in the same slot order.
        /// </summary>
        void BuildHotbar()
        {
            hotbar.Clear();
            slots.Clear(); counts.Clear(); swatches.Clear(); wears.Clear(); cools.Clear(); coolTexts.Clear();
            for (var i = 0; i < player.SlotCount; i++)
            {
                var item = player.ItemIn(i);
                var block = player.BlockIn(i);
                // A slot counts as empty only in item mode with no item. Block slots are never
                // dimmed as empty.
                var empty = player.HasItems && item == null;
                var slot = new VisualElement { name = $"slot-{i + 1}", pickingMode = PickingMode.Ignore };
                slot.style.width = 76; slot.style.height = 92;
                slot.style.marginLeft = 4; slot.style.marginRight = 4;
                slot.style.paddingTop = 6;
                slot.style.alignItems = Align.Center;
                slot.style.backgroundColor = empty ? new Color(Ink.r, Ink.g, Ink.b, 0.35f) : Ink;
                Ui.Round(slot, 10);
                Ui.Border(slot, 3, Color.clear);

                var swatch = new VisualElement { name = $"slot-picture-{i + 1}", pickingMode = PickingMode.Ignore };
                swatch.style.width = swatch.style.height = 46;
                Ui.Round(swatch, 6);
                var picture = item != null ? PictureOf(item.ShownLook) : null;
                // A block's tile wins over its swatch colour, and both win over an item's picture.
                // An item with no picture gets a drawn shape.
                var tile = block != null ? BlockPicture(block) : null;
                if (tile) swatch.style.backgroundImage = new StyleBackground(tile);
                else if (block != null) swatch.style.backgroundColor = Swatch(block);
                else if (picture)
                {
                    // An item's picture is drawn larger than a block's, and a touch higher.
                    swatch.style.width = swatch.style.height = 58;
                    swatch.style.marginTop = -6;
                    swatch.style.backgroundImage = new StyleBackground(picture);
                }
                else if (item != null) Picture(swatch, item.Kind);
                slot.Add(swatch);
                swatches.Add(swatch);

                // How worn the item is.
                var wear = WearBar.Make($"slot-wear-{i + 1}");
                wear.style.left = 12; wear.style.right = 12; wear.style.top = 52;
                slot.Add(wear);
                wears.Add(wear);

                // What the slot holds, in words: an empty place keeps its number, a block or an
                // item is its name.
                var name = (item?.Name ?? block?.Name ?? "").Replace('_', ' ');
                // An empty slot shows only its number; otherwise the number is followed by the
                // name with underscores turned into spaces.
                var named = new Label(empty ? $"{i + 1}" : $"{i + 1}  {name}") { name = $"slot-name-{i + 1}", pickingMode = PickingMode.Ignore };
                named.style.fontSize = 13; named.style.color = empty ? Ui.Soft : Paper;
                named.style.marginTop = 4;
                named.style.unityTextAlign = TextAnchor.MiddleCenter; named.style.whiteSpace = WhiteSpace.NoWrap;
                named.style.maxWidth = 76;
                named.style.paddingLeft = named.style.paddingRight = 0; named.style.marginLeft = named.style.marginRight = 0;
                // Names longer than nine characters drop to 11 px. Anything still too wide ends in
                // an ellipsis inside the 76 px slot.
                if (name.Length > 9) named.style.fontSize = 11;
                named.style.overflow = Overflow.Hidden; named.style.textOverflow = TextOverflow.Ellipsis;
                slot.Add(named);

                // The count sits over the picture, so it can never fall off the bottom edge.
                var count = Shadowed(new Label { name = $"slot-count-{i + 1}", pickingMode = PickingMode.Ignore }, 20, Paper);
                count.style.position = Position.Absolute;
                count.style.right = 6; count.style.top = 32;
                slot.Add(count);
                counts.Add(count);

                // What is cooling off, drawn over the whole slot rather than the number alone.
                var cool = new VisualElement { name = $"slot-cool-{i + 1}", pickingMode = PickingMode.Ignore };
                cool.style.position = Position.Absolute;
                // Anchored to the bottom with no height. ShowHotbar raises it as a share of the
                // slot while the slot cools.
                cool.style.left = 0; cool.style.right = 0; cool.style.bottom = 0; cool.style.height = 0;
                cool.style.backgroundColor = new Color(0, 0, 0, 0.62f);
                Ui.Round(cool, 10);
                slot.Add(cool);
                cools.Add(cool);

                // The seconds left on a long cooldown.
                var cools_ = Shadowed(new Label { name = $"slot-cool-text-{i + 1}", pickingMode = PickingMode.Ignore }, 30, Paper);
                cools_.style.position = Position.Absolute;
                cools_.style.left = cools_.style.right = 0; cools_.style.top = 14;
                slot.Add(cools_);
                coolTexts.Add(cools_);

                hotbar.Add(slot);
                slots.Add(slot);
            }
            // -1 makes ShowHotbar redraw the chosen border on the fresh slots.
            shownChosen = -1;
            shownCount = player.SlotCount;
        }

        /// <summary>
        /// Draws simple shapes into box for a kind with no picture. Each bar is placed by its
        /// centre x and y, rotated about its own centre, and rounded at its ends by half of its
        /// thinner side.
        /// </summary>
        static void Picture(VisualElement box, ItemKind kind)
        {
            // A simple drawing for an item with no picture of its own: a sword, a pickaxe, a bow;
            // anything else a red square.
            VisualElement Bar(float w, float h, Color c, float x, float y, float turn)
            {
                var b = new VisualElement { pickingMode = PickingMode.Ignore };
                b.style.position = Position.Absolute;
                b.style.width = w; b.style.height = h;
                b.style.left = x - w / 2; b.style.top = y - h / 2;
                b.style.backgroundColor = c;
                b.style.rotate = new Rotate(Angle.Degrees(turn));
                Ui.Round(b, Mathf.Min(w, h) / 2);
                box.Add(b);
                return b;
            }

            var wood = new Color(0.62f, 0.4f, 0.2f);
            var iron = new Color(0.82f, 0.86f, 0.92f);
            // Only a sword, a tool and a bow get their own drawing; every other kind gets the red
            // square.
            switch (kind)
            {
                case ItemKind.Sword:
                    Bar(7, 38, iron, 26, 20, 45);
                    Bar(20, 6, Gold, 15, 31, 45);
                    Bar(6, 12, wood, 10, 36, 45);
                    break;
                case ItemKind.Tool:
                    Bar(6, 40, wood, 23, 25, 45);
                    Bar(30, 8, iron, 31, 15, -45);
                    break;
                case ItemKind.Bow:
                    var trigger = new VisualElement { pickingMode = PickingMode.Ignore };
                    trigger.style.position = Position.Absolute;
                    trigger.style.left = 10; trigger.style.top = 4; trigger.style.width = 26; trigger.style.height = 38;
                    trigger.style.borderLeftWidth = 6; trigger.style.borderLeftColor = wood;
                    Ui.Round(trigger, 19);
                    box.Add(trigger);
                    Bar(2, 36, Paper, 30, 23, 0); // the cord
                    break;
                default:
                    Bar(28, 28, new Color(0.9f, 0.3f, 0.25f), 23, 23, 0);
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the slots only when SlotsNow changes, then updates counts, cooldowns, wear and
        /// the chosen border in place.
        /// </summary>
        void ShowHotbar()
        {
            // Rebuilt when what each slot holds, or how many slots, changes — never per frame
            var wanted = SlotsNow();
            if (wanted != shownSlots)
            {
                shownSlots = wanted;
                BuildHotbar();
            }

            for (var i = 0; i < counts.Count; i++)
            {
                var count = player.CountIn(i);
                // A negative count leaves the label blank. A count of zero turns red and dims the
                // picture to 35%.
                var text = count < 0 ? "" : count.ToString();
                if (counts[i].text != text) counts[i].text = text;
                counts[i].style.color = count == 0 ? new Color(1, 0.45f, 0.4f) : Paper;
                swatches[i].style.opacity = count == 0 ? 0.35f : 1;
                // Without items, as on a block hotbar, every slot counts as fully cooled.
                var ready = player.HasItems ? player.CooledIn(i) : 1;
                // Cooled 0.25 covers the bottom 75% of the slot, and the cover sinks as the slot
                // readies.
                cools[i].style.height = Length.Percent((1 - ready) * 100);
                var wearing = player.ItemIn(i);
                WearBar.Show(wears[i], wearing, game.Client?.State.Hotbar?.State(i));
                var secondsLeft = "";
                // Only cooldowns of 2 s or longer show their seconds: 5000 ms at ready 0.4 shows
                // ceil(0.6 * 5) = 3.
                if (ready < 1 && wearing is { CooldownMs: >= 2000 })
                    secondsLeft = Mathf.CeilToInt((1 - ready) * wearing.CooldownMs / 1000f).ToString();
                if (coolTexts[i].text != secondsLeft) coolTexts[i].text = secondsLeft;
            }

            // The gold border follows the chosen slot and is redrawn only when the choice changes
            // or the slots were rebuilt.
            if (shownChosen != player.Chosen)
            {
                for (var i = 0; i < slots.Count; i++)
                    Ui.Border(slots[i], 3, i == player.Chosen ? Gold : Color.clear);
                shownChosen = player.Chosen;
            }
        }

        /// <summary>
        /// Rebuilds the scoreboard and the line list whenever the view's version changes, and does
        /// nothing otherwise.
        /// </summary>
        void ShowView(GameClient client)
        {
            var view = client.View;
            if (view.Version == shownView) return;
            shownView = view.Version;

            top.Clear();
            clock = round = null;
            var scores = view.Scoreboard;
            var timed = view.ClockEnds != 0;
            // More than four sides make the chips narrower.
            var narrow = scores.Count > 4;
            // break_ is where the clock goes among the chips. With 3 scores it is 2, giving two
            // chips, the clock, then the third; with 4 it is also 2, with two chips on each side.
            var break_ = (scores.Count + 1) / 2;
            for (var i = 0; i <= scores.Count; i++)
            {
                // The clock sits in the middle of the chips.
                if (i == break_ && timed) top.Add(ClockChip(narrow));
                if (i < scores.Count) top.Add(ScoreChip(client, scores[i], i, narrow));
            }
            // Adds the clock on its own when the loop left the bar empty.
            if (scores.Count == 0 && timed && top.childCount == 0) top.Add(ClockChip(narrow));

            // The lines move down when a team shows a state under its chip.
            var over = false;
            // A team row with a state puts a line under its chip, so the lines drop from 118 to
            // 150 px to clear it.
            foreach (var score in scores) over |= !score.IsPlayer && view.TeamState(score.Who) != null;
            lines.style.top = over ? 150 : 118;
            lines.Clear();
            foreach (var wanted in view.Lines)
            {
                var line = Shadowed(new Label(client.Shown(wanted)) { pickingMode = PickingMode.Ignore }, 22, Paper);
                line.AddToClassList("hud-line");
                line.style.backgroundColor = new Color(Ink.r, Ink.g, Ink.b, 0.55f);
                Ui.Pad(line, 4, 14); Ui.Round(line, 12);
                line.style.marginBottom = 6;
                lines.Add(line);
            }
        }

        /// <summary>One side of the match for the top bar: its name and score, in its team's
        /// colour, and under it what the team is going through when the match says so.</summary>
        VisualElement ScoreChip(GameClient client, ScoreRow row, int place, bool narrow)
        {
            // A player row shows the player's name and a team row the team's name.
            var name = row.IsPlayer ? client.PlayerName(row.Who) : client.TeamName(row.Who);
            // A row counts as a team only when it is not a player and its index lies within the
            // teams. Any other row gets the ink background and paper text.
            var team = !row.IsPlayer && row.Who < client.Teams.Count;
            var colour = team ? client.Teams[row.Who].Colour : 0;
            var back = team ? Rgb(colour, 0.92f) : new Color(Ink.r, Ink.g, Ink.b, 0.85f);

            // The chip with its state line under it.
            var column = new VisualElement { name = $"score-{place}-column", pickingMode = PickingMode.Ignore };
            column.style.alignItems = Align.Center;
            column.style.marginLeft = column.style.marginRight = narrow ? 4 : 6;

            var chip = new VisualElement { name = $"score-{place}", pickingMode = PickingMode.Ignore };
            chip.AddToClassList("score-row");
            chip.style.flexDirection = FlexDirection.Row;
            chip.style.alignItems = Align.Center;
            chip.style.height = narrow ? 52 : 64;
            chip.style.minWidth = narrow ? 112 : 150;
            Ui.Pad(chip, 0, narrow ? 12 : 18);
            chip.style.backgroundColor = back;
            Ui.Round(chip, narrow ? 12 : 14);
            Ui.Border(chip, 3, new Color(1, 1, 1, 0.3f));

            // The name on the left, cut short with an ellipsis, and its number on the right.
            var names = Shadowed(new Label(name) { pickingMode = PickingMode.Ignore }, narrow ? 19 : 24, Paper);
            names.style.flexGrow = 1;
            names.style.unityTextAlign = TextAnchor.MiddleLeft;
            names.style.marginRight = narrow ? 10 : 14;
            names.style.maxWidth = narrow ? 120 : 220;
            names.style.overflow = Overflow.Hidden; names.style.textOverflow = TextOverflow.Ellipsis;
            var number = Shadowed(new Label(row.Score.ToString()) { name = $"score-{place}-value", pickingMode = PickingMode.Ignore }, narrow ? 32 : 42, Paper);

            // Ink rather than paper on a light team's colour.
            if (team)
            {
                OnColour(names, colour);
                OnColour(number, colour);
            }
            chip.Add(names); chip.Add(number);
            column.Add(chip);

            if (team && client.View.TeamState(row.Who) is { } text)
            {
                var state = Shadowed(new Label(client.Shown(text)) { name = $"score-{place}-state", pickingMode = PickingMode.Ignore }, narrow ? 17 : 19, Paper);
                state.AddToClassList("team-state");
                state.style.marginTop = 4;
                state.style.backgroundColor = new Color(Ink.r, Ink.g, Ink.b, 0.82f);
                state.style.maxWidth = narrow ? 140 : 240;
                state.style.overflow = Overflow.Hidden; state.style.textOverflow = TextOverflow.Ellipsis;
                Ui.Pad(state, 2, 10); Ui.Round(state, 9);
                column.Add(state);
            }
            return column;
        }

        /// <summary>
        /// Also sets clock and round, which Update retexts every frame while they are not null.
        /// ShowView nulls them before rebuilding, so an untimed view leaves no stale clock.
        /// </summary>
        VisualElement ClockChip(bool narrow = false)
        {
            var box = new VisualElement { name = "clock-chip", pickingMode = PickingMode.Ignore, style = { alignItems = Align.Center, marginLeft = 6, marginRight = 6 } };
            box.style.minWidth = narrow ? 112 : 128;
            Ui.Pad(box, 4, 16);
            box.style.backgroundColor = new Color(Ink.r, Ink.g, Ink.b, 0.85f);
            Ui.Round(box, 14);
            clock = Shadowed(new Label { name = "clock", pickingMode = PickingMode.Ignore }, narrow ? 32 : 38, Paper);
            round = Shadowed(new Label { name = "round", pickingMode = PickingMode.Ignore }, 14, Ui.Soft);
            box.Add(clock); box.Add(round);
            return box;
        }

        /// <summary>
        /// Shows who is being watched while spectating, with their name on their team's colour.
        /// </summary>
        void ShowWatching(GameClient client)
        {
            var show = player.Watching;
            watchBar.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show) return;

            // Watched is narrowed to a byte to match roster ids. An unknown id gives an empty name
            // and a clear background.
            var (name, team) = NameAndTeam((byte)player.Watched);
            if (watchName.text != name) watchName.text = name;
            var colour = team >= 0 && team < client.Teams.Count;
            // As the score chips do: a light team's colour takes the name in ink with no halo.
            watchName.style.backgroundColor = colour ? Rgb(client.Teams[team].Colour, 0.92f) : Color.clear;
            if (colour) OnColour(watchName, client.Teams[team].Colour);
            else watchName.style.color = Paper;
        }

        /// <summary>
        /// Turns each event heard since the last frame into a banner, then fades out and removes
        /// expired ones.
        /// </summary>
        void ShowBanners(GameClient client)
        {
            // TakeHeard hands over the events heard since the last call, so each one is shown
            // once.
            foreach (var (kind, text) in client.TakeHeard())
            {
                var won = kind == EventKind.Result;
                var label = Shadowed(new Label(client.Shown(text)) { pickingMode = PickingMode.Ignore }, won ? 36 : 54, won ? Gold : Paper);
                label.AddToClassList("banner");
                label.style.marginBottom = 8;
                banners.Add(label);
                shownBanners.Add((label, Time.unscaledTime + BannerSeconds));
                // A burst never shows more than this many lines at once
                if (shownBanners.Count > 3) { shownBanners[0].Label.RemoveFromHierarchy(); shownBanners.RemoveAt(0); }
            }
            for (var i = shownBanners.Count - 1; i >= 0; i--)
            {
                var (label, until) = shownBanners[i];
                var left = until - Time.unscaledTime;
                if (left <= 0) { label.RemoveFromHierarchy(); shownBanners.RemoveAt(i); continue; }
                // Each banner lasts BannerSeconds and fades over its last 0.5 s: with 0.25 s left
                // its opacity is 0.5.
                label.style.opacity = Mathf.Clamp01(left / 0.5f);
            }
        }

        /// <summary>
        /// Runs once after play stops, while shownView is still set. It empties the scoreboard,
        /// lines and banners and resets shownView, so the next match's view is drawn in full, and
        /// resets the hurt bookkeeping.
        /// </summary>
        void ClearMatch()
        {
            centred = false;
            hurtsSeen = 0;
            flashBlowsSeen = -1;
            top.Clear(); lines.Clear(); banners.Clear(); shownBanners.Clear();
            centreBig.text = centreSmall.text = "";
            shownView = 0;
        }

        static string Seconds(float seconds)
        {
            // 125.2 seconds rounds up to 126 and reads 2:06. Anything below zero reads 0:00.
            var total = Mathf.Max(0, Mathf.CeilToInt(seconds));
            return $"{total / 60}:{total % 60:00}";
        }

        /// <summary>
        /// Picks one centre message by priority: gathering (unless the level is being built), the
        /// match over, out and not watching, then the frozen countdown. Only when none of these
        /// applies does it name the place being entered. It also sets centred, which hides the
        /// crosshair and the station hint.
        /// </summary>
        void ShowCentre(GameClient client)
        {
            var view = client.View;
            var rate = client.TickRate;
            var big = "";
            var small = "";
            var colour = Paper;
            var size = 64f;

            if (view.Phase == MatchPhase.Gathering && !game.Building)
            {
                big = "Waiting for players";
                size = 48;
                // The tick difference is cast to int before dividing, so a start already passed
                // comes out negative and is clamped to 0.
                small = view.BeginsAt != 0
                    ? $"{view.Present} here: starting in {Mathf.Max(0, Mathf.CeilToInt((int)(view.BeginsAt - client.ServerTick) / rate))}"
                    : $"{view.Present} of {view.Needed} here";
            }
            else if (view.Phase == MatchPhase.Over)
            {
                // A winning team's name in its own colour, as the score bar shows it.
                if (view.Result == ResultKind.Team)
                {
                    big = client.TeamName(view.Winner) + " wins!";
                    if (view.Winner < client.Teams.Count) colour = Rgb(client.Teams[view.Winner].Colour);
                }
                else if (view.Result == ResultKind.Player) { big = client.PlayerName(view.Winner) + " wins!"; colour = Gold; }
                else if (view.Result == ResultKind.Everyone) { big = "Everyone wins!"; colour = Gold; }
                else if (view.Result == ResultKind.Lost) { big = "Everyone loses!"; colour = Ui.Soft; }
                else big = "A draw!";
                size = 84;
                // The countdown back is worked out the same way, from the tick the match closes
                // at.
                small = $"The match is over: back in {Mathf.Max(0, Mathf.CeilToInt((int)(view.ClosesAt - client.ServerTick) / rate))}";
            }
            else if (client.State.Out && !player.Watching)
            {
                big = "You are out";
                // Out for now with a return tick ahead shows the seconds until then. Out for good
                // in a world that allows watching says there is nobody left to watch.
                size = 48;
                // When he comes back, or that there is nobody left to watch.
                if (!client.OutForGood && client.ComesBackAt > client.ServerTick)      small = $"Back in {Mathf.CeilToInt((client.ComesBackAt - client.ServerTick) / rate)}";
                else if (client.OutForGood && client.Defs.World.Watch != WatchRule.None) small = "Nobody left to watch";
            }
            else if (client.State.FrozenAt(client.Seq + 1) && client.State.FrozenUntil != uint.MaxValue)
            {
                // Frozen as of the next sequence with a real end: counts down in whole seconds to
                // FrozenUntil. uint.MaxValue marks a freeze with no end, which shows nothing here.
                big = Mathf.CeilToInt((client.State.FrozenUntil - client.Seq) / rate).ToString();
                colour = Gold;
                size = 96;
                small = "Get ready";
            }

            // The place he is entering, for a moment, when nothing else is said.
            var entering = string.IsNullOrEmpty(game.Entering) ? 0f : EnteringSeconds - (Time.unscaledTime - game.EnteringAt);
            // The entering time left counts down from EnteringSeconds after EnteringAt, and it
            // only names the place when no other message claimed the centre.
            if (big.Length == 0 && entering > 0)
            {
                big = "Entering " + game.Entering;
                size = 48;
            }

            // Fades only the entering message, over its last 0.6 s: with 0.3 s left its opacity is
            // 0.5.
            centre.style.opacity = big.StartsWith("Entering ") && entering > 0 ? Mathf.Clamp01(entering / 0.6f) : 1;

            if (centreBig.text != big) centreBig.text = big;
            if (centreSmall.text != small) centreSmall.text = small;
            centreBig.style.fontSize = size;
            centreBig.style.color = colour;
            var finished = view.Phase == MatchPhase.Over;
            centre.style.backgroundColor = finished ? new Color(Ink.r, Ink.g, Ink.b, 0.92f) : Color.clear;
            // The dark panel and padding appear only once the match is over, framing the result.
            Ui.Pad(centre, finished ? 14 : 0, finished ? 40 : 0);
            Ui.Round(centre, 22);
            centred = big.Length > 0;
        }

        /// <summary>
        /// Runs the HUD each frame: the screenshot notice, fps, Esc and the menu, the level bar,
        /// the compass, then either the match readouts or, when play has stopped, the teardown of
        /// everything match-bound.
        /// </summary>
        void Update()
        {
            // status being null doubles as a check that OnEnable has built the tree.
            if (game == null || player == null || status is null) return;

            {
                var text = player.SavedAs != null && Time.unscaledTime < player.SavedUntil ? "Screenshot saved: Screenshots/" + player.SavedAs : "";
                saved.text = text;
            }

            frames++;
            framesSince += Time.unscaledDeltaTime;
            // Averaged over windows of at least half a second: 31 frames in 0.52 s reads 60 fps.
            if (framesSince >= 0.5f) { fps = frames / framesSince; frames = 0; framesSince = 0; }

            // Esc only works while playing, with the settings shut and no video holding it. With
            // the menu open, Esc first cancels a pending quit and otherwise closes the menu. With
            // it shut, Esc closes an open screen, and opens the menu only when no screen was open.
            var playing = game.Playing;
            // Esc steps back: out of the quit question, out of the menu, out of an open screen,
            // or else into the menu.
            if (playing && !game.SettingsOpen && !VideoScreen.HoldsEscape && KeyBindings.EscapePressed())
                if (game.MenuOpen) { if (quit.Asking) quit.Reset(); else game.MenuOpen = false; }
                else if (!player.CloseScreen()) game.MenuOpen = true;

            // A level tried from My games rather than a match: its bar, its buttons, and what the
            // menu says — as it does for a world.
            var trying = playing && game.LevelId != null;
            // A level tried from My games is recognised by game.LevelId. The level bar and the
            // reload button follow it, and the build and play buttons swap with the building
            // state.
            Ui.Show(levelBar, trying);
            Ui.Show(reloadButton, trying);
            Ui.Show(buildButton, trying && !game.Building);
            Ui.Show(playButton, trying && game.Building);
            Ui.Show(buildingLine, trying && game.Building);
            Ui.Show(markLine, trying && game.Building && Time.unscaledTime - player.MarkHeldAt < MarkWordsStay);
            var world = playing && !trying ? game.WorldName : null;
            Ui.Show(worldLine, world != null);
            if (world != null && worldLine.text != world) worldLine.text = world;
            // Building takes priority over a world, and a world over a plain match, for the words
            // under the menu's title.
            var saying = trying && game.Building ? BuildingKept : world != null ? WorldKept : MatchGoesOn;
            if (menuHint.text != saying) menuHint.text = saying;
            leaveButton.text = trying ? "Back to My games" : world != null ? "Leave the world" : "Leave the match";
            backButton.text = world != null ? "Back to the world" : "Back to the match";
            if (trying)
            {
                // The first matching case wins: reloading, then flying, then building, then a
                // world, then a level.
                levelLine.text = game.LevelOpening
                    ? "Loading the level again…"
                    : game.Client.State.Motion.Flying ? $"Flying ×{Motion.FlySpeeds[PlayerView.FlySpeed]}: + faster, - slower.\nSpace up, Shift down. Tap Space twice to stop.\nF5: load the level again"
                    : game.Building ? "Tap Space twice to fly.\nE: all the blocks. Middle click: take the block you look at.\nF5: load the level again"
                    : game.LevelIsWorld ? "Your world, on this computer: it is kept as you play.\nTap Space twice to fly.\nF5: load the level again" : "Your level, on this computer.\nTap Space twice to fly.\nF5: load the level again";
                // For WorldKeptStays seconds after a world save, the line starts with "World
                // kept.".
                if (game.LevelIsWorld && !game.LevelOpening && Time.unscaledTime - game.WorldKeptAt < WorldKeptStays)
                    levelLine.text = "World kept.\n" + levelLine.text;
                // Why the level did not load again, or what the world has to say.
                var note = game.LevelNote != null
                    ? "Not loaded again, the level has a mistake:\n" + game.LevelNote
                    : game.WorldNote;
                // A reload mistake outranks the world's own note, and with neither note the box
                // hides.
                Ui.Show(levelNote, note != null);
                if (note != null) levelNote.text = note;
                // The reload key, unless Settings has the keys.
                if (!game.SettingsOpen && KeyBindings.ReloadPressed()) game.ReloadLevel();
            }

            // Runs whether or not a match is on, since the compass hides itself when not playing.
            ShowCompass(playing, trying);

            // The menu shows only while playing with it open and the settings shut. The quit
            // button is ticked only while it shows, and reset otherwise, so it never stays armed.
            var paused = playing && game.MenuOpen && !game.SettingsOpen;
            Ui.Show(menu, paused);
            if (paused) quit.Tick();
            else quit.Reset();
            // In the lobby the pointer is always unlocked for its buttons.
            if (game.InLobby) Cursor.lockState = CursorLockMode.None; // the menu needs the pointer

            // What went wrong when there is no match to say it in.
            status.text = game.InLobby || playing ? "" : game.Status ?? "";

            // The crosshair hides while out, while a centre message is up (as ShowCentre set it
            // last frame) or while a screen is open. The hotbar hides only for being out for good
            // or while a screen is open.
            crosshair.style.display = playing && !game.Client.State.Out && !centred && !player.ScreenOpen ? DisplayStyle.Flex : DisplayStyle.None;
            hotbar.style.display = playing && !game.Client.OutForGood && !player.ScreenOpen ? DisplayStyle.Flex : DisplayStyle.None;

            // The order matters: ShowCentre sets centred before the station hint below reads it,
            // and ShowView rebuilds clock and round before the clock is retexted.
            if (playing)
            {
                var client = game.Client;
                ShowHotbar();
                ShowFight(client);
                ShowView(client);
                words?.Own(client);
                ShowBanners(client);
                ShowCentre(client);
                ShowWatching(client); ShowCounters(client); ShowBars(client); ShowCarrying(client);
                // The inventory screen serves the player's inventory, an open chest and a crafting
                // station alike, and every screen hides while the menu is open.
                inventory.Update(client, (player.InventoryOpen || player.ChestAt >= 0 || player.CraftAt >= 0) && !game.MenuOpen);
                shop.Update(client, player.ShopMenu >= 0 && !game.MenuOpen);
                // Shop and crafting answers are drained while their screens are shut, so stale
                // ones are not waiting when they next open.
                if (player.ShopMenu < 0) client.TakeAnswers();
                if (player.CraftAt < 0) client.TakeCraftAnswers();
                pick.Update(client, player.Picking && !game.MenuOpen);
                sheet.Update(client, player.SheetOpen && !game.MenuOpen);
                atlas.Update(client, player.AtlasOpen && !game.MenuOpen, !game.MenuOpen && (!player.ScreenOpen || player.AtlasOpen));
                // Points count only when the attribute sheet is on. The hint hides while the sheet
                // is open and uses the singular for exactly one point.
                var points = client.Defs.Attributes.Sheet ? client.Own.Points : 0;
                var pointed = points > 0 && !player.SheetOpen ? $"K: {points} point{(points == 1 ? "" : "s")} to spend" : "";
                if (pointsHint.text != pointed) pointsHint.text = pointed;
                Ui.Show(pointsHint, pointed.Length > 0);

                // The crafting station under the crosshair, named while nothing else holds the
                // centre of the screen.
                var station = !client.State.Out && !player.ScreenOpen && !centred && !game.MenuOpen ? player.StationAimed() : (ushort)0;
                // Zero means no station is aimed at, or something else holds the centre, and the
                // hint hides.
                Ui.Show(stationHint, station != 0);
                if (station != 0)
                {
                    var named = ShopScreen.Shown(client.Defs.Block(station).Name);
                    if (stationName.text != named) stationName.text = named;
                }

                if (clock != null)
                {
                    // With 20 ticks a second and ClockEnds 602.5 ticks past RenderTick, remaining
                    // is 30 and the clock reads 0:30. At 10 s or less it turns red, and once the
                    // server tick passes the end it reads 0:00.
                    var remaining = (client.View.ClockEnds - client.RenderTick - 2.5f) / client.TickRate;
                    clock.text = Seconds(client.View.ClockEnds > client.ServerTick ? remaining : 0);
                    clock.style.color = remaining <= 10 ? new Color(1, 0.55f, 0.45f) : Paper;
                    round.text = client.View.Round > 0 ? $"ROUND {client.View.Round}" : "";
                }

                numbers.style.display = player.ShowNumbers ? DisplayStyle.Flex : DisplayStyle.None;
                // The debug readout: fps, graphics setting, players, ping and corrections, shown
                // only when the player turns the numbers on.
                numbers.text = $"{fps:0} fps   drawn at {GraphicsSetup.Drawn}   {client.Roster.Count} playing   ping {client.Ping} ms   corrected {client.Corrections}";

                ShowPlayerList(client);
            }
            else
            {
                // Play has stopped: every match-bound element is hidden, the world tags are torn
                // down, and the caches that key rebuilds are reset, so the next match starts from
                // a blank HUD.
                watchBar.style.display = DisplayStyle.None;
                numbers.text = "";
                // ClearMatch runs once per stop, on the first frame that shownView is still set.
                if (shownView != 0) ClearMatch();
                shownSlots = null;
                health.style.display = readiness.style.display = aim.style.display = blowMark.style.display = DisplayStyle.None;
                flash.style.opacity = 0;
                playerList.style.display = DisplayStyle.None;
                counterBox.style.display = carry.style.display = DisplayStyle.None;
                inventory.Root.style.display = shop.Root.style.display = stationHint.style.display = craft.Root.style.display = DisplayStyle.None;
                atlas.Root.style.display = atlas.Mini.style.display = DisplayStyle.None;
                pick.Update(null, false);
                sheet.Update(null, false);
                Ui.Show(pointsHint, false);
                // Keeper and fuse tags live in the names layer, so they are removed from it along
                // with their maps.
                foreach (var tag in keeperTags.Values) tag.RemoveFromHierarchy();
                keeperTags.Clear();
                foreach (var numeral in fuseTags.Values) numeral.RemoveFromHierarchy();
                fuseTags.Clear();
                armour.style.display = DisplayStyle.None;
                shownWorn = 0;
                shownCounters = null;
                words?.Clear(); bars?.Clear();
                barStack.Clear(); barsShown.Clear();
            }
        }

        /// <summary>
        /// Places the tags that follow things in the world, after every Update this frame has run.
        /// </summary>
        void LateUpdate()
        {
            // names being null means OnEnable has not built the tree yet.
            if (names == null) return;

            // Without a game playing, puppets and a player, nothing can be projected, and every
            // name tag counts as gone below.
            var playing = game != null && game.Playing && puppets != null && player != null;

            // Tags of anyone who has left go before new ones are added
            gone.Clear();
            // Tags for anyone who has left are removed before new ones are added. Their team
            // entries go too, so a returning id is recoloured.
            foreach (var id in nameTags.Keys)
                if (!playing || !game.Client.Others.ContainsKey(id)) gone.Add(id);
            foreach (var id in gone)
            {
                nameTags[id].RemoveFromHierarchy();
                nameTags.Remove(id);
                tagTeams.Remove(id);
            }

            // Also clears the world words and health bars while not playing.
            if (!playing) { words?.Clear(); bars?.Clear(); return; }

            // The camera is fetched from the player once and kept.
            if (!eye) eye = player.GetComponent<Camera>();
            var from = eye.transform.position;
            var ahead = eye.transform.forward;

            ShowKeepers(game.Client, from, ahead);
            ShowFuses(game.Client, from, ahead);

            foreach (var id in game.Client.Others.Keys)
            {
                if (!nameTags.TryGetValue(id, out var tag)) tag = NameTag(id);

                var (name, team) = NameAndTeam(id);
                if (tag.text != name) tag.text = name;
                // Recoloured only when the team differs from the one last applied. A tag with no
                // team gets the ink background and no shadow.
                if (!tagTeams.TryGetValue(id, out var shown) || shown != team)
                {
                    tagTeams[id] = team;
                    var teams = game.Client.Teams;
                    var colour = team >= 0 && team < teams.Count;
                    tag.style.backgroundColor = colour ? Rgb(teams[team].Colour, 0.88f) : new Color(Ink.r, Ink.g, Ink.b, 0.5f);
                    if (colour) OnColour(tag, teams[team].Colour);
                    else { tag.style.color = Paper; tag.style.textShadow = new TextShadow { color = Color.clear }; }
                }

                // Shown only when the puppet has a name spot, the name is known, the player's
                // looks do not hide it, and the spot is within range and in front of the near
                // plane.
                var shown_ = puppets.NameSpot(id, out var spot) && name.Length > 0 && !PlayerLooks.NameHidden(game.Client, id)
                             && Vector3.Distance(spot, from) < NamesWithin
                             && Vector3.Dot(spot - from, ahead) > eye.nearClipPlane;
                tag.style.display = shown_ ? DisplayStyle.Flex : DisplayStyle.None;

                if (!shown_) continue;

                var v = eye.WorldToViewportPoint(spot);
                var size = names.layout.size;
                // Before the first layout the names layer has no size, so the tag stays hidden
                // until it does.
                if (float.IsNaN(size.x) || size.x <= 0) { tag.style.display = DisplayStyle.None; continue; }
                tag.style.left = v.x * size.x;
                tag.style.top = (1 - v.y) * size.y;
                tag.style.opacity = Mathf.Clamp01((NamesWithin - Vector3.Distance(spot, from)) / 8);
            }

            // The words, then the health bars over puppets and animals. The animals view is found
            // by a scene search only while the field is empty.
            words?.Late(game.Client, eye, puppets, player);
            if (!animalsView) animalsView = FindFirstObjectByType<AnimalsView>();
            bars?.Late(game.Client, eye, puppets, animalsView, names);
        }

        /// <summary>
        /// Keeps one round countdown tag over each fusing block: tags for cells no longer fusing
        /// are removed, and new ones are made as needed. Each is then placed, counted down and
        /// pulsed with the same range and near-plane rules as the name tags.
        /// </summary>
        void ShowFuses(GameClient client, Vector3 from, Vector3 ahead)
        {
            fusesGone.Clear();
            foreach (var cell in fuseTags.Keys)
                if (!client.Fuses.ContainsKey(cell)) fusesGone.Add(cell);
            foreach (var cell in fusesGone)
            {
                fuseTags[cell].RemoveFromHierarchy();
                fuseTags.Remove(cell);
            }

            // Read once for all tags. A NaN or zero size hides them all until the layer has been
            // laid out.
            var size = names.layout.size;
            foreach (var (cell, at) in client.Fuses)
            {
                if (!fuseTags.TryGetValue(cell, out var tag))
                {
                    tag = Shadowed(new Label { name = $"fuse-{cell.X}-{cell.Y}-{cell.Z}", pickingMode = PickingMode.Ignore }, 58, Paper);
                    tag.AddToClassList("fuse-tag");
                    tag.style.position = Position.Absolute;
                    tag.style.translate = new Translate(Length.Percent(-50), Length.Percent(-100));
                    tag.style.width = 84; tag.style.height = 84;
                    tag.style.backgroundColor = new Color(0.9f, 0.22f, 0.12f, 0.92f);
                    Ui.Round(tag, 42);
                    Ui.Border(tag, 4, new Color(1, 0.85f, 0.3f));
                    names.Add(tag);
                    fuseTags[cell] = tag;
                }

                // The middle of the block, 1.35 blocks above its base, converted from block
                // coordinates to scene space.
                var spot = SceneOrigin.OfBlocks(cell.X + 0.5f, cell.Y + 1.35f, cell.Z + 0.5f);
                var distance = Vector3.Distance(spot, from);
                var shown = distance < NamesWithin && Vector3.Dot(spot - from, ahead) > eye.nearClipPlane && !float.IsNaN(size.x) && size.x > 0;
                tag.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
                if (!shown) continue;

                // Ticks left until the fuse's tick, divided by the tick rate and clamped at 0.
                var seconds = Mathf.Max(0, (int)(at - client.ServerTick) / client.TickRate);
                // Rounded up and never below 1, so the tag reads 1 until it is removed, not 0.
                var text = Mathf.Max(1, Mathf.CeilToInt(seconds)).ToString();
                if (tag.text != text) tag.text = text;
                var v = eye.WorldToViewportPoint(spot);
                tag.style.left = v.x * size.x;
                tag.style.top = (1 - v.y) * size.y;
                // Pulses in its last second and a half
                var urge = seconds < 1.5f ? 1f + 0.18f * Mathf.Abs(Mathf.Sin(seconds * Mathf.PI * 4)) : 1f;
                // Within its last 1.5 s, |sin(4πs)| peaks four times a second, so the tag swells
                // by up to 18% about every quarter second.
                tag.style.scale = new Scale(new Vector2(urge, urge));
                // Fades over the last 8 units of range, as the name tags do.
                tag.style.opacity = Mathf.Clamp01((NamesWithin - distance) / 8);
            }
        }
    }
}
