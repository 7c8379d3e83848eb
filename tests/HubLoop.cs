/*
 * Drives the hub's init and update functions on the test's own thread. Commands returned by each
 * update run at once, with a dispatch that only queues their messages in a blocking inbox, and
 * Until applies queued messages one by one until a predicate on the model holds. Background
 * threads such as the game server's only enqueue, so the model is changed only on the caller's
 * thread. FakeGame connects to that server over WebSocket and buffers each received text frame so
 * a test can take them in order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Dispatch = Microsoft.FSharp.Core.FSharpFunc<Model.Msg, Microsoft.FSharp.Core.Unit>;
using MsgCmd = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<Model.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;

/// <summary>
/// The hub's update loop as the program joins it (init, then update for each dispatched message),
/// run on the test's thread, with the game server on a free loopback port instead of 8765.
/// </summary>
sealed class HubLoop : IDisposable
{
    /// <summary>
    /// Messages dispatched by commands or by server threads wait here. Only Until takes them off
    /// and applies them.
    /// </summary>
    readonly BlockingCollection<Model.Msg> inbox = new BlockingCollection<Model.Msg>();
    readonly Dispatch dispatch;
    public Model.AppModel Model;
    public readonly GameServer.Server Server;

    public HubLoop()
    {
        // Dispatch only enqueues, so a command that dispatches while Run is executing never
        // re-enters update; its message waits for Until.
        dispatch = FuncConvert.FromAction<Model.Msg>(inbox.Add);
        var start = Update.init();
        Model = start.Item1;
        // Every init command runs except ServerStarter, because the constructor builds its own
        // server below on port 0.
        Run(ListModule.Filter(FuncConvert.FromFunc<FSharpFunc<Dispatch, Unit>, bool>(c => !(c is Update.ServerStarter)), start.Item2));
        // Port 0 lets the OS pick a free port. Notices raised on server threads become GameNotice
        // messages in the inbox.
        Server = new GameServer.Server(0, FuncConvert.FromAction<GameServer.Notice>(n => dispatch.Invoke(global::Model.Msg.NewGameNotice(n))));
        Server.Start();
        // Applied through update directly, so the model already holds the server when the
        // constructor returns.
        Send(global::Model.Msg.NewServerStarted(Server));
    }

    void Run(MsgCmd cmd)
    {
        foreach (var c in cmd) c.Invoke(dispatch);
    }

    public void Send(Model.Msg msg)
    {
        // Applies the message synchronously, skipping the inbox, so a test can assert on Model
        // right after Send. Messages dispatched by the resulting commands are queued.
        var step = Update.update(msg, Model);
        Model = step.Item1;
        Run(step.Item2);
    }

    /// <summary>Handles dispatched messages until the model passes the test.</summary>
    public void Until(Func<Model.AppModel, bool> done, int seconds = 15)
    {
        var watch = Stopwatch.StartNew();
        while (!done(Model))
        {
            // The time left is recomputed each turn, so the limit covers the whole wait rather
            // than each message: with 15 s and 4 s already spent, the next wait is at most 11 s.
            var left = TimeSpan.FromSeconds(seconds) - watch.Elapsed;
            // Fails when the deadline has passed or no message arrives in time. The last five log
            // lines go into the exception to show where the hub stopped.
            if (left <= TimeSpan.Zero || !inbox.TryTake(out var msg, left))
                throw new TimeoutException("last lines: " + string.Join(" | ", Lines.TakeLast(5)));
            Send(msg);
        }
    }

    public IEnumerable<string> Lines => Model.Log.Select(l => l.Text);

    public bool Logged(string start) => Lines.Any(l => l.StartsWith(start, StringComparison.Ordinal));

    /// <summary>
    /// Only the server is released; the inbox is left to the garbage collector.
    /// </summary>
    public void Dispose() => Server.Dispose();

    /// <summary>The folder holding TowerDefenseHub.slnx, where the stand-ins are built.</summary>
    public static string Root
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "TowerDefenseHub.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    /// <summary>
    /// Points at the Debug net10.0 build output, so the named project must have been built in Debug
    /// first.
    /// </summary>
    public static string Stub(string project, string dll) => Path.Combine(Root, "stubs", project, "bin", "Debug", "net10.0", dll);
}

/// <summary>A WebSocket client standing for the game: it collects what the hub sends.</summary>
sealed class FakeGame : IDisposable
{
    readonly ClientWebSocket socket = new ClientWebSocket();
    public readonly BlockingCollection<string> Received = new BlockingCollection<string>();

    public FakeGame(int port)
    {
        socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), CancellationToken.None).Wait();
        // Marked as a background thread so a receive loop that is still blocked cannot keep the
        // test process alive.
        new Thread(() =>
        {
            var buffer = new byte[8192];
            try
            {
                while (true)
                {
                    // Each call's bytes become one entry, so tests assume every hub message
                    // arrives in a single receive of at most 8192 bytes.
                    var got = socket.ReceiveAsync(buffer, CancellationToken.None).Result;
                    if (got.MessageType == WebSocketMessageType.Close) break;
                    Received.Add(Encoding.UTF8.GetString(buffer, 0, got.Count));
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Waits up to 10 s for the next frame, in arrival order.
    /// </summary>
    public string Next() => Received.TryTake(out var text, TimeSpan.FromSeconds(10)) ? text : throw new TimeoutException("the game got nothing");

    public void Dispose() => socket.Dispose();
}
