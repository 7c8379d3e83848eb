/*
 * Implements the hub's Elmish update loop. init builds the first AppModel and its startup
 * commands, and update maps each Msg to a new immutable AppModel plus a batch of commands. Engine
 * output goes through runEffects: Show effects become log lines, SaveGifts becomes a catalog
 * write, and every other effect is sent to the game through sendToGame and GameSendAction. The
 * game process, the live relay and the gift-fetch relay each follow a small state machine held in
 * the model, and background commands report back by dispatching messages into update. Handlers
 * rebuild the AppModel by passing all twenty-eight fields by position, so any new field must be
 * threaded through every copy.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static Microsoft.FSharp.Core.FuncConvert;
using Dispatch = Microsoft.FSharp.Core.FSharpFunc<Model.Msg, Microsoft.FSharp.Core.Unit>;
using Sub = Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<Model.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>;
using MsgCmd = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<Model.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;
using Step = System.Tuple<Model.AppModel, Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<Model.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>;

public static partial class Update
{
    /// <summary>
    /// Wraps one command as a one-element Elmish command list whose body is a GameSendAction. The
    /// server option is captured when sendToGame is called, so a server that starts before the
    /// command runs is not seen by that command.
    /// </summary>
    internal static MsgCmd sendToGame(FSharpOption<GameServer.Server> server, Protocol.Command command)
    {
        // Spawn and boss commands are sent without a warning when the game is absent; every other
        // command warns if it is not accepted.
        bool warn = !(command.IsSpawn || command.IsBoss);
        // A Sub is a function from dispatch to unit; a list of them is an Elmish command, and a
        // singleton list here lets callers batch it with other commands.
        return ListModule.Singleton<Sub>(new GameSendAction(server, command, warn));
    }

    /// <summary>
    /// Starts one async preview load per team image path that is set and not yet in Previews.
    /// Returns an empty batch when both teams have no image or both are already cached.
    /// </summary>
    internal static MsgCmd loadPreviews(Model.AppModel model)
    {
        // Choose drops teams whose Image is None, and Filter skips paths already cached, so a path
        // shared by both teams can still be queued twice in the same call.
        var custom =
            ListModule.Filter(
                FromFunc((string path) => !model.Previews.ContainsKey(path)),
                ListModule.Choose(
                    FromFunc((FSharpOption<string> x) => x),
                    ListModule.OfArray(new[] { model.Draft.Teams.Blue.Image, model.Draft.Teams.Red.Image })));

        // Each remaining path becomes its own async command started with FSharpAsync.Start, so
        // loads finish in any order. A None result turns into a warning line and leaves Previews
        // without the path, so the next loadPreviews call queues it again. perform has no error
        // mapper, so an exception from the loader yields no message. An empty path list gives an
        // empty batch.
        return Elmish.Cmd.batch<FSharpList<MsgCmd>, Model.Msg>(
            ListModule.Map(
                FromFunc((string path) =>
                    Elmish.Cmd.OfAsyncWith.perform<string, FSharpOption<Bitmap>, Model.Msg>(
                        FromAction<FSharpAsync<Unit>>(x => FSharpAsync.Start(x, null)),
                        FromFunc((string p) => TeamImages.preview(p)),
                        path,
                        FromFunc((FSharpOption<Bitmap> image) =>
                            image != null
                                ? Model.Msg.NewPreviewLoaded(path, image.Value)
                                : Model.Msg.NewShowLine(new Engine.Line(Engine.Kind.Warning, "a foto de um time sumiu: " + path))))),
                custom));
    }

    /// <summary>
    /// Splits the engine's effects three ways: Show goes to the log, SaveGifts becomes a command
    /// that writes the catalog, and everything else is treated as Send.
    /// </summary>
    internal static Step runEffects(FSharpList<Engine.Effect> effects, Model.AppModel model)
    {
        // The lines keep the order of the effects, so the log shows them as the engine produced
        // them.
        var lines =
            ListModule.Choose(
                FromFunc((Engine.Effect effect) =>
                    effect is Engine.Effect.Show show ? FSharpOption<Engine.Line>.Some(show.Item) : null),
                effects);

        // The switch has three arms. SaveGifts becomes a command that calls GiftCatalog.save with
        // the catalog carried by the effect when Elmish runs it, not during update. Show gives
        // None because lines already holds it. Any other effect is cast to Send and handed to
        // sendToGame with the model's current server. Example: [Show a, Send c, SaveGifts g, Show
        // b] gives lines [a, b] and extra commands [send c, save g].
        var extra =
            ListModule.Choose(
                FromFunc((Engine.Effect effect) =>
                    effect switch
                    {
                        Engine.Effect.SaveGifts save =>
                            FSharpOption<MsgCmd>.Some(ListModule.Singleton(FromAction<Dispatch>(_ => GiftCatalog.save(save.Item)))),
                        Engine.Effect.Show _ => null,
                        _ => FSharpOption<MsgCmd>.Some(sendToGame(model.Server, ((Engine.Effect.Send)effect).Item)),
                    }),
                effects);

        // The lines are added to the model that was passed in, and the extra commands are batched
        // in effect order, so sends reach the game in the order the engine produced them.
        return new Step(addLines(lines, model), Elmish.Cmd.batch<FSharpList<MsgCmd>, Model.Msg>(extra));
    }

    /// <summary>
    /// Queues icon loads for the gifts now in the search results. Each id is requested at most once
    /// per session through IconsRequested, even if the load later fails.
    /// </summary>
    internal static Step requestIcons(Model.AppModel model)
    {
        // Example: search results with ids [a, b, a], IconsRequested {b}, and a catalog whose gift
        // a has an empty Image. Distinct gives [a, b], the filter leaves [a], TryFind finds gift
        // a, and the empty Image drops it. gifts is then empty and the model comes back unchanged,
        // with a not marked, so a later search reconsiders it.
        var ids = ListModule.Map(FromFunc((Live.GiftInfo g) => g.Id), Model.searchResults(model));

        // Ids are deduplicated and filtered against IconsRequested; ids missing from the catalog,
        // and gifts with an empty Image, are dropped without being marked.
        var gifts =
            ListModule.Filter(
                FromFunc((Live.GiftInfo gift) => gift.Image != ""),
                ListModule.Choose(
                    FromFunc((string id) => MapModule.TryFind(id, model.Engine.Gifts.Gifts)),
                    ListModule.Filter(
                        FromFunc((string id) => !model.IconsRequested.Contains(id)),
                        ListModule.Distinct(ids))));

        // With nothing to fetch the model is returned unchanged, so repeated searches cost no
        // allocation.
        if (gifts.IsEmpty)
            return new Step(model, MsgCmd.Empty);

        // Ids are marked as requested before the loads start, so a search typed again while loads
        // are still running does not queue them a second time.
        var fetching =
            ListModule.Fold(
                FromFunc((FSharpSet<string> set, Live.GiftInfo gift) => set.Add(gift.Id)),
                model.IconsRequested,
                gifts);

        // Only IconsRequested changes here. The Icons map is filled later, one entry per
        // IconLoaded message.
        var next = new Model.AppModel(
            model.Engine, model.Draft, model.Saved, model.Username,
            model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
            model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
            model.Live, model.Server, model.ServerError, model.GameClients,
            model.Game, model.Arena, model.Log, model.GiftSearch,
            model.Icons, fetching, model.Previews, model.ImageWarnings,
            model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

        // Each gift becomes its own async load. either maps both a None result and a thrown
        // exception to IconMissing, so each started load ends in one IconLoaded or IconMissing
        // message.
        var commands =
            ListModule.Map(
                FromFunc((Live.GiftInfo gift) =>
                    Elmish.Cmd.OfAsyncWith.either<Live.GiftInfo, FSharpOption<Bitmap>, Model.Msg>(
                        FromAction<FSharpAsync<Unit>>(x => FSharpAsync.Start(x, null)),
                        FromFunc((Live.GiftInfo g) => GiftIcons.load(g)),
                        gift,
                        FromFunc((FSharpOption<Bitmap> image) =>
                            image != null
                                ? Model.Msg.NewIconLoaded(gift.Id, image.Value)
                                : Model.Msg.NewIconMissing(gift.Id)),
                        FromFunc((Exception _) => Model.Msg.NewIconMissing(gift.Id)))),
                gifts);

        // One batch holds all the loads. Its commands start independently, and their completion
        // messages may arrive in any order.
        return new Step(next, Elmish.Cmd.batch<FSharpList<MsgCmd>, Model.Msg>(commands));
    }

    /// <summary>
    /// Opens the local WebSocket server on port 8765 once at startup (see ServerStarter). A
    /// failure, for example the port already being in use, becomes ServerFailed instead of
    /// crashing the hub.
    /// </summary>
    internal static MsgCmd startServer => App.Subscriptions.MessageSubscriptions.Handlers;

    /// <summary>
    /// Builds the URL passed to the game. It falls back to 8765 when the server has not started,
    /// which matches the port startServer uses.
    /// </summary>
    internal static string gameUrl(Model.AppModel model)
    {
        // Example: a server on port 9000 gives the loopback URL with 9000. With Server still None,
        // the URL uses 8765.
        int port = model.Server != null ? model.Server.Value.Port : 8765;
        // The host is the loopback address, so the game can only reach a hub running on the same
        // machine.
        return $"ws://127.0.0.1:{port}";
    }

    /// <summary>
    /// Looks for the exported game executable, reports the search result through GameLocated, then
    /// either starts the game or reports why it could not.
    /// </summary>
    internal static MsgCmd openGame(string url)
    {
        // The search and launch happen inside the command body when Elmish runs it, not when
        // openGame is called. The url is captured from the call.
        return ListModule.Singleton(FromAction<Dispatch>(dispatch =>
        {
            // find returns a Result: Ok holds the executable path and Error holds a list of
            // strings, the same shape attachGame accepts. The whole Result is dispatched so the
            // model's Arena always reflects this search.
            var exe = GameLauncher.find(GameLauncher.arena);
            // GameLocated is sent before the error check, so the paths that were searched can be
            // shown under the button even when the game was not found.
            dispatch.Invoke(Model.Msg.NewGameLocated(exe));

            // The model was set to Opening by ToggleGame. GameFailed puts it back to Closed so the
            // toggle works again.
            if (exe.IsError)
            {
                dispatch.Invoke(Model.Msg.NewGameFailed("não achei o jogo exportado (" + GameLauncher.arena.Exe + "): veja onde o hub procurou, embaixo do botão"));
                return;
            }

            // The exit callback turns the process exit into GameExited. HandleGameExited matches
            // that message against the tracked game by pid.
            var started = GameLauncher.Running.Start(
                exe.ResultValue,
                url,
                FromAction<GameLauncher.Exited>(x => dispatch.Invoke(Model.Msg.NewGameExited(x))));

            // Both branches end the Opening state. GameStarted moves to Running, or to Closed when
            // the process already exited, and GameFailed moves to Closed.
            if (started.IsOk)
                dispatch.Invoke(Model.Msg.NewGameStarted(started.ResultValue));
            else
                dispatch.Invoke(Model.Msg.NewGameFailed(started.ErrorValue));
        }));
    }

    /// <summary>
    /// Close runs on the thread pool so that a slow shutdown does not block the UI thread. Its
    /// completion arrives as GameExited.
    /// </summary>
    internal static MsgCmd closeGame(GameLauncher.Running game)
    {
        return ListModule.Singleton(FromAction<Dispatch>(_ =>
        {
            // The command returns as soon as the task is queued, and Close's outcome is not
            // observed here. The model stays Closing until a GameExited with the same pid arrives.
            System.Threading.Tasks.Task.Run(() => game.Close());
        }));
    }

    /// <summary>
    /// Disposes the Running handle synchronously when the command runs. It is used when a handle is
    /// dropped: after its exit is handled, after an early exit, or when an attached game is not
    /// adopted.
    /// </summary>
    internal static MsgCmd disposeGame(GameLauncher.Running game)
    {
        return ListModule.Singleton(FromAction<Dispatch>(_ => ((IDisposable)game).Dispose()));
    }

    /// <summary>
    /// Runs at startup when the executable was found and adopts a game that is already running.
    /// Nothing is dispatched when no running instance is found.
    /// </summary>
    internal static MsgCmd attachGame(FSharpResult<string, FSharpList<string>> exe)
    {
        // Without an executable there is nothing to look for, so no command is issued at all.
        if (exe.IsError)
            return MsgCmd.Empty;

        // The path is read from the Result here so the command body captures only the string.
        string path = exe.ResultValue;

        return ListModule.Singleton(FromAction<Dispatch>(dispatch =>
        {
            // TryAttach returns an option. An attached game gets the same exit callback as a
            // launched one, so its exit also arrives as GameExited.
            var running = GameLauncher.Running.TryAttach(path, FromAction<GameLauncher.Exited>(x => dispatch.Invoke(Model.Msg.NewGameExited(x))));

            // Keeping or disposing the attached handle is decided in the GameAttached case, which
            // checks the current game state when the message arrives.
            if (running != null)
                dispatch.Invoke(Model.Msg.NewGameAttached(running.Value));
        }));
    }

    /// <summary>
    /// Captures Relay and LiveLog from the model before returning the command, because the caller
    /// replaces them with None in the next model. Disposal runs on the thread pool so that shutting
    /// down the relay does not block the UI.
    /// </summary>
    internal static FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>> stopRelay<TMsg>(Model.AppModel model)
    {
        var relay = model.Relay;
        var liveLog = model.LiveLog;

        // The function is generic in TMsg because its body never dispatches; the discarded
        // parameter is the dispatch function.
        return ListModule.Singleton(FromAction<FSharpFunc<TMsg, Unit>>(_ =>
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                // Either option may be None, for example when a relay exit is handled after
                // Disconnect already cleared the model. A None option is simply skipped.
                if (relay != null)
                    ((IDisposable)relay.Value).Dispose();

                if (liveLog != null)
                    ((IDisposable)liveLog.Value).Dispose();
            });
        }));
    }

    /// <summary>
    /// Asks the licence service for the current access. connect carries through to LicenseChecked,
    /// so a connect attempt that triggered the check continues after it.
    /// </summary>
    internal static MsgCmd checkLicense(bool connect)
    {
        // OfTask.either runs LicenseOnline.current with a unit argument. A result becomes
        // LicenseChecked, and a faulted task becomes LicenseCheckFailed carrying only the
        // exception message. Both handlers reset LicenseChecking to false.
        return Elmish.Cmd.OfTask.either<Unit, LicenseOnline.Access, Model.Msg>(
            FromFunc((Unit _) => LicenseOnline.current()),
            null,
            FromFunc((LicenseOnline.Access access) => Model.Msg.NewLicenseChecked(access, connect)),
            FromFunc((Exception e) => Model.Msg.NewLicenseCheckFailed(e.Message)));
    }

    /// <summary>
    /// Builds the first model. Config, catalog and licence problems become log lines instead of
    /// exceptions, so the window always opens.
    /// </summary>
    public static Step init()
    {
        // config and notices are assigned in both branches below, so the model can be built
        // whatever loadOrCreate returns.
        ArenaConfig.Config config;
        FSharpList<Engine.Line> notices;
        // loadOrCreate yields Ok with a pair of config and load outcome, or Error with a reason
        // string that is quoted in the warning line.
        var loaded = ArenaConfig.loadOrCreate();

        if (loaded.IsOk)
        {
            // Item1 is the config in use; Item2 is the load outcome, used only to choose the
            // notice text.
            config = loaded.ResultValue.Item1;
            var how = loaded.ResultValue.Item2;

            // There are three load outcomes: created, loaded, and a third (migrated) case that
            // gets a warning because the old per-gift rules were turned into coin tiers.
            if (how.IsCreated)
                notices = ListModule.Singleton(new Engine.Line(Engine.Kind.Info, "configuração criada em " + ArenaConfig.path));
            else if (how.IsLoaded)
                notices = ListModule.Singleton(new Engine.Line(Engine.Kind.Info, "configuração: " + ArenaConfig.path));
            else
                notices = ListModule.Singleton(new Engine.Line(
                    Engine.Kind.Warning,
                    "os presentes agora criam monstros pelo valor em moedas: as regras por presente viraram as faixas iniciais (confira na aba Regras)"));
        }
        else
        {
            // With an invalid arena.json the defaults are used; the file is left untouched until
            // the user saves.
            config = ArenaConfig.defaults;
            notices = ListModule.Singleton(new Engine.Line(Engine.Kind.Warning, "arena.json inválido, usando os valores iniciais (salvar substitui o arquivo): " + loaded.ErrorValue));
        }

        GiftCatalog.Catalog gifts;
        FSharpList<Engine.Line> giftNotices;
        // A catalog error falls back to GiftCatalog.empty, so the engine starts with no known
        // gifts and only the warning line explains why.
        var catalog = GiftCatalog.load();

        if (catalog.IsOk)
        {
            gifts = catalog.ResultValue;
            giftNotices = FSharpList<Engine.Line>.Empty;
        }
        else
        {
            gifts = GiftCatalog.empty;
            giftNotices = ListModule.Singleton(new Engine.Line(Engine.Kind.Warning, "lista de presentes ignorada: " + catalog.ErrorValue));
        }

        // The executable search runs synchronously during init. Its result is stored as Arena and
        // also decides whether attachGame issues a command.
        var arena = GameLauncher.find(GameLauncher.arena);

        var license = LicenseOnline.initial();
        // Only an unchecked licence starts an online check at startup; a licence that already has
        // a known state skips the round trip.
        bool checking = license.IsUnchecked;

        // Demo mode is on whenever the licence is not licensed. The effects from withDemo are
        // dropped here because nothing is connected yet.
        var engine =
            Engine.withDemo(!LicenseOnline.isLicensed(license), new Engine.State(config, ArenaRules.empty, gifts, "", true)).Item1;

        // These are the positional starting values. There is no Saved message, the username is
        // empty, and there is no relay, gift fetch, notice, live log, server or server error.
        // GameClients is zero, the game is Closed, the log and search are empty, and the icon,
        // requested-id, preview and warning collections are empty. The simulator starts with the
        // name teste, 1 coin, 1 repeat and 100 likes. LicenseChecking equals checking, so the UI
        // shows the pending check from the first frame.
        var model = new Model.AppModel(
            engine, Model.DraftModule.ofConfig(config), null, "",
            license, checking, "", false,
            null, null, null, null,
            Model.LiveStatus.Off, null, null, 0,
            Model.GameState.Closed, arena, FSharpList<Engine.Line>.Empty, "",
            MapModule.Empty<string, Bitmap>(), SetModule.Empty<string>(), MapModule.Empty<string, Bitmap>(), MapModule.Empty<Protocol.Team, string>(),
            "teste", 1, 1, 100);

        // The licence line comes first, then config notices, gift-load warnings and the catalog
        // summary.
        model = addLines(
            ListModule.Append(
                ListModule.Singleton(licenseLine(license)),
                ListModule.Append(
                    notices,
                    ListModule.Append(giftNotices, ListModule.Singleton(new Engine.Line(Engine.Kind.Gifts, GiftCatalog.summary(gifts)))))),
            model);

        // false is passed as connect, so the startup check only updates the licence and demo mode
        // and never starts a live connection.
        var startupCmd = checking ? checkLicense(false) : MsgCmd.Empty;

        // All startup commands run together: the server, attaching to a running game, team
        // previews and, if needed, the licence check. withIcons adds the icon loads for the
        // initial search results.
        return withIcons(
            model,
            Elmish.Cmd.batch<FSharpList<MsgCmd>, Model.Msg>(
                ListModule.OfArray(new[] { startServer, attachGame(arena), loadPreviews(model), startupCmd })));
    }

    /// <summary>
    /// Sets the engine source to the streamer's name and marks the live status as Connecting before
    /// the relay starts, so the UI shows the attempt at once.
    /// </summary>
    internal static Step startLive(string name, Model.AppModel model)
    {
        var state = model.Engine;

        // Only Engine.Source, set to the streamer name, and Live change here. The relay itself is
        // stored later by RelayStarted.
        var next = new Model.AppModel(
            new Engine.State(state.Config, state.Rules, state.Gifts, name, state.Demo), model.Draft, model.Saved, model.Username,
            model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
            model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
            Model.LiveStatus.Connecting, model.Server, model.ServerError, model.GameClients,
            model.Game, model.Arena, model.Log, model.GiftSearch,
            model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
            model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

        // The connecting line is added to next before the command is returned, so it is logged
        // even if the relay fails to start.
        return new Step(
            addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Info, "conectando na live de @" + name + "...")), next),
            ListModule.Singleton(FromAction<Dispatch>(dispatch =>
            {
                // The live log stays None here, so RelayStarted reports that messages are not
                // recorded.
                FSharpOption<LiveLog.LogWriter> liveLog = null;
                // Relay.Start runs when Elmish executes the command, and every notice it raises is
                // dispatched as RelayNotice. The mode argument is None here, unlike the gifts-only
                // fetch in StartGiftFetch.
                var relay = Relay.Relay.Start(name, FromAction<Relay.Notice>(x => dispatch.Invoke(Model.Msg.NewRelayNotice(x))), null);

                // The relay start is reported as a Result. Ok stores the relay through
                // RelayStarted; Error is logged through RelayFailed and sets Live to Failed.
                if (relay.IsOk)
                    dispatch.Invoke(Model.Msg.NewRelayStarted(relay.ResultValue, liveLog));
                else
                    dispatch.Invoke(Model.Msg.NewRelayFailed(relay.ErrorValue));
            })));
    }

    /// <summary>
    /// In demo mode the simulated viewer is always "teste", whatever was typed; a blank entry also
    /// falls back to "teste".
    /// </summary>
    internal static string simUser(Model.AppModel model)
    {
        // Example: SimUser "  ana  " outside demo mode gives ana. The same entry in demo mode, or
        // an entry of only spaces in any mode, gives teste.
        string typed = model.SimUser.Trim();

        if (!model.Engine.Demo && typed != "")
            return typed;

        return "teste";
    }

    /// <summary>
    /// Each Msg tag does one of three things: it rebuilds the model with a few fields changed,
    /// delegates to a helper, or calls update again with a derived message (ToggleLive, SimJoin,
    /// SendCoins, SendLikes). Work that takes time is returned as commands. Save is the exception:
    /// it writes the config and cleans images inside update itself.
    /// </summary>
    public static Step update(Model.Msg msg, Model.AppModel model)
    {
        // The switch is on the union tag; each case then casts msg to its case class to read the
        // payload.
        switch (msg.Tag)
        {
            // Setting Server to Some also clears ServerError, so an earlier failure message
            // disappears once a server is up.
            case Model.Msg.Tags.ServerStarted:
            {
                var server = ((Model.Msg.ServerStarted)msg).Item;

                var next = new Model.AppModel(
                    model.Engine, model.Draft, model.Saved, model.Username,
                    model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                    model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                    model.Live, FSharpOption<GameServer.Server>.Some(server), null, model.GameClients,
                    model.Game, model.Arena, model.Log, model.GiftSearch,
                    model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                    model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

                return new Step(
                    addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Game, $"esperando o jogo em ws://127.0.0.1:{server.Port} (clique em Iniciar jogo)")), next),
                    MsgCmd.Empty);
            }

            // Server is left as it was; only the error text is stored and logged.
            case Model.Msg.Tags.ServerFailed:
            {
                var reason = ((Model.Msg.ServerFailed)msg).Item;

                var next = new Model.AppModel(
                    model.Engine, model.Draft, model.Saved, model.Username,
                    model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                    model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                    model.Live, model.Server, FSharpOption<string>.Some(reason), model.GameClients,
                    model.Game, model.Arena, model.Log, model.GiftSearch,
                    model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                    model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

                return new Step(addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Warning, reason)), next), MsgCmd.Empty);
            }

            case Model.Msg.Tags.GameNotice:
            {
                // Engine.game is passed to runEffects as a list of effects only, so a game notice
                // never changes the engine state stored in the model.
                var notice = ((Model.Msg.GameNotice)msg).Item;

                // Received keeps the last known count; only Connected and Disconnected carry a
                // fresh client count.
                int clients = notice switch
                {
                    GameServer.Notice.Disconnected disconnected => disconnected.clients,
                    GameServer.Notice.Received _ => model.GameClients,
                    _ => ((GameServer.Notice.Connected)notice).clients,
                };

                // Example: Connected with 2 clients sets GameClients to 2, a following Received
                // keeps 2, and Disconnected with 1 sets it to 1.
                var next = new Model.AppModel(
                    model.Engine, model.Draft, model.Saved, model.Username,
                    model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                    model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                    model.Live, model.Server, model.ServerError, clients,
                    model.Game, model.Arena, model.Log, model.GiftSearch,
                    model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                    model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

                // Every game notice, including plain received messages, goes through the engine,
                // and its effects may send commands back to the game.
                return runEffects(Engine.game(notice, model.Engine), next);
            }

            // Game toggling has its own state machine in ToggleGame; the unit argument is passed
            // as null.
            case Model.Msg.Tags.ToggleGame:
                return ToggleGame(model, null);

            // Arena is replaced by the latest search result, so the paths shown under the button
            // come from the most recent launch attempt.
            case Model.Msg.Tags.GameLocated:
            {
                var location = ((Model.Msg.GameLocated)msg).Item;

                return new Step(
                    new Model.AppModel(
                        model.Engine, model.Draft, model.Saved, model.Username,
                        model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                        model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                        model.Live, model.Server, model.ServerError, model.GameClients,
                        model.Game, location, model.Log, model.GiftSearch,
                        model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                        model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes),
                    MsgCmd.Empty);
            }

            case Model.Msg.Tags.GameStarted:
            {
                var running = ((Model.Msg.GameStarted)msg).Item;

                // A process that exited before GameStarted was handled is disposed at once and
                // reported, instead of being stored as Running.
                if (running.HasExited)
                {
                    var closed = new Model.AppModel(
                        model.Engine, model.Draft, model.Saved, model.Username,
                        model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                        model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                        model.Live, model.Server, model.ServerError, model.GameClients,
                        Model.GameState.Closed, model.Arena, model.Log, model.GiftSearch,
                        model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                        model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

                    return new Step(
                        addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Warning, "o jogo fechou logo depois de abrir: " + running.Path)), closed),
                        disposeGame(running));
                }

                var next = new Model.AppModel(
                    model.Engine, model.Draft, model.Saved, model.Username,
                    model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                    model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                    model.Live, model.Server, model.ServerError, model.GameClients,
                    Model.GameState.NewRunning(running), model.Arena, model.Log, model.GiftSearch,
                    model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                    model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

                // The URL in the log line is recomputed from the current model with gameUrl.
                return new Step(
                    addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Game, $"aberto: {running.Path} (conecta em {gameUrl(model)})")), next),
                    MsgCmd.Empty);
            }

            // The attach message can arrive after the user has already launched a game, so the
            // current state is checked again here.
            case Model.Msg.Tags.GameAttached:
            {
                var running = ((Model.Msg.GameAttached)msg).Item;

                // A running game is adopted only when the hub has no game of its own. Otherwise
                // the handle is disposed so no second game is tracked.
                if (model.Game.IsClosed && !running.HasExited)
                {
                    var next = new Model.AppModel(
                        model.Engine, model.Draft, model.Saved, model.Username,
                        model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                        model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                        model.Live, model.Server, model.ServerError, model.GameClients,
                        Model.GameState.NewRunning(running), model.Arena, model.Log, model.GiftSearch,
                        model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                        model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

                    return new Step(
                        addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Game, "já estava aberto: " + running.Path)), next),
                        MsgCmd.Empty);
                }

                // When the handle is not adopted, the model is unchanged and nothing is logged;
                // the handle is only disposed.
                return new Step(model, disposeGame(running));
            }

            // Any failure sets the game to Closed whatever state it was in, so the toggle can be
            // used again.
            case Model.Msg.Tags.GameFailed:
            {
                var reason = ((Model.Msg.GameFailed)msg).Item;

                var next = new Model.AppModel(
                    model.Engine, model.Draft, model.Saved, model.Username,
                    model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                    model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                    model.Live, model.Server, model.ServerError, model.GameClients,
                    Model.GameState.Closed, model.Arena, model.Log, model.GiftSearch,
                    model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                    model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

                return new Step(addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Warning, reason)), next), MsgCmd.Empty);
            }

            // Exit handling depends on the current state and the pid, so it lives in
            // HandleGameExited.
            case Model.Msg.Tags.GameExited:
                return HandleGameExited(model, ((Model.Msg.GameExited)msg).Item, null);

            // The username is stored as typed; trimming and checks happen where it is used, such
            // as StartGiftFetch.
            case Model.Msg.Tags.SetUsername:
            {
                var name = ((Model.Msg.SetUsername)msg).Item;

                return new Step(
                    new Model.AppModel(
                        model.Engine, model.Draft, model.Saved, name,
                        model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                        model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                        model.Live, model.Server, model.ServerError, model.GameClients,
                        model.Game, model.Arena, model.Log, model.GiftSearch,
                        model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                        model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes),
                    MsgCmd.Empty);
            }

            case Model.Msg.Tags.ToggleLive:
                // One button toggles the live connection, and a relay being present decides the
                // direction.
                return update(model.Relay != null ? Model.Msg.Disconnect : Model.Msg.Connect, model);

            case Model.Msg.Tags.Connect:
            {
                // Ignored while a relay exists or a licence check is already pending, so double
                // clicks do not start two relays or two checks.
                if (model.Relay == null && !model.LicenseChecking)
                {
                    // IsAllowed decides between starting the live now and asking for a fresh
                    // online check first.
                    if (model.License.IsAllowed)
                    {
                        // liveUser gives Ok with a name or Error with a reason. An error is only
                        // logged, and the model is otherwise unchanged.
                        var user = liveUser(model);

                        if (user.IsError)
                            return new Step(addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Warning, user.ErrorValue)), model), MsgCmd.Empty);

                        return startLive(user.ResultValue, model);
                    }

                    // Without an allowed licence, connect first rechecks online with connect set
                    // to true; HandleLicenseChecked then starts the live if the check allows it.
                    return new Step(
                        new Model.AppModel(
                            model.Engine, model.Draft, model.Saved, model.Username,
                            model.License, true, model.ActivationCode, model.Activating,
                            model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                            model.Live, model.Server, model.ServerError, model.GameClients,
                            model.Game, model.Arena, model.Log, model.GiftSearch,
                            model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                            model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes),
                        checkLicense(true));
                }

                // While a relay exists or a check is pending, Connect returns the model untouched
                // with no command.
                return new Step(model, MsgCmd.Empty);
            }

            case Model.Msg.Tags.LicenseChecked:
            {
                var checkedMsg = (Model.Msg.LicenseChecked)msg;
                // The connect flag from the message tells HandleLicenseChecked whether to go on
                // and start the live.
                return HandleLicenseChecked(model, checkedMsg.connect, checkedMsg.Item1, null);
            }

            // Clearing LicenseChecking lets Connect and RequestActivation run again. The stored
            // licence is kept, and a connect that triggered the check does not continue.
            case Model.Msg.Tags.LicenseCheckFailed:
            {
                var reason = ((Model.Msg.LicenseCheckFailed)msg).Item;

                var next = new Model.AppModel(
                    model.Engine, model.Draft, model.Saved, model.Username,
                    model.License, false, model.ActivationCode, model.Activating,
                    model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                    model.Live, model.Server, model.ServerError, model.GameClients,
                    model.Game, model.Arena, model.Log, model.GiftSearch,
                    model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                    model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

                return new Step(
                    addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Warning, "erro ao conferir a licença: " + reason)), next),
                    MsgCmd.Empty);
            }

            // The code is stored on every edit; RequestActivation later reads it from the model.
            case Model.Msg.Tags.SetActivationCode:
            {
                var code = ((Model.Msg.SetActivationCode)msg).Item;

                return new Step(
                    new Model.AppModel(
                        model.Engine, model.Draft, model.Saved, model.Username,
                        model.License, model.LicenseChecking, code, model.Activating,
                        model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                        model.Live, model.Server, model.ServerError, model.GameClients,
                        model.Game, model.Arena, model.Log, model.GiftSearch,
                        model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                        model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes),
                    MsgCmd.Empty);
            }

            case Model.Msg.Tags.RequestActivation:
            {
                // Only one activation at a time, and none while a licence check is running, so
                // their results cannot overwrite each other.
                if (!model.Activating && !model.LicenseChecking)
                {
                    // Activating is set before the task starts. ActivationFailed resets it, and
                    // Activated goes to HandleActivated. The task input is model.ActivationCode as
                    // it is now, so edits made while the request runs do not change it.
                    return new Step(
                        new Model.AppModel(
                            model.Engine, model.Draft, model.Saved, model.Username,
                            model.License, model.LicenseChecking, model.ActivationCode, true,
                            model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                            model.Live, model.Server, model.ServerError, model.GameClients,
                            model.Game, model.Arena, model.Log, model.GiftSearch,
                            model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                            model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes),
                        Elmish.Cmd.OfTask.either<string, LicenseOnline.Activation, Model.Msg>(
                            FromFunc((string code) => LicenseOnline.activateCurrent(code)),
                            model.ActivationCode,
                            FromFunc((LicenseOnline.Activation activation) => Model.Msg.NewActivated(activation)),
                            FromFunc((Exception error) => Model.Msg.NewActivationFailed(error.Message))));
                }

                // When an activation or a licence check is already running, the request is dropped
                // without a message or log line.
                return new Step(model, MsgCmd.Empty);
            }

            case Model.Msg.Tags.Activated:
                return HandleActivated(model, ((Model.Msg.Activated)msg).Item, null);

            // Only Activating is reset. The typed code is kept so the user can retry it.
            case Model.Msg.Tags.ActivationFailed:
            {
                var reason = ((Model.Msg.ActivationFailed)msg).Item;

                var next = new Model.AppModel(
                    model.Engine, model.Draft, model.Saved, model.Username,
                    model.License, model.LicenseChecking, model.ActivationCode, false,
                    model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                    model.Live, model.Server, model.ServerError, model.GameClients,
                    model.Game, model.Arena, model.Log, model.GiftSearch,
                    model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                    model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

                return new Step(
                    addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Warning, "erro ao ativar: " + reason)), next),
                    MsgCmd.Empty);
            }

            case Model.Msg.Tags.OpenPlans:
                // The model is unchanged and the command ignores dispatch, so no message follows
                // the attempt.
                return new Step(
                    model,
                    ListModule.Singleton(FromAction<Dispatch>(_ =>
                    {
                        // UseShellExecute makes the system open the address with its default
                        // handler instead of starting it as an executable.
                        try
                        {
                            // Opening the browser is best effort; a failure is silently ignored.
                            Process.Start(new ProcessStartInfo("https://store.example/#preco") { UseShellExecute = true });
                        }
                        catch (Exception)
                        {
                        }
                    })));

            case Model.Msg.Tags.Disconnect:
            {
                // Relay and LiveLog are cleared in the model right away, while stopRelay disposes
                // the captured instances in the background.
                var next = new Model.AppModel(
                    model.Engine, model.Draft, model.Saved, model.Username,
                    model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                    null, model.GiftFetch, model.GiftNotice, null,
                    Model.LiveStatus.Off, model.Server, model.ServerError, model.GameClients,
                    model.Game, model.Arena, model.Log, model.GiftSearch,
                    model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                    model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

                // stopRelay gets the old model, not next, because next already holds None for both
                // Relay and LiveLog.
                return new Step(
                    addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Info, "desconectado da live")), next),
                    stopRelay<Model.Msg>(model));
            }

            case Model.Msg.Tags.RelayStarted:
            {
                var started = (Model.Msg.RelayStarted)msg;
                var relay = started.Item1;
                var file = started.Item2;

                // Live is not changed here. It stays Connecting until a Status notice from the
                // relay, handled in HandleRelayNotice, moves it on.
                var next = new Model.AppModel(
                    model.Engine, model.Draft, model.Saved, model.Username,
                    model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                    FSharpOption<Relay.Relay>.Some(relay), model.GiftFetch, model.GiftNotice, file,
                    model.Live, model.Server, model.ServerError, model.GameClients,
                    model.Game, model.Arena, model.Log, model.GiftSearch,
                    model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                    model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

                // The line says where live messages are recorded, or that they are not recorded
                // when the option is None.
                var line =
                    file != null
                        ? new Engine.Line(Engine.Kind.Info, "mensagens da live vão para " + file.Value.Path)
                        : new Engine.Line(Engine.Kind.Info, "as mensagens da live não são gravadas");

                return new Step(addLines(ListModule.Singleton(line), next), MsgCmd.Empty);
            }

            // Relay is kept as it was, which is None when RelayStarted never arrived, so Connect
            // can be tried again. Live becomes Failed.
            case Model.Msg.Tags.RelayFailed:
            {
                var reason = ((Model.Msg.RelayFailed)msg).Item;

                var next = new Model.AppModel(
                    model.Engine, model.Draft, model.Saved, model.Username,
                    model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                    model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                    Model.LiveStatus.Failed, model.Server, model.ServerError, model.GameClients,
                    model.Game, model.Arena, model.Log, model.GiftSearch,
                    model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                    model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

                return new Step(addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Warning, reason)), next), MsgCmd.Empty);
            }

            case Model.Msg.Tags.RelayNotice:
                return HandleRelayNotice(model, ((Model.Msg.RelayNotice)msg).Item, null);

            case Model.Msg.Tags.FetchGifts:
            {
                // A room gift fetch opens a second, gifts-only relay, so it is allowed only when
                // neither a fetch nor a live relay is running.
                if (model.GiftFetch == null && model.Relay == null)
                    return StartGiftFetch(model, null);

                return new Step(model, MsgCmd.Empty);
            }

            // Storing the fetch relay makes later FetchGifts requests be refused until the fetch's
            // Exited notice clears GiftFetch.
            case Model.Msg.Tags.GiftFetchStarted:
            {
                var relay = ((Model.Msg.GiftFetchStarted)msg).Item;

                return new Step(
                    new Model.AppModel(
                        model.Engine, model.Draft, model.Saved, model.Username,
                        model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                        model.Relay, FSharpOption<Relay.Relay>.Some(relay), model.GiftNotice, model.LiveLog,
                        model.Live, model.Server, model.ServerError, model.GameClients,
                        model.Game, model.Arena, model.Log, model.GiftSearch,
                        model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                        model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes),
                    MsgCmd.Empty);
            }

            // GiftFetch is left as is. The reason is stored as an Error GiftNotice for the gift
            // tab and also logged.
            case Model.Msg.Tags.GiftFetchFailed:
            {
                var reason = ((Model.Msg.GiftFetchFailed)msg).Item;
                var giftNotice = FSharpResult<string, string>.NewError(reason);

                var next = new Model.AppModel(
                    model.Engine, model.Draft, model.Saved, model.Username,
                    model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                    model.Relay, model.GiftFetch, FSharpOption<FSharpResult<string, string>>.Some(giftNotice), model.LiveLog,
                    model.Live, model.Server, model.ServerError, model.GameClients,
                    model.Game, model.Arena, model.Log, model.GiftSearch,
                    model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                    model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

                return new Step(addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Warning, reason)), next), MsgCmd.Empty);
            }

            // Fetch notices use their own handler, so they never touch the live relay's status or
            // log file.
            case Model.Msg.Tags.GiftFetchNotice:
                return HandleGiftFetchNotice(model, ((Model.Msg.GiftFetchNotice)msg).Item, null);

            // A manual command is logged with its encoded text and sent through the same
            // runEffects path as engine effects, so it gets the same not-connected warning.
            case Model.Msg.Tags.SendCommand:
            {
                var command = ((Model.Msg.SendCommand)msg).Item;

                return runEffects(
                    ListModule.OfArray(new[]
                    {
                        Engine.Effect.NewShow(new Engine.Line(Engine.Kind.Command, Protocol.CommandModule.encode(command))),
                        Engine.Effect.NewSend(command),
                    }),
                    model);
            }

            // The argument list is parsed and run in HandleSimulate; SimJoin, SendCoins and
            // SendLikes all end up there.
            case Model.Msg.Tags.Simulate:
                return HandleSimulate(model, ((Model.Msg.Simulate)msg).Item, null);

            case Model.Msg.Tags.SimJoin:
            {
                var team = ((Model.Msg.SimJoin)msg).Item;
                // The join text comes from the active engine config, not the draft, so unsaved
                // edits to the join phrases are not used by the simulator.
                string text = team.Equals(Protocol.Team.Blue) ? model.Engine.Config.JoinBlue : model.Engine.Config.JoinRed;

                // Update is re-entered with a chat Simulate message made of the user from simUser
                // and the join text.
                return update(Model.Msg.NewSimulate(ListModule.OfArray(new[] { "chat", simUser(model), text })), model);
            }

            case Model.Msg.Tags.SendCoins:
            {
                // Example: with the starting values the arguments are moedas, teste, 1 and 1. The
                // invariant culture keeps the number text independent of the system locale.
                var arguments = ListModule.OfArray(new[]
                {
                    "moedas",
                    simUser(model),
                    model.SimCoins.ToString(CultureInfo.InvariantCulture),
                    model.SimRepeats.ToString(CultureInfo.InvariantCulture),
                });

                return update(Model.Msg.NewSimulate(arguments), model);
            }

            case Model.Msg.Tags.SendLikes:
            {
                // Example: with the starting values the arguments are like, teste and 100.
                var arguments = ListModule.OfArray(new[]
                {
                    "like",
                    simUser(model),
                    model.SimLikes.ToString(CultureInfo.InvariantCulture),
                });

                return update(Model.Msg.NewSimulate(arguments), model);
            }

            case Model.Msg.Tags.SetSimUser:
            {
                var name = ((Model.Msg.SetSimUser)msg).Item;

                return new Step(
                    new Model.AppModel(
                        model.Engine, model.Draft, model.Saved, model.Username,
                        model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                        model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                        model.Live, model.Server, model.ServerError, model.GameClients,
                        model.Game, model.Arena, model.Log, model.GiftSearch,
                        model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                        name, model.SimCoins, model.SimRepeats, model.SimLikes),
                    MsgCmd.Empty);
            }

            case Model.Msg.Tags.SetSimCoins:
            {
                // The count is stored without a range check, so zero or negative values reach
                // Simulator.parse unchanged through SendCoins.
                var coins = ((Model.Msg.SetSimCoins)msg).Item;

                return new Step(
                    new Model.AppModel(
                        model.Engine, model.Draft, model.Saved, model.Username,
                        model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                        model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                        model.Live, model.Server, model.ServerError, model.GameClients,
                        model.Game, model.Arena, model.Log, model.GiftSearch,
                        model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                        model.SimUser, coins, model.SimRepeats, model.SimLikes),
                    MsgCmd.Empty);
            }

            case Model.Msg.Tags.SetSimRepeats:
            {
                var repeats = ((Model.Msg.SetSimRepeats)msg).Item;

                return new Step(
                    new Model.AppModel(
                        model.Engine, model.Draft, model.Saved, model.Username,
                        model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                        model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                        model.Live, model.Server, model.ServerError, model.GameClients,
                        model.Game, model.Arena, model.Log, model.GiftSearch,
                        model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                        model.SimUser, model.SimCoins, repeats, model.SimLikes),
                    MsgCmd.Empty);
            }

            case Model.Msg.Tags.SetSimLikes:
            {
                var likes = ((Model.Msg.SetSimLikes)msg).Item;

                return new Step(
                    new Model.AppModel(
                        model.Engine, model.Draft, model.Saved, model.Username,
                        model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                        model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                        model.Live, model.Server, model.ServerError, model.GameClients,
                        model.Game, model.Arena, model.Log, model.GiftSearch,
                        model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                        model.SimUser, model.SimCoins, model.SimRepeats, likes),
                    MsgCmd.Empty);
            }

            case Model.Msg.Tags.SetJoinBlue:
            {
                var text = ((Model.Msg.SetJoinBlue)msg).Item;

                // Draft edits go through updateDraft with a function that rebuilds all eight Draft
                // fields with one replaced. Nothing is written to disk until Save.
                return updateDraft<Model.Msg>(
                    FromFunc((Model.Draft d) => new Model.Draft(text, d.JoinRed, d.LikesOn, d.LikesEvery, d.LikesMonster, d.Tiers, d.Teams, d.TowerHp)),
                    model);
            }

            case Model.Msg.Tags.SetJoinRed:
            {
                var text = ((Model.Msg.SetJoinRed)msg).Item;

                return updateDraft<Model.Msg>(
                    FromFunc((Model.Draft d) => new Model.Draft(d.JoinBlue, text, d.LikesOn, d.LikesEvery, d.LikesMonster, d.Tiers, d.Teams, d.TowerHp)),
                    model);
            }

            case Model.Msg.Tags.SetTeamName:
            {
                var teamName = (Model.Msg.SetTeamName)msg;
                var team = teamName.Item1;
                var text = teamName.Item2;

                // PerTeam.update applies the function only to the chosen team's LookDraft, keeping
                // that team's Image and leaving the other team untouched.
                return updateDraft<Model.Msg>(
                    FromFunc((Model.Draft d) => new Model.Draft(
                        d.JoinBlue, d.JoinRed, d.LikesOn, d.LikesEvery, d.LikesMonster, d.Tiers,
                        Protocol.PerTeam.update<Model.LookDraft>(team, FromFunc((Model.LookDraft l) => new Model.LookDraft(text, l.Image)), d.Teams),
                        d.TowerHp)),
                    model);
            }

            case Model.Msg.Tags.PickTeamImage:
            {
                var team = ((Model.Msg.PickTeamImage)msg).Item;

                // The model is unchanged; the whole pick and import happen inside the command.
                return new Step(
                    model,
                    ListModule.Singleton(FromAction<Dispatch>(dispatch =>
                    {
                        // The workflow is built by hand with the default async builder. Delay
                        // wraps the body, TryWith guards pick and import, and Bind chains import
                        // after pick.
                        var builder = ExtraTopLevelOperators.DefaultAsyncBuilder;

                        var pick = builder.Delay(FromFunc((Unit _) =>
                            builder.TryWith(
                                builder.Delay(FromFunc((Unit __) =>
                                    builder.Bind(TeamImages.pick(), FromFunc((FSharpOption<IStorageFile> file) =>
                                        file == null
                                            ? builder.Zero()
                                            : builder.Bind(TeamImages.import(team, file.Value), FromFunc((FSharpResult<TeamImages.Imported, string> imported) =>
                                            {
                                                // The import result decides the message:
                                                // TeamImagePicked carries the imported file,
                                                // TeamImageFailed carries the reason text.
                                                if (imported.IsOk)
                                                    dispatch.Invoke(Model.Msg.NewTeamImagePicked(team, imported.ResultValue));
                                                else
                                                    dispatch.Invoke(Model.Msg.NewTeamImageFailed(imported.ErrorValue));

                                                return builder.Zero();
                                            })))))),
                                FromFunc((Exception error) => ShowPickImageError(dispatch, error)))));

                        // StartImmediate runs the first steps on the thread that executes the
                        // command, unlike the FSharpAsync.Start used for preview and icon loads.
                        FSharpAsync.StartImmediate(pick, null);
                    })));
            }

            case Model.Msg.Tags.TeamImagePicked:
            {
                var picked = (Model.Msg.TeamImagePicked)msg;
                // ApplyTeamImage updates the warnings, the preview cache and the draft in one
                // step.
                return ApplyTeamImage(model, picked.Item1, picked.Item2, null);
            }

            case Model.Msg.Tags.TeamImageFailed:
            {
                var reason = ((Model.Msg.TeamImageFailed)msg).Item;

                // The reason goes into Saved, the same slot Save uses for validation errors, and
                // is not added to the log.
                return new Step(
                    new Model.AppModel(
                        model.Engine, model.Draft, FSharpOption<string>.Some(reason), model.Username,
                        model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                        model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                        model.Live, model.Server, model.ServerError, model.GameClients,
                        model.Game, model.Arena, model.Log, model.GiftSearch,
                        model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                        model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes),
                    MsgCmd.Empty);
            }

            case Model.Msg.Tags.RemoveTeamImage:
            {
                var team = ((Model.Msg.RemoveTeamImage)msg).Item;

                // The team's size warning is removed here first; the Previews entry for the old
                // path is left in place.
                var next = new Model.AppModel(
                    model.Engine, model.Draft, model.Saved, model.Username,
                    model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                    model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                    model.Live, model.Server, model.ServerError, model.GameClients,
                    model.Game, model.Arena, model.Log, model.GiftSearch,
                    model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings.Remove(team),
                    model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

                // Only the team's Image is set to None in the draft; its name is kept.
                return updateDraft<Model.Msg>(
                    FromFunc((Model.Draft d) => new Model.Draft(
                        d.JoinBlue, d.JoinRed, d.LikesOn, d.LikesEvery, d.LikesMonster, d.Tiers,
                        Protocol.PerTeam.update<Model.LookDraft>(team, FromFunc((Model.LookDraft l) => new Model.LookDraft(l.Name, null)), d.Teams),
                        d.TowerHp)),
                    next);
            }

            case Model.Msg.Tags.PreviewLoaded:
            {
                var loaded = (Model.Msg.PreviewLoaded)msg;

                // Previews is keyed by path. Add replaces an existing entry, so a path queued
                // twice by loadPreviews is simply stored twice over.
                return new Step(
                    new Model.AppModel(
                        model.Engine, model.Draft, model.Saved, model.Username,
                        model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                        model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                        model.Live, model.Server, model.ServerError, model.GameClients,
                        model.Game, model.Arena, model.Log, model.GiftSearch,
                        model.Icons, model.IconsRequested, model.Previews.Add(loaded.path, loaded.Item2), model.ImageWarnings,
                        model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes),
                    MsgCmd.Empty);
            }

            case Model.Msg.Tags.SetTowerHp:
            {
                var hp = ((Model.Msg.SetTowerHp)msg).Item;

                return updateDraft<Model.Msg>(
                    FromFunc((Model.Draft d) => new Model.Draft(d.JoinBlue, d.JoinRed, d.LikesOn, d.LikesEvery, d.LikesMonster, d.Tiers, d.Teams, hp)),
                    model);
            }

            case Model.Msg.Tags.SetLikesOn:
            {
                var on = ((Model.Msg.SetLikesOn)msg).Item;

                return updateDraft<Model.Msg>(
                    FromFunc((Model.Draft d) => new Model.Draft(d.JoinBlue, d.JoinRed, on, d.LikesEvery, d.LikesMonster, d.Tiers, d.Teams, d.TowerHp)),
                    model);
            }

            case Model.Msg.Tags.SetLikesEvery:
            {
                var every = ((Model.Msg.SetLikesEvery)msg).Item;

                return updateDraft<Model.Msg>(
                    FromFunc((Model.Draft d) => new Model.Draft(d.JoinBlue, d.JoinRed, d.LikesOn, every, d.LikesMonster, d.Tiers, d.Teams, d.TowerHp)),
                    model);
            }

            case Model.Msg.Tags.SetLikesMonster:
            {
                var monster = ((Model.Msg.SetLikesMonster)msg).Item;

                return updateDraft<Model.Msg>(
                    FromFunc((Model.Draft d) => new Model.Draft(d.JoinBlue, d.JoinRed, d.LikesOn, d.LikesEvery, monster, d.Tiers, d.Teams, d.TowerHp)),
                    model);
            }

            case Model.Msg.Tags.SetTierFrom:
            {
                var tierFrom = (Model.Msg.SetTierFrom)msg;
                int key = tierFrom.key;
                int threshold = tierFrom.Item2;

                // Rows are matched by Key, not by position, so removing a row does not shift which
                // row later edits reach. Example: with keys 1, 2, 3, setting From to 500 for key 2
                // changes only that row.
                return updateDraft<Model.Msg>(
                    FromFunc((Model.Draft d) => new Model.Draft(
                        d.JoinBlue, d.JoinRed, d.LikesOn, d.LikesEvery, d.LikesMonster,
                        ListModule.Map(FromFunc((Model.TierRow r) => r.Key == key ? new Model.TierRow(r.Key, threshold, r.Monster) : r), d.Tiers),
                        d.Teams, d.TowerHp)),
                    model);
            }

            case Model.Msg.Tags.SetTierMonster:
            {
                var tierMonster = (Model.Msg.SetTierMonster)msg;
                var monster = tierMonster.Item2;
                int key = tierMonster.key;

                // As with SetTierFrom, only the row whose Key matches gets the new monster; its
                // threshold is kept.
                return updateDraft<Model.Msg>(
                    FromFunc((Model.Draft d) => new Model.Draft(
                        d.JoinBlue, d.JoinRed, d.LikesOn, d.LikesEvery, d.LikesMonster,
                        ListModule.Map(FromFunc((Model.TierRow r) => r.Key == key ? new Model.TierRow(r.Key, r.From, monster) : r), d.Tiers),
                        d.Teams, d.TowerHp)),
                    model);
            }

            case Model.Msg.Tags.RemoveTier:
            {
                int key = ((Model.Msg.RemoveTier)msg).key;

                // Every row with the key is removed; a key that is not present leaves Tiers
                // unchanged.
                return updateDraft<Model.Msg>(
                    FromFunc((Model.Draft d) => new Model.Draft(
                        d.JoinBlue, d.JoinRed, d.LikesOn, d.LikesEvery, d.LikesMonster,
                        ListModule.Filter(FromFunc((Model.TierRow r) => r.Key != key), d.Tiers),
                        d.Teams, d.TowerHp)),
                    model);
            }

            case Model.Msg.Tags.AddTier:
            {
                // newTier can return None, and in that case nothing is added.
                var tier = Model.DraftModule.newTier(model.Draft);

                if (tier != null)
                {
                    var row = tier.Value;

                    // The new row is appended after the existing rows, without sorting by
                    // threshold.
                    return updateDraft<Model.Msg>(
                        FromFunc((Model.Draft d) => new Model.Draft(
                            d.JoinBlue, d.JoinRed, d.LikesOn, d.LikesEvery, d.LikesMonster,
                            ListModule.Append(d.Tiers, ListModule.Singleton(row)),
                            d.Teams, d.TowerHp)),
                        model);
                }

                return new Step(model, MsgCmd.Empty);
            }

            case Model.Msg.Tags.SetGiftSearch:
            {
                var search = ((Model.Msg.SetGiftSearch)msg).Item;

                // Changing the search can reveal gifts whose icons were never requested, so
                // withIcons queues them.
                return withIcons(
                    new Model.AppModel(
                        model.Engine, model.Draft, model.Saved, model.Username,
                        model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                        model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                        model.Live, model.Server, model.ServerError, model.GameClients,
                        model.Game, model.Arena, model.Log, search,
                        model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                        model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes),
                    MsgCmd.Empty);
            }

            case Model.Msg.Tags.Save:
            {
                // toConfig checks the whole draft. Its Ok result is passed on to SaveConfig
                // unchanged.
                var config = Model.DraftModule.toConfig(model.Draft);

                // A draft that does not validate is not saved; the reason is shown in Saved and
                // the draft is kept for editing.
                if (config.IsError)
                {
                    return new Step(
                        new Model.AppModel(
                            model.Engine, model.Draft, FSharpOption<string>.Some(config.ErrorValue), model.Username,
                            model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                            model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                            model.Live, model.Server, model.ServerError, model.GameClients,
                            model.Game, model.Arena, model.Log, model.GiftSearch,
                            model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                            model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes),
                        MsgCmd.Empty);
                }

                // SaveConfig reads ResultValue, so it must only get an Ok result, as it does here
                // after the error check.
                return SaveConfig(model, config, null);
            }

            case Model.Msg.Tags.Discard:
                // Discard rebuilds the draft from the active engine config and clears image size
                // warnings. Imported image files are not touched here.
                return new Step(
                    new Model.AppModel(
                        model.Engine, Model.DraftModule.ofConfig(model.Engine.Config), null, model.Username,
                        model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                        model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                        model.Live, model.Server, model.ServerError, model.GameClients,
                        model.Game, model.Arena, model.Log, model.GiftSearch,
                        model.Icons, model.IconsRequested, model.Previews, MapModule.Empty<Protocol.Team, string>(),
                        model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes),
                    MsgCmd.Empty);

            case Model.Msg.Tags.IconLoaded:
            {
                var loaded = (Model.Msg.IconLoaded)msg;

                // Add overwrites any icon already stored for the same id.
                return new Step(
                    new Model.AppModel(
                        model.Engine, model.Draft, model.Saved, model.Username,
                        model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                        model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                        model.Live, model.Server, model.ServerError, model.GameClients,
                        model.Game, model.Arena, model.Log, model.GiftSearch,
                        model.Icons.Add(loaded.giftId, loaded.Item2), model.IconsRequested, model.Previews, model.ImageWarnings,
                        model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes),
                    MsgCmd.Empty);
            }

            // Nothing is stored for a missing icon. The id stays in IconsRequested, so it is not
            // requested again.
            case Model.Msg.Tags.IconMissing:
                return new Step(model, MsgCmd.Empty);

            case Model.Msg.Tags.ShowLine:
            {
                var line = ((Model.Msg.ShowLine)msg).Item;
                // Background commands such as the preview loads and GameSendAction use ShowLine to
                // add their warnings to the log.
                return new Step(addLines(ListModule.Singleton(line), model), MsgCmd.Empty);
            }

            // Every message without its own case clears the log, so any new message kind must get
            // a case or it will wipe the log.
            default:
                return new Step(
                    new Model.AppModel(
                        model.Engine, model.Draft, model.Saved, model.Username,
                        model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                        model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                        model.Live, model.Server, model.ServerError, model.GameClients,
                        model.Game, model.Arena, FSharpList<Engine.Line>.Empty, model.GiftSearch,
                        model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                        model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes),
                    MsgCmd.Empty);
        }
    }

    /// <summary>
    /// The toggle moves Closed to Opening to Running to Closing to Closed. While the game is
    /// Opening or Closing the toggle does nothing, so the game cannot be launched twice.
    /// </summary>
    internal static Step ToggleGame(Model.AppModel model, Unit unitVar)
    {
        // The URL is computed from this model when the toggle is handled. Closed moves to Opening
        // before openGame runs, so a second toggle during the search falls through to the final
        // return.
        if (model.Game.IsClosed)
        {
            return new Step(
                new Model.AppModel(
                    model.Engine, model.Draft, model.Saved, model.Username,
                    model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                    model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                    model.Live, model.Server, model.ServerError, model.GameClients,
                    Model.GameState.Opening, model.Arena, model.Log, model.GiftSearch,
                    model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                    model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes),
                openGame(gameUrl(model)));
        }

        // Running moves to Closing and keeps the same handle, so HandleGameExited can match its
        // pid when the process ends.
        if (model.Game is Model.GameState.Running running)
        {
            var game = running.Item;

            var next = new Model.AppModel(
                model.Engine, model.Draft, model.Saved, model.Username,
                model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                model.Live, model.Server, model.ServerError, model.GameClients,
                Model.GameState.NewClosing(game), model.Arena, model.Log, model.GiftSearch,
                model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

            return new Step(addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Game, "fechando o jogo...")), next), closeGame(game));
        }

        return new Step(model, MsgCmd.Empty);
    }

    internal static Step HandleGameExited(Model.AppModel model, GameLauncher.Exited exited, Unit unitVar)
    {
        // The pid is compared so that a late exit from an older process cannot close the game that
        // is tracked now.
        if (model.Game is Model.GameState.Closing closing && closing.Item.Pid == exited.Pid)
        {
            // This is the expected end of a toggle-off. The state becomes Closed, and the handle
            // is disposed by the command afterwards.
            var next = new Model.AppModel(
                model.Engine, model.Draft, model.Saved, model.Username,
                model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                model.Live, model.Server, model.ServerError, model.GameClients,
                Model.GameState.Closed, model.Arena, model.Log, model.GiftSearch,
                model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

            return new Step(addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Game, "fechado")), next), disposeGame(closing.Item));
        }

        // An exit of the tracked process while it is still Running, that is not started from the
        // toggle, goes to HandleRunningGameExited.
        if (model.Game is Model.GameState.Running running && running.Item.Pid == exited.Pid)
            return HandleRunningGameExited(model, exited, running.Item, null);

        // Exits for other pids, and any exit while the state is Opening or Closed, change nothing.
        return new Step(model, MsgCmd.Empty);
    }

    internal static Step HandleLicenseChecked(Model.AppModel model, bool connect, LicenseOnline.Access access, Unit unitVar)
    {
        // Demo mode follows the new licence, and the engine effects from the switch are run
        // together with the licence line.
        var demo = Engine.withDemo(!LicenseOnline.isLicensed(access), model.Engine);

        // access replaces the stored licence and LicenseChecking is reset, whatever the check
        // said.
        var next = new Model.AppModel(
            demo.Item1, model.Draft, model.Saved, model.Username,
            access, false, model.ActivationCode, model.Activating,
            model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
            model.Live, model.Server, model.ServerError, model.GameClients,
            model.Game, model.Arena, model.Log, model.GiftSearch,
            model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
            model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

        // The licence line is added to the model before runEffects adds the lines from the demo
        // switch. The state and command are then taken from the combined result.
        var applied = runEffects(demo.Item2, addLines(ListModule.Singleton(licenseLine(access)), next));
        next = applied.Item1;
        var cmd = applied.Item2;

        // allowedUser gives Ok with a name only for an access that names an allowed user. Example:
        // an unlicensed access turns demo mode on, and with connect true but Error here no live
        // starts.
        var user = LicenseOnline.allowedUser(access);

        // The live starts only if the check came from Connect, the licence names an allowed user
        // and no relay started in the meantime.
        if (user.IsOk && connect && next.Relay == null)
        {
            // startLive works on next, which already holds the new licence and demo state. Its
            // command is batched after the demo effects' command.
            var live = startLive(user.ResultValue, next);
            return new Step(live.Item1, Elmish.Cmd.batch<FSharpList<MsgCmd>, Model.Msg>(ListModule.OfArray(new[] { cmd, live.Item2 })));
        }

        return new Step(next, cmd);
    }

    internal static Step HandleRelayNotice(Model.AppModel model, Relay.Notice notice, Unit unitVar)
    {
        // relayLine gives an optional log line for any notice. When there is one it is added
        // first, so every case below builds on current, not model.
        var line = Engine.relayLine(notice);
        var current = line != null ? addLines(ListModule.Singleton(line.Value), model) : model;

        switch (notice)
        {
            case Relay.Notice.Status status:
            {
                var state = status.Item;
                // Example: a Connected state maps to Online, Failed maps to Failed, and any other
                // relay state maps to Lost.
                var live =
                    state.IsConnected ? Model.LiveStatus.Online
                    : state.IsFailed ? Model.LiveStatus.Failed
                    : Model.LiveStatus.Lost;

                return new Step(
                    new Model.AppModel(
                        current.Engine, current.Draft, current.Saved, current.Username,
                        current.License, current.LicenseChecking, current.ActivationCode, current.Activating,
                        current.Relay, current.GiftFetch, current.GiftNotice, current.LiveLog,
                        live, current.Server, current.ServerError, current.GameClients,
                        current.Game, current.Arena, current.Log, current.GiftSearch,
                        current.Icons, current.IconsRequested, current.Previews, current.ImageWarnings,
                        current.SimUser, current.SimCoins, current.SimRepeats, current.SimLikes),
                    MsgCmd.Empty);
            }

            case Relay.Notice.Exited _:
            {
                // Exiting while Connecting counts as a failure and exiting while Online counts as
                // a lost connection. Other states stay as they are.
                var live =
                    current.Live.IsConnecting ? Model.LiveStatus.Failed
                    : current.Live.IsOnline ? Model.LiveStatus.Lost
                    : current.Live;

                // Relay and LiveLog are cleared now, and stopRelay disposes the instances held by
                // current in the background.
                return new Step(
                    new Model.AppModel(
                        current.Engine, current.Draft, current.Saved, current.Username,
                        current.License, current.LicenseChecking, current.ActivationCode, current.Activating,
                        null, current.GiftFetch, current.GiftNotice, null,
                        live, current.Server, current.ServerError, current.GameClients,
                        current.Game, current.Arena, current.Log, current.GiftSearch,
                        current.Icons, current.IconsRequested, current.Previews, current.ImageWarnings,
                        current.SimUser, current.SimCoins, current.SimRepeats, current.SimLikes),
                    stopRelay<Model.Msg>(current));
            }

            case Relay.Notice.Message message:
            {
                string text = message.text;

                // Each raw message is written to the live log before it is parsed, so the log also
                // keeps messages the engine does not handle.
                if (current.LiveLog != null)
                    current.LiveLog.Value.Write(text);

                // relayMessage takes a tieBreak value, the current time and the raw text, and
                // returns the new engine state with its effects. The state is placed in the model
                // before the effects run.
                var handled = Engine.relayMessage(tieBreak(), DateTimeOffset.Now, text, current.Engine);

                var result = runEffects(
                    handled.Item2,
                    new Model.AppModel(
                        handled.Item1, current.Draft, current.Saved, current.Username,
                        current.License, current.LicenseChecking, current.ActivationCode, current.Activating,
                        current.Relay, current.GiftFetch, current.GiftNotice, current.LiveLog,
                        current.Live, current.Server, current.ServerError, current.GameClients,
                        current.Game, current.Arena, current.Log, current.GiftSearch,
                        current.Icons, current.IconsRequested, current.Previews, current.ImageWarnings,
                        current.SimUser, current.SimCoins, current.SimRepeats, current.SimLikes));

                // The result goes through withIcons, as HandleRelayMessage does, since the new
                // engine state may hold a different gift catalog.
                return withIcons(result.Item1, result.Item2);
            }

            default:
                // Other notice kinds only add their log line, if relayLine produced one.
                return new Step(current, MsgCmd.Empty);
        }
    }

    internal static Step StartGiftFetch(Model.AppModel model, Unit unitVar)
    {
        FSharpResult<string, string> sourced;

        // A licensed user must type a name to fetch gifts; otherwise liveUser picks the source.
        if (model.License.IsAllowed && model.Username.Trim() == "")
            sourced = FSharpResult<string, string>.NewError("digite o @ do TikTok na aba Live para buscar a lista da sala");
        else
            sourced = liveUser(model);

        // On error the reason is stored only in GiftNotice; it is not logged and no relay starts.
        if (sourced.IsError)
        {
            var giftNotice = FSharpResult<string, string>.NewError(sourced.ErrorValue);

            return new Step(
                new Model.AppModel(
                    model.Engine, model.Draft, model.Saved, model.Username,
                    model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                    model.Relay, model.GiftFetch, FSharpOption<FSharpResult<string, string>>.Some(giftNotice), model.LiveLog,
                    model.Live, model.Server, model.ServerError, model.GameClients,
                    model.Game, model.Arena, model.Log, model.GiftSearch,
                    model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                    model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes),
                MsgCmd.Empty);
        }

        string name = sourced.ResultValue;
        var state = model.Engine;

        // Engine.Source is set to the name, and GiftNotice is cleared to None before the fetch.
        // That lets the Exited handler tell whether this fetch set a notice of its own.
        var next = new Model.AppModel(
            new Engine.State(state.Config, state.Rules, state.Gifts, name, state.Demo), model.Draft, model.Saved, model.Username,
            model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
            model.Relay, model.GiftFetch, null, model.LiveLog,
            model.Live, model.Server, model.ServerError, model.GameClients,
            model.Game, model.Arena, model.Log, model.GiftSearch,
            model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
            model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

        return new Step(
            addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Gifts, "buscando a lista de presentes da sala de @" + name + "...")), next),
            ListModule.Singleton(FromAction<Dispatch>(dispatch =>
            {
                // GiftsOnly mode, with notices sent as GiftFetchNotice instead of RelayNotice,
                // keeps fetch traffic apart from the live handlers.
                var relay = Relay.Relay.Start(
                    name,
                    FromAction<Relay.Notice>(x => dispatch.Invoke(Model.Msg.NewGiftFetchNotice(x))),
                    FSharpOption<Relay.Mode>.Some(Relay.Mode.GiftsOnly));

                if (relay.IsOk)
                    dispatch.Invoke(Model.Msg.NewGiftFetchStarted(relay.ResultValue));
                else
                    dispatch.Invoke(Model.Msg.NewGiftFetchFailed(relay.ErrorValue));
            })));
    }

    internal static Step HandleRelayMessage(Relay.Notice notice, Model.AppModel model, Unit unitVar)
    {
        // The cast requires a Message notice. HandleGiftFetchNotice calls this method only from
        // its Message case.
        string text = ((Relay.Notice.Message)notice).text;
        var handled = Engine.relayMessage(tieBreak(), DateTimeOffset.Now, text, model.Engine);
        var state = handled.Item1;
        var effects = handled.Item2;

        // Notices whether the fetch stored a catalog, so the gift tab can show the number of gifts
        // received.
        bool savedGifts = ListModule.Exists(FromFunc((Engine.Effect effect) => effect is Engine.Effect.SaveGifts), effects);

        Model.AppModel noted;

        if (savedGifts)
        {
            // Example: a fetch whose message leaves 250 gifts in the new engine state sets an Ok
            // notice with that count. Source and count are read from the state after the engine
            // applied the message.
            var giftNotice = FSharpResult<string, string>.NewOk($"lista da sala de @{state.Source} atualizada: {state.Gifts.Gifts.Count} presentes");

            // noted still carries the old engine; the new state replaces it in the model built for
            // runEffects below.
            noted = new Model.AppModel(
                model.Engine, model.Draft, model.Saved, model.Username,
                model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                model.Relay, model.GiftFetch, FSharpOption<FSharpResult<string, string>>.Some(giftNotice), model.LiveLog,
                model.Live, model.Server, model.ServerError, model.GameClients,
                model.Game, model.Arena, model.Log, model.GiftSearch,
                model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);
        }
        else
        {
            noted = model;
        }

        // The effects, including any SaveGifts, run against the model that already holds the new
        // engine state, so the catalog written matches what the model shows.
        var result = runEffects(
            effects,
            new Model.AppModel(
                state, noted.Draft, noted.Saved, noted.Username,
                noted.License, noted.LicenseChecking, noted.ActivationCode, noted.Activating,
                noted.Relay, noted.GiftFetch, noted.GiftNotice, noted.LiveLog,
                noted.Live, noted.Server, noted.ServerError, noted.GameClients,
                noted.Game, noted.Arena, noted.Log, noted.GiftSearch,
                noted.Icons, noted.IconsRequested, noted.Previews, noted.ImageWarnings,
                noted.SimUser, noted.SimCoins, noted.SimRepeats, noted.SimLikes));

        return withIcons(result.Item1, result.Item2);
    }

    internal static Step HandleGiftFetchNotice(Model.AppModel model, Relay.Notice notice, Unit unitVar)
    {
        var line = Engine.relayLine(notice);
        var current = line != null ? addLines(ListModule.Singleton(line.Value), model) : model;

        switch (notice)
        {
            case Relay.Notice.Message _:
                // Fetched messages go through the engine, so a room catalog is applied to the
                // state and written through the SaveGifts effect.
                return HandleRelayMessage(notice, current, null);

            case Relay.Notice.Exited exited:
            {
                // The generic error is set only for a nonzero exit code when no notice was set; a
                // success or an earlier error notice is kept.
                var giftNotice =
                    current.GiftNotice == null && exited.code != 0
                        ? FSharpOption<FSharpResult<string, string>>.Some(FSharpResult<string, string>.NewError(
                            "não deu para buscar a lista da sala (o motivo está no histórico da aba Live); a lista atual continua valendo"))
                        : current.GiftNotice;

                // The relay is read before GiftFetch is cleared, so the background dispose still
                // has the instance.
                var relay = current.GiftFetch;

                return new Step(
                    new Model.AppModel(
                        current.Engine, current.Draft, current.Saved, current.Username,
                        current.License, current.LicenseChecking, current.ActivationCode, current.Activating,
                        current.Relay, null, giftNotice, current.LiveLog,
                        current.Live, current.Server, current.ServerError, current.GameClients,
                        current.Game, current.Arena, current.Log, current.GiftSearch,
                        current.Icons, current.IconsRequested, current.Previews, current.ImageWarnings,
                        current.SimUser, current.SimCoins, current.SimRepeats, current.SimLikes),
                    ListModule.Singleton(FromAction<Dispatch>(_ =>
                    {
                        System.Threading.Tasks.Task.Run(() =>
                        {
                            if (relay != null)
                                ((IDisposable)relay.Value).Dispose();
                        });
                    })));
            }

            default:
                // Other fetch notices only add their log line, if relayLine produced one.
                return new Step(current, MsgCmd.Empty);
        }
    }

    internal static Step HandleSimulate(Model.AppModel model, FSharpList<string> args, Unit unitVar)
    {
        var state = model.Engine;
        // Gift ids in the arguments are resolved with Engine.findGift against the engine state
        // before any parsed event is applied.
        var parsed = Simulator.parse(FromFunc((string giftId) => Engine.findGift(state, giftId)), args);

        // A parse error is only logged; the engine state is not touched.
        if (parsed.IsError)
            return new Step(addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Warning, parsed.ErrorValue)), model), MsgCmd.Empty);

        // Parsed events are fed one by one into the engine, and each event sees the state left by
        // the one before it. The effects are appended in order.
        var folded = ListModule.Fold(
            FromFunc((Tuple<Engine.State, FSharpList<Engine.Effect>> acc, Live.LiveEvent liveEvent) =>
            {
                // Each event gets its own tieBreak value, and its effects follow the effects of
                // the earlier events.
                var made = Engine.live(tieBreak(), liveEvent, acc.Item1);
                return Tuple.Create(made.Item1, ListModule.Append(acc.Item2, made.Item2));
            }),
            Tuple.Create(model.Engine, FSharpList<Engine.Effect>.Empty),
            parsed.ResultValue);

        // Example: events e1 and e2 give e1's effects followed by e2's effects, all run once
        // against the model holding the state after e2.
        return runEffects(
            folded.Item2,
            new Model.AppModel(
                folded.Item1, model.Draft, model.Saved, model.Username,
                model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
                model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
                model.Live, model.Server, model.ServerError, model.GameClients,
                model.Game, model.Arena, model.Log, model.GiftSearch,
                model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
                model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes));
    }

    /// <summary>
    /// Used as TryWith's handler. It dispatches TeamImageFailed at once and returns an empty async,
    /// so the workflow ends without rethrowing.
    /// </summary>
    internal static FSharpAsync<Unit> ShowPickImageError(Dispatch dispatch, Exception e)
    {
        dispatch.Invoke(Model.Msg.NewTeamImageFailed("não consegui abrir o seletor de arquivos: " + e.Message));
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
    }

    internal static Step ApplyTeamImage(Model.AppModel model, Protocol.Team team, TeamImages.Imported image, Unit unitVar)
    {
        // The import already carries a preview bitmap, which is stored under the file's path, so
        // no separate preview load is queued for it.
        var warning = TeamImages.sizeWarning(image);
        // A new image with no size warning clears any earlier warning for that team.
        var warnings = warning != null ? model.ImageWarnings.Add(team, warning.Value) : model.ImageWarnings.Remove(team);

        var next = new Model.AppModel(
            model.Engine, model.Draft, model.Saved, model.Username,
            model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
            model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
            model.Live, model.Server, model.ServerError, model.GameClients,
            model.Game, model.Arena, model.Log, model.GiftSearch,
            model.Icons, model.IconsRequested, model.Previews.Add(image.Path, image.Preview), warnings,
            model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

        // Only the draft's Image for the team changes. The config on disk keeps the old path until
        // Save writes a new one.
        return updateDraft<Model.Msg>(
            FromFunc((Model.Draft d) => new Model.Draft(
                d.JoinBlue, d.JoinRed, d.LikesOn, d.LikesEvery, d.LikesMonster, d.Tiers,
                Protocol.PerTeam.update<Model.LookDraft>(
                    team,
                    FromFunc((Model.LookDraft l) => new Model.LookDraft(l.Name, FSharpOption<string>.Some(image.Path))),
                    d.Teams),
                d.TowerHp)),
            next);
    }

    internal static Step SaveConfig(Model.AppModel model, FSharpResult<ArenaConfig.Config, string> validated, Unit unitVar)
    {
        // ResultValue expects an Ok result; Save checks IsError before calling this method.
        var config = validated.ResultValue;
        // The config is saved before images are cleaned up, so the images still in use are the
        // ones named in the config just saved.
        ArenaConfig.save(config);

        // Only the Some image paths are passed, so a team without an image adds nothing to the
        // list of images in use.
        TeamImages.cleanup(
            ListModule.Choose(
                FromFunc((FSharpOption<string> x) => x),
                ListModule.OfArray(new[] { config.Teams.Blue.Image, config.Teams.Red.Image })));

        // withConfig returns the updated engine state and its effects. The draft is then rebuilt
        // from the saved config and Saved is cleared to None.
        var applied = Engine.withConfig(config, model.Engine);

        var next = new Model.AppModel(
            applied.Item1, Model.DraftModule.ofConfig(config), null, model.Username,
            model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
            model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
            model.Live, model.Server, model.ServerError, model.GameClients,
            model.Game, model.Arena, model.Log, model.GiftSearch,
            model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
            model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

        // The saved line is added before the effects of the config change run, and their commands
        // are returned to the caller.
        return runEffects(
            applied.Item2,
            addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Info, "configuração salva em " + ArenaConfig.path)), next));
    }

    /// <summary>
    /// Command body that sends one encoded command to the game and, when warn is set, reports a
    /// send that did not land. It is a class rather than a lambda so the server, command and flag
    /// are captured as plain fields.
    /// </summary>
    internal sealed class GameSendAction : FSharpFunc<Dispatch, Unit>
    {
        /// <summary>
        /// The three fields are set once by the constructor and read when Invoke runs.
        /// </summary>
        public FSharpOption<GameServer.Server> server;
        public Protocol.Command command;
        public bool warn;

        internal GameSendAction(FSharpOption<GameServer.Server> server, Protocol.Command command, bool warn)
        {
            this.server = server;
            this.command = command;
            this.warn = warn;
        }

        public override Unit Invoke(Dispatch dispatch)
        {
            // The task is discarded on purpose: Invoke must return to the Elmish loop at once, and
            // any failure is reported by send itself through dispatch.
            _ = send(dispatch);
            // In F# interop the unit value is null, so returning null is how Invoke returns unit.
            return null;
        }

        /// <summary>
        /// SendTo reports whether the encoded text was accepted. A false result or a missing server
        /// leads to the warning only when warn is set.
        /// </summary>
        private async System.Threading.Tasks.Task send(Dispatch dispatch)
        {
            // Short-circuits when there is no server, so a null option counts as not accepted
            // without calling SendTo.
            bool accepted = server != null && await server.Value.SendTo(Protocol.CommandModule.encode(command));

            // Spawn and boss commands have warn false (see sendToGame), so only the other commands
            // add the "game not connected" line.
            if (warn && !accepted)
                dispatch.Invoke(Model.Msg.NewShowLine(new Engine.Line(Engine.Kind.Warning, "o jogo ainda não conectou com o hub: o comando não chegou")));
        }
    }
}
