/*
 * Holds the settings, limits and mutable match state of the sealed partial Room class, which
 * implements IMatch and ten other match interfaces. Apart from two properties, every member here
 * is a field, an event or a constant. The readonly fields are fixed once construction ends. The
 * counters, flags, tick values and arrays are ordinary mutable fields that start at their type's
 * default unless an initializer says otherwise.
 */
using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;
namespace Vellevan.Server
{
    public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch,
        IChestMatch, IEquipMatch, IHoldingMatch, IScreensMatch,
        IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
    {
        /// <summary>
        /// Being readonly, Id and the Mod, Options, Lobby, Map and TickRate fields can only be
        /// assigned in an initializer or a constructor, so they stay the same for the room's whole
        /// life.
        /// </summary>
        public readonly string Id;
        /// <summary>
        /// Struck and Happened are events, so code outside Room can only add or remove handlers,
        /// and only Room itself can raise them.
        /// </summary>
        public event Action<Strike> Struck;
        public event Action<string> Happened;
        public readonly Mod Mod;
        public readonly Options Options;
        public readonly LobbySpec Lobby;
        public readonly GameMap Map;
        public readonly int TickRate;
        readonly ILog log;
        /// <summary>
        /// These private constants cannot be seen by other assemblies, so changing their values
        /// affects only this class.
        /// </summary>
        const int Remembered = 256;
        const int RepeatedAtMost = 24;
        const int OpsAMessage = 200;
        /// <summary>
        /// Public constants are copied into every assembly that reads them at compile time. A new
        /// value here reaches those assemblies only after they are rebuilt.
        /// </summary>
        public const int GatherSeconds = 10;
        public const int OverSeconds = 8;
        public const int CloseSeconds = 2;
        public const int MostTimers = 64;
        public const int MostEventsATick = 256;
        public const int MostMessagesATick = 16;
        public const double ShortestEvery = 0.1;
        public const double LongestTimer = 3600;
        public const double LongestWait = 600;
        public const double LongestClock = 7200;
        public const int MostFilled = 8192;
        public const int MostFilledATick = 16384;
        public const int MostSetATick = 512;
        public const int MostCountedATick = 65536;
        public const int MostScore = 1000000;
        public const int MostArrows = 64;
        public const int MostHitsATick = 32;
        public const double LongestRewind = 0.4;
        public const int TrailLength = 64;
        public const int ArrowNewsTicks = 8;
        public const int MostNewsASnapshot = 48;
        public const int ArrowLife = 15;
        public const int HitRemembered = 8;
        public const double MostHealthChange = 10000;
        public const double MostMaxHealth = 1000;
        public const double ShortestUse = 0.25;
        public const int MostThingsLying = 256;
        public const double DroppedWaits = 1.5;
        public const double DroppedLasts = 300;
        public const double MenusASecond = 4;
        public const double ChoicesASecond = 10;
        public const int MostEntryRules = 512;
        public const double MenuSlack = 2;
        readonly bool declaredBuilding;
        /// <summary>
        /// Readonly protects only the array reference, so the array cannot be replaced after
        /// construction while its elements stay writable. The same holds for teamStates and
        /// marksStanding.
        /// </summary>
        readonly int[] teamScores;
        bool dispatching;
        int eventsThisTick, messagesThisTick;
        int filledThisTick, setThisTick, countedThisTick;
        bool warnedEvents;
        ushort nextArrow;
        int hitsThisTick;
        bool warnedHits;
        /// <summary>
        /// These tick fields are unsigned and start at zero. In an unchecked context, adding past
        /// the largest uint wraps back around to small values instead of going negative.
        /// </summary>
        uint minReachedAt, clockEnds, overUntil, closeAt;
        bool clockFired, overSent;
        ResultKind result;
        int winner;
        List<ScoreRow> scoreboard;
        readonly Text[] teamStates;
        readonly bool[] marksStanding;
        ushort nextThing;
        uint[] generatorAt;
        public const double SoundGap = 2.0;
        readonly SoundChannel background, music;
        public int MinPlayers;
        bool closedOwn;
        public const int WildGone = 176;
        public const int WildGoneWater = 96;
        int wildPut, wildWent;
        public const int MadeAround = 64;
        public const int KeptNear = 256;
        /// <summary>
        /// Heard is a public delegate field, not an event, so outside code can overwrite it with a
        /// plain assignment and drop earlier handlers. It is null until something assigns it, and
        /// outside code can also invoke it directly.
        /// </summary>
        public System.Action<Session, string, Text> Heard;
        readonly bool touchy;
        public const int TouchReach = 4096;
        bool collapse;
        Mood mood;
        uint moodTick;
        uint moodChangedAt;
        MoodChange moodNext;
        /// <summary>
        /// Starting at double.MinValue puts this value below every real time, including zero and
        /// negative values. All the other mood fields start at their defaults.
        /// </summary>
        double moodNextSeconds = double.MinValue;
        public const double MoodGap = 0.5;
        const long NotCounting = long.MinValue;
        public const int MostEffectsASecond = 8;
        uint effectsSince;
        int effectsCounted;
        public const int MostSoundsASecond = 4;
        uint soundsSince;
        int soundsCounted;
        uint videoAt;
        bool videoShown;
        public const string EngineTextKey = "";
        public const int ThinksASecond = 5;
        public const int MostWaysATick = 4;
        public const int AnimalsASnapshot = 10, Crowd = 100;
        const long CrowdFade = 627200, LeastFade = 256;
        public const int AnimalUpdatesASecond = 20;
        long volume;
        int waysThisTick;
        ushort nextAnimal;
        public const int NearLife = 96;
        public const int FarLife = 192;
        public const int CallsASecond = 2;
        public const int PushesASecond = 4;
        public const double WeakestPush = 1, StrongestPush = 30,
                            MostPushLift = 8;
        public const int ShoreReach = 16;
        const int LeastWait = 2, MostWait = 6, LeastStretch = 2,
                  MostStretch = 6;
        const int MostBigDrop = 3;
        public const int MarkersASecond = 4;
        /// <summary>
        /// 1 &lt;&lt; 20 shifts a single bit twenty places, giving 1,048,576.
        /// </summary>
        public const int MostAreasLooked = 1 << 20;
        double[][] teamAttributes;
        public const int MostBlastsATick = 4;
        public const int MostBlastsASecond = 16;
        public const int MostBrokenABlast = 1024;
        public const int MostLitBombs = 32;
        public const int MostChain = 8;
        public const double ChainFuse = 0.5;
        public const int MostThrown = 32;
        public const int MostTrailATick = 64;
        public const double MovesASecond = 4;
        int blastsThisTick;
        int trailThisTick;
        bool settle;
        public const int MostAimedEffects = 16;
        public const int MostSweepsATick = 16;
        byte lastAimed;
        uint sweepsTick;
        int sweepsThisTick;
        public const int BuildStack = 64;
        public const int BuildBreakMs = 80;
        const int MostItems = 250;
        bool answeredNothing;
        public const int ChestMovesASecond = 20;
        /// <summary>
        /// As a nullable bool, anyPacks starts as null, a third state distinct from both true and
        /// false. Code must check HasValue, or compare against true or false, before treating it as
        /// a plain bool.
        /// </summary>
        bool? anyPacks;
        public const int ControlsASecond = 120;
        Definitions controlsOf;
        Random dropChance;
        public const int FlyLookAhead = 8;
        const double FlyComesDown = 8;
        const double FlyArrives = 1.5;
        const double SwoopFaster = 1.5, SwoopSeconds = 5,
                     FlyBraking = 6;
        const double StopsWithin = 0.2;
        double[][] teamStats;
        /// <summary>
        /// itemNumbers is also a nullable bool and starts as null, so "not yet set" can be told
        /// apart from false.
        /// </summary>
        bool? itemNumbers;
        int timedCount;
        public const int PlatformTicksBehind = 30, PlatformTicksAhead = 6,
                         PlatformCalls = 4;
        bool[] situationTells;
        bool anySituationTells;
        const int RiderAttackReach = 32;
        public const int CheckpointSeconds = 30, IdleSeconds = 10,
                         SavedAround = 448;
        public const int MostSavedSignals = 1024;
        SaveImage opened;
        SaveOverlay saved;
        bool restoring;
        MemoryShape remembers;
        Memory worldMemory;
        (ZoneEffect kind, int color, double size, double amount)[] zonesAtStart;
        (bool set, int team, int size)[] generatorsAtStart;
        IWorldStore store;
        /// <summary>
        /// These long fields all start at zero. Because they are long, they hold counts and times
        /// far beyond the range of an int.
        /// </summary>
        long seq, madeAt, playedBefore, playedTicks, worldSteps, busySince,
             lastCheckpoint;
        bool checkpointSoon, keeping;
        /// <summary>
        /// These byte arrays are null until something assigns them, so any code that reads them
        /// must first handle the null case.
        /// </summary>
        byte[] lastHead, lastPlayers, lastAnimals, lastAtlas, lastDig;
        uint[] screenSince;
        int[] screenCounted;
        ScreenPlay[] screensAtStart;
        public const int MostShotsATick = 16;
        public const double ShortestShot = 0.25;
        const int PlacesKept = 256;
        uint shotsTick;
        int shotsThisTick;
        public const int MostSignalTurnsAStep = 256;
        bool anySignals;
        bool anyStepped;
        bool watching;
        public const int SiteSquare = 64;
        public const int SiteSleepMargin = 32;
        public const double SiteSleepAfter = 20, SiteHeavyMs = 2;
        ISiteMaker siteMaker;
        Mod[] siteRules;
        uint[] siteNear;
        double[] siteMs;
        uint onceSince;
        int onceCounted;
        public const int DoingsASecond = 2;
        bool[] doingShows;
        bool[] flyingShows;
        public const int RostersASecond = 4;
        bool rosterDirty;
        uint rosterAt;
        int digVersion;
        bool digChanged;
        public const int FloodDelay = 4, FloodMost = 48;
        MarkerAim marker;
        uint markerSince;
        int markerCounted;
        bool markersOn;
        uint[] labelSince;
        int[] labelCounted;
        (Text text, bool underwater)[] labelsAtStart;
        const string ControlSaved = "control:";
        Mod levelMod;
        /// <summary>
        /// Like Heard, AddWorldRoom is a public delegate field that any outside code can replace or
        /// invoke, and it stays null until it is set.
        /// </summary>
        public Action<Room> AddWorldRoom;
        /// <summary>
        /// As an auto-property with no initializer, OrderSnapshotsWithWelcome starts false until
        /// some code sets it.
        /// </summary>
        public bool OrderSnapshotsWithWelcome { get; set; }
        /// <summary>
        /// The expression body runs on every read, so each access returns whatever recent refers to
        /// at that moment, typed as a read-only list.
        /// </summary>
        public IReadOnlyList<BlockOp> Recent => recent;
        /// <summary>
        /// chosenOptions is declared only as the dictionary interface and stays null until
        /// something assigns an instance.
        /// </summary>
        IDictionary<string, int> chosenOptions;
        public const int MakeWorldWithin = 64;
    }
}
