/*
 * Tests the WebSocket game server directly on a loopback port chosen by the OS, plus the terminal
 * command parser and its JSON encoder. Notices raised on the server's threads are collected in a
 * blocking queue and taken one at a time within ten seconds, so each assertion waits for the event
 * it expects in arrival order. TerminalTests parse lines with Terminal.ParseCommand, then compare
 * either the encoded JSON or the first error reported.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Core;
using Xunit;
using static Protocol;

public class GameServerTests
{
    /// <summary>
    /// Blocks up to 10 s for the next notice.
    /// </summary>
    static GameServer.Notice Next(BlockingCollection<GameServer.Notice> notices) =>
        notices.TryTake(out var n, TimeSpan.FromSeconds(10)) ? n : throw new TimeoutException("no notice");

    [Fact]
    public async Task ClientsConnectSendAndReceiveOverLoopback()
    {
        var notices = new BlockingCollection<GameServer.Notice>();
        using var server = new GameServer.Server(0, FuncConvert.FromAction<GameServer.Notice>(notices.Add));
        server.Start();
        // With no client connected, SendTo returns false and sends nothing.
        Assert.False(await server.SendTo("ninguém"));

        using var client = new ClientWebSocket();
        await client.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Port}"), CancellationToken.None);
        // Connected carries the number of clients after the join.
        Assert.Equal(1, ((GameServer.Notice.Connected)Next(notices)).clients);

        await client.SendAsync(Encoding.UTF8.GetBytes("{\"event\":\"towers\",\"hp\":900}"), WebSocketMessageType.Text, true, CancellationToken.None);
        var good = (GameServer.Notice.Received)Next(notices);
        // A valid event arrives as Received with an Ok result, which Terminal.describe turns into
        // text.
        Assert.Equal("torres: 900 de vida cada", Terminal.describe(good.Item2.ResultValue));
        await client.SendAsync(Encoding.UTF8.GetBytes("lixo"), WebSocketMessageType.Text, true, CancellationToken.None);
        var bad = (GameServer.Notice.Received)Next(notices);
        Assert.Equal("lixo", bad.Text);
        // Text that cannot be parsed is still delivered, with its raw text and an Error result.
        Assert.True(bad.Item2.IsError);

        // With a client connected, SendTo returns true, and the client receives the encoded
        // command unchanged.
        Assert.True(await server.SendTo(CommandModule.encode(Command.Reset)));
        var buffer = new byte[256];
        var got = await client.ReceiveAsync(buffer, CancellationToken.None);
        Assert.Equal("{\"cmd\":\"reset\"}", Encoding.UTF8.GetString(buffer, 0, got.Count));

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "fim", CancellationToken.None);
        // A normal close yields Disconnected with the count back at 0, and sending fails again.
        Assert.Equal(0, ((GameServer.Notice.Disconnected)Next(notices)).clients);
        Assert.False(await server.SendTo("ninguém"));
    }

    [Fact]
    public void ATakenPortThrows()
    {
        using var first = new GameServer.Server(0, FuncConvert.FromAction<GameServer.Notice>(_ => { }));
        first.Start();
        // Both the construction and Start sit inside the lambda, so the test passes whichever of
        // them throws on the port already in use.
        Assert.ThrowsAny<Exception>(() =>
        {
            var second = new GameServer.Server(first.Port, FuncConvert.FromAction<GameServer.Notice>(_ => { }));
            second.Start();
        });
    }
}

public class TerminalTests
{
    static Command Ok(string line) => Terminal.ParseCommand(line, null).ResultValue;
    static string Error(string line) => Terminal.ParseCommand(line, null).ErrorValue;

    [Fact]
    public void EachCommandFormParses()
    {
        // Extra spaces are ignored. "3" is the count, "x2" the power, "top" the lane and "@ana"
        // the user, and the encoder writes the fields in a fixed order.
        var full = ((Command.Spawn)Ok("spawn  blue orc 3 top x2 @ana")).Item;
        Assert.Equal("{\"cmd\":\"spawn\",\"team\":\"blue\",\"monster\":\"orc\",\"count\":3,\"power\":2,\"lane\":\"top\",\"user\":\"ana\"}", CommandModule.encode(Command.NewSpawn(full)));
        var plain = ((Command.Spawn)Ok("spawn red ogro")).Item;
        Assert.Equal(1, plain.Count.Item);
        Assert.Null(plain.Placement);
        // When omitted, count is 1, there is no placement and power is PowerModule.one.
        Assert.Equal(PowerModule.one, plain.Power);
        // "z=1.5" gives a Z placement of 1.5.
        Assert.Equal(1.5, ((Placement.Z)((Command.Spawn)Ok("spawn red ogro X2,5 z=1.5")).Item.Placement.Value).Item);
        Assert.Equal(Lane.Bottom, ((Placement.LaneCase)((Command.Spawn)Ok("spawn red ogro bottom")).Item.Placement.Value).Item);
        // "|" splits the two team names, and "foto=" attaches an image to the red team only, so
        // blue's image encodes as null.
        Assert.Equal("{\"cmd\":\"teams\",\"blue\":{\"name\":\"Os Lendários\",\"image\":null},\"red\":{\"name\":\"Os Brabos\",\"image\":\"b.png\"}}",
            CommandModule.encode(Ok("times Os Lendários | Os Brabos foto= b.png")));
        Assert.Equal("{\"cmd\":\"towers\",\"hp\":48000}", CommandModule.encode(Ok("torres 48000")));
        Assert.Equal("{\"cmd\":\"demo\",\"on\":false}", CommandModule.encode(Ok("demo off")));
        // Reset and Status parse to the very same case objects, as Assert.Same checks.
        Assert.Same(Command.Reset, Ok("reset"));
        Assert.Same(Command.Status, Ok("status"));
    }

    [Fact]
    public void ErrorsComeInTheirOrder()
    {
        // Each line carries several errors, and the reported one shows the order of checks: team,
        // then monster, then power, then a repeated power, then lane, then count, then extra
        // arguments.
        Assert.StartsWith("time: 'verde' não existe", Error("spawn verde dragão x0 meio"));
        Assert.StartsWith("monstro: 'dragão' não existe", Error("spawn blue dragão x0 meio"));
        Assert.StartsWith("força: 0 fora", Error("spawn blue orc x0 meio"));
        // Two power tokens such as "x2 x3" are reported before any later argument is looked at.
        Assert.Equal("spawn com mais de uma força", Error("spawn blue orc x2 x3"));
        Assert.StartsWith("ponte: 'meio' não existe", Error("spawn blue orc 2 meio"));
        Assert.StartsWith("quantidade: 99 fora", Error("spawn blue orc 99"));
        Assert.StartsWith("spawn tem argumentos demais", Error("spawn blue orc 2 top 3"));
        Assert.StartsWith("torres: 'muita' não é um número", Error("torres muita"));
        // A number that is well formed but out of range gives a range error, unlike "muita", which
        // is not a number at all.
        Assert.StartsWith("vida das torres: 5 fora", Error("torres 5"));
        Assert.StartsWith("times: separe os dois times com |", Error("times Só um"));
        Assert.Equal("foto= sem o caminho do arquivo", Error("times A foto= | B"));
        // "demo" followed by anything other than on or off counts as an unknown command.
        Assert.StartsWith("comando desconhecido", Error("demo talvez"));
        Assert.StartsWith("comando desconhecido", Error("voar azul"));
    }
}
