using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Dispatch = Microsoft.FSharp.Core.FSharpFunc<Model.Msg, Microsoft.FSharp.Core.Unit>;
using MsgCmd = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<Model.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;
using Step = System.Tuple<Model.AppModel, Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<Model.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>;

public static partial class Update
{
    /// <summary>Appends the lines to the history, in their order.</summary>
    internal static Model.AppModel addLines(FSharpList<Engine.Line> lines, Model.AppModel model)
    {
        if (lines.IsEmpty)
            return model;

        var log = ListModule.Append(model.Log, lines);

        return new Model.AppModel(
            model.Engine, model.Draft, model.Saved, model.Username,
            model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
            model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
            model.Live, model.Server, model.ServerError, model.GameClients,
            model.Game, model.Arena, log, model.GiftSearch,
            model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
            model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);
    }

    /// <summary>The given command, together with the icon loads the current search needs.</summary>
    internal static Step withIcons(Model.AppModel model, MsgCmd cmd)
    {
        var icons = requestIcons(model);
        return new Step(icons.Item1, Elmish.Cmd.batch<FSharpList<MsgCmd>, Model.Msg>(ListModule.OfArray(new[] { cmd, icons.Item2 })));
    }

    /// <summary>
    /// Applies an edit to the draft. Saved is cleared, so the reason of an earlier failed save
    /// goes away once the streamer changes something.
    /// </summary>
    internal static Tuple<Model.AppModel, FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>> updateDraft<TMsg>(
        FSharpFunc<Model.Draft, Model.Draft> change, Model.AppModel model)
    {
        var next = new Model.AppModel(
            model.Engine, change.Invoke(model.Draft), null, model.Username,
            model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
            model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
            model.Live, model.Server, model.ServerError, model.GameClients,
            model.Game, model.Arena, model.Log, model.GiftSearch,
            model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
            model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

        return Tuple.Create(next, FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>.Empty);
    }

    /// <summary>
    /// The @ whose live to open. With the open access the streamer types it (surrounding spaces
    /// and a leading @ are dropped); otherwise the licence decides.
    /// </summary>
    internal static FSharpResult<string, string> liveUser(Model.AppModel model)
    {
        if (model.License.IsAllowed)
        {
            string typed = model.Username.Trim();
            string name = typed.StartsWith("@") ? typed.Substring(1).Trim() : typed;

            return name == ""
                ? FSharpResult<string, string>.NewError("digite o @ do TikTok na aba Live")
                : FSharpResult<string, string>.NewOk(name);
        }

        return LicenseOnline.allowedUser(model.License);
    }

    /// <summary>The team a new viewer joins when both teams have as many players: either, at random.</summary>
    internal static Protocol.Team tieBreak() =>
        Random.Shared.Next(2) == 0 ? Protocol.Team.Blue : Protocol.Team.Red;

    /// <summary>The licence as one history line: a warning unless it is licensed.</summary>
    internal static Engine.Line licenseLine(LicenseOnline.Access access) =>
        new Engine.Line(LicenseOnline.isLicensed(access) ? Engine.Kind.Info : Engine.Kind.Warning, LicenseOnline.describe(access));

    /// <summary>
    /// The activation's answer. An accepted code goes on as a licence check that did not come from
    /// Connect; a refused one leaves the licence as it was and tells why.
    /// </summary>
    internal static Step HandleActivated(Model.AppModel model, LicenseOnline.Activation activation, Unit unitVar)
    {
        var next = new Model.AppModel(
            model.Engine, model.Draft, model.Saved, model.Username,
            model.License, model.LicenseChecking, model.ActivationCode, false,
            model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
            model.Live, model.Server, model.ServerError, model.GameClients,
            model.Game, model.Arena, model.Log, model.GiftSearch,
            model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
            model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

        if (activation is LicenseOnline.Activation.Activated activated)
            return HandleLicenseChecked(next, false, activated.Item, null);

        string reason = ((LicenseOnline.Activation.Refused)activation).Reason;

        return new Step(
            addLines(ListModule.Singleton(new Engine.Line(Engine.Kind.Warning, "ativação recusada: " + reason)), next),
            MsgCmd.Empty);
    }

    /// <summary>
    /// The game closed without the hub asking (a crash, or the streamer closed its window): the
    /// state goes back to Closed and the handle is released. A clean exit (code 0) is a game line,
    /// any other code a warning.
    /// </summary>
    internal static Step HandleRunningGameExited(Model.AppModel model, GameLauncher.Exited exited, GameLauncher.Running running, Unit unitVar)
    {
        var next = new Model.AppModel(
            model.Engine, model.Draft, model.Saved, model.Username,
            model.License, model.LicenseChecking, model.ActivationCode, model.Activating,
            model.Relay, model.GiftFetch, model.GiftNotice, model.LiveLog,
            model.Live, model.Server, model.ServerError, model.GameClients,
            Model.GameState.Closed, model.Arena, model.Log, model.GiftSearch,
            model.Icons, model.IconsRequested, model.Previews, model.ImageWarnings,
            model.SimUser, model.SimCoins, model.SimRepeats, model.SimLikes);

        var line =
            exited.Code == 0
                ? new Engine.Line(Engine.Kind.Game, "o jogo foi fechado (código 0)")
                : new Engine.Line(Engine.Kind.Warning, $"o jogo fechou sozinho (código {exited.Code}): clique em Iniciar jogo para abrir de novo");

        return new Step(addLines(ListModule.Singleton(line), next), disposeGame(running));
    }

    /// <summary>
    /// Opens the local WebSocket server on port 8765. It is the one entry of
    /// MessageSubscriptions.Handlers, which startServer returns, so init starts it exactly once. A
    /// failure, for example the port already being in use, becomes ServerFailed instead of
    /// crashing the hub.
    /// </summary>
    internal sealed class ServerStarter : FSharpFunc<Dispatch, Unit>
    {
        /// <summary>
        /// Kept on this class rather than on Update, so MessageSubscriptions.Handlers can be built
        /// without running Update's static initialisation.
        /// </summary>
        internal static readonly ServerStarter Instance = new ServerStarter();

        internal ServerStarter()
        {
        }

        public override Unit Invoke(Dispatch dispatch)
        {
            try
            {
                // Server notices are forwarded as GameNotice messages, so client counts and game
                // events reach update on the message loop.
                var server = new GameServer.Server(8765, FuncConvert.FromAction<GameServer.Notice>(x => dispatch.Invoke(Model.Msg.NewGameNotice(x))));
                server.Start();
                dispatch.Invoke(Model.Msg.NewServerStarted(server));
            }
            catch (Exception ex)
            {
                dispatch.Invoke(Model.Msg.NewServerFailed($"não deu para abrir a porta {8765} ({ex.Message}). O servidor de teste ou outro hub está aberto?"));
            }

            return null;
        }
    }
}
