// Stands in for the relay program that reaches TikTok Live for the hub (Relay.Relay starts it).
// Instead of a live it plays back a file the tester writes: RELAY_EVENTS names a text file with
// one event per line, already in the relay's output format (JSON, "type" chat, gift, like or
// gifts). Usage: relay <user> [--gifts-only]
// It prints {"status":"connected"} (or {"status":"failed","reason":...} and exits 1 when the file
// is unset or missing). Normally it then prints every line, RELAY_DELAY_MS apart (default 200),
// then {"status":"disconnected"}, and exits 0. With --gifts-only it prints only the lines whose
// "type" is "gifts" and exits 0.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

Console.OutputEncoding = new UTF8Encoding(false);
string user = args.FirstOrDefault(a => !a.StartsWith("--"));
bool giftsOnly = args.Contains("--gifts-only");
string file = Environment.GetEnvironmentVariable("RELAY_EVENTS");

string failure =
    string.IsNullOrWhiteSpace(user) ? "relay de teste: falta o usuário da live"
    : string.IsNullOrWhiteSpace(file) ? "relay de teste: RELAY_EVENTS não definido"
    : !File.Exists(file) ? "relay de teste: arquivo de eventos não encontrado: " + file
    : null;
if (failure != null)
{
    Console.WriteLine(new JsonObject { ["status"] = "failed", ["reason"] = failure }.ToJsonString());
    return 1;
}

Console.WriteLine("{\"status\":\"connected\"}");
int delay = int.TryParse(Environment.GetEnvironmentVariable("RELAY_DELAY_MS"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int ms) ? ms : 200;

foreach (string line in File.ReadLines(file).Where(l => l.Trim() != ""))
{
    if (giftsOnly)
    {
        if (typeOf(line) == "gifts") Console.WriteLine(line);
        continue;
    }
    if (delay > 0) Thread.Sleep(delay);
    Console.WriteLine(line);
}

if (!giftsOnly) Console.WriteLine("{\"status\":\"disconnected\"}");
return 0;

static string typeOf(string line)
{
    try { return JsonNode.Parse(line)?["type"]?.GetValue<string>(); }
    catch (Exception) { return null; }
}
