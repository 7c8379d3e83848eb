/*
 * Exercises the hub end to end through HubLoop. A FakeGame connection checks the JSON the hub
 * sends, while Send and Until drive simulated viewers, tier editing, saving and relay notices.
 * RelayAndLicenseTests launches the built license-server program with dotnet on a free port and
 * routes licence requests to it through an environment variable. RelayStandInTests starts the
 * relay program with events read from a file and passes what it delivers to Engine.relayMessage.
 * Each class deletes ArenaConfig.folder before a test, so no saved configuration carries over
 * between tests.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Xunit;
using static Model;
using static Protocol;

public class HubTests : IDisposable
{
    public HubTests()
    {
        // Every test starts from a fresh data folder: init then creates arena.json again.
        if (Directory.Exists(ArenaConfig.folder)) Directory.Delete(ArenaConfig.folder, true);
    }

    /// <summary>
    /// Nothing to release here; each test disposes its own hub and game.
    /// </summary>
    public void Dispose() { }

    [Fact]
    public void SimulatedViewerJoinsAndSpawnsInTheGame()
    {
        using var hub = new HubLoop();
        using var game = new FakeGame(hub.Server.Port);
        // The Connected notice reaches the model only through the inbox, so Until must apply it.
        // On connect the hub sends teams, towers and demo, in that order.
        hub.Until(m => m.GameClients == 1);
        Assert.StartsWith("{\"cmd\":\"teams\",\"blue\":{\"name\":\"Azul\"", game.Next());
        Assert.Equal("{\"cmd\":\"towers\",\"hp\":30000}", game.Next());
        Assert.Equal("{\"cmd\":\"demo\",\"on\":true}", game.Next());

        // Without a licence the hub runs in demo mode, where the simulated viewer is always "teste".
        hub.Send(Msg.NewSetSimUser("ana"));
        // The join is logged for "teste" even though "ana" was set just before.
        hub.Send(Msg.NewSimJoin(Team.Red));
        Assert.True(hub.Logged("@teste entrou no time vermelho"));

        hub.Send(Msg.NewSetSimCoins(4));
        hub.Send(Msg.NewSetSimRepeats(3));
        hub.Send(Msg.SendCoins);
        // Four coins repeated three times give a single spawn with count 3 and power 1 rather than
        // three separate spawns.
        Assert.Equal("{\"cmd\":\"spawn\",\"team\":\"red\",\"monster\":\"orc\",\"count\":3,\"power\":1,\"user\":\"teste\"}", game.Next());
        Assert.True(hub.Logged("@teste mandou presente simulado (4 moedas) ×3 → 3 × orc (time vermelho)"));

        hub.Send(Msg.NewSetSimLikes(250));
        hub.Send(Msg.SendLikes);
        Assert.Contains("\"monster\":\"esqueleto\",\"count\":2", game.Next());
        // 250 likes yield 2 skeletons, and the log credits 200 likes, so only whole hundreds count
        // here.
        Assert.True(hub.Logged("@teste: 200 likes → 2 × esqueleto (time vermelho)"));

        hub.Send(Msg.NewSimulate(ListModule.OfArray(new[] { "moedas", "teste", "zero" })));
        // The arguments "teste zero" are not a valid coin amount, so the usage hint becomes the
        // newest log line.
        Assert.StartsWith("simulação: use moedas", hub.Lines.Last());
    }

    [Fact]
    public void CommandsWithNoGameConnectedWarn()
    {
        using var hub = new HubLoop();
        hub.Send(Msg.NewSendCommand(Command.Reset));
        // The warning comes through a queued message, so Until is needed. The command's JSON is
        // still logged.
        hub.Until(m => m.Log.Any(l => l.Kind.IsWarning && l.Text.StartsWith("o jogo ainda não conectou")));
        Assert.True(hub.Logged("{\"cmd\":\"reset\"}"));
        hub.Send(Msg.NewSendCommand(Command.Status));
        // Waiting for a count of two makes sure the second command produced its own warning rather
        // than matching the first.
        hub.Until(m => m.Log.Count(l => l.Text.StartsWith("o jogo ainda não conectou")) == 2);
        // A message with no case of its own clears the history.
        hub.Send(Msg.ClearLines);
        Assert.Empty(hub.Lines);
    }

    [Fact]
    public void TiersAreEditedSavedAppliedAndDiscarded()
    {
        using var hub = new HubLoop();
        using var game = new FakeGame(hub.Server.Port);
        hub.Until(m => m.GameClients == 1);
        for (int i = 0; i < 3; i++) game.Next(); // teams, towers and demo on connect

        // Tier key and count are captured before any edit so the later checks can compare against
        // them.
        int first = hub.Model.Draft.Tiers.Head.Key;
        int count = hub.Model.Draft.Tiers.Length;
        hub.Send(Msg.NewSetTierFrom(first, 3));
        hub.Send(Msg.AddTier);
        var added = ListModule.Last(hub.Model.Draft.Tiers);
        Assert.Equal(count + 1, hub.Model.Draft.Tiers.Length);
        // AddTier appends a tier whose threshold is above every existing one.
        Assert.True(added.From > hub.Model.Draft.Tiers.Take(count).Max(t => t.From));
        hub.Send(Msg.NewSetTierMonster(added.Key, Monster.Fantasma));
        // Removes the second original tier. The added tier stays last, which is why the engine's
        // last saved tier is expected to be Fantasma.
        hub.Send(Msg.NewRemoveTier(hub.Model.Draft.Tiers.Skip(1).First().Key));
        hub.Send(Msg.NewSetJoinBlue("!time1"));
        hub.Send(Msg.NewSetTeamName(Team.Red, "Os Brabos"));
        hub.Send(Msg.Save);

        // Saved stays null after a successful save. The edited join word, first threshold and tier
        // list reach Engine.Config and arena.json on disk.
        Assert.Null(hub.Model.Saved);
        Assert.Equal("!time1", hub.Model.Engine.Config.JoinBlue);
        Assert.Equal(3, hub.Model.Engine.Config.Tiers.Head.From);
        Assert.Equal(Monster.Fantasma, ListModule.Last(hub.Model.Engine.Config.Tiers).Monster);
        Assert.Contains("\"!time1\"", File.ReadAllText(ArenaConfig.path));
        // Saving resends the teams and the tower life to the connected game, in that order.
        Assert.Contains("\"name\":\"Os Brabos\"", game.Next());
        Assert.StartsWith("{\"cmd\":\"towers\"", game.Next());

        // A gift below the saved first tier only explains itself.
        hub.Send(Msg.NewSetSimCoins(2));
        hub.Send(Msg.SendCoins);
        // Worked number: 2 coins is below the saved first threshold of 3, so nothing is spawned.
        Assert.True(hub.Logged("presente simulado (id sim-2) não cria monstro: vale 2 moedas, menos que a primeira faixa (3 moedas)"));

        hub.Send(Msg.NewSetJoinRed("!TIME1"));
        hub.Send(Msg.Save);
        // The red join word differs from the blue one only in case. This save leaves Saved set,
        // and the file on disk keeps the default red word.
        Assert.NotNull(hub.Model.Saved);
        Assert.Equal(ArenaConfig.defaults.JoinRed, ArenaConfig.loadOrCreate().ResultValue.Item1.JoinRed);
        hub.Send(Msg.Discard);
        // Discard clears Saved and puts the draft back to what is on disk.
        Assert.Null(hub.Model.Saved);
        Assert.Equal(ArenaConfig.defaults.JoinRed, hub.Model.Draft.JoinRed);
    }

    [Fact]
    public void GiftSearchFollowsTheDraftTiers()
    {
        using var hub = new HubLoop();
        hub.Send(Msg.NewSetGiftSearch("rosa"));
        var rosa = Assert.Single(Model.searchResults(hub.Model));
        // monsterFor reads the draft tiers, so changing the first tier's monster changes the
        // answer without saving.
        Assert.Equal("orc x1", GiftCatalog.monsterFor(DraftModule.tiers(hub.Model.Draft), rosa));
        hub.Send(Msg.NewSetTierMonster(hub.Model.Draft.Tiers.Head.Key, Monster.Ogro));
        Assert.Equal("ogro x1", GiftCatalog.monsterFor(DraftModule.tiers(hub.Model.Draft), rosa));
        hub.Send(Msg.NewSetGiftSearch("  "));
        // A search of only blanks shows the whole catalog.
        Assert.Equal(GiftCatalog.initial().Gifts.Count, Model.searchResults(hub.Model).Length);
    }

    [Fact]
    public void RelayMessagesReachTheGameAndTheGiftList()
    {
        using var hub = new HubLoop();
        using var game = new FakeGame(hub.Server.Port);
        hub.Until(m => m.GameClients == 1);
        for (int i = 0; i < 3; i++) game.Next(); // teams, towers and demo on connect

        hub.Send(Msg.NewRelayNotice(global::Relay.Notice.NewMessage(RelayStandInTests.GiftLine)));
        // The 100-coin gift repeated three times becomes fantasma, count 3, power 3, credited to
        // the viewer's nick.
        Assert.EndsWith("\"monster\":\"fantasma\",\"count\":3,\"power\":3,\"user\":\"Bia\"}", game.Next());
        // Gift 777 was not in the catalog before; receiving it makes it searchable.
        Assert.True(Model.searchResults(hub.Model).Any(g => g.Id == "777"));

        hub.Send(Msg.NewGiftFetchNotice(global::Relay.Notice.NewMessage(RelayStandInTests.GiftsLine)));
        Assert.StartsWith("lista da sala de @", hub.Model.GiftNotice.Value.ResultValue);
        // A gift-list message sets an Ok notice and writes the catalog that GiftCatalog.load reads
        // back from disk.
        Assert.Equal("Dragão", GiftCatalog.load().ResultValue.Gifts["9"].Name);
    }
}

/// <summary>The licence and relay jobs, against their stand-ins started as programs.</summary>
public class RelayAndLicenseTests : IDisposable
{
    readonly Process licenseServer;

    static int FreePort()
    {
        // Binding port 0 makes the OS assign a free port. It is read and released so the
        // license-server program can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public RelayAndLicenseTests()
    {
        if (Directory.Exists(ArenaConfig.folder)) Directory.Delete(ArenaConfig.folder, true);
        int port = FreePort();
        licenseServer = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { HubLoop.Stub("license-server", "LicenseServer.dll"), port.ToString() }, RedirectStandardOutput = true });
        // The variable is process-wide, so every hub created afterwards sends its licence requests
        // to the started program.
        Environment.SetEnvironmentVariable("HUB_LICENSE_URL", $"http://127.0.0.1:{port}/api");
        // Ready once it accepts a connection.
        for (var watch = Stopwatch.StartNew(); ; System.Threading.Thread.Sleep(100))
        {
            // A refused connection is retried every 100 ms. After 20 s the filter no longer
            // matches, the SocketException escapes and the test class fails to start.
            try { using var c = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) when (watch.Elapsed < TimeSpan.FromSeconds(20)) { }
        }
    }

    public void Dispose()
    {
        // Kill(true) also ends any child processes the dotnet host started.
        licenseServer.Kill(true);
        licenseServer.Dispose();
    }

    [Fact]
    public void UnlicensedConnectAsksTheServerAndStartsNoRelay()
    {
        using var hub = new HubLoop();
        // With no licence on disk, init already logs this on its own.
        Assert.True(hub.Logged("programa não ativado"));
        hub.Send(Msg.Connect);
        // Connect sets LicenseChecking at once; the server's reply arrives later through the
        // inbox.
        Assert.True(hub.Model.LicenseChecking);
        hub.Until(m => !m.LicenseChecking);
        Assert.True(hub.Logged("licença recusada: código não reconhecido por este servidor de teste"));
        Assert.Null(hub.Model.Relay);
        // A refused licence leaves Relay null and Live off.
        Assert.True(hub.Model.Live.IsOff);

        hub.Send(Msg.FetchGifts);
        // FetchGifts reports the earlier refusal and starts no gift fetch.
        Assert.StartsWith("licença recusada", hub.Model.GiftNotice.Value.ErrorValue);
        Assert.Null(hub.Model.GiftFetch);
    }

    [Fact]
    public void ActivationCodesAreRefusedAndShown()
    {
        using var hub = new HubLoop();
        hub.Send(Msg.RequestActivation);
        hub.Until(m => !m.Activating);
        // An empty code is refused with its own message before any code is entered.
        Assert.True(hub.Logged("ativação recusada: digite o código de ativação"));
        hub.Send(Msg.NewSetActivationCode("TLG-AAAA-BBBB-CCCC"));
        hub.Send(Msg.RequestActivation);
        Assert.True(hub.Model.Activating);
        hub.Until(m => !m.Activating);
        Assert.True(hub.Logged("ativação recusada: código não reconhecido por este servidor de teste"));
        Assert.False(LicenseOnline.isLicensed(hub.Model.License));
        // A refused activation leaves the licence inactive and writes no license.json.
        Assert.False(File.Exists(Path.Combine(ArenaConfig.folder, "license.json")));
    }
}

public class RelayStandInTests
{
    /// <summary>
    /// Lines shaped like the relay program's output, also used by HubTests.
    /// </summary>
    public const string GiftLine = "{\"type\":\"gift\",\"user\":{\"id\":\"2\",\"name\":\"bia\",\"nick\":\"Bia\"},\"gift\":{\"id\":\"777\",\"name\":\"Novo\",\"coins\":100,\"image\":\"\",\"type\":1},\"groupId\":\"g1\",\"repeatCount\":3,\"repeatEnd\":false}";
    public const string GiftsLine = "{\"type\":\"gifts\",\"gifts\":[{\"id\":\"9\",\"name\":\"Dragão\",\"coins\":500,\"image\":\"\",\"type\":0}]}";

    static BlockingCollection<global::Relay.Notice> Play(string events, FSharpOption<global::Relay.Mode> mode)
    {
        var notices = new BlockingCollection<global::Relay.Notice>();
        // These process-wide variables make Relay.Start run the relay program through dotnet, with
        // no delay between events and reading events from the given file.
        Environment.SetEnvironmentVariable("HUB_RELAY", "dotnet " + HubLoop.Stub("relay", "relay.dll"));
        Environment.SetEnvironmentVariable("RELAY_DELAY_MS", "0");
        Environment.SetEnvironmentVariable("RELAY_EVENTS", events);
        var started = global::Relay.Relay.Start("ana", FuncConvert.FromAction<global::Relay.Notice>(notices.Add), mode);
        Assert.True(started.IsOk);
        return notices;
    }

    static global::Relay.Notice Next(BlockingCollection<global::Relay.Notice> notices) =>
        notices.TryTake(out var n, TimeSpan.FromSeconds(20)) ? n : throw new TimeoutException("no notice");

    [Fact]
    public void TheRelayStandInDeliversStatusMessagesAndItsExit()
    {
        string file = Path.Combine(Setup.Home, "events.txt");
        File.WriteAllLines(file, new[] { GiftLine, GiftsLine });
        var notices = Play(file, null);
        // Expected order for a normal run: Connected, one Message per line in the file,
        // Disconnected, then Exited with code 0.
        Assert.True(((global::Relay.Notice.Status)Next(notices)).Item.IsConnected);
        var gift = ((global::Relay.Notice.Message)Next(notices)).text;
        var list = ((global::Relay.Notice.Message)Next(notices)).text;
        Assert.True(((global::Relay.Notice.Status)Next(notices)).Item.IsDisconnected);
        Assert.Equal(0, ((global::Relay.Notice.Exited)Next(notices)).code);

        // An engine state with default config, empty rules and an empty catalog, for user "ana".
        var state = new Engine.State(ArenaConfig.defaults, ArenaRules.empty, GiftCatalog.empty, "ana", false);
        var spawned = Engine.relayMessage(Team.Red, DateTimeOffset.Now, gift, state);
        // The gift line yields exactly one Send effect, a Spawn of Fantasma.
        Assert.Equal(Monster.Fantasma, spawned.Item2.OfType<Engine.Effect.Send>().Select(s => ((Command.Spawn)s.Item).Item.Monster).Single());
        var saved = Engine.relayMessage(Team.Red, DateTimeOffset.Now, list, state);
        var catalog = saved.Item2.OfType<Engine.Effect.SaveGifts>().Single().Item;
        // The saved catalog takes its Source from the state's user, "ana", and keeps the listed
        // coin value.
        Assert.Equal("ana", catalog.Source);
        Assert.Equal(500, catalog.Gifts["9"].Coins);

        var giftsOnly = Play(file, FSharpOption<global::Relay.Mode>.Some(global::Relay.Mode.GiftsOnly));
        Assert.True(((global::Relay.Notice.Status)Next(giftsOnly)).Item.IsConnected);
        // In GiftsOnly mode the gift line is skipped, and Exited follows the gifts line with no
        // Disconnected status between them.
        Assert.Equal(GiftsLine, ((global::Relay.Notice.Message)Next(giftsOnly)).text);
        Assert.Equal(0, ((global::Relay.Notice.Exited)Next(giftsOnly)).code);

        var failed = Play(Path.Combine(Setup.Home, "none.txt"), null);
        Assert.True(((global::Relay.Notice.Status)Next(failed)).Item.IsFailed);
        // A missing events file gives a Failed status and exit code 1.
        Assert.Equal(1, ((global::Relay.Notice.Exited)Next(failed)).code);
    }
}
