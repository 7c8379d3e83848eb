using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Shared;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static Protocol;

/// <summary>
/// The arena's settings (team commands, coin tiers, likes, teams, tower hit points) and the
/// arena.json file that keeps them. The default values live in App.Shared.ArenaSettings.
/// </summary>
public static class ArenaConfig
{
    /// <summary>Gifts worth From coins or more (up to the next tier) spawn Monster.</summary>
    [Serializable]
    public sealed class CoinTier
    {
        internal readonly int from;
        internal readonly Monster monster;
        public CoinTier(int from, Monster monster) { this.from = from; this.monster = monster; }
        public int From => from;
        public Monster Monster => monster;
    }

    public static readonly FSharpFunc<Tuple<int, Monster>, CoinTier> CoinTierFromPair =
        FSharpFunc<Tuple<int, Monster>, CoinTier>.FromConverter(pair => new CoinTier(pair.Item1, pair.Item2));

    /// <summary>Every whole batch of Every likes from one viewer spawns one Monster.</summary>
    [Serializable]
    public sealed class LikeRule
    {
        internal readonly int every;
        internal readonly Monster monster;
        public LikeRule(int every, Monster monster) { this.every = every; this.monster = monster; }
        public int Every => every;
        public Monster Monster => monster;
    }

    [Serializable]
    public sealed class Config
    {
        internal readonly string joinBlue;
        internal readonly string joinRed;
        internal readonly FSharpOption<LikeRule> likes;
        internal readonly FSharpList<CoinTier> tiers;
        internal readonly PerTeam<TeamLook> teams;
        internal readonly TowerHp towerHp;

        public Config(string joinBlue, string joinRed, FSharpOption<LikeRule> likes, FSharpList<CoinTier> tiers, PerTeam<TeamLook> teams, TowerHp towerHp)
        { this.joinBlue = joinBlue; this.joinRed = joinRed; this.likes = likes; this.tiers = tiers; this.teams = teams; this.towerHp = towerHp; }

        /// <summary>The chat command that joins the blue team.</summary>
        public string JoinBlue => joinBlue;
        public string JoinRed => joinRed;
        public FSharpOption<LikeRule> Likes => likes;
        /// <summary>In ascending order of From.</summary>
        public FSharpList<CoinTier> Tiers => tiers;
        public PerTeam<TeamLook> Teams => teams;
        public TowerHp TowerHp => towerHp;
    }

    /// <summary>How loadOrCreate got the config.</summary>
    [Serializable]
    public sealed class Origin
    {
        internal readonly int _tag;
        Origin(int tag) { _tag = tag; }
        public static Origin Created { get; } = new Origin(0);
        public static Origin Loaded { get; } = new Origin(1);
        /// <summary>The file held the old per-gift rules, now the starting tiers.</summary>
        public static Origin Migrated { get; } = new Origin(2);
        public int Tag => _tag;
        public bool IsCreated => _tag == 0;
        public bool IsLoaded => _tag == 1;
        public bool IsMigrated => _tag == 2;
    }

    public static PerTeam<TeamLook> defaultTeams => ArenaSettings.TeamLooks;
    public static FSharpList<CoinTier> defaultTiers => ArenaSettings.CoinTiers;
    public static Config defaults => ArenaSettings.Defaults;
    public static string folder => ArenaSettings.DataFolder;
    public static string path => ArenaSettings.ArenaFilePath;
    public static string teamImagesFolder => ArenaSettings.TowersFolder;

    /// <summary>The tier a gift of this many coins falls in: the highest From not above it.</summary>
    public static FSharpOption<CoinTier> tierFor(int coins, FSharpList<CoinTier> tiers)
    {
        FSharpOption<CoinTier> best = null;
        foreach (CoinTier tier in tiers)
            if (tier.from <= coins && (best == null || best.Value.from < tier.from)) best = FSharpOption<CoinTier>.Some(tier);
        return best;
    }

    /// <summary>
    /// The power of a tier's monster, from its lower bound alone: x1 at 1 coin, half a step more at
    /// each half order of magnitude (10 coins x2, 100 x3, 1000 x4), up to PowerModule.max.
    /// </summary>
    public static Power powerOf(int from) =>
        new Power(Math.Min(PowerModule.max, 1.0 + Math.Round(2.0 * Math.Log10(Math.Max(1, from))) / 2.0));

    /// <summary>The power of the lowest tier that spawns this monster; x1 when no tier does.</summary>
    public static Power powerOfMonster(Monster monster, Config config)
    {
        FSharpOption<CoinTier> lowest = null;
        foreach (CoinTier tier in config.tiers)
            if (tier.monster.Equals(monster) && (lowest == null || tier.from < lowest.Value.from)) lowest = FSharpOption<CoinTier>.Some(tier);
        return lowest != null ? powerOf(lowest.Value.from) : PowerModule.one;
    }

    public static string coins(int n) => n == 1 ? "1 moeda" : $"{n} moedas";

    static JsonObject encode(Config config)
    {
        JsonArray tiers = new JsonArray();
        foreach (CoinTier tier in config.tiers)
            tiers.Add(new JsonObject { ["from"] = tier.from, ["monster"] = Wire.name(tier.monster) });
        JsonObject look(TeamLook l) => new JsonObject { ["name"] = TeamNameModule.value(l.name), ["image"] = l.image?.Value };
        return new JsonObject
        {
            ["joinBlue"] = config.joinBlue,
            ["joinRed"] = config.joinRed,
            ["likes"] = config.likes == null ? null : new JsonObject { ["every"] = config.likes.Value.every, ["monster"] = Wire.name(config.likes.Value.monster) },
            ["tiers"] = tiers,
            ["teams"] = new JsonObject { ["blue"] = look(config.teams.blue), ["red"] = look(config.teams.red) },
            ["towerHp"] = TowerHpModule.value(config.towerHp),
        };
    }

    static T ok<T>(FSharpResult<T, string> value) => value.IsOk ? value.ResultValue : throw new FormatException(value.ErrorValue);

    static FSharpList<CoinTier> decodeTiers(JsonArray items, string fromField)
    {
        FSharpList<CoinTier> tiers = FSharpList<CoinTier>.Empty;
        foreach (JsonNode item in items)
        {
            int from = Json.tryGet<int>(item, fromField)?.Value ?? throw new FormatException($"faixa sem '{fromField}'");
            if (from < 1) throw new FormatException($"faixa com {from} moedas");
            Monster monster = ok(parseWire<Monster>("monstro", Json.tryGet<string>(item, "monster")?.Value ?? ""));
            // One tier per coin value: the first rule for a value wins.
            if (!ListModule.Exists(FSharpFunc<CoinTier, bool>.FromConverter(t => t.from == from), tiers))
                tiers = FSharpList<CoinTier>.Cons(new CoinTier(from, monster), tiers);
        }
        return ListModule.SortWith(FSharpFunc<CoinTier, FSharpFunc<CoinTier, int>>.FromConverter(a =>
            FSharpFunc<CoinTier, int>.FromConverter(b => a.from.CompareTo(b.from))), tiers);
    }

    /// <summary>
    /// Reads a config; a field that is missing takes its default value. A file with no "tiers" but
    /// the old per-gift rules ("gifts": coins and monster) gets its tiers from them: Migrated.
    /// </summary>
    static Tuple<Config, Origin> decode(JsonNode node)
    {
        Config d = defaults;
        TeamLook look(string team, TeamLook fallback)
        {
            JsonNode l = node["teams"]?[team];
            if (l == null) return fallback;
            string image = Json.tryGet<string>(l, "image")?.Value;
            return new TeamLook(ok(TeamNameModule.create(Json.tryGet<string>(l, "name")?.Value ?? "")), image == null ? null : FSharpOption<string>.Some(image));
        }
        FSharpOption<LikeRule> likes = d.likes;
        if (node is JsonObject o && o.ContainsKey("likes"))
            likes = o["likes"] == null ? null : FSharpOption<LikeRule>.Some(new LikeRule(
                Math.Max(1, Json.tryGet<int>(o["likes"], "every")?.Value ?? throw new FormatException("likes sem 'every'")),
                ok(parseWire<Monster>("monstro", Json.tryGet<string>(o["likes"], "monster")?.Value ?? ""))));
        bool migrated = node["tiers"] == null && node["gifts"] is JsonArray;
        FSharpList<CoinTier> tiers =
            node["tiers"] is JsonArray t ? decodeTiers(t, "from")
            : migrated ? decodeTiers((JsonArray)node["gifts"], "coins")
            : d.tiers;
        Config config = new Config(
            Json.tryGet<string>(node, "joinBlue")?.Value ?? d.joinBlue,
            Json.tryGet<string>(node, "joinRed")?.Value ?? d.joinRed,
            likes,
            tiers,
            new PerTeam<TeamLook>(look("blue", d.teams.blue), look("red", d.teams.red)),
            node["towerHp"] == null ? d.towerHp : ok(TowerHpModule.create(Json.tryGet<int>(node, "towerHp")?.Value ?? 0)));
        return Tuple.Create(config, migrated ? Origin.Migrated : Origin.Loaded);
    }

    /// <summary>
    /// Loads arena.json. With no file the defaults are written to it (Created); a file that can't
    /// be read or holds an invalid value gives an Error with the reason and is left as it is.
    /// </summary>
    public static FSharpResult<Tuple<Config, Origin>, string> loadOrCreate()
    {
        if (!File.Exists(path))
        {
            save(defaults);
            return FSharpResult<Tuple<Config, Origin>, string>.NewOk(Tuple.Create(defaults, Origin.Created));
        }
        try
        {
            JsonNode node = JsonNode.Parse(File.ReadAllText(path));
            if (!(node is JsonObject)) return FSharpResult<Tuple<Config, Origin>, string>.NewError("o arquivo não é um objeto JSON");
            return FSharpResult<Tuple<Config, Origin>, string>.NewOk(decode(node));
        }
        catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is IOException || ex is InvalidOperationException)
        {
            return FSharpResult<Tuple<Config, Origin>, string>.NewError(ex.Message);
        }
    }

    public static void save(Config config)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(path, encode(config).ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
