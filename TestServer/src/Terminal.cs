/*
 * Turns one terminal line typed by the GM into a Protocol Command, or into an error text for the
 * terminal to show, and renders events back as terminal lines. ParseCommand splits the line on
 * spaces and dispatches on the first word. The spawn and times commands are handed to helpers that
 * chain F# Result values through andThen, so the first failing step's message is returned and no
 * later step runs. The parsers here check only syntax, and the Protocol create functions decide
 * whether values are in range.
 */
using System;
using System.Globalization;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static Protocol;

/// Gramática do terminal. O texto do GM vira um Command válido ou uma mensagem
/// de erro para o terminal exibir.
public static partial class Terminal
{
    /// <summary>
    /// This text is appended to the unknown-command and too-many-arguments errors, so it has to
    /// match the grammar parsed below.
    /// </summary>
    public static string usage =>
        "spawn <time> <monstro> [quantidade] [top|bottom|z=<número>] [x<força>] [@nome] · reset · status" +
        " · times <nome azul> [foto=<arquivo>] | <nome vermelho> [foto=<arquivo>] · torres <vida> · demo on|off";

    /// <summary>
    /// Wraps F# Result.Bind for C# lambdas: an Error passes through unchanged and next is never
    /// called, while an Ok value is handed to next.
    /// </summary>
    static FSharpResult<TOut, string> andThen<TIn, TOut>(
        FSharpResult<TIn, string> value, Func<TIn, FSharpResult<TOut, string>> next) =>
        result.Bind(value, FSharpFunc<TIn, FSharpResult<TOut, string>>.FromConverter(x => next(x)));

    /// <summary>
    /// Only integer syntax is checked here; CountModule.create applies the range rule. For example,
    /// "3" goes to create(3), and "três" becomes an error that quotes the text.
    /// </summary>
    internal static FSharpResult<Count, string> parseCount(string text) =>
        int.TryParse(text, out var n)
            ? CountModule.create(n)
            : FSharpResult<Count, string>.NewError($"quantidade: '{text}' não é um número");

    internal static FSharpResult<Placement, string> parsePlacement(string text)
    {
        // The text after "z=" is read with the invariant culture and without thousands separators,
        // so "z=1.5" gives Z(1.5) but "z=1,5" is an error.
        if (text.StartsWith("z=", StringComparison.Ordinal))
            return double.TryParse(text[2..], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                ? FSharpResult<Placement, string>.NewOk(Placement.NewZ(v))
                : FSharpResult<Placement, string>.NewError($"posição: '{text}' não é um número");

        // Any token without the "z=" prefix must be a Lane wire name, such as top or bottom from
        // the usage text.
        return andThen(parseWire<Lane>("ponte", text),
            lane => FSharpResult<Placement, string>.NewOk(Placement.NewLane(lane)));
    }

    /// <summary>
    /// Skips the leading x and turns a comma into a dot, so "x2,5" and "x2.5" both give 2.5 before
    /// PowerModule.create checks it. Callers pass only tokens accepted by isPower.
    /// </summary>
    internal static FSharpResult<Power, string> parsePower(string text) =>
        double.TryParse(text[1..].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? PowerModule.create(v)
            : FSharpResult<Power, string>.NewError($"força: '{text}' não é um número (ex.: x2.5)");

    /// <summary>
    /// A bare "x", or an x followed by a non-digit, fails this test and stays among the other
    /// arguments.
    /// </summary>
    internal static bool isPower(string text) =>
        text.Length > 1 && (text[0] == 'x' || text[0] == 'X') && char.IsDigit(text[1]);

    internal static FSharpResult<Command, string> parseSpawn(
        string team, string monster, FSharpList<string> rest)
    {
        // Reversing the list exposes the last token as the head. Only the last token can be the
        // user.
        var tail = ListModule.Reverse(rest);
        FSharpOption<string> user = null;
        FSharpList<string> body = rest;
        if (!tail.IsEmpty
            && tail.Head.StartsWith("@", StringComparison.Ordinal) && tail.Head.Length > 1)
        {
            user = FSharpOption<string>.Some(tail.Head[1..]);
            body = ListModule.Reverse(tail.Tail);
        }
        // Partition keeps the original order in both lists, so count still comes before placement
        // in others.
        var (powers, others) = ListModule.Partition(FSharpFunc<string, bool>.FromConverter(isPower), body);

        // Team and monster are parsed before the other arguments, so an error in either is
        // reported first.
        return andThen(parseWire<Team>("time", team), t =>
            andThen(parseWire<Monster>("monstro", monster), m =>
            {
                // With no power token the power is PowerModule.one. More than one power token is
                // an error.
                FSharpResult<Power, string> power =
                    powers.IsEmpty ? FSharpResult<Power, string>.NewOk(PowerModule.one)
                    : powers.Tail.IsEmpty ? parsePower(powers.Head)
                    : FSharpResult<Power, string>.NewError("spawn com mais de uma força");

                return andThen(power, p =>
                {
                    FSharpResult<(Count, FSharpOption<Placement>), string> placement;

                    // A single token is a count if it parses as an int and a placement otherwise.
                    // So "5" is a count and "z=5" is a placement.
                    if (others.IsEmpty)
                        placement = FSharpResult<(Count, FSharpOption<Placement>), string>.NewOk((CountModule.one, null));
                    else if (others.Tail.IsEmpty)
                        placement = int.TryParse(others.Head, out _)
                            ? andThen(parseCount(others.Head), c =>
                                FSharpResult<(Count, FSharpOption<Placement>), string>.NewOk((c, null)))
                            : andThen(parsePlacement(others.Head), pl =>
                                FSharpResult<(Count, FSharpOption<Placement>), string>.NewOk(
                                    (CountModule.one, FSharpOption<Placement>.Some(pl))));
                    else if (others.Tail.Tail.IsEmpty)
                        placement = andThen(parseCount(others.Head), c =>
                            andThen(parsePlacement(others.Tail.Head), pl =>
                                FSharpResult<(Count, FSharpOption<Placement>), string>.NewOk(
                                    (c, FSharpOption<Placement>.Some(pl)))));
                    else
                        placement = FSharpResult<(Count, FSharpOption<Placement>), string>.NewError(
                            $"spawn tem argumentos demais. Comandos: {usage}");

                    return andThen(placement, x => FSharpResult<Command, string>.NewOk(
                        Command.NewSpawn(new Spawn(t, m, x.Item1, x.Item2, user, p))));
                });
            }));
    }

    internal static FSharpResult<TeamLook, string> parseLook(string text)
    {
        // Everything before the first "foto=" is the name, passed untrimmed to
        // TeamNameModule.create. The trimmed remainder is the picture path, so "Azul foto= " is
        // rejected for an empty path.
        int index = text.IndexOf("foto=", StringComparison.Ordinal);
        string name = index < 0 ? text : text[..index];
        FSharpOption<string> pic = index < 0 ? null : FSharpOption<string>.Some(text[(index + 5)..].Trim());

        if (pic != null && pic.Value.Length == 0)
            return FSharpResult<TeamLook, string>.NewError("foto= sem o caminho do arquivo");

        return andThen(TeamNameModule.create(name),
            n => FSharpResult<TeamLook, string>.NewOk(new TeamLook(n, pic)));
    }

    internal static FSharpResult<Command, string> parseTeams(string rest)
    {
        // Exactly one '|' is accepted. A line with no bar, or with two or more bars, gives the
        // example error.
        var segments = rest.Split('|');
        if (segments.Length == 2)
            return andThen(parseLook(segments[0]), blue =>
                andThen(parseLook(segments[1]), red =>
                    FSharpResult<Command, string>.NewOk(Command.NewTeams(new PerTeam<TeamLook>(blue, red)))));

        return FSharpResult<Command, string>.NewError(
            "times: separe os dois times com | (ex.: times Os Lendários | Os Brabos)");
    }

    /// Como o evento aparece na linha do terminal.
    public static string describe(Event e) => e switch
    {
        Event.Spawned s =>
            $"spawned: {s._count} × {Wire.name(s._monster)} ({Wire.name(s._team)})",

        { IsReset: true } => "reset: partida reiniciada",

        Event.Status st =>
            $"status: torres blue {st.item.towers.blue} · red {st.item.towers.red}" +
            $" | monstros blue {st.item.monsters.blue} · red {st.item.monsters.red}" +
            $" | período {Wire.name(st.item.period)}" +
            (st.item.over ? " | partida encerrada" : ""),

        Event.Error err => $"erro: {err._message}",

        Event.GameOver go => $"game_over: venceu o time {Wire.name(go._winner)}",

        Event.Teams t => $"times: blue \"{t._names.blue}\" · red \"{t._names.red}\"",

        Event.Towers tw => $"torres: {tw._hp} de vida cada",

        Event.Demo d => d._on ? "demonstração: marca d'água na tela" : "demonstração: marca d'água fora da tela",
    };

    internal static FSharpResult<Command, string> ParseCommand(string line, Unit unitVar)
    {
        // Words are split on single spaces with empty entries dropped, so repeated spaces do not
        // create empty arguments.
        var words = ListModule.OfArray(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (!words.IsEmpty)
        {
            var args = words.Tail;

            // Each keyword checks its argument count. A wrong count, as in "torres" alone or "demo
            // maybe", falls through to the unknown-command error.
            if (words.Head == "torres" && !args.IsEmpty && args.Tail.IsEmpty)
                return int.TryParse(args.Head, out var hp)
                    ? andThen(TowerHpModule.create(hp), h => FSharpResult<Command, string>.NewOk(Command.NewTowers(h)))
                    : FSharpResult<Command, string>.NewError(
                        $"torres: '{args.Head}' não é um número (ex.: torres 48000)");

            if (words.Head == "demo" && !args.IsEmpty && args.Tail.IsEmpty)
            {
                if (args.Head == "on") return FSharpResult<Command, string>.NewOk(Command.NewDemo(true));
                if (args.Head == "off") return FSharpResult<Command, string>.NewOk(Command.NewDemo(false));
            }

            // "times" takes the rest of the line as typed, so the team names keep their spaces.
            if (words.Head == "times" && !args.IsEmpty)
                return parseTeams(line.TrimStart()[5..]);

            // reset and status take no arguments, so "reset agora" is reported as an unknown
            // command.
            if (words.Head == "reset" && args.IsEmpty) return FSharpResult<Command, string>.NewOk(Command.Reset);
            if (words.Head == "status" && args.IsEmpty) return FSharpResult<Command, string>.NewOk(Command.Status);

            // spawn needs at least a team and a monster after the keyword. Everything after those
            // two goes to parseSpawn.
            if (words.Head == "spawn" && !args.IsEmpty && !args.Tail.IsEmpty)
                return parseSpawn(args.Head, args.Tail.Head, args.Tail.Tail);
        }

        // Reached for an empty or blank line and for any keyword whose argument checks did not
        // match.
        return FSharpResult<Command, string>.NewError($"comando desconhecido. Comandos: {usage}");
    }
}
