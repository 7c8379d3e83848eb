/*
 * Describes the hub-to-game protocol with F#-style types written in C#: data-less unions built on
 * Case, single-value wrappers whose modules check ranges, and the Command and Event unions.
 * CommandModule.encode turns a Command into one JSON text, and EventModule.decode turns one JSON
 * text back into an Event or an error message. Every name on the wire comes from a Case's _wire
 * field, so Wire.name, parseWire, encode and decode always agree on spelling. The wrappers keep
 * their constructors internal, so other assemblies obtain Count, Power, TeamName and TowerHp
 * values only from create or a preset.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

/// <summary>
/// The text protocol between the hub and the game: the commands the hub sends and the events the
/// game answers with, each one JSON object per WebSocket text message.
/// </summary>
public static partial class Protocol
{
    /// <summary>
    /// A union whose cases carry no data. Each case is one shared instance with its name on the
    /// wire, so equality is identity and order is the tag.
    /// </summary>
    [Serializable]
    public abstract class Case : IComparable, IStructuralEquatable, IStructuralComparable
    {
        /// <summary>
        /// The tag orders and hashes a case, _name is what ToString shows, and _wire is the
        /// spelling on the wire.
        /// </summary>
        internal readonly int _tag;
        internal readonly string _name;
        internal readonly string _wire;

        /// <summary>
        /// The constructor is internal, so within this code the unions below are the only
        /// subclasses and their static instances the only cases.
        /// </summary>
        internal Case(int tag, string name, string wire) { _tag = tag; _name = name; _wire = wire; }

        public int Tag => _tag;

        public override string ToString() => _name;

        /// <summary>
        /// Only the hash is overridden. Equals stays reference equality, which matches tag equality
        /// because each case is a single shared instance.
        /// </summary>
        public override int GetHashCode() => _tag;

        public int GetHashCode(IEqualityComparer comp) => _tag;

        /// <summary>
        /// The comparer is ignored, so structural equality is the same as plain Equals.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp) => Equals(obj);

        /// <summary>
        /// Null sorts before every case. A non-Case argument throws InvalidCastException, and two
        /// cases of different unions compare by tag alone.
        /// </summary>
        public int CompareTo(object obj) => obj == null ? 1 : _tag.CompareTo(((Case)obj)._tag);

        public int CompareTo(object obj, IComparer comp) => CompareTo(obj);
    }

    [Serializable]
    public sealed class Team : Case
    {
        /// <summary>
        /// The constructor is private, so Blue and Red below are the only two teams.
        /// </summary>
        Team(int tag, string name, string wire) : base(tag, name, wire) { }

        /// <summary>
        /// These constants must match the tags given to the instances below, because IsBlue
        /// compares against Tags.Blue.
        /// </summary>
        public static class Tags { public const int Blue = 0; public const int Red = 1; }

        public static Team Blue { get; } = new Team(0, "Blue", "blue");
        public static Team Red { get; } = new Team(1, "Red", "red");

        /// <summary>
        /// Every team that is not Blue counts as Red, and PerTeam.get and update rely on that.
        /// </summary>
        public bool IsBlue => _tag == Tags.Blue;
    }

    [Serializable]
    public sealed class Monster : Case
    {
        /// <summary>
        /// The wire name is the lowercase case name, so Coveiro goes out as "coveiro".
        /// </summary>
        Monster(int tag, string name) : base(tag, name, name.ToLowerInvariant()) { }

        /// <summary>
        /// The tags 0 to 7 set the order used by CompareTo and by Wire.cases&lt;Monster&gt;.
        /// </summary>
        public static Monster Orc { get; } = new Monster(0, "Orc");
        public static Monster Coveiro { get; } = new Monster(1, "Coveiro");
        public static Monster Guerreiro { get; } = new Monster(2, "Guerreiro");
        public static Monster Vampiro { get; } = new Monster(3, "Vampiro");
        public static Monster Fantasma { get; } = new Monster(4, "Fantasma");
        public static Monster Ogro { get; } = new Monster(5, "Ogro");
        public static Monster Zumbi { get; } = new Monster(6, "Zumbi");
        public static Monster Esqueleto { get; } = new Monster(7, "Esqueleto");
    }

    /// <summary>The two lanes a monster can walk.</summary>
    [Serializable]
    public sealed class Lane : Case
    {
        /// <summary>
        /// Like Monster, the wire name is the lowercase case name: "top" and "bottom".
        /// </summary>
        Lane(int tag, string name) : base(tag, name, name.ToLowerInvariant()) { }

        public static Lane Top { get; } = new Lane(0, "Top");
        public static Lane Bottom { get; } = new Lane(1, "Bottom");
    }

    /// <summary>The part of the match the game is in, as its status reports it.</summary>
    [Serializable]
    public sealed class Period : Case
    {
        /// <summary>
        /// Period takes its wire names explicitly, because they differ from its case names.
        /// </summary>
        Period(int tag, string name, string wire) : base(tag, name, wire) { }

        public static Period Day { get; } = new Period(0, "Day", "dia");
        public static Period Night { get; } = new Period(1, "Night", "noite");
    }

    /// <summary>Names on the wire of the data-less unions, and their cases in tag order.</summary>
    public static class Wire
    {
        /// <summary>
        /// Returns the stored spelling, with no conversion at call time.
        /// </summary>
        public static string name<T>(T value) where T : Case => value._wire;

        /// <summary>
        /// Returns a new list on each call, with the cases in tag order.
        /// </summary>
        public static FSharpList<T> cases<T>() where T : Case
        {
            // The list is chosen by type. Any T other than Team, Lane or Period falls through to
            // the monsters, which is right because Case's internal constructor leaves Monster as
            // the only other union.
            object all =
                typeof(T) == typeof(Team) ? ListModule.OfArray(new[] { Team.Blue, Team.Red })
                : typeof(T) == typeof(Lane) ? ListModule.OfArray(new[] { Lane.Top, Lane.Bottom })
                : typeof(T) == typeof(Period) ? ListModule.OfArray(new[] { Period.Day, Period.Night })
                : ListModule.OfArray(new[]
                {
                    Monster.Orc, Monster.Coveiro, Monster.Guerreiro, Monster.Vampiro,
                    Monster.Fantasma, Monster.Ogro, Monster.Zumbi, Monster.Esqueleto,
                });
            // The branch chosen always has T as its element type, so this cast from object
            // succeeds.
            return (FSharpList<T>)all;
        }
    }

    /// <summary>
    /// Reads a case by its wire name, ignoring case. The error names what was being read and lists
    /// the accepted names.
    /// </summary>
    public static FSharpResult<T, string> parseWire<T>(string what, string text) where T : Case
    {
        // The lookup takes the first match in tag order. Wire names are distinct within each
        // union, so at most one case can match.
        FSharpList<T> all = Wire.cases<T>();
        // The comparison ignores case. parseWire<Lane>("lane", "TOP") gives Ok Top, and "left"
        // gives the Error "lane: 'left' não existe (use top, bottom)".
        FSharpOption<T> found = ListModule.TryFind(
            FSharpFunc<T, bool>.FromConverter(c => string.Equals(c._wire, text, StringComparison.OrdinalIgnoreCase)), all);
        // TryFind returns null for None, so a null here means nothing matched.
        return found != null
            ? FSharpResult<T, string>.NewOk(found.Value)
            : FSharpResult<T, string>.NewError($"{what}: '{text}' não existe (use {string.Join(", ", ListModule.Map(FSharpFunc<T, string>.FromConverter(c => c._wire), all))})");
    }

    /// <summary>The Result builder, the same one as Json.result.</summary>
    public static Json.ResultBuilder result => Json.result;

    /// <summary>How many monsters one spawn command brings: 1 to CountModule.max.</summary>
    [Serializable]
    public sealed class Count
    {
        internal readonly int item;
        internal Count(int item) { this.item = item; }
        public int Item => item;
        /// <summary>
        /// The number is printed with the invariant culture, so the result does not depend on the
        /// machine's locale.
        /// </summary>
        public override string ToString() => item.ToString(CultureInfo.InvariantCulture);
    }

    public static class CountModule
    {
        /// <summary>
        /// This is the most monsters one spawn command may carry; split cuts larger totals at this
        /// size.
        /// </summary>
        public const int max = 50;

        /// <summary>
        /// This preset skips create; 1 is within range.
        /// </summary>
        public static Count one { get; } = new Count(1);

        /// <summary>
        /// Both bounds are inclusive: 1 and 50 pass, while 0 and 51 give an Error naming the
        /// number.
        /// </summary>
        public static FSharpResult<Count, string> create(int n) =>
            n >= 1 && n <= max
                ? FSharpResult<Count, string>.NewOk(new Count(n))
                : FSharpResult<Count, string>.NewError($"quantidade: {n} fora de 1 a {max}");

        /// <summary>
        /// Splits a total into counts of at most max, the rest last: 120 gives 50, 50 and 20. A
        /// total of zero or less gives no count.
        /// </summary>
        public static FSharpList<Count> split(int total)
        {
            // The list is built with Cons, which prepends. The remainder goes in first and the
            // full counts are put in front of it, which leaves the remainder last.
            FSharpList<Count> parts = FSharpList<Count>.Empty;
            // Trace for 120: 120 % 50 is 20, giving [20]. For 100 the remainder is 0 and is
            // skipped. The total > 0 test keeps a negative remainder out, since -7 % 50 is -7.
            if (total > 0 && total % max != 0) parts = FSharpList<Count>.Cons(new Count(total % max), parts);
            // Continuing 120: 120 / 50 is 2, so two 50s are prepended, giving [50; 50; 20]. For a
            // total of zero or less, total / max is zero or negative and the loop does not run.
            for (int i = 0; i < total / max; i++) parts = FSharpList<Count>.Cons(new Count(max), parts);
            return parts;
        }
    }

    /// <summary>How much stronger than normal a spawned monster is: above 0, up to PowerModule.max.</summary>
    [Serializable]
    public sealed class Power : IStructuralEquatable
    {
        internal readonly double item;
        internal Power(double item) { this.item = item; }
        public double Item => item;
        /// <summary>
        /// Two powers are equal only when their doubles are exactly equal. The hash comes from the
        /// same double, so equal powers hash alike.
        /// </summary>
        public override bool Equals(object obj) => obj is Power p && p.item == item;
        public bool Equals(object obj, IEqualityComparer comp) => Equals(obj);
        public override int GetHashCode() => item.GetHashCode();
        public int GetHashCode(IEqualityComparer comp) => GetHashCode();
    }

    public static class PowerModule
    {
        /// <summary>
        /// The upper bound is inclusive; create excludes zero.
        /// </summary>
        public const double max = 10.0;

        /// <summary>
        /// This preset skips create; 1.0 is within range.
        /// </summary>
        public static Power one { get; } = new Power(1.0);

        /// <summary>
        /// NaN fails the v &gt; 0.0 comparison and so gives an Error. The number in the message is
        /// printed with the invariant culture.
        /// </summary>
        public static FSharpResult<Power, string> create(double v) =>
            v > 0.0 && v <= max
                ? FSharpResult<Power, string>.NewOk(new Power(v))
                : FSharpResult<Power, string>.NewError($"força: {v.ToString(CultureInfo.InvariantCulture)} fora de 0 a {max}");

        /// <summary>The power as shown to the streamer: x2, x2,5.</summary>
        public static string label(Power power) =>
            "x" + power.item.ToString("0.##", CultureInfo.GetCultureInfo("pt-BR"));
    }

    /// <summary>Where a monster enters: a lane, or a depth (z) along the map.</summary>
    [Serializable]
    public abstract class Placement
    {
        /// <summary>
        /// These factories return the base type, the way F# union constructors do; callers tell the
        /// cases apart with type patterns, as encode does.
        /// </summary>
        public static Placement NewLane(Lane item) => new LaneCase(item);
        public static Placement NewZ(double item) => new Z(item);

        /// <summary>
        /// The case is called LaneCase because Lane is already the name of the type it holds.
        /// </summary>
        [Serializable]
        public sealed class LaneCase : Placement { internal readonly Lane item; internal LaneCase(Lane item) { this.item = item; } public Lane Item => item; }

        [Serializable]
        public sealed class Z : Placement { internal readonly double item; internal Z(double item) { this.item = item; } public double Item => item; }
    }

    [Serializable]
    public sealed class Spawn
    {
        internal readonly Team team;
        internal readonly Monster monster;
        internal readonly Count count;
        internal readonly FSharpOption<Placement> placement;
        internal readonly FSharpOption<string> user;
        internal readonly Power power;

        /// <summary>
        /// The constructor is public and checks nothing itself; the ranges are guaranteed by the
        /// Count and Power it takes. Placement and user are F# options, null for None, and encode
        /// writes them only when present.
        /// </summary>
        public Spawn(Team team, Monster monster, Count count, FSharpOption<Placement> placement, FSharpOption<string> user, Power power)
        { this.team = team; this.monster = monster; this.count = count; this.placement = placement; this.user = user; this.power = power; }

        public Team Team => team;
        public Monster Monster => monster;
        public Count Count => count;
        public FSharpOption<Placement> Placement => placement;
        public FSharpOption<string> User => user;
        public Power Power => power;
    }

    /// <summary>A team's name: trimmed, 1 to TeamNameModule.maxLength characters.</summary>
    [Serializable]
    public sealed class TeamName
    {
        internal readonly string item;
        internal TeamName(string item) { this.item = item; }
        public override string ToString() => item;
    }

    public static class TeamNameModule
    {
        /// <summary>
        /// The limit is counted after trimming.
        /// </summary>
        public const int maxLength = 16;

        public static FSharpResult<TeamName, string> create(string text)
        {
            // Null becomes the empty string before trimming, so null and whitespace-only input
            // both give the empty-name error.
            string name = (text ?? "").Trim();
            if (name.Length == 0) return FSharpResult<TeamName, string>.NewError("nome do time vazio");
            // For example, "  Azul  " is stored as "Azul", while a trimmed name of 17 characters
            // is rejected and quoted in the error.
            if (name.Length > maxLength) return FSharpResult<TeamName, string>.NewError($"nome do time com mais de {maxLength} letras: {name}");
            return FSharpResult<TeamName, string>.NewOk(new TeamName(name));
        }

        public static string value(TeamName name) => name.item;

        /// <summary>
        /// The defaults skip create through the internal constructor; both names are within 16
        /// characters.
        /// </summary>
        public static PerTeam<TeamName> defaults { get; } = new PerTeam<TeamName>(new TeamName("Azul"), new TeamName("Vermelho"));
    }

    /// <summary>How a team shows in the game: its name and, optionally, a photo file.</summary>
    [Serializable]
    public sealed class TeamLook
    {
        internal readonly TeamName name;
        internal readonly FSharpOption<string> image;
        /// <summary>
        /// image is an F# option. When it is None, encode writes "image" as JSON null.
        /// </summary>
        public TeamLook(TeamName name, FSharpOption<string> image) { this.name = name; this.image = image; }
        public TeamName Name => name;
        public FSharpOption<string> Image => image;
    }

    /// <summary>One value for each team.</summary>
    [Serializable]
    public sealed class PerTeam<T>
    {
        internal readonly T blue;
        internal readonly T red;
        /// <summary>
        /// The pair is immutable; PerTeam.update returns a new pair instead of changing this one.
        /// </summary>
        public PerTeam(T blue, T red) { this.blue = blue; this.red = red; }
        public T Blue => blue;
        public T Red => red;
    }

    public static class PerTeam
    {
        /// <summary>
        /// Any team that is not Blue reads the red value.
        /// </summary>
        public static T get<T>(Team team, PerTeam<T> values) => team.IsBlue ? values.blue : values.red;

        /// <summary>
        /// Only the chosen side goes through change; the other side is carried over as it was.
        /// </summary>
        public static PerTeam<T> update<T>(Team team, FSharpFunc<T, T> change, PerTeam<T> values) =>
            team.IsBlue
                ? new PerTeam<T>(change.Invoke(values.blue), values.red)
                : new PerTeam<T>(values.blue, change.Invoke(values.red));
    }

    /// <summary>The hit points each tower starts with: TowerHpModule.min to TowerHpModule.max.</summary>
    [Serializable]
    public sealed class TowerHp
    {
        internal readonly int item;
        internal TowerHp(int item) { this.item = item; }
        public override string ToString() => item.ToString(CultureInfo.InvariantCulture);
    }

    public static class TowerHpModule
    {
        /// <summary>
        /// Both bounds are inclusive in create.
        /// </summary>
        public const int min = 1000;
        public const int max = 1000000;

        public static FSharpResult<TowerHp, string> create(int hp) =>
            hp >= min && hp <= max
                ? FSharpResult<TowerHp, string>.NewOk(new TowerHp(hp))
                : FSharpResult<TowerHp, string>.NewError($"vida das torres: {hp} fora de {min} a {max}");

        public static int value(TowerHp hp) => hp.item;

        /// <summary>
        /// This preset skips create; 30000 lies within min and max.
        /// </summary>
        public static TowerHp standard { get; } = new TowerHp(30000);
    }

    /// <summary>What the hub tells the game.</summary>
    [Serializable]
    public abstract class Command
    {
        public static class Tags
        {
            /// <summary>
            /// Each constant must equal the Tag override of its case below, because encode tests
            /// Tag to choose between reset and status.
            /// </summary>
            public const int Spawn = 0; public const int Reset = 1; public const int Status = 2;
            public const int Teams = 3; public const int Towers = 4; public const int Demo = 5;
        }

        public abstract int Tag { get; }

        public static Command NewSpawn(Protocol.Spawn item) => new Spawn(item);
        /// <summary>
        /// Reset and Status carry no data, so each is a single shared instance, like the Case
        /// unions.
        /// </summary>
        public static Command Reset { get; } = new _Reset();
        public static Command Status { get; } = new _Status();
        public static Command NewTeams(PerTeam<TeamLook> item) => new Teams(item);
        public static Command NewTowers(TowerHp item) => new Towers(item);
        public static Command NewDemo(bool item) => new Demo(item);

        public bool IsSpawn => Tag == Tags.Spawn;
        /// <summary>This protocol has no boss command, so no command is one.</summary>
        public bool IsBoss => false;

        [Serializable]
        public sealed class Spawn : Command { internal readonly Protocol.Spawn item; internal Spawn(Protocol.Spawn item) { this.item = item; } public Protocol.Spawn Item => item; public override int Tag => Tags.Spawn; }

        /// <summary>
        /// _Reset and _Status are internal, so other assemblies reach them only through
        /// Command.Reset and Command.Status and tell them apart by Tag.
        /// </summary>
        [Serializable]
        internal sealed class _Reset : Command { public override int Tag => Tags.Reset; }

        [Serializable]
        internal sealed class _Status : Command { public override int Tag => Tags.Status; }

        [Serializable]
        public sealed class Teams : Command { internal readonly PerTeam<TeamLook> item; internal Teams(PerTeam<TeamLook> item) { this.item = item; } public PerTeam<TeamLook> Item => item; public override int Tag => Tags.Teams; }

        [Serializable]
        public sealed class Towers : Command { internal readonly TowerHp item; internal Towers(TowerHp item) { this.item = item; } public TowerHp Item => item; public override int Tag => Tags.Towers; }

        [Serializable]
        public sealed class Demo : Command { internal readonly bool item; internal Demo(bool item) { this.item = item; } public bool Item => item; public override int Tag => Tags.Demo; }
    }

    public static class CommandModule
    {
        /// <summary>
        /// The option's Value is read through ?., so None yields null and "image" is written as
        /// JSON null rather than being left out.
        /// </summary>
        static JsonObject look(TeamLook look) =>
            new JsonObject { ["name"] = look.name.item, ["image"] = look.image?.Value };

        /// <summary>
        /// One JSON object named by "cmd": spawn carries team, monster, count, power and, when set,
        /// lane or z and user; teams carries each team's name and image; towers its hp; demo on.
        /// </summary>
        public static string encode(Command command)
        {
            JsonObject o = new JsonObject();
            switch (command)
            {
                // Team and monster go out as wire names; count and power go out as JSON numbers.
                case Command.Spawn s:
                    Protocol.Spawn spawn = s.item;
                    o["cmd"] = "spawn";
                    o["team"] = spawn.team._wire;
                    o["monster"] = spawn.monster._wire;
                    o["count"] = spawn.count.item;
                    o["power"] = spawn.power.item;
                    // placement is an option holding a union. For None, ?.Value is null and both
                    // patterns fail, so neither "lane" nor "z" is written.
                    if (spawn.placement?.Value is Placement.LaneCase lane) o["lane"] = lane.item._wire;
                    if (spawn.placement?.Value is Placement.Z z) o["z"] = z.item;
                    // "user" is added only when the option is Some.
                    if (spawn.user != null) o["user"] = spawn.user.Value;
                    break;
                case Command.Teams t:
                    o["cmd"] = "teams";
                    // Each team becomes a nested object holding its name and image.
                    o["blue"] = look(t.item.blue);
                    o["red"] = look(t.item.red);
                    break;
                case Command.Towers t:
                    o["cmd"] = "towers";
                    o["hp"] = t.item.item;
                    break;
                case Command.Demo d:
                    o["cmd"] = "demo";
                    o["on"] = d.item;
                    break;
                default:
                    // Only the data-less cases reach this point, so any tag other than Reset is
                    // written as "status".
                    o["cmd"] = command.Tag == Command.Tags.Reset ? "reset" : "status";
                    break;
            }
            // Accented names stay readable in the hub's log instead of becoming \u escapes.
            return o.ToJsonString(new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }
    }

    /// <summary>The game's state as its status event reports it.</summary>
    [Serializable]
    public sealed class Status
    {
        /// <summary>
        /// Each PerTeam holds one number for blue and one for red, read from the nested objects of
        /// the status event.
        /// </summary>
        internal readonly PerTeam<int> towers;
        internal readonly PerTeam<int> monsters;
        internal readonly Period period;
        internal readonly bool over;

        public Status(PerTeam<int> towers, PerTeam<int> monsters, Period period, bool over)
        { this.towers = towers; this.monsters = monsters; this.period = period; this.over = over; }
    }

    /// <summary>What the game tells the hub.</summary>
    [Serializable]
    public abstract class Event
    {
        /// <summary>
        /// The factories return the base type. Reset is a single shared instance, and IsReset tests
        /// for it by type.
        /// </summary>
        public static Event NewSpawned(Team _team, Monster _monster, int _count) => new Spawned(_team, _monster, _count);
        public static Event Reset { get; } = new _Reset();
        public static Event NewStatus(Protocol.Status item) => new Status(item);
        public static Event NewError(string _message) => new Error(_message);
        public static Event NewGameOver(Team _winner) => new GameOver(_winner);
        public static Event NewTeams(PerTeam<string> _names) => new Teams(_names);
        public static Event NewTowers(int _hp) => new Towers(_hp);
        public static Event NewDemo(bool _on) => new Demo(_on);

        public bool IsReset => this is _Reset;

        [Serializable]
        public sealed class Spawned : Event
        {
            internal readonly Team _team; internal readonly Monster _monster; internal readonly int _count;
            internal Spawned(Team team, Monster monster, int count) { _team = team; _monster = monster; _count = count; }
        }

        [Serializable]
        internal sealed class _Reset : Event { }

        [Serializable]
        public sealed class Status : Event { internal readonly Protocol.Status item; internal Status(Protocol.Status item) { this.item = item; } }

        [Serializable]
        public sealed class Error : Event { internal readonly string _message; internal Error(string message) { _message = message; } }

        [Serializable]
        public sealed class GameOver : Event { internal readonly Team _winner; internal GameOver(Team winner) { _winner = winner; } }

        [Serializable]
        public sealed class Teams : Event { internal readonly PerTeam<string> _names; internal Teams(PerTeam<string> names) { _names = names; } }

        [Serializable]
        public sealed class Towers : Event { internal readonly int _hp; internal Towers(int hp) { _hp = hp; } }

        [Serializable]
        public sealed class Demo : Event { internal readonly bool _on; internal Demo(bool on) { _on = on; } }
    }

    public static class EventModule
    {
        /// <summary>
        /// Reads one named scalar field as T. It throws FormatException when node is not an object,
        /// when the field is absent or not a JSON value, or when TryGetValue cannot produce T, such
        /// as "count": "3" read as int.
        /// </summary>
        static T need<T>(JsonNode node, string name) =>
            node is JsonObject o && o[name] is JsonValue v && v.TryGetValue(out T value)
                ? value
                : throw new FormatException($"campo '{name}' ausente ou inválido");

        /// <summary>
        /// Reads a string field and parses it as a case. The parse error becomes the exception
        /// message, which decode returns unchanged.
        /// </summary>
        static TCase wire<TCase>(JsonNode node, string name) where TCase : Case
        {
            FSharpResult<TCase, string> parsed = parseWire<TCase>(name, need<string>(node, name));
            return parsed.IsOk ? parsed.ResultValue : throw new FormatException(parsed.ErrorValue);
        }

        /// <summary>
        /// Reads a nested object with blue and red fields. If the field is absent, node[name] is
        /// null and need reports "blue" as the field at fault. If node[name] is an array, its
        /// string indexer throws InvalidOperationException, which decode catches.
        /// </summary>
        static PerTeam<T> perTeam<T>(JsonNode node, string name) =>
            new PerTeam<T>(need<T>(node[name], "blue"), need<T>(node[name], "red"));

        /// <summary>
        /// Reads one text from the game, named by "event". Text that is not JSON, has no known
        /// "event" or lacks a field gives an Error with the reason; it never throws.
        /// </summary>
        public static FSharpResult<Event, string> decode(string text)
        {
            try
            {
                // Malformed text throws JsonException here. The text "null" parses to a null node,
                // which need then rejects as a missing "event".
                JsonNode node = JsonNode.Parse(text);
                string name = need<string>(node, "event");
                // Arguments are evaluated left to right, so the first absent or bad field is the
                // one reported.
                Event e = name switch
                {
                    "spawned" => Event.NewSpawned(wire<Team>(node, "team"), wire<Monster>(node, "monster"), need<int>(node, "count")),
                    "reset" => Event.Reset,
                    "status" => Event.NewStatus(new Protocol.Status(perTeam<int>(node, "towers"), perTeam<int>(node, "monsters"), wire<Period>(node, "period"), need<bool>(node, "over"))),
                    "error" => Event.NewError(need<string>(node, "message")),
                    "game_over" => Event.NewGameOver(wire<Team>(node, "winner")),
                    "teams" => Event.NewTeams(perTeam<string>(node, "names")),
                    "towers" => Event.NewTowers(need<int>(node, "hp")),
                    "demo" => Event.NewDemo(need<bool>(node, "on")),
                    _ => throw new FormatException($"evento desconhecido: '{name}'"),
                };
                return FSharpResult<Event, string>.NewOk(e);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException || ex is FormatException || ex is InvalidOperationException)
            {
                // FormatException messages are already worded for the user and are returned as
                // they are; JSON and InvalidOperationException errors get the "JSON inválido:"
                // prefix.
                return FSharpResult<Event, string>.NewError(ex is FormatException ? ex.Message : "JSON inválido: " + ex.Message);
            }
        }
    }
}
