using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

/// <summary>
/// The hub's own logic, free of I/O: each function takes the engine state and one input (a live
/// event, a relay line, a game notice, a new config) and returns the next state and the effects
/// Update runs (log lines, commands to the game, writing the gift list).
/// </summary>
public static class Engine
{
    /// <summary>
    /// Where a log line comes from, shown as a coloured tag: Info the hub's own information,
    /// Warning problems, Live what the relay says, Arena the rules' notes (joins, spawns), Game
    /// what the game says and the game process, Command commands typed for the game, Gifts the
    /// gift list.
    /// </summary>
    [Serializable]
    public sealed class Kind
    {
        internal readonly int _tag;
        Kind(int tag) { _tag = tag; }

        public static class Tags
        {
            public const int Info = 0; public const int Warning = 1; public const int Live = 2; public const int Arena = 3;
            public const int Game = 4; public const int Command = 5; public const int Gifts = 6;
        }

        public static Kind Info { get; } = new Kind(Tags.Info);
        public static Kind Warning { get; } = new Kind(Tags.Warning);
        public static Kind Live { get; } = new Kind(Tags.Live);
        public static Kind Arena { get; } = new Kind(Tags.Arena);
        public static Kind Game { get; } = new Kind(Tags.Game);
        public static Kind Command { get; } = new Kind(Tags.Command);
        public static Kind Gifts { get; } = new Kind(Tags.Gifts);

        public int Tag => _tag;
        public bool IsWarning => _tag == Tags.Warning;
    }

    [Serializable]
    public sealed class Line
    {
        internal readonly Kind kind;
        internal readonly string text;
        public Line(Kind kind, string text) { this.kind = kind; this.text = text; }
        public Kind Kind => kind;
        public string Text => text;
    }

    public static class LineModule
    {
        /// <summary>The kind as the log's narrow first column shows it.</summary>
        public static string tag(Kind kind) => kind.Tag switch
        {
            Kind.Tags.Info => "info",
            Kind.Tags.Warning => "aviso",
            Kind.Tags.Live => "live",
            Kind.Tags.Arena => "arena",
            Kind.Tags.Game => "jogo",
            Kind.Tags.Command => "comando",
            _ => "presentes",
        };
    }

    /// <summary>
    /// The settings in force, the rules' memory, the gift list, the @ of the room the live or the
    /// gift list comes from, and whether the game shows the demo watermark.
    /// </summary>
    [Serializable]
    public sealed class State
    {
        internal readonly ArenaConfig.Config config;
        internal readonly ArenaRules.State rules;
        internal readonly GiftCatalog.Catalog gifts;
        internal readonly string source;
        internal readonly bool demo;

        public State(ArenaConfig.Config config, ArenaRules.State rules, GiftCatalog.Catalog gifts, string source, bool demo)
        { this.config = config; this.rules = rules; this.gifts = gifts; this.source = source; this.demo = demo; }

        public ArenaConfig.Config Config => config;
        public ArenaRules.State Rules => rules;
        public GiftCatalog.Catalog Gifts => gifts;
        public string Source => source;
        public bool Demo => demo;
    }

    /// <summary>What Update does for the engine: show a line, send a command, write the gift list.</summary>
    [Serializable]
    public abstract class Effect
    {
        public abstract int Tag { get; }

        public static Effect NewShow(Line item) => new Show(item);
        public static Effect NewSend(Protocol.Command item) => new Send(item);
        public static Effect NewSaveGifts(GiftCatalog.Catalog item) => new SaveGifts(item);

        [Serializable]
        public sealed class Show : Effect { internal readonly Line item; internal Show(Line item) { this.item = item; } public Line Item => item; public override int Tag => 0; }
        [Serializable]
        public sealed class Send : Effect { internal readonly Protocol.Command item; internal Send(Protocol.Command item) { this.item = item; } public Protocol.Command Item => item; public override int Tag => 1; }
        [Serializable]
        public sealed class SaveGifts : Effect { internal readonly GiftCatalog.Catalog item; internal SaveGifts(GiftCatalog.Catalog item) { this.item = item; } public GiftCatalog.Catalog Item => item; public override int Tag => 2; }
    }

    static Effect show(Kind kind, string text) => Effect.NewShow(new Line(kind, text));

    static Tuple<State, FSharpList<Effect>> step(State state, params Effect[] effects) =>
        Tuple.Create(state, ListModule.OfArray(effects));

    /// <summary>Demo follows the licence; the game is told at once so the watermark changes live.</summary>
    public static Tuple<State, FSharpList<Effect>> withDemo(bool demo, State state) =>
        step(new State(state.config, state.rules, state.gifts, state.source, demo), Effect.NewSend(Protocol.Command.NewDemo(demo)));

    /// <summary>
    /// A saved config takes effect at once: the game gets the new teams and tower hit points. The
    /// rules' memory is kept, so viewers stay on their teams.
    /// </summary>
    public static Tuple<State, FSharpList<Effect>> withConfig(ArenaConfig.Config config, State state) =>
        step(new State(config, state.rules, state.gifts, state.source, state.demo),
            Effect.NewSend(Protocol.Command.NewTeams(config.Teams)), Effect.NewSend(Protocol.Command.NewTowers(config.TowerHp)));

    /// <summary>
    /// A game that connects (first start or a reconnect) starts with its own defaults, so it is
    /// sent the whole setup again: teams, tower hit points and the demo watermark.
    /// </summary>
    public static FSharpList<Effect> game(GameServer.Notice notice, State state)
    {
        switch (notice)
        {
            case GameServer.Notice.Connected c:
                return ListModule.OfArray(new[]
                {
                    show(Kind.Game, c._clients > 1 ? $"o jogo conectou ({c._clients} conexões abertas)" : "o jogo conectou"),
                    Effect.NewSend(Protocol.Command.NewTeams(state.config.Teams)),
                    Effect.NewSend(Protocol.Command.NewTowers(state.config.TowerHp)),
                    Effect.NewSend(Protocol.Command.NewDemo(state.demo)),
                });
            case GameServer.Notice.Disconnected d:
                return ListModule.Singleton(show(Kind.Game, d._clients > 0 ? $"uma conexão do jogo fechou ({d._clients} ainda aberta(s))" : "o jogo desconectou"));
            default:
                GameServer.Notice.Received r = (GameServer.Notice.Received)notice;
                return ListModule.Singleton(r.item2.IsOk
                    ? show(Kind.Game, Terminal.describe(r.item2.ResultValue))
                    : show(Kind.Warning, $"mensagem do jogo não entendida ({r.item2.ErrorValue}): {r._text}"));
        }
    }

    /// <summary>
    /// One live event through the rules: the notes go to the log and the spawns to the game, in
    /// the rules' order. A gift also teaches the gift list its name, price and icon, so gifts that
    /// arrive in a live can be found even when the room's list was never fetched.
    /// </summary>
    public static Tuple<State, FSharpList<Effect>> live(Protocol.Team tieBreak, Live.LiveEvent ev, State state)
    {
        ArenaRules.Outcome outcome = ArenaRules.handle(state.config, tieBreak, state.rules, ev);
        FSharpList<Effect> effects = ListModule.Append(
            ListModule.Map(FSharpFunc<string, Effect>.FromConverter(note => show(Kind.Arena, note)), outcome.Notes),
            ListModule.Map(FSharpFunc<Protocol.Command, Effect>.FromConverter(Effect.NewSend), outcome.Commands));
        GiftCatalog.Catalog gifts = ev is Live.LiveEvent.Gift g ? learn(g.item, state.gifts) : state.gifts;
        if (!ReferenceEquals(gifts, state.gifts)) effects = ListModule.Append(effects, ListModule.Singleton(Effect.NewSaveGifts(gifts)));
        return Tuple.Create(new State(state.config, outcome.State, gifts, state.source, state.demo), effects);
    }

    /// <summary>
    /// The catalog with this gift, or the same catalog when it adds nothing. A field the event
    /// lacks (no name, no price, no icon) keeps the known value, and simulated gifts stay out of
    /// the list the streamer searches.
    /// </summary>
    static GiftCatalog.Catalog learn(Live.Gift gift, GiftCatalog.Catalog catalog)
    {
        if (gift.Id == "" || gift.Id.StartsWith(Simulator.giftPrefix, StringComparison.Ordinal)) return catalog;
        FSharpOption<Live.GiftInfo> found = MapModule.TryFind(gift.Id, catalog.gifts);
        Live.GiftInfo known = found?.Value;
        Live.GiftInfo info = new Live.GiftInfo(gift.Id,
            gift.Name != "" || known == null ? gift.Name : known.Name,
            gift.Coins > 0 || known == null ? gift.Coins : known.Coins,
            gift.Image != "" || known == null ? gift.Image : known.Image,
            gift.Streakable ? 1 : 0);
        bool same = known != null && known.Name == info.Name && known.Coins == info.Coins && known.Image == info.Image && known.Type == info.Type;
        return same ? catalog : new GiftCatalog.Catalog(catalog.gifts.Add(info.Id, info), catalog.updated, catalog.source);
    }

    /// <summary>A text field that may come as a JSON string or number; empty when absent.</summary>
    static string text(JsonNode node, string name) =>
        Json.tryGet<string>(node, name)?.Value
        ?? Json.tryGet<long>(node, name)?.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
        ?? "";

    static JsonNode need(JsonNode node, string name) =>
        node is JsonObject o && o[name] is JsonObject value ? value : throw new FormatException($"falta o campo '{name}'");

    /// <summary>The viewer of a relay line; one without an id is known by its user name.</summary>
    static Live.Viewer viewer(JsonNode node)
    {
        JsonNode user = need(node, "user");
        string name = text(user, "name");
        string id = text(user, "id");
        return new Live.Viewer(id != "" ? id : name, name, text(user, "nick"));
    }

    static Live.LiveEvent gift(JsonNode node)
    {
        JsonNode g = need(node, "gift");
        return Live.LiveEvent.NewGift(new Live.Gift(viewer(node), text(g, "id"), text(g, "name"),
            Json.tryGet<int>(g, "coins")?.Value ?? 0, text(g, "image"), Json.tryGet<int>(g, "type")?.Value == 1,
            text(node, "groupId"), Json.tryGet<int>(node, "repeatCount")?.Value ?? 1, Json.tryGet<bool>(node, "repeatEnd")?.Value ?? false));
    }

    /// <summary>
    /// One line of the relay program: chat, gifts and likes go through the rules; the room's gift
    /// list updates the catalog and is written to disk. Types the hub does not use (the raw line is
    /// in the live log anyway) change nothing. An unreadable line becomes a warning: it never throws.
    /// </summary>
    public static Tuple<State, FSharpList<Effect>> relayMessage(Protocol.Team tieBreak, DateTimeOffset now, string text, State state)
    {
        try
        {
            JsonNode node = JsonNode.Parse(text);
            switch (Json.tryGet<string>(node, "type")?.Value)
            {
                case "chat":
                    return live(tieBreak, Live.LiveEvent.NewChat(viewer(node), Engine.text(node, "text")), state);
                case "gift":
                    return live(tieBreak, gift(node), state);
                case "like":
                    return live(tieBreak, Live.LiveEvent.NewLike(viewer(node), Json.tryGet<int>(node, "count")?.Value ?? 1), state);
                case "gifts":
                    FSharpResult<FSharpList<Live.GiftInfo>, string> list = Live.GiftInfoModule.decodeList(node["gifts"]);
                    if (list.IsError) throw new FormatException(list.ErrorValue);
                    GiftCatalog.Catalog catalog = GiftCatalog.withRoomList(state.source, now, list.ResultValue, state.gifts);
                    return step(new State(state.config, state.rules, catalog, state.source, state.demo),
                        Effect.NewSaveGifts(catalog), show(Kind.Gifts, GiftCatalog.summary(catalog)));
                case null:
                    throw new FormatException("falta o campo 'type'");
                default:
                    return step(state);
            }
        }
        catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidOperationException)
        {
            // The parser's own wording is English and technical; the streamer only needs to know.
            return step(state, show(Kind.Warning, $"mensagem da live ilegível ({(e is JsonException ? "não é JSON" : e.Message)}): {text}"));
        }
    }

    /// <summary>
    /// The log line for the relay's status and exit. Messages give none: relayMessage decides
    /// what each one shows.
    /// </summary>
    public static FSharpOption<Line> relayLine(Relay.Notice notice)
    {
        switch (notice)
        {
            case Relay.Notice.Status s:
                return FSharpOption<Line>.Some(new Line(Kind.Live,
                    s.Item.IsConnected ? "conectado na live"
                    : s.Item.IsFailed ? "não conectou na live (confira o @ e se a live está aberta)"
                    : "a live caiu ou terminou"));
            case Relay.Notice.Exited e:
                return FSharpOption<Line>.Some(e.code == 0
                    ? new Line(Kind.Live, "o programa da live terminou")
                    : new Line(Kind.Warning, $"o programa da live saiu com erro (código {e.code})"));
            default:
                return null;
        }
    }

    public static FSharpOption<Live.GiftInfo> findGift(State state, string giftId) => MapModule.TryFind(giftId, state.gifts.gifts);
}
