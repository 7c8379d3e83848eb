/*
 * Holds the hub's immutable state and messages, plus the helpers that turn the arena config into
 * an editable draft and back. The types mimic F# records and unions in C#. Each union keeps an
 * integer tag, and cases with data are sealed subclasses. Cases without data are shared single
 * instances. Every field is readonly, so each change builds a new AppModel through its positional
 * constructor. DraftModule.ofConfig fills the Rules tab from a config, toConfig checks the draft
 * and rebuilds a config, and newTier proposes the row that AddTier appends. searchResults filters
 * the engine's gift list by the typed search.
 */
using System;
using Avalonia.Media.Imaging;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static Microsoft.FSharp.Core.FuncConvert;

/// <summary>
/// The hub's state and messages: the model the update loop keeps, the editable copy of the arena
/// settings (the draft) and the messages the views and commands send.
/// </summary>
public static class Model
{
    /// <summary>One coin tier as the Rules tab edits it. Key tells rows apart while From is edited.</summary>
    [Serializable]
    public sealed class TierRow
    {
        /// <summary>
        /// Identity of the row, independent of its position and of From, so two rows typed with the
        /// same From stay distinct. ofConfig numbers rows by position and newTier takes one above
        /// the highest key, so rows built those ways never share a key.
        /// </summary>
        internal readonly int key;
        /// <summary>
        /// Kept as typed, so it may be below 1 or equal another row's value; toConfig rejects both
        /// before building a config.
        /// </summary>
        internal readonly int from;
        /// <summary>
        /// The monster this tier stands for; toConfig copies it into the CoinTier unchanged.
        /// </summary>
        internal readonly Protocol.Monster monster;

        /// <summary>
        /// Stores the values without any check; validation happens only when the draft goes through
        /// toConfig.
        /// </summary>
        public TierRow(int key, int from, Protocol.Monster monster) { this.key = key; this.from = from; this.monster = monster; }

        public int Key => key;
        /// <summary>The tier's lower bound in coins.</summary>
        public int From => from;
        public Protocol.Monster Monster => monster;
    }

    /// <summary>A team's name and photo as typed, before they are checked.</summary>
    [Serializable]
    public sealed class LookDraft
    {
        /// <summary>
        /// Raw text, not yet a Protocol.TeamName; toConfig passes it to TeamNameModule.create and
        /// reports that error with the team's colour in front.
        /// </summary>
        internal readonly string name;
        /// <summary>
        /// None when the team has no photo; toConfig carries it into the TeamLook as it is, with no
        /// check here.
        /// </summary>
        internal readonly FSharpOption<string> image;

        public LookDraft(string name, FSharpOption<string> image) { this.name = name; this.image = image; }

        public string Name => name;
        public FSharpOption<string> Image => image;
    }

    /// <summary>
    /// The arena settings being edited. They become a config only through DraftModule.toConfig,
    /// so the fields hold whatever was typed, valid or not.
    /// </summary>
    [Serializable]
    public sealed class Draft
    {
        /// <summary>
        /// May hold surrounding spaces or be null; toConfig trims it and treats null as empty
        /// before comparing it with joinRed.
        /// </summary>
        internal readonly string joinBlue;
        /// <summary>
        /// Checked together with joinBlue: both must be non-empty after trimming and must differ
        /// when case is ignored.
        /// </summary>
        internal readonly string joinRed;
        /// <summary>
        /// When false, likesEvery and likesMonster are kept so the form can show them again, but
        /// toConfig turns the rule into None.
        /// </summary>
        internal readonly bool likesOn;
        /// <summary>
        /// Only checked to be at least 1 while likesOn is true, so a 0 here does not block a save
        /// with likes off.
        /// </summary>
        internal readonly int likesEvery;
        internal readonly Protocol.Monster likesMonster;
        /// <summary>
        /// Unsorted and possibly invalid; toConfig checks every row and sorts by From only when
        /// building the config.
        /// </summary>
        internal readonly FSharpList<TierRow> tiers;
        /// <summary>
        /// Raw names and photos per team, checked only by toConfig.
        /// </summary>
        internal readonly Protocol.PerTeam<LookDraft> teams;
        /// <summary>
        /// A plain int; toConfig passes it through TowerHpModule.create, whose error text is
        /// returned as is.
        /// </summary>
        internal readonly int towerHp;

        /// <summary>
        /// Accepts any combination without validation, which is what lets the Rules tab hold
        /// half-typed values between messages.
        /// </summary>
        public Draft(string joinBlue, string joinRed, bool likesOn, int likesEvery, Protocol.Monster likesMonster,
                     FSharpList<TierRow> tiers, Protocol.PerTeam<LookDraft> teams, int towerHp)
        {
            this.joinBlue = joinBlue; this.joinRed = joinRed; this.likesOn = likesOn; this.likesEvery = likesEvery;
            this.likesMonster = likesMonster; this.tiers = tiers; this.teams = teams; this.towerHp = towerHp;
        }

        public string JoinBlue => joinBlue;
        public string JoinRed => joinRed;
        public bool LikesOn => likesOn;
        public int LikesEvery => likesEvery;
        public Protocol.Monster LikesMonster => likesMonster;
        /// <summary>In the order the rows were added, not sorted.</summary>
        public FSharpList<TierRow> Tiers => tiers;
        public Protocol.PerTeam<LookDraft> Teams => teams;
        public int TowerHp => towerHp;
    }

    /// <summary>The game process as the hub sees it.</summary>
    [Serializable]
    public class GameState
    {
        /// <summary>
        /// The numbers name the cases; Running and Closing are subclasses that carry the launched
        /// process, while Closed and Opening carry nothing.
        /// </summary>
        public static class Tags { public const int Closed = 0; public const int Opening = 1; public const int Running = 2; public const int Closing = 3; }

        /// <summary>
        /// Decides the case; code that needs the process tests for the Running or Closing subclass
        /// to reach Item.
        /// </summary>
        internal readonly int _tag;
        /// <summary>
        /// Internal, so only this assembly can create cases, and the statics and factories below
        /// are the only ways to obtain them.
        /// </summary>
        internal GameState(int tag) { _tag = tag; }

        /// <summary>
        /// Closed and Opening carry no data, so one shared instance each is enough; a check on Tag
        /// or on the Is properties tells them apart.
        /// </summary>
        public static GameState Closed { get; } = new GameState(Tags.Closed);
        /// <summary>Asked to open; the launch has not answered yet.</summary>
        public static GameState Opening { get; } = new GameState(Tags.Opening);
        /// <summary>
        /// Wraps the handle of a started process; the handle is what a later close request needs.
        /// </summary>
        public static GameState NewRunning(GameLauncher.Running item) => new Running(item);
        /// <summary>Asked to close; the process has not exited yet.</summary>
        public static GameState NewClosing(GameLauncher.Running item) => new Closing(item);

        /// <summary>
        /// Only Closed and Closing have an Is property, so Opening and Running are told apart by
        /// comparing Tag with Tags.
        /// </summary>
        public int Tag => _tag;
        public bool IsClosed => _tag == Tags.Closed;
        public bool IsClosing => _tag == Tags.Closing;

        /// <summary>
        /// Carries the handle of the process the hub is running.
        /// </summary>
        [Serializable]
        public sealed class Running : GameState
        {
            internal readonly GameLauncher.Running item;
            /// <summary>
            /// Passes Tags.Running up, so Tag and the runtime type always agree.
            /// </summary>
            internal Running(GameLauncher.Running item) : base(Tags.Running) { this.item = item; }
            public GameLauncher.Running Item => item;
        }

        /// <summary>
        /// Keeps the same kind of handle as Running, so the process stays reachable while it is
        /// being asked to exit.
        /// </summary>
        [Serializable]
        public sealed class Closing : GameState
        {
            internal readonly GameLauncher.Running item;
            /// <summary>
            /// Passes Tags.Closing up, so IsClosing is true for every instance of this class.
            /// </summary>
            internal Closing(GameLauncher.Running item) : base(Tags.Closing) { this.item = item; }
            public GameLauncher.Running Item => item;
        }
    }

    /// <summary>The connection to the TikTok Live, through the relay.</summary>
    [Serializable]
    public sealed class LiveStatus
    {
        /// <summary>
        /// All five cases carry no data, so each is a single shared instance.
        /// </summary>
        public static class Tags { public const int Off = 0; public const int Connecting = 1; public const int Online = 2; public const int Lost = 3; public const int Failed = 4; }

        internal readonly int _tag;
        /// <summary>
        /// Private, so the five statics below are the only instances. Because of that, comparing
        /// two LiveStatus values by reference gives the same answer as comparing their tags.
        /// </summary>
        LiveStatus(int tag) { _tag = tag; }

        public static LiveStatus Off { get; } = new LiveStatus(Tags.Off);
        public static LiveStatus Connecting { get; } = new LiveStatus(Tags.Connecting);
        public static LiveStatus Online { get; } = new LiveStatus(Tags.Online);
        /// <summary>Was online and the connection dropped.</summary>
        public static LiveStatus Lost { get; } = new LiveStatus(Tags.Lost);
        /// <summary>Never got online.</summary>
        public static LiveStatus Failed { get; } = new LiveStatus(Tags.Failed);

        /// <summary>
        /// The tag behind the Is properties; each property compares it with one constant.
        /// </summary>
        public int Tag => _tag;
        public bool IsOff => _tag == Tags.Off;
        public bool IsConnecting => _tag == Tags.Connecting;
        public bool IsOnline => _tag == Tags.Online;
        public bool IsLost => _tag == Tags.Lost;
        public bool IsFailed => _tag == Tags.Failed;
    }

    /// <summary>Everything the hub keeps between messages.</summary>
    public sealed class AppModel
    {
        /// <summary>
        /// Holds the config in force rather than the draft; Draft edits only reach it once toConfig
        /// succeeds.
        /// </summary>
        internal readonly global::Engine.State engine;
        /// <summary>
        /// Rebuilt on every Rules tab message, so it can differ from the engine's settings until a
        /// save.
        /// </summary>
        internal readonly Draft draft;
        /// <summary>
        /// None means nothing to report; Some holds the text of the last failure shown near the
        /// save button.
        /// </summary>
        internal readonly FSharpOption<string> saved;
        internal readonly string username;
        /// <summary>
        /// The licence state the online check or the activation last returned.
        /// </summary>
        internal readonly LicenseOnline.Access license;
        /// <summary>
        /// Raised while a check is in flight, so the view can tell a pending check from a finished
        /// one.
        /// </summary>
        internal readonly bool licenseChecking;
        /// <summary>
        /// The code as typed in the activation box, sent when RequestActivation runs.
        /// </summary>
        internal readonly string activationCode;
        /// <summary>
        /// Raised while an activation request is in flight.
        /// </summary>
        internal readonly bool activating;
        /// <summary>
        /// An option, empty while no live relay is held; RelayStarted.Item1 is the value that
        /// arrives to fill it.
        /// </summary>
        internal readonly FSharpOption<global::Relay.Relay> relay;
        /// <summary>
        /// A second relay, separate from the live one, so fetching the room's gift list does not
        /// share a connection with the live.
        /// </summary>
        internal readonly FSharpOption<global::Relay.Relay> giftFetch;
        /// <summary>
        /// Ok or Error text of the last gift list fetch; None before any fetch has reported.
        /// </summary>
        internal readonly FSharpOption<FSharpResult<string, string>> giftNotice;
        /// <summary>
        /// The writer that arrives as RelayStarted.Item2; empty when the live's messages are not
        /// written to a file.
        /// </summary>
        internal readonly FSharpOption<global::LiveLog.LogWriter> liveLog;
        /// <summary>
        /// One of the five shared LiveStatus instances.
        /// </summary>
        internal readonly LiveStatus live;
        /// <summary>
        /// Filled by ServerStarted; serverError holds the reason when ServerFailed arrives instead.
        /// </summary>
        internal readonly FSharpOption<GameServer.Server> server;
        internal readonly FSharpOption<string> serverError;
        /// <summary>
        /// A count, expected to be zero or more.
        /// </summary>
        internal readonly int gameClients;
        /// <summary>
        /// Moves between the GameState cases as launch, attach and exit messages arrive.
        /// </summary>
        internal readonly GameState game;
        /// <summary>
        /// Ok is the executable's path; Error lists the paths searched, so the view can show where
        /// it looked.
        /// </summary>
        internal readonly FSharpResult<string, FSharpList<string>> arena;
        /// <summary>
        /// Oldest first, so new lines go at the end.
        /// </summary>
        internal readonly FSharpList<global::Engine.Line> log;
        /// <summary>
        /// The filter text that searchResults passes to GiftCatalog.search.
        /// </summary>
        internal readonly string giftSearch;
        /// <summary>
        /// Only the icons that loaded; an id can be in iconsRequested without being here.
        /// </summary>
        internal readonly FSharpMap<string, Bitmap> icons;
        /// <summary>
        /// Read together with icons: an id present here but absent from icons was asked for and is
        /// still loading or came back missing, so it is not requested again.
        /// </summary>
        internal readonly FSharpSet<string> iconsRequested;
        /// <summary>
        /// Keyed by the file path of the picked photo, the same key PreviewLoaded carries.
        /// </summary>
        internal readonly FSharpMap<string, Bitmap> previews;
        /// <summary>
        /// A message per team; a team absent from the map has no warning.
        /// </summary>
        internal readonly FSharpMap<Protocol.Team, string> imageWarnings;
        /// <summary>
        /// The simulator fields hold the Live tab's test inputs, kept between messages like the
        /// other form fields.
        /// </summary>
        internal readonly string simUser;
        internal readonly int simCoins;
        internal readonly int simRepeats;
        internal readonly int simLikes;

        /// <summary>
        /// A positional constructor for all 28 fields. Neighbouring parameters share types (relay
        /// and giftFetch, username and activationCode, and the three sim ints), so swapping two of
        /// them still compiles but silently mixes up state; pass every field in this order.
        /// </summary>
        public AppModel(
            global::Engine.State engine, Draft draft, FSharpOption<string> saved, string username,
            LicenseOnline.Access license, bool licenseChecking, string activationCode, bool activating,
            FSharpOption<global::Relay.Relay> relay, FSharpOption<global::Relay.Relay> giftFetch, FSharpOption<FSharpResult<string, string>> giftNotice, FSharpOption<global::LiveLog.LogWriter> liveLog,
            LiveStatus live, FSharpOption<GameServer.Server> server, FSharpOption<string> serverError, int gameClients,
            GameState game, FSharpResult<string, FSharpList<string>> arena, FSharpList<global::Engine.Line> log, string giftSearch,
            FSharpMap<string, Bitmap> icons, FSharpSet<string> iconsRequested, FSharpMap<string, Bitmap> previews, FSharpMap<Protocol.Team, string> imageWarnings,
            string simUser, int simCoins, int simRepeats, int simLikes)
        {
            this.engine = engine; this.draft = draft; this.saved = saved; this.username = username;
            this.license = license; this.licenseChecking = licenseChecking; this.activationCode = activationCode; this.activating = activating;
            this.relay = relay; this.giftFetch = giftFetch; this.giftNotice = giftNotice; this.liveLog = liveLog;
            this.live = live; this.server = server; this.serverError = serverError; this.gameClients = gameClients;
            this.game = game; this.arena = arena; this.log = log; this.giftSearch = giftSearch;
            this.icons = icons; this.iconsRequested = iconsRequested; this.previews = previews; this.imageWarnings = imageWarnings;
            this.simUser = simUser; this.simCoins = simCoins; this.simRepeats = simRepeats; this.simLikes = simLikes;
        }

        /// <summary>The settings in force, the rules' state and the gift list.</summary>
        public global::Engine.State Engine => engine;
        /// <summary>The settings being edited in the Rules tab.</summary>
        public Draft Draft => draft;
        /// <summary>Why the last save (or photo import) failed; None when there is nothing to say.</summary>
        public FSharpOption<string> Saved => saved;
        /// <summary>The @ typed in the Live tab.</summary>
        public string Username => username;
        public LicenseOnline.Access License => license;
        /// <summary>An online licence check is running.</summary>
        public bool LicenseChecking => licenseChecking;
        public string ActivationCode => activationCode;
        /// <summary>An activation is running.</summary>
        public bool Activating => activating;
        /// <summary>The relay of the live connection.</summary>
        public FSharpOption<global::Relay.Relay> Relay => relay;
        /// <summary>The gifts-only relay that fetches the room's gift list.</summary>
        public FSharpOption<global::Relay.Relay> GiftFetch => giftFetch;
        /// <summary>How the last gift list fetch went.</summary>
        public FSharpOption<FSharpResult<string, string>> GiftNotice => giftNotice;
        public FSharpOption<global::LiveLog.LogWriter> LiveLog => liveLog;
        public LiveStatus Live => live;
        public FSharpOption<GameServer.Server> Server => server;
        /// <summary>Why the game server could not start.</summary>
        public FSharpOption<string> ServerError => serverError;
        /// <summary>Games connected to the server.</summary>
        public int GameClients => gameClients;
        public GameState Game => game;
        /// <summary>Where the game's executable is, or the paths searched for it.</summary>
        public FSharpResult<string, FSharpList<string>> Arena => arena;
        /// <summary>The history, oldest first.</summary>
        public FSharpList<global::Engine.Line> Log => log;
        public string GiftSearch => giftSearch;
        /// <summary>Gift icons by gift id.</summary>
        public FSharpMap<string, Bitmap> Icons => icons;
        /// <summary>Gift ids whose icon was asked for once, loaded or not.</summary>
        public FSharpSet<string> IconsRequested => iconsRequested;
        /// <summary>Team photo previews by file path.</summary>
        public FSharpMap<string, Bitmap> Previews => previews;
        public FSharpMap<Protocol.Team, string> ImageWarnings => imageWarnings;
        public string SimUser => simUser;
        public int SimCoins => simCoins;
        public int SimRepeats => simRepeats;
        public int SimLikes => simLikes;
    }

    /// <summary>What reaches update: the views' actions and the commands' results.</summary>
    public class Msg
    {
        /// <summary>
        /// One constant per case, numbered in declaration order; switch on Msg.Tag with these to
        /// dispatch.
        /// </summary>
        public static class Tags
        {
            public const int ServerStarted = 0;
            public const int ServerFailed = 1;
            public const int GameNotice = 2;
            public const int ToggleGame = 3;
            public const int GameLocated = 4;
            public const int GameStarted = 5;
            public const int GameAttached = 6;
            public const int GameFailed = 7;
            public const int GameExited = 8;
            public const int SetUsername = 9;
            public const int ToggleLive = 10;
            public const int Connect = 11;
            public const int LicenseChecked = 12;
            public const int LicenseCheckFailed = 13;
            public const int SetActivationCode = 14;
            public const int RequestActivation = 15;
            public const int Activated = 16;
            public const int ActivationFailed = 17;
            public const int OpenPlans = 18;
            public const int Disconnect = 19;
            public const int RelayStarted = 20;
            public const int RelayFailed = 21;
            public const int RelayNotice = 22;
            public const int FetchGifts = 23;
            public const int GiftFetchStarted = 24;
            public const int GiftFetchFailed = 25;
            public const int GiftFetchNotice = 26;
            public const int SendCommand = 27;
            public const int Simulate = 28;
            public const int SimJoin = 29;
            public const int SendCoins = 30;
            public const int SendLikes = 31;
            public const int SetSimUser = 32;
            public const int SetSimCoins = 33;
            public const int SetSimRepeats = 34;
            public const int SetSimLikes = 35;
            public const int SetJoinBlue = 36;
            public const int SetJoinRed = 37;
            public const int SetTeamName = 38;
            public const int PickTeamImage = 39;
            public const int TeamImagePicked = 40;
            public const int TeamImageFailed = 41;
            public const int RemoveTeamImage = 42;
            public const int PreviewLoaded = 43;
            public const int SetTowerHp = 44;
            public const int SetLikesOn = 45;
            public const int SetLikesEvery = 46;
            public const int SetLikesMonster = 47;
            public const int SetTierFrom = 48;
            public const int SetTierMonster = 49;
            public const int RemoveTier = 50;
            public const int AddTier = 51;
            public const int SetGiftSearch = 52;
            public const int Save = 53;
            public const int Discard = 54;
            public const int IconLoaded = 55;
            public const int IconMissing = 56;
            public const int ShowLine = 57;
            public const int ClearLines = 58;
        }

        /// <summary>
        /// Set once by the constructor and never changed, so a Msg keeps its case for life.
        /// </summary>
        internal readonly int _tag;
        /// <summary>
        /// Internal, so messages outside this assembly come only from the static instances and the
        /// New factories.
        /// </summary>
        internal Msg(int tag) { _tag = tag; }

        public int Tag => _tag;

        // Cases without data: one shared instance each.
        public static Msg ToggleGame { get; } = new Msg(Tags.ToggleGame);
        public static Msg ToggleLive { get; } = new Msg(Tags.ToggleLive);
        public static Msg Connect { get; } = new Msg(Tags.Connect);
        public static Msg RequestActivation { get; } = new Msg(Tags.RequestActivation);
        public static Msg OpenPlans { get; } = new Msg(Tags.OpenPlans);
        public static Msg Disconnect { get; } = new Msg(Tags.Disconnect);
        public static Msg FetchGifts { get; } = new Msg(Tags.FetchGifts);
        public static Msg SendCoins { get; } = new Msg(Tags.SendCoins);
        public static Msg SendLikes { get; } = new Msg(Tags.SendLikes);
        public static Msg AddTier { get; } = new Msg(Tags.AddTier);
        public static Msg Save { get; } = new Msg(Tags.Save);
        public static Msg Discard { get; } = new Msg(Tags.Discard);
        /// <summary>Empties the history: update has no case for it, its default case does that.</summary>
        public static Msg ClearLines { get; } = new Msg(Tags.ClearLines);

        /// <summary>
        /// The factories return the base Msg; a reader type-tests for the subclass, or switches on
        /// Tag, to reach the data.
        /// </summary>
        public static Msg NewServerStarted(GameServer.Server item) => new ServerStarted(item);
        public static Msg NewServerFailed(string item) => new ServerFailed(item);
        public static Msg NewGameNotice(GameServer.Notice item) => new GameNotice(item);
        public static Msg NewGameLocated(FSharpResult<string, FSharpList<string>> item) => new GameLocated(item);
        public static Msg NewGameStarted(GameLauncher.Running item) => new GameStarted(item);
        public static Msg NewGameAttached(GameLauncher.Running item) => new GameAttached(item);
        public static Msg NewGameFailed(string item) => new GameFailed(item);
        public static Msg NewGameExited(GameLauncher.Exited item) => new GameExited(item);
        public static Msg NewSetUsername(string item) => new SetUsername(item);
        /// <summary>
        /// The connect flag records that the check was triggered by Connect.
        /// </summary>
        public static Msg NewLicenseChecked(LicenseOnline.Access item1, bool connect) => new LicenseChecked(item1, connect);
        public static Msg NewLicenseCheckFailed(string item) => new LicenseCheckFailed(item);
        public static Msg NewSetActivationCode(string item) => new SetActivationCode(item);
        public static Msg NewActivated(LicenseOnline.Activation item) => new Activated(item);
        public static Msg NewActivationFailed(string item) => new ActivationFailed(item);
        /// <summary>
        /// The second argument is None when the live's messages are not written to a file.
        /// </summary>
        public static Msg NewRelayStarted(global::Relay.Relay item1, FSharpOption<LiveLog.LogWriter> item2) => new RelayStarted(item1, item2);
        public static Msg NewRelayFailed(string item) => new RelayFailed(item);
        public static Msg NewRelayNotice(global::Relay.Notice item) => new RelayNotice(item);
        public static Msg NewGiftFetchStarted(global::Relay.Relay item) => new GiftFetchStarted(item);
        public static Msg NewGiftFetchFailed(string item) => new GiftFetchFailed(item);
        public static Msg NewGiftFetchNotice(global::Relay.Notice item) => new GiftFetchNotice(item);
        public static Msg NewSendCommand(Protocol.Command item) => new SendCommand(item);
        public static Msg NewSimulate(FSharpList<string> item) => new Simulate(item);
        public static Msg NewSimJoin(Protocol.Team item) => new SimJoin(item);
        public static Msg NewSetSimUser(string item) => new SetSimUser(item);
        public static Msg NewSetSimCoins(int item) => new SetSimCoins(item);
        public static Msg NewSetSimRepeats(int item) => new SetSimRepeats(item);
        public static Msg NewSetSimLikes(int item) => new SetSimLikes(item);
        public static Msg NewSetJoinBlue(string item) => new SetJoinBlue(item);
        public static Msg NewSetJoinRed(string item) => new SetJoinRed(item);
        public static Msg NewSetTeamName(Protocol.Team item1, string item2) => new SetTeamName(item1, item2);
        public static Msg NewPickTeamImage(Protocol.Team item) => new PickTeamImage(item);
        /// <summary>
        /// Pairs the team with the imported photo, so the update knows which team's look changes.
        /// </summary>
        public static Msg NewTeamImagePicked(Protocol.Team item1, TeamImages.Imported item2) => new TeamImagePicked(item1, item2);
        public static Msg NewTeamImageFailed(string item) => new TeamImageFailed(item);
        public static Msg NewRemoveTeamImage(Protocol.Team item) => new RemoveTeamImage(item);
        /// <summary>
        /// The path is the key the bitmap is stored under in AppModel.previews.
        /// </summary>
        public static Msg NewPreviewLoaded(string path, Bitmap item2) => new PreviewLoaded(path, item2);
        public static Msg NewSetTowerHp(int item) => new SetTowerHp(item);
        public static Msg NewSetLikesOn(bool item) => new SetLikesOn(item);
        public static Msg NewSetLikesEvery(int item) => new SetLikesEvery(item);
        public static Msg NewSetLikesMonster(Protocol.Monster item) => new SetLikesMonster(item);
        /// <summary>
        /// The key identifies the row by its TierRow.Key, not by its position in the list, so
        /// reordering or removing other rows does not retarget the edit.
        /// </summary>
        public static Msg NewSetTierFrom(int key, int item2) => new SetTierFrom(key, item2);
        public static Msg NewSetTierMonster(int key, Protocol.Monster item2) => new SetTierMonster(key, item2);
        public static Msg NewRemoveTier(int key) => new RemoveTier(key);
        public static Msg NewSetGiftSearch(string item) => new SetGiftSearch(item);
        /// <summary>
        /// The id is the key the bitmap is stored under in AppModel.icons.
        /// </summary>
        public static Msg NewIconLoaded(string giftId, Bitmap item2) => new IconLoaded(giftId, item2);
        /// <summary>
        /// Carries only the id, with no bitmap; the id stays in iconsRequested, so it is not asked
        /// for again.
        /// </summary>
        public static Msg NewIconMissing(string giftId) => new IconMissing(giftId);
        public static Msg NewShowLine(global::Engine.Line item) => new ShowLine(item);

        /// <summary>
        /// Delivers the started game server so it can be stored in AppModel.server.
        /// </summary>
        public sealed class ServerStarted : Msg
        {
            internal readonly GameServer.Server item;
            internal ServerStarted(GameServer.Server item) : base(Tags.ServerStarted) { this.item = item; }
            public GameServer.Server Item => item;
        }

        public sealed class ServerFailed : Msg
        {
            internal readonly string item;
            internal ServerFailed(string item) : base(Tags.ServerFailed) { this.item = item; }
            public string Item => item;
        }

        /// <summary>
        /// An event from the game server, such as clients connecting, delivered to the update.
        /// </summary>
        public sealed class GameNotice : Msg
        {
            internal readonly GameServer.Notice item;
            internal GameNotice(GameServer.Notice item) : base(Tags.GameNotice) { this.item = item; }
            public GameServer.Notice Item => item;
        }

        /// <summary>
        /// Ok carries the executable's path; Error carries the paths that were searched.
        /// </summary>
        public sealed class GameLocated : Msg
        {
            internal readonly FSharpResult<string, FSharpList<string>> item;
            internal GameLocated(FSharpResult<string, FSharpList<string>> item) : base(Tags.GameLocated) { this.item = item; }
            public FSharpResult<string, FSharpList<string>> Item => item;
        }

        public sealed class GameStarted : Msg
        {
            internal readonly GameLauncher.Running item;
            internal GameStarted(GameLauncher.Running item) : base(Tags.GameStarted) { this.item = item; }
            public GameLauncher.Running Item => item;
        }

        public sealed class GameAttached : Msg
        {
            internal readonly GameLauncher.Running item;
            internal GameAttached(GameLauncher.Running item) : base(Tags.GameAttached) { this.item = item; }
            public GameLauncher.Running Item => item;
        }

        public sealed class GameFailed : Msg
        {
            internal readonly string item;
            internal GameFailed(string item) : base(Tags.GameFailed) { this.item = item; }
            public string Item => item;
        }

        /// <summary>
        /// The exit information of the game process.
        /// </summary>
        public sealed class GameExited : Msg
        {
            internal readonly GameLauncher.Exited item;
            internal GameExited(GameLauncher.Exited item) : base(Tags.GameExited) { this.item = item; }
            public GameLauncher.Exited Item => item;
        }

        public sealed class SetUsername : Msg
        {
            internal readonly string item;
            internal SetUsername(string item) : base(Tags.SetUsername) { this.item = item; }
            public string Item => item;
        }

        /// <summary>The result of a licence check; connect: the check came from Connect, which goes on after it.</summary>
        public sealed class LicenseChecked : Msg
        {
            /// <summary>
            /// The access the check returned.
            /// </summary>
            internal readonly LicenseOnline.Access item1;
            internal readonly bool _connect;
            internal LicenseChecked(LicenseOnline.Access item1, bool connect) : base(Tags.LicenseChecked) { this.item1 = item1; _connect = connect; }
            public LicenseOnline.Access Item1 => item1;
            /// <summary>
            /// True when the check came from Connect.
            /// </summary>
            public bool connect => _connect;
        }

        public sealed class LicenseCheckFailed : Msg
        {
            internal readonly string item;
            internal LicenseCheckFailed(string item) : base(Tags.LicenseCheckFailed) { this.item = item; }
            public string Item => item;
        }

        public sealed class SetActivationCode : Msg
        {
            internal readonly string item;
            internal SetActivationCode(string item) : base(Tags.SetActivationCode) { this.item = item; }
            public string Item => item;
        }

        public sealed class Activated : Msg
        {
            internal readonly LicenseOnline.Activation item;
            internal Activated(LicenseOnline.Activation item) : base(Tags.Activated) { this.item = item; }
            public LicenseOnline.Activation Item => item;
        }

        public sealed class ActivationFailed : Msg
        {
            internal readonly string item;
            internal ActivationFailed(string item) : base(Tags.ActivationFailed) { this.item = item; }
            public string Item => item;
        }

        /// <summary>The live relay started; Item2 is the file the live's messages go to, if any.</summary>
        public sealed class RelayStarted : Msg
        {
            internal readonly global::Relay.Relay item1;
            internal readonly FSharpOption<LiveLog.LogWriter> item2;
            internal RelayStarted(global::Relay.Relay item1, FSharpOption<LiveLog.LogWriter> item2) : base(Tags.RelayStarted) { this.item1 = item1; this.item2 = item2; }
            public global::Relay.Relay Item1 => item1;
            public FSharpOption<LiveLog.LogWriter> Item2 => item2;
        }

        public sealed class RelayFailed : Msg
        {
            internal readonly string item;
            internal RelayFailed(string item) : base(Tags.RelayFailed) { this.item = item; }
            public string Item => item;
        }

        /// <summary>
        /// The same Relay.Notice type also arrives from the gift-list relay as GiftFetchNotice; the
        /// message case, not the notice, tells the two relays apart.
        /// </summary>
        public sealed class RelayNotice : Msg
        {
            internal readonly global::Relay.Notice item;
            internal RelayNotice(global::Relay.Notice item) : base(Tags.RelayNotice) { this.item = item; }
            public global::Relay.Notice Item => item;
        }

        /// <summary>
        /// Delivers the gifts-only relay once it is running, as opposed to RelayStarted for the
        /// live one.
        /// </summary>
        public sealed class GiftFetchStarted : Msg
        {
            internal readonly global::Relay.Relay item;
            internal GiftFetchStarted(global::Relay.Relay item) : base(Tags.GiftFetchStarted) { this.item = item; }
            public global::Relay.Relay Item => item;
        }

        public sealed class GiftFetchFailed : Msg
        {
            internal readonly string item;
            internal GiftFetchFailed(string item) : base(Tags.GiftFetchFailed) { this.item = item; }
            public string Item => item;
        }

        /// <summary>
        /// A notice from the gifts-only relay, routed separately from RelayNotice by its tag.
        /// </summary>
        public sealed class GiftFetchNotice : Msg
        {
            internal readonly global::Relay.Notice item;
            internal GiftFetchNotice(global::Relay.Notice item) : base(Tags.GiftFetchNotice) { this.item = item; }
            public global::Relay.Notice Item => item;
        }

        /// <summary>
        /// A command for the game, as a Protocol.Command.
        /// </summary>
        public sealed class SendCommand : Msg
        {
            internal readonly Protocol.Command item;
            internal SendCommand(Protocol.Command item) : base(Tags.SendCommand) { this.item = item; }
            public Protocol.Command Item => item;
        }

        /// <summary>A simulator line, split in words (see Simulator.parse).</summary>
        public sealed class Simulate : Msg
        {
            internal readonly FSharpList<string> item;
            internal Simulate(FSharpList<string> item) : base(Tags.Simulate) { this.item = item; }
            public FSharpList<string> Item => item;
        }

        /// <summary>
        /// Simulates a viewer joining the given team.
        /// </summary>
        public sealed class SimJoin : Msg
        {
            internal readonly Protocol.Team item;
            internal SimJoin(Protocol.Team item) : base(Tags.SimJoin) { this.item = item; }
            public Protocol.Team Item => item;
        }

        public sealed class SetSimUser : Msg
        {
            internal readonly string item;
            internal SetSimUser(string item) : base(Tags.SetSimUser) { this.item = item; }
            public string Item => item;
        }

        /// <summary>
        /// The simulator's coin amount as set in the Live tab, stored into AppModel.simCoins.
        /// </summary>
        public sealed class SetSimCoins : Msg
        {
            internal readonly int item;
            internal SetSimCoins(int item) : base(Tags.SetSimCoins) { this.item = item; }
            public int Item => item;
        }

        /// <summary>
        /// The simulator's repeat count, stored into AppModel.simRepeats.
        /// </summary>
        public sealed class SetSimRepeats : Msg
        {
            internal readonly int item;
            internal SetSimRepeats(int item) : base(Tags.SetSimRepeats) { this.item = item; }
            public int Item => item;
        }

        public sealed class SetSimLikes : Msg
        {
            internal readonly int item;
            internal SetSimLikes(int item) : base(Tags.SetSimLikes) { this.item = item; }
            public int Item => item;
        }

        public sealed class SetJoinBlue : Msg
        {
            internal readonly string item;
            internal SetJoinBlue(string item) : base(Tags.SetJoinBlue) { this.item = item; }
            public string Item => item;
        }

        public sealed class SetJoinRed : Msg
        {
            internal readonly string item;
            internal SetJoinRed(string item) : base(Tags.SetJoinRed) { this.item = item; }
            public string Item => item;
        }

        /// <summary>
        /// Item1 chooses which team's LookDraft gets the new name in Item2.
        /// </summary>
        public sealed class SetTeamName : Msg
        {
            internal readonly Protocol.Team item1;
            internal readonly string item2;
            internal SetTeamName(Protocol.Team item1, string item2) : base(Tags.SetTeamName) { this.item1 = item1; this.item2 = item2; }
            public Protocol.Team Item1 => item1;
            public string Item2 => item2;
        }

        public sealed class PickTeamImage : Msg
        {
            internal readonly Protocol.Team item;
            internal PickTeamImage(Protocol.Team item) : base(Tags.PickTeamImage) { this.item = item; }
            public Protocol.Team Item => item;
        }

        /// <summary>
        /// Item1 is the team whose photo was picked; Item2 is the result of importing it.
        /// </summary>
        public sealed class TeamImagePicked : Msg
        {
            internal readonly Protocol.Team item1;
            internal readonly TeamImages.Imported item2;
            internal TeamImagePicked(Protocol.Team item1, TeamImages.Imported item2) : base(Tags.TeamImagePicked) { this.item1 = item1; this.item2 = item2; }
            public Protocol.Team Item1 => item1;
            public TeamImages.Imported Item2 => item2;
        }

        /// <summary>
        /// Holds the reason a photo import failed.
        /// </summary>
        public sealed class TeamImageFailed : Msg
        {
            internal readonly string item;
            internal TeamImageFailed(string item) : base(Tags.TeamImageFailed) { this.item = item; }
            public string Item => item;
        }

        /// <summary>
        /// Clears the given team's photo in the draft.
        /// </summary>
        public sealed class RemoveTeamImage : Msg
        {
            internal readonly Protocol.Team item;
            internal RemoveTeamImage(Protocol.Team item) : base(Tags.RemoveTeamImage) { this.item = item; }
            public Protocol.Team Item => item;
        }

        /// <summary>
        /// Bitmap for the photo at path, loaded in the background; it becomes the preview entry for
        /// that path.
        /// </summary>
        public sealed class PreviewLoaded : Msg
        {
            internal readonly string _path;
            internal readonly Bitmap item2;
            internal PreviewLoaded(string path, Bitmap item2) : base(Tags.PreviewLoaded) { _path = path; this.item2 = item2; }
            public string path => _path;
            public Bitmap Item2 => item2;
        }

        /// <summary>
        /// Raw number for the draft; it is only checked by TowerHpModule.create in toConfig.
        /// </summary>
        public sealed class SetTowerHp : Msg
        {
            internal readonly int item;
            internal SetTowerHp(int item) : base(Tags.SetTowerHp) { this.item = item; }
            public int Item => item;
        }

        public sealed class SetLikesOn : Msg
        {
            internal readonly bool item;
            internal SetLikesOn(bool item) : base(Tags.SetLikesOn) { this.item = item; }
            public bool Item => item;
        }

        /// <summary>
        /// Raw number for the draft; toConfig requires at least 1 only while likes are on.
        /// </summary>
        public sealed class SetLikesEvery : Msg
        {
            internal readonly int item;
            internal SetLikesEvery(int item) : base(Tags.SetLikesEvery) { this.item = item; }
            public int Item => item;
        }

        public sealed class SetLikesMonster : Msg
        {
            internal readonly Protocol.Monster item;
            internal SetLikesMonster(Protocol.Monster item) : base(Tags.SetLikesMonster) { this.item = item; }
            public Protocol.Monster Item => item;
        }

        /// <summary>The row with this key gets a new lower bound (Item2).</summary>
        public sealed class SetTierFrom : Msg
        {
            internal readonly int _key;
            internal readonly int item2;
            internal SetTierFrom(int key, int item2) : base(Tags.SetTierFrom) { _key = key; this.item2 = item2; }
            public int key => _key;
            public int Item2 => item2;
        }

        /// <summary>
        /// Like SetTierFrom, it addresses the row by key, so the monster change lands on the
        /// intended row even after others move.
        /// </summary>
        public sealed class SetTierMonster : Msg
        {
            internal readonly int _key;
            internal readonly Protocol.Monster item2;
            internal SetTierMonster(int key, Protocol.Monster item2) : base(Tags.SetTierMonster) { _key = key; this.item2 = item2; }
            public int key => _key;
            public Protocol.Monster Item2 => item2;
        }

        /// <summary>
        /// Removes the row with this key; the other rows keep their keys.
        /// </summary>
        public sealed class RemoveTier : Msg
        {
            internal readonly int _key;
            internal RemoveTier(int key) : base(Tags.RemoveTier) { _key = key; }
            public int key => _key;
        }

        public sealed class SetGiftSearch : Msg
        {
            internal readonly string item;
            internal SetGiftSearch(string item) : base(Tags.SetGiftSearch) { this.item = item; }
            public string Item => item;
        }

        /// <summary>
        /// Gift id and its loaded icon, stored in AppModel.icons under that id.
        /// </summary>
        public sealed class IconLoaded : Msg
        {
            internal readonly string _giftId;
            internal readonly Bitmap item2;
            internal IconLoaded(string giftId, Bitmap item2) : base(Tags.IconLoaded) { _giftId = giftId; this.item2 = item2; }
            public string giftId => _giftId;
            public Bitmap Item2 => item2;
        }

        /// <summary>
        /// Reports that the icon for this gift id could not be loaded.
        /// </summary>
        public sealed class IconMissing : Msg
        {
            internal readonly string _giftId;
            internal IconMissing(string giftId) : base(Tags.IconMissing) { _giftId = giftId; }
            public string giftId => _giftId;
        }

        /// <summary>
        /// A history line to append at the end of AppModel.log.
        /// </summary>
        public sealed class ShowLine : Msg
        {
            internal readonly global::Engine.Line item;
            internal ShowLine(global::Engine.Line item) : base(Tags.ShowLine) { this.item = item; }
            public global::Engine.Line Item => item;
        }
    }

    /// <summary>
    /// Converts between ArenaConfig.Config and Draft, and proposes new tier rows; all of its
    /// functions are pure and return new values.
    /// </summary>
    public static class DraftModule
    {
        /// <summary>The largest lower bound a tier takes (the Rules tab's number box stops there too).</summary>
        const int maxFrom = 1000000;

        /// <summary>
        /// The draft of a config. The tiers get keys 0, 1, 2... in the config's order. With likes
        /// off the likes fields keep the default rule's values, shown when the streamer turns them on.
        /// </summary>
        public static Draft ofConfig(ArenaConfig.Config config)
        {
            // F# represents an absent option as null, so ?? falls back to the default rule when
            // the config has likes off. The streamer then sees the default's count and monster
            // once they switch likes on.
            FSharpOption<ArenaConfig.LikeRule> likes = config.Likes ?? ArenaConfig.defaults.Likes;
            // MapIndexed is curried, hence the nested FSharpFunc: the index becomes the row's key.
            // Config tiers [10→A, 100→B] give rows (0,10,A) and (1,100,B).
            FSharpList<TierRow> tiers = ListModule.MapIndexed(
                FSharpFunc<int, FSharpFunc<ArenaConfig.CoinTier, TierRow>>.FromConverter(i =>
                    FSharpFunc<ArenaConfig.CoinTier, TierRow>.FromConverter(tier => new TierRow(i, tier.From, tier.Monster))),
                config.Tiers);
            // Unwraps the validated TeamName back to a plain string so it can be edited.
            LookDraft look(Protocol.TeamLook l) => new LookDraft(Protocol.TeamNameModule.value(l.Name), l.Image);

            // likesOn comes from config.Likes itself, not from the fallback, so a config without
            // likes still loads as off. The literal 100 and Esqueleto apply only when the defaults
            // carry no likes rule either.
            return new Draft(
                config.JoinBlue,
                config.JoinRed,
                config.Likes != null,
                likes != null ? likes.Value.Every : 100,
                likes != null ? likes.Value.Monster : Protocol.Monster.Esqueleto,
                tiers,
                new Protocol.PerTeam<LookDraft>(look(config.Teams.Blue), look(config.Teams.Red)),
                Protocol.TowerHpModule.value(config.TowerHp));
        }

        /// <summary>
        /// Checks the draft and makes the config of it: team names (TeamNameModule.create), join
        /// commands (trimmed, not empty, not the same one for both teams, ignoring case as the chat
        /// does), at least one tier, each from 1 coin up and no two at the same value (sorted
        /// ascending in the config), likes every 1 or more when on, tower hp (TowerHpModule.create).
        /// The first problem found is the Error, in the words Save shows.
        /// </summary>
        public static FSharpResult<ArenaConfig.Config, string> toConfig(Draft draft)
        {
            // Wraps a reason as the Error case; every failed check below returns through this.
            static FSharpResult<ArenaConfig.Config, string> error(string reason) => FSharpResult<ArenaConfig.Config, string>.NewError(reason);

            // Names are checked first, so when several things are wrong the name problem is the
            // one reported. The checks run in order: names, join commands, tiers, likes, tower hp.
            FSharpResult<Protocol.TeamName, string> blueName = Protocol.TeamNameModule.create(draft.Teams.Blue.Name);
            if (blueName.IsError) return error("time azul: " + blueName.ErrorValue);
            FSharpResult<Protocol.TeamName, string> redName = Protocol.TeamNameModule.create(draft.Teams.Red.Name);
            if (redName.IsError) return error("time vermelho: " + redName.ErrorValue);

            // null counts as empty, and surrounding spaces are removed both for the check and for
            // the value saved into the config.
            string joinBlue = (draft.JoinBlue ?? "").Trim();
            string joinRed = (draft.JoinRed ?? "").Trim();
            if (joinBlue == "") return error("o comando para entrar no time azul está vazio");
            if (joinRed == "") return error("o comando para entrar no time vermelho está vazio");
            // Compares ignoring case, so "join" and "JOIN" are treated as the same command and
            // rejected.
            if (string.Equals(joinBlue, joinRed, StringComparison.OrdinalIgnoreCase))
                return error($"os dois times usam o mesmo comando ({joinBlue}): cada time precisa do seu");

            // An empty list is reported before the per-row loop, which would otherwise let it
            // through.
            if (draft.Tiers.IsEmpty) return error("nenhuma faixa de moedas: adicione pelo menos uma");
            // Walks the rows in the draft's order, so the first bad row in that order decides the
            // message.
            FSharpSet<int> seen = SetModule.Empty<int>();
            foreach (TierRow row in draft.Tiers)
            {
                // Checked before the duplicate test, so rows typed 0 and 0 report the minimum, not
                // the duplicate.
                if (row.From < 1) return error($"uma faixa começa em {row.From} moedas: o mínimo é 1 moeda");
                // Rows at 10, 50 and 10 fail on the third row: 10 is already in seen, so the
                // message reports that two tiers start at the value ArenaConfig.coins gives for
                // 10.
                if (seen.Contains(row.From)) return error($"duas faixas começam em {ArenaConfig.coins(row.From)}: cada faixa precisa de um valor diferente");
                // FSharpSet is immutable and Add returns a new set, so the result has to be
                // assigned back.
                seen = seen.Add(row.From);
            }
            // Rebuilt from the rows through tiers and sorted ascending by From; since the loop has
            // proved every From distinct, the order is unambiguous. Rows 300, 10, 100 give a
            // config of 10, 100, 300. CompareTo is used instead of subtraction, which cannot
            // overflow.
            FSharpList<ArenaConfig.CoinTier> tiers = ListModule.SortWith(
                FSharpFunc<ArenaConfig.CoinTier, FSharpFunc<ArenaConfig.CoinTier, int>>.FromConverter(a =>
                    FSharpFunc<ArenaConfig.CoinTier, int>.FromConverter(b => a.From.CompareTo(b.From))),
                DraftModule.tiers(draft));

            // Only checked with likes on; with likes off the rule becomes None and LikesEvery is
            // ignored.
            if (draft.LikesOn && draft.LikesEvery < 1) return error("likes: o número de likes por monstro precisa ser pelo menos 1");
            FSharpOption<ArenaConfig.LikeRule> likes =
                draft.LikesOn ? FSharpOption<ArenaConfig.LikeRule>.Some(new ArenaConfig.LikeRule(draft.LikesEvery, draft.LikesMonster)) : null;

            // Checked last; its error text is returned without a prefix, unlike the team name
            // errors.
            FSharpResult<Protocol.TowerHp, string> towerHp = Protocol.TowerHpModule.create(draft.TowerHp);
            if (towerHp.IsError) return error(towerHp.ErrorValue);

            // Uses the trimmed join commands and the validated names and tower hp; only the images
            // pass through from the draft unchanged.
            return FSharpResult<ArenaConfig.Config, string>.NewOk(new ArenaConfig.Config(
                joinBlue,
                joinRed,
                likes,
                tiers,
                new Protocol.PerTeam<Protocol.TeamLook>(
                    new Protocol.TeamLook(blueName.ResultValue, draft.Teams.Blue.Image),
                    new Protocol.TeamLook(redName.ResultValue, draft.Teams.Red.Image)),
                towerHp.ResultValue));
        }

        /// <summary>
        /// The row AddTier appends, above the highest one: with no rows, 1 coin and the first
        /// monster; else three times the highest lower bound (at most maxFrom) and the monster
        /// after the highest row's one in the game's order (the last one stays). The key is one
        /// above the highest key. None once the highest row is at maxFrom: nothing fits above it.
        /// </summary>
        public static FSharpOption<TierRow> newTier(Draft draft)
        {
            // Wire.cases gives the monsters in the game's order; Head is the first one, used for
            // the very first row.
            FSharpList<Protocol.Monster> monsters = Protocol.Wire.cases<Protocol.Monster>();
            if (draft.Tiers.IsEmpty)
                return FSharpOption<TierRow>.Some(new TierRow(0, 1, monsters.Head));

            // The row with the highest lower bound, whatever its position in the list.
            TierRow top = ListModule.MaxBy(FromFunc((TierRow r) => r.From), draft.Tiers);
            // At the cap no higher distinct value exists, so the caller gets None and adds
            // nothing.
            if (top.From >= maxFrom) return null;

            // One above the highest key, not the row count: keys 0, 1 and 4 give 5, so a key left
            // by a removed middle row is not reused.
            int key = ListModule.Max(ListModule.Map(FromFunc((TierRow r) => r.Key), draft.Tiers)) + 1;
            // Computed in long so tripling cannot overflow. 100 gives 300; 400000 gives 1200000,
            // capped to 1000000. When top.From is 0 or negative, the Max with 1 lifts the result
            // to 1, which toConfig accepts.
            int from = (int)Math.Min(maxFrom, Math.Max(1L, Math.Max(top.From * 3L, top.From + 1L)));
            // Position of the top row's monster in the game's order.
            int index = ListModule.FindIndex(FromFunc((Protocol.Monster m) => m.Equals(top.Monster)), monsters);
            // Takes the next monster, clamped to the last index: with four monsters and the top
            // row at index 3 the new row also gets index 3.
            return FSharpOption<TierRow>.Some(new TierRow(key, from, ListModule.Item(Math.Min(index + 1, monsters.Length - 1), monsters)));
        }

        /// <summary>The draft's rows as coin tiers, in the rows' order, checked or not.</summary>
        public static FSharpList<ArenaConfig.CoinTier> tiers(Draft draft) =>
            ListModule.Map(FromFunc((TierRow r) => new ArenaConfig.CoinTier(r.From, r.Monster)), draft.Tiers);
    }

    /// <summary>The gifts of the list that match the search, cheapest first.</summary>
    public static FSharpList<Live.GiftInfo> searchResults(AppModel model) =>
        GiftCatalog.search(model.GiftSearch, model.Engine.Gifts);
}
