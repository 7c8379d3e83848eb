// Stands in for the game (ArenaTowerDefense.exe, a Godot export that is not rebuilt here). It is
// the other program of the protocol, so it uses none of the project's code: it connects to the
// hub's WebSocket given by --ws-url, prints each text it receives and answers each command with the
// events the real game sends, computed from the command and the little state it keeps.
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

static class Game
{
    static readonly string[] monsters = { "orc", "coveiro", "guerreiro", "vampiro", "fantasma", "ogro", "zumbi", "esqueleto" };

    // The little state: the towers' full hp (set by "towers"), each team's towers and monsters.
    static int towerHp = 30000;
    static int towersBlue = 30000, towersRed = 30000;
    static int monstersBlue, monstersRed;

    // Relaxed escaping keeps "Lendários" readable in the printed replies; it is still valid JSON.
    static readonly JsonSerializerOptions json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static JsonObject error(string message) => new() { ["event"] = "error", ["message"] = message };

    static string text(JsonNode node, string name) =>
        node?[name] is JsonValue v && v.TryGetValue(out string s) ? s : null;

    static int? number(JsonNode node, string name) =>
        node?[name] is JsonValue v && v.TryGetValue(out int n) ? n : null;

    /// <summary>One command in, one event out; anything unreadable becomes an error event.</summary>
    static JsonObject answer(string message)
    {
        JsonNode cmd;
        try { cmd = JsonNode.Parse(message); }
        catch (JsonException ex) { return error("comando ilegível: " + ex.Message); }
        if (cmd is not JsonObject) return error("comando ilegível: não é um objeto JSON");

        switch (text(cmd, "cmd"))
        {
            case "spawn":
                string team = text(cmd, "team"), monster = text(cmd, "monster");
                int count = number(cmd, "count") ?? 1;
                if (team != "blue" && team != "red") return error($"time desconhecido: '{team}'");
                if (!monsters.Contains(monster)) return error($"monstro desconhecido: '{monster}'");
                if (count < 1 || count > 50) return error($"quantidade fora de 1 a 50: {count}");
                if (team == "blue") monstersBlue += count; else monstersRed += count;
                return new() { ["event"] = "spawned", ["team"] = team, ["monster"] = monster, ["count"] = count };
            case "reset":
                towersBlue = towersRed = towerHp;
                monstersBlue = monstersRed = 0;
                return new() { ["event"] = "reset" };
            case "status":
                return new()
                {
                    ["event"] = "status",
                    ["towers"] = new JsonObject { ["blue"] = towersBlue, ["red"] = towersRed },
                    ["monsters"] = new JsonObject { ["blue"] = monstersBlue, ["red"] = monstersRed },
                    ["period"] = "dia",
                    ["over"] = false,
                };
            case "teams":
                string blue = text(cmd["blue"], "name"), red = text(cmd["red"], "name");
                if (blue == null || red == null) return error("times sem nome");
                return new() { ["event"] = "teams", ["names"] = new JsonObject { ["blue"] = blue, ["red"] = red } };
            case "towers":
                if (number(cmd, "hp") is not int hp || hp <= 0) return error("torres sem vida válida");
                towerHp = towersBlue = towersRed = hp;
                return new() { ["event"] = "towers", ["hp"] = hp };
            case "demo":
                if (cmd["on"] is not JsonValue on || !on.TryGetValue(out bool isOn)) return error("demo sem on");
                return new() { ["event"] = "demo", ["on"] = isOn };
            case var other:
                return error($"comando desconhecido: '{other}'");
        }
    }

    static async Task<int> Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        string url = args.FirstOrDefault(a => a.StartsWith("--ws-url=", StringComparison.Ordinal))?["--ws-url=".Length..]
            ?? "ws://127.0.0.1:8765";

        // Ctrl+C and SIGTERM end the game cleanly: the pending receive is cancelled.
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; stop.Cancel(); });

        // The hub opens its server before launching the game, but a few retries cover a slow start;
        // a ClientWebSocket connects once, so each attempt takes a fresh one.
        ClientWebSocket socket;
        for (int attempt = 1; ; attempt++)
        {
            socket = new ClientWebSocket();
            try { await socket.ConnectAsync(new Uri(url), stop.Token); break; }
            catch (Exception ex) when (attempt < 10 && !stop.IsCancellationRequested && ex is WebSocketException)
            { await Task.Delay(1000, stop.Token); }
            catch (Exception ex) { Console.WriteLine($"jogo: não conectei em {url}: {ex.Message}"); return 1; }
        }
        Console.WriteLine($"jogo: conectado em {url}");

        var buffer = new byte[4096];
        var message = new System.IO.MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult r = await socket.ReceiveAsync(buffer, stop.Token);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    Console.WriteLine("jogo: o servidor fechou a conexão");
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    break;
                }
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                string received = Encoding.UTF8.GetString(message.ToArray());
                message.SetLength(0);
                Console.WriteLine("jogo recebeu: " + received);
                string reply = answer(received).ToJsonString(json);
                Console.WriteLine("jogo respondeu: " + reply);
                await socket.SendAsync(Encoding.UTF8.GetBytes(reply), WebSocketMessageType.Text, true, stop.Token);
            }
        }
        catch (OperationCanceledException) { Console.WriteLine("jogo: encerrado"); }
        catch (WebSocketException ex) { Console.WriteLine("jogo: conexão perdida: " + ex.Message); }
        return 0;
    }
}
