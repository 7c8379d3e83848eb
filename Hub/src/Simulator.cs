using System.Globalization;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

/// <summary>
/// Turns the Simulation tab's requests into the live events a real live would bring, so the
/// streamer can try the rules and the game without going live.
/// </summary>
public static class Simulator
{
    /// <summary>
    /// Starts the id of every simulated gift. Real gift ids are numbers, so the engine can tell a
    /// simulated gift apart and keep it out of the gift list.
    /// </summary>
    internal const string giftPrefix = "sim-";

    static FSharpResult<FSharpList<Live.LiveEvent>, string> one(Live.LiveEvent ev) =>
        FSharpResult<FSharpList<Live.LiveEvent>, string>.NewOk(ListModule.Singleton(ev));

    static FSharpResult<FSharpList<Live.LiveEvent>, string> error(string text) =>
        FSharpResult<FSharpList<Live.LiveEvent>, string>.NewError("simulação: " + text);

    static bool positive(string text, out int n) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out n) && n > 0;

    /// <summary>
    /// Reads `chat user text...` (the text may have spaces), `moedas user coins repeats` and
    /// `like user count`. The viewer is the user for id, name and nickname, so the same name
    /// always lands on the same team. The coins become one ordinary (non-combo) gift sent repeats
    /// times, as TikTok reports a gift sent several times at once. findGift is not needed: a
    /// simulated gift is described by its price alone, which is all the rules read.
    /// </summary>
    public static FSharpResult<FSharpList<Live.LiveEvent>, string> parse(
        FSharpFunc<string, FSharpOption<Live.GiftInfo>> findGift, FSharpList<string> args)
    {
        string[] a = ListModule.ToArray(args);
        string word = a.Length > 0 ? a[0] : "";
        bool named = a.Length > 1 && a[1].Trim() != "";
        Live.Viewer viewer = named ? new Live.Viewer(a[1].Trim(), a[1].Trim(), a[1].Trim()) : null;
        switch (word)
        {
            case "chat":
                return named && a.Length > 2
                    ? one(Live.LiveEvent.NewChat(viewer, string.Join(" ", a, 2, a.Length - 2)))
                    : error("use chat <usuário> <mensagem>");
            case "moedas":
                return named && a.Length == 4 && positive(a[2], out int coins) && positive(a[3], out int repeats)
                    ? one(Live.LiveEvent.NewGift(new Live.Gift(viewer, giftPrefix + coins.ToString(CultureInfo.InvariantCulture), "presente simulado", coins, "", false, "", repeats, true)))
                    : error("use moedas <usuário> <moedas> <vezes>, com números inteiros maiores que zero");
            case "like":
                return named && a.Length == 3 && positive(a[2], out int count)
                    ? one(Live.LiveEvent.NewLike(viewer, count))
                    : error("use like <usuário> <quantidade>, com um número inteiro maior que zero");
            default:
                return error($"'{word}' não existe (use chat, moedas ou like)");
        }
    }
}
