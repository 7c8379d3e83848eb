using System;
using System.Text;
using Microsoft.FSharp.Core;

/// O servidor de teste: abre a porta do jogo como o hub faria e manda ao jogo os comandos que o
/// GM digita, mostrando o que o jogo responde.
internal static class TestServerProgram
{
    /// <summary>
    /// Notices arrive on the server's background threads; Console.WriteLine is thread-safe, so
    /// they are printed as they come, between the GM's typed lines.
    /// </summary>
    static void show(GameServer.Notice notice)
    {
        static string count(int n) => n == 1 ? "1 conectado" : $"{n} conectados";
        Console.WriteLine(notice switch
        {
            GameServer.Notice.Connected c => $"jogo conectou ({count(c.clients)})",
            GameServer.Notice.Disconnected d => $"jogo desconectou ({count(d.clients)})",
            GameServer.Notice.Received { Item2.IsOk: true } r => "jogo: " + Terminal.describe(r.Item2.ResultValue),
            GameServer.Notice.Received r => $"texto do jogo não entendido ({r.Item2.ErrorValue}): {r.Text}",
            _ => notice.ToString(),
        });
    }

    static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        Console.InputEncoding = Encoding.UTF8;
        int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
        using var server = new GameServer.Server(port, FuncConvert.FromAction<GameServer.Notice>(show));
        server.Start();
        Console.WriteLine($"esperando o jogo em ws://127.0.0.1:{server.Port}");
        Console.WriteLine(Terminal.usage);

        // Reads until EOF (Ctrl+D, or Ctrl+Z then Enter on Windows); the using closes the games.
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            FSharpResult<Protocol.Command, string> parsed = Terminal.ParseCommand(line, null);
            if (parsed.IsError)
                Console.WriteLine(parsed.ErrorValue);
            else if (!server.SendTo(Protocol.CommandModule.encode(parsed.ResultValue)).GetAwaiter().GetResult())
                Console.WriteLine("nenhum jogo conectado: o comando não chegou");
        }
        return 0;
    }
}
