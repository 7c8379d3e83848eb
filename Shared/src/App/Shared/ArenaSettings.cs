/*
 * Holds arena defaults in static read-only fields, all filled once by the static constructor
 * before the class is first used: team looks, coin tiers, a default Config and the paths for
 * stored data. Parts of Config come from members of ArenaConfig, which is imported statically.
 */
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static ArenaConfig;

namespace App.Shared
{
    internal static class ArenaSettings
    {
        internal static readonly Protocol.PerTeam<Protocol.TeamLook> TeamLooks;

        internal static readonly FSharpList<CoinTier> CoinTiers;

        internal static readonly Config Defaults;

        internal static readonly string DataFolder;

        internal static readonly string ArenaFilePath;

        internal static readonly string TowersFolder;

        /// <summary>
        /// This is the only writable field; it starts at zero and nothing here changes it.
        /// </summary>
        internal static int Revision;
        static ArenaSettings()
        {
            // The Blue look is passed first and the Red look second, and both start with a null
            // second argument.
            TeamLooks = new Protocol.PerTeam<Protocol.TeamLook>(new Protocol.TeamLook(Protocol.TeamNameModule.defaults.Blue, null), new Protocol.TeamLook(Protocol.TeamNameModule.defaults.Red, null));
            // Each pair of a coin amount and a Monster is mapped through CoinTierFromPair. The
            // nested Cons calls build the list front to back, so the tiers run in ascending order
            // from 1 with Orc up to 1000 with Zumbi.
            CoinTiers = ListModule.Map<Tuple<int, Protocol.Monster>, CoinTier>(CoinTierFromPair, FSharpList<Tuple<int, Protocol.Monster>>.Cons(new Tuple<int, Protocol.Monster>(1, Protocol.Monster.Orc), FSharpList<Tuple<int, Protocol.Monster>>.Cons(new Tuple<int, Protocol.Monster>(5, Protocol.Monster.Coveiro), FSharpList<Tuple<int, Protocol.Monster>>.Cons(new Tuple<int, Protocol.Monster>(10, Protocol.Monster.Guerreiro), FSharpList<Tuple<int, Protocol.Monster>>.Cons(new Tuple<int, Protocol.Monster>(30, Protocol.Monster.Vampiro), FSharpList<Tuple<int, Protocol.Monster>>.Cons(new Tuple<int, Protocol.Monster>(100, Protocol.Monster.Fantasma), FSharpList<Tuple<int, Protocol.Monster>>.Cons(new Tuple<int, Protocol.Monster>(300, Protocol.Monster.Ogro), FSharpList<Tuple<int, Protocol.Monster>>.Cons(new Tuple<int, Protocol.Monster>(1000, Protocol.Monster.Zumbi), FSharpList<Tuple<int, Protocol.Monster>>.Empty))))))));
            Defaults = new Config("!azul", "!vermelho", FSharpOption<LikeRule>.Some(new LikeRule(100, Protocol.Monster.Esqueleto)), defaultTiers, defaultTeams, Protocol.TowerHpModule.standard);
            // SpecialFolderOption.Create makes the application-data folder if it is absent, so the
            // combined path has an existing parent.
            DataFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "TikTokLiveGames");
            ArenaFilePath = System.IO.Path.Combine(folder, "arena.json");
            TowersFolder = System.IO.Path.Combine(folder, "torres");
        }
    }
}
