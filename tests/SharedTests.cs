/*
 * Tests the shared game logic through its public functions: ArenaRules turns chat, gift and like
 * events into spawn commands and notes; GiftCatalog decodes, searches, merges and saves gift
 * lists; ArenaConfig loads, migrates and picks tiers; Protocol encodes commands and decodes game
 * events. The rules tests feed events one by one through a local helper that carries the state
 * forward and collects every command and note in order. The catalog and config tests write to the
 * real files at GiftCatalog.path and ArenaConfig.path and delete them at the end.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Xunit;
using static Live;
using static Protocol;

public class ArenaRulesTests
{
    /// <summary>
    /// Every rules test shares the default configuration unless it builds its own, so the tier,
    /// like and power expectations below follow from ArenaConfig.defaults.
    /// </summary>
    static readonly ArenaConfig.Config Config = ArenaConfig.defaults;
    static Viewer Ana => new Viewer("1", "ana", "Ana");
    /// <summary>
    /// Bia has an empty third field, and the spawn test below expects her user value to be "bia",
    /// the second field.
    /// </summary>
    static Viewer Bia => new Viewer("2", "bia", "");

    /// <summary>
    /// Passes each event the state returned by the previous one. It appends that call's commands
    /// and notes to the running totals, so the result holds the final state and everything
    /// produced, in event order. With no events it returns the given state and empty lists.
    /// </summary>
    static ArenaRules.Outcome Run(ArenaRules.State state, params LiveEvent[] events)
    {
        ArenaRules.Outcome outcome = new ArenaRules.Outcome(state, FSharpList<Command>.Empty, FSharpList<string>.Empty);
        ArenaRules.Outcome all = outcome;
        foreach (LiveEvent e in events)
        {
            // Every call passes Team.Red as the team argument. In the likes test, Ana has no team
            // and both teams are empty, and her spawn lands on red.
            outcome = ArenaRules.handle(Config, Team.Red, outcome.State, e);
            all = new ArenaRules.Outcome(outcome.State, ListModule.Append(all.Commands, outcome.Commands), ListModule.Append(all.Notes, outcome.Notes));
        }
        return all;
    }

    /// <summary>
    /// The gift id "5655" and name "Rosa" are fixed, which is why the expected notes read "Rosa (id
    /// 5655)". Repeat is the count carried by the event and end marks its final tick.
    /// </summary>
    static Gift GiftOf(Viewer v, int coins, bool streak, int repeat, bool end, string group = "g1") =>
        new Gift(v, "5655", "Rosa", coins, "", streak, group, repeat, end);

    /// <summary>
    /// Casts every command to Command.Spawn, so any other command kind makes the test throw instead
    /// of being skipped.
    /// </summary>
    static int Spawned(ArenaRules.Outcome o) => o.Commands.Sum(c => ((Command.Spawn)c).Item.Count.Item);

    [Fact]
    public void ChatCommandsJoinAndMoveTeamsIgnoringCaseAndSpaces()
    {
        // The leading and trailing spaces and the upper case still match the blue join command.
        var joined = Run(ArenaRules.empty, LiveEvent.NewChat(Ana, "  !AZUL "));
        Assert.Equal(Team.Blue, joined.State.Teams["1"]);
        Assert.Equal("Ana (@ana) entrou no time azul", Assert.Single(joined.Notes));

        var again = Run(joined.State, LiveEvent.NewChat(Ana, "!azul"));
        // Joining the team the viewer is already on changes nothing and produces no note.
        Assert.Empty(again.Notes);

        // Bia's plain chat message is not a command: she gets no team and no note, so the count
        // stays at one.
        var moved = Run(joined.State, LiveEvent.NewChat(Ana, "!Vermelho"), LiveEvent.NewChat(Bia, "olá"));
        Assert.Equal(Team.Red, moved.State.Teams["1"]);
        Assert.Single(moved.Notes);
        Assert.Equal(1, moved.State.Teams.Count);
    }

    [Fact]
    public void GiftBelowTheFirstTierSpawnsNothingAndSaysWhy()
    {
        // Copies every default field except the tiers, leaving a single tier that starts at 10
        // coins, so a 5-coin gift falls below all tiers.
        var cheap = new ArenaConfig.Config(Config.JoinBlue, Config.JoinRed, Config.Likes,
            ListModule.OfArray(new[] { new ArenaConfig.CoinTier(10, Monster.Ogro) }), Config.Teams, Config.TowerHp);
        var o = ArenaRules.handle(cheap, Team.Blue, ArenaRules.empty, LiveEvent.NewGift(GiftOf(Ana, 5, false, 1, false)));
        Assert.Empty(o.Commands);
        Assert.Equal("Rosa (id 5655) não cria monstro: vale 5 moedas, menos que a primeira faixa (10 moedas)", Assert.Single(o.Notes));
        // A streak tick below every tier stays silent until its last tick.
        Assert.Empty(ArenaRules.handle(cheap, Team.Blue, ArenaRules.empty, LiveEvent.NewGift(GiftOf(Ana, 5, true, 2, false))).Notes);
    }

    [Fact]
    public void StreakTicksArePaidOnceAndNonStreakRepeatsCount()
    {
        // The repeat values 1, 3, 3, 5 are cumulative counts for one streak. The total of 5
        // matches the last count, not the 12 you would get by summing every tick, so the repeated
        // 3 is not paid twice.
        var ticks = Run(ArenaRules.empty,
            LiveEvent.NewGift(GiftOf(Ana, 1, true, 1, false)),
            LiveEvent.NewGift(GiftOf(Ana, 1, true, 3, false)),
            LiveEvent.NewGift(GiftOf(Ana, 1, true, 3, false)),
            LiveEvent.NewGift(GiftOf(Ana, 1, true, 5, true)));
        Assert.Equal(5, Spawned(ticks));
        // The final tick (end true) closes the streak, leaving no combo tracked.
        Assert.True(ticks.State.Combos.IsEmpty);

        // A non-streak gift is paid as coins times repeat in one go: a single spawn of 3, using
        // the default tier and power for 30 coins.
        var repeats = Run(ArenaRules.empty, LiveEvent.NewGift(GiftOf(Bia, 30, false, 3, true)));
        var spawn = ((Command.Spawn)Assert.Single(repeats.Commands)).Item;
        Assert.Equal(3, spawn.Count.Item);
        Assert.Equal(Monster.Vampiro, spawn.Monster);
        Assert.Equal("bia", spawn.User.Value);
        Assert.Equal(ArenaConfig.powerOf(30), spawn.Power);
    }

    [Fact]
    public void AGiverWithoutTeamJoinsTheSmallerTeam()
    {
        // Viewer "9" puts one person on red, so blue is the smaller team with zero members.
        var state = Run(ArenaRules.empty, LiveEvent.NewChat(new Viewer("9", "z", ""), "!vermelho")).State;
        var o = Run(state, LiveEvent.NewGift(GiftOf(Ana, 100, false, 1, true)));
        Assert.Equal(Team.Blue, ((Command.Spawn)o.Commands.Head).Item.Team);
        // Two notes: the automatic join comes first, ahead of the gift's own note.
        Assert.StartsWith("Ana (@ana) entrou no time azul (o que tinha menos gente)", o.Notes.Head);
        Assert.Equal(2, o.Notes.Length);
    }

    [Fact]
    public void LikesSpawnWholeBatchesAndKeepTheRemainder()
    {
        // 70 + 45 + 10 = 125 likes from the same viewer. One whole batch of 100 becomes a single
        // skeleton, and the leftover 25 stays stored under her id "1".
        var o = Run(ArenaRules.empty, LiveEvent.NewLike(Ana, 70), LiveEvent.NewLike(Ana, 45), LiveEvent.NewLike(Ana, 10));
        Assert.Equal(1, Spawned(o));
        Assert.Equal(Monster.Esqueleto, ((Command.Spawn)o.Commands.Head).Item.Monster);
        Assert.Equal(25, o.State.Likes["1"]);
        Assert.Contains("Ana (@ana): 100 likes → 1 × esqueleto (time vermelho)", o.Notes);
    }
}

public class GiftCatalogTests
{
    static GiftInfo G(string id, string name, int coins) => new GiftInfo(id, name, coins, "", 0);

    [Fact]
    public void DecodeRejectsBadJsonAndMissingGifts()
    {
        // Each decode failure comes back as an Error string in Portuguese rather than an
        // exception. The list position in the third message counts from 1.
        Assert.StartsWith("JSON inválido", GiftCatalog.decode("{nope").ErrorValue);
        Assert.Equal("falta o campo 'gifts'", GiftCatalog.decode("{\"updated\":\"x\"}").ErrorValue);
        Assert.Equal("presente 2 da lista sem id", GiftCatalog.decode("{\"gifts\":[{\"id\":1},{\"name\":\"x\"}]}").ErrorValue);
        // The numeric id 5655 becomes the string key "5655". An "updated" value that is not a date
        // yields null, and the source stays empty.
        var ok = GiftCatalog.decode("{\"gifts\":[{\"id\":5655,\"name\":\"Rosa\",\"coins\":1}],\"updated\":\"nada\"}").ResultValue;
        Assert.Equal("Rosa", ok.Gifts["5655"].Name);
        Assert.Null(ok.Updated);
        Assert.Equal("", ok.Source);
    }

    [Fact]
    public void SearchMatchesIdOrNameOrderedByCoinsThenName()
    {
        // The last gift's id is "ROSA" while its name is "Leão", so id matching can be checked
        // apart from name matching.
        var catalog = GiftCatalog.withRoomList("ana", DateTimeOffset.Now,
            ListModule.OfArray(new[] { G("1", "Rosa Grande", 5), G("2", "Abraço", 5), G("3", "rosa", 1), G("ROSA", "Leão", 9) }), GiftCatalog.empty);
        // The query is trimmed and compared without case. Results are ordered by coins, so "3" (1
        // coin) comes before "1" (5 coins).
        Assert.Equal(new[] { "3", "1" }, GiftCatalog.search(" rosa ", catalog).Select(g => g.Id));
        Assert.Equal(new[] { "ROSA" }, GiftCatalog.search("ROSA", catalog).Where(g => g.Name == "Leão").Select(g => g.Id));
        // An empty query returns every gift: 1 coin, then the two 5-coin gifts by name ("Abraço"
        // before "Rosa Grande"), then 9 coins.
        Assert.Equal(new[] { "3", "2", "1", "ROSA" }, GiftCatalog.search("", catalog).Select(g => g.Id));
    }

    [Fact]
    public void RoomListReplacesKnownIdsKeepsOthersAndEachSummaryBranch()
    {
        Assert.StartsWith("nenhuma lista salva ainda", GiftCatalog.summary(GiftCatalog.empty));
        // A catalog with no update time and no source counts as gifts seen only during lives,
        // which is the second summary branch.
        var lived = new GiftCatalog.Catalog(MapModule.OfList(ListModule.OfArray(new[] { Tuple.Create("1", G("1", "Velha", 1)), Tuple.Create("2", G("2", "Outra", 2)) })), null, "");
        Assert.Equal("2 na lista (só os que chegaram em lives)", GiftCatalog.summary(lived));
        var time = new DateTimeOffset(2026, 3, 5, 12, 0, 0, TimeSpan.Zero);
        // The room list replaces gift "1" and leaves gift "2" untouched, so the merged catalog
        // still has two entries.
        var room = GiftCatalog.withRoomList("ana", time, ListModule.OfArray(new[] { G("1", "Nova", 1) }), lived);
        Assert.Equal("Nova", room.Gifts["1"].Name);
        Assert.Equal("Outra", room.Gifts["2"].Name);
        // The fetch date is shown as day/month/year, so 5 March 2026 reads 05/03/2026.
        Assert.StartsWith("2 na lista da sala de @ana, buscada em 05/03/2026", GiftCatalog.summary(room));
        var shipped = GiftCatalog.initial();
        Assert.False(shipped.Gifts.IsEmpty);
        Assert.StartsWith($"{shipped.Gifts.Count} na lista que vem com o programa", GiftCatalog.summary(shipped));
    }

    [Fact]
    public void SavedCatalogLoadsBack()
    {
        var room = GiftCatalog.withRoomList("bia", DateTimeOffset.Now, ListModule.OfArray(new[] { G("7", "Donut", 30) }), GiftCatalog.empty);
        // Saves to the real file at GiftCatalog.path, which load reads back.
        GiftCatalog.save(room);
        var loaded = GiftCatalog.load().ResultValue;
        Assert.Equal("bia", loaded.Source);
        Assert.Equal(30, loaded.Gifts["7"].Coins);
        // A truncated file makes load return an error prefixed with the file path, and the file is
        // then removed so later runs start clean.
        File.WriteAllText(GiftCatalog.path, "[");
        Assert.StartsWith(GiftCatalog.path + ": JSON inválido", GiftCatalog.load().ErrorValue);
        File.Delete(GiftCatalog.path);
    }
}

public class ArenaConfigTests
{
    [Fact]
    public void LoadOrCreateCreatesLoadsMigratesAndRejects()
    {
        Directory.CreateDirectory(ArenaConfig.folder);
        // Removing the file first forces loadOrCreate into its create branch, which writes the
        // defaults to disk.
        File.Delete(ArenaConfig.path);
        var created = ArenaConfig.loadOrCreate().ResultValue;
        Assert.True(created.Item2.IsCreated);
        Assert.True(File.Exists(ArenaConfig.path));

        // Likes is null here and must survive a save and load as null. The blue team gets a custom
        // name and image while red keeps its default.
        var changed = new ArenaConfig.Config("!blue", "!red", null,
            ListModule.OfArray(new[] { new ArenaConfig.CoinTier(2, Monster.Orc), new ArenaConfig.CoinTier(50, Monster.Ogro) }),
            new PerTeam<TeamLook>(new TeamLook(TeamNameModule.create("Lendas").ResultValue, FSharpOption<string>.Some("/tmp/a.png")), ArenaConfig.defaultTeams.Red),
            TowerHpModule.create(48000).ResultValue);
        ArenaConfig.save(changed);
        var loaded = ArenaConfig.loadOrCreate().ResultValue;
        Assert.True(loaded.Item2.IsLoaded);
        Assert.Equal("!blue", loaded.Item1.JoinBlue);
        Assert.Null(loaded.Item1.Likes);
        Assert.Equal(new[] { 2, 50 }, loaded.Item1.Tiers.Select(t => t.From));
        Assert.Equal("Lendas", TeamNameModule.value(loaded.Item1.Teams.Blue.Name));
        Assert.Equal("/tmp/a.png", loaded.Item1.Teams.Blue.Image.Value);
        Assert.Equal(48000, TowerHpModule.value(loaded.Item1.TowerHp));

        // The older format lists gifts by id with coins and monster. Loading it reports Migrated
        // and turns them into tiers sorted by coins, so orc (1) comes before ogro (20).
        File.WriteAllText(ArenaConfig.path, "{\"gifts\":[{\"id\":\"1\",\"coins\":20,\"monster\":\"ogro\"},{\"id\":\"2\",\"coins\":1,\"monster\":\"orc\"}]}");
        var migrated = ArenaConfig.loadOrCreate().ResultValue;
        Assert.True(migrated.Item2.IsMigrated);
        Assert.Equal(new[] { Monster.Orc, Monster.Ogro }, migrated.Item1.Tiers.Select(t => t.Monster));

        // An unknown monster name makes the whole load fail, with the name in the message.
        // Malformed JSON below also fails instead of falling back to defaults.
        File.WriteAllText(ArenaConfig.path, "{\"tiers\":[{\"from\":1,\"monster\":\"dragão\"}]}");
        Assert.Contains("dragão", ArenaConfig.loadOrCreate().ErrorValue);
        File.WriteAllText(ArenaConfig.path, "{");
        Assert.True(ArenaConfig.loadOrCreate().IsError);
        File.Delete(ArenaConfig.path);
    }

    [Fact]
    public void TierForPicksTheHighestLowerBoundNotAboveTheCoins()
    {
        var tiers = ArenaConfig.defaultTiers;
        // Zero coins is below the first default tier, so no tier is returned.
        Assert.Null(ArenaConfig.tierFor(0, tiers));
        Assert.Equal(Monster.Orc, ArenaConfig.tierFor(4, tiers).Value.Monster);
        Assert.Equal(Monster.Guerreiro, ArenaConfig.tierFor(10, tiers).Value.Monster);
        // A very large amount falls into the highest tier whose lower bound it reaches.
        Assert.Equal(Monster.Zumbi, ArenaConfig.tierFor(50000, tiers).Value.Monster);
        Assert.Equal("x1", PowerModule.label(ArenaConfig.powerOf(1)));
        // The power label uses a decimal comma, so a power of 2.5 shows as "x2,5".
        Assert.Equal("x2,5", PowerModule.label(ArenaConfig.powerOf(30)));
        Assert.Equal(PowerModule.one, ArenaConfig.powerOfMonster(Monster.Esqueleto, ArenaConfig.defaults));
    }
}

public class ProtocolTests
{
    [Fact]
    public void EachCommandEncodes()
    {
        var spawn = Command.NewSpawn(new Spawn(Team.Red, Monster.Ogro, CountModule.create(3).ResultValue,
            FSharpOption<Placement>.Some(Placement.NewLane(Lane.Top)), FSharpOption<string>.Some("ana"), PowerModule.create(2.5).ResultValue));
        // Fields come out in a fixed order, and a lane placement is written as "lane". The test
        // expects "user" to appear only when a user is given.
        Assert.Equal("{\"cmd\":\"spawn\",\"team\":\"red\",\"monster\":\"ogro\",\"count\":3,\"power\":2.5,\"lane\":\"top\",\"user\":\"ana\"}", CommandModule.encode(spawn));
        var z = Command.NewSpawn(new Spawn(Team.Blue, Monster.Orc, CountModule.one, FSharpOption<Placement>.Some(Placement.NewZ(1.5)), null, PowerModule.one));
        // A Z placement is written as a "z" number instead of a lane, and the absent user leaves
        // out the "user" field.
        Assert.Equal("{\"cmd\":\"spawn\",\"team\":\"blue\",\"monster\":\"orc\",\"count\":1,\"power\":1,\"z\":1.5}", CommandModule.encode(z));
        Assert.Equal("{\"cmd\":\"reset\"}", CommandModule.encode(Command.Reset));
        Assert.Equal("{\"cmd\":\"status\"}", CommandModule.encode(Command.Status));
        Assert.Equal("{\"cmd\":\"towers\",\"hp\":48000}", CommandModule.encode(Command.NewTowers(TowerHpModule.create(48000).ResultValue)));
        Assert.Equal("{\"cmd\":\"demo\",\"on\":true}", CommandModule.encode(Command.NewDemo(true)));
        var teams = new PerTeam<TeamLook>(new TeamLook(TeamNameModule.create(" Os Brabos ").ResultValue, FSharpOption<string>.Some("a.png")), ArenaConfig.defaultTeams.Red);
        // The team name is trimmed on creation (" Os Brabos " becomes "Os Brabos"), and an image
        // with no value is written as JSON null.
        Assert.Equal("{\"cmd\":\"teams\",\"blue\":{\"name\":\"Os Brabos\",\"image\":\"a.png\"},\"red\":{\"name\":\"Vermelho\",\"image\":null}}", CommandModule.encode(Command.NewTeams(teams)));
    }

    [Fact]
    public void EachEventTheGameSendsDecodes()
    {
        // Unwraps the decoded result, so a decode failure shows up as an exception in the test.
        Event Ok(string text) => EventModule.decode(text).ResultValue;
        Assert.Equal("spawned: 3 × ogro (red)", Terminal.describe(Ok("{\"event\":\"spawned\",\"team\":\"red\",\"monster\":\"ogro\",\"count\":3}")));
        Assert.True(Ok("{\"event\":\"reset\"}").IsReset);
        Assert.Equal("status: torres blue 100 · red 90 | monstros blue 2 · red 0 | período noite | partida encerrada",
            Terminal.describe(Ok("{\"event\":\"status\",\"towers\":{\"blue\":100,\"red\":90},\"monsters\":{\"blue\":2,\"red\":0},\"period\":\"noite\",\"over\":true}")));
        Assert.Equal("erro: ops", Terminal.describe(Ok("{\"event\":\"error\",\"message\":\"ops\"}")));
        Assert.Equal("game_over: venceu o time blue", Terminal.describe(Ok("{\"event\":\"game_over\",\"winner\":\"blue\"}")));
        Assert.Equal("times: blue \"A\" · red \"B\"", Terminal.describe(Ok("{\"event\":\"teams\",\"names\":{\"blue\":\"A\",\"red\":\"B\"}}")));
        Assert.Equal("torres: 500 de vida cada", Terminal.describe(Ok("{\"event\":\"towers\",\"hp\":500}")));
        Assert.Equal("demonstração: marca d'água fora da tela", Terminal.describe(Ok("{\"event\":\"demo\",\"on\":false}")));
    }

    [Fact]
    public void BadTextsDecodeToErrors()
    {
        Assert.StartsWith("JSON inválido", EventModule.decode("não é json").ErrorValue);
        Assert.Equal("campo 'event' ausente ou inválido", EventModule.decode("[1]").ErrorValue);
        Assert.Equal("evento desconhecido: 'voar'", EventModule.decode("{\"event\":\"voar\"}").ErrorValue);
        // A winner that is not a known team is reported with the bad value quoted.
        Assert.StartsWith("winner: 'verde' não existe", EventModule.decode("{\"event\":\"game_over\",\"winner\":\"verde\"}").ErrorValue);
        Assert.Equal("campo 'count' ausente ou inválido", EventModule.decode("{\"event\":\"spawned\",\"team\":\"red\",\"monster\":\"orc\",\"count\":\"x\"}").ErrorValue);
    }

    [Fact]
    public void CountsSplitIntoPartsOfAtMostTheMaximum()
    {
        // 120 splits into parts of at most 50: 50, 50 and the remaining 20. Zero gives no parts,
        // and 51 is rejected by create.
        Assert.Equal(new[] { 50, 50, 20 }, CountModule.split(120).Select(c => c.Item));
        Assert.Empty(CountModule.split(0));
        Assert.True(CountModule.create(51).IsError);
    }
}
