/*
 * Turns live-stream events (chat, gifts and likes) into monster spawn commands for a two-team
 * arena, passing an immutable State from call to call. handle picks a handler by event kind. Chat
 * can set a viewer's team. Gifts are matched to a coin tier and streak-counted by repeats. Likes
 * are summed into batches. The gift and like paths call teamOf to place unassigned viewers before
 * spawns builds the commands. Each handler returns an Outcome holding the next state, the commands
 * and readable notes, and the caller must pass that returned state into the next call because the
 * maps are replaced, never changed in place.
 */
using System;
using System.Collections;
using System.Diagnostics;
using App.Shared;
using static Live;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static Protocol;

/// <summary>
/// Pure rule functions over State. No static fields are written, so the same inputs always give the
/// same Outcome.
/// </summary>
public static class ArenaRules
{
    /// <summary>
    /// The starting state of a session, as ArenaStore.Initial supplies it.
    /// </summary>
    public static ArenaRules.State empty => ArenaStore.Initial;

    /// <summary>
    /// Filters the teams map down to viewers whose stored team equals team, then counts them.
    /// Viewers who are not in the map count for neither team, and the map is scanned in full on
    /// each call.
    /// </summary>
    public static int members(Team team, ArenaRules.State state)
    {
        return MapModule.Count(MapModule.Filter(FuncConvert.FromFunc(new Func<string, Team, bool>(TeamFilter)), state.teams));
        bool TeamFilter(string viewerId, Team viewerTeam)
        {
            return team.Equals(viewerTeam);
        }
    }

    /// <summary>
    /// Returns the viewer's team together with the possibly updated state and any notes. A viewer
    /// already in teams gets the stored team back, with the state untouched and no notes. Otherwise
    /// the viewer is assigned to the smaller team and one join note is produced.
    /// </summary>
    internal static Tuple<Team, ArenaRules.State, FSharpList<string>> teamOf(Team tieBreak, Viewer viewer, ArenaRules.State state)
    {
        FSharpOption<Team> current = MapModule.TryFind(viewer.Id, state.teams);
        if (current != null)
        {
            return new Tuple<Team, ArenaRules.State, FSharpList<string>>(current.Value, state, FSharpList<string>.Empty);
        }
        else
        {
            int blue = members(Team.Blue, state);
            int red = members(Team.Red, state);
            // For example, blue 3 and red 5 gives Blue, blue 6 and red 2 gives Red, and 4 and 4
            // falls back to tieBreak.
            Team team = blue < red ? Team.Blue : red < blue ? Team.Red : tieBreak;
            string note = $"{ViewerModule.label(viewer)} entrou no time {(Team.Red.Equals(team) ? "vermelho" : "azul")} (o que tinha menos gente)";
            // Only teams gains an entry; likes and combos are carried over unchanged.
            return new Tuple<Team, ArenaRules.State, FSharpList<string>>(team, new ArenaRules.State(state.teams.Add(viewer.Id, team), state.likes, state.combos), ListModule.Singleton(note));
        }
    }

    /// <summary>
    /// Splits total with CountModule.split and maps each resulting Count to one Spawn command.
    /// Every command shares the team, the monster, the viewer's display name and the monster's
    /// power from config, so only the count differs between commands.
    /// </summary>
    internal static FSharpList<Command> spawns(ArenaConfig.Config config, Viewer viewer, Team team, Monster monster, int total)
    {
        FSharpList<Count> counts = CountModule.split(total);
        return ListModule.Map(FSharpFunc<Count, Command>.FromConverter(count => Command.NewSpawn(new Spawn(team, monster, count, null, FSharpOption<string>.Some(ViewerModule.displayName(viewer)), ArenaConfig.powerOfMonster(monster, config)))), counts);
    }

    /// <summary>
    /// Uses the bare monster name when its configured power equals PowerModule.one, and otherwise
    /// appends the power label, as in "name label".
    /// </summary>
    internal static string monsterLabel(ArenaConfig.Config config, Monster monster)
    {
        Power power = ArenaConfig.powerOfMonster(monster, config);
        return power.Equals(PowerModule.one, LanguagePrimitives.GenericEqualityComparer) ? Wire.name(monster) : $"{Wire.name(monster)} {PowerModule.label(power)}";
    }

    /// <summary>
    /// Returns how many new units a gift adds, along with the updated combos map. Streakable gifts
    /// are tracked per (viewer id, combo id), where the combo id is GroupId, or the gift Id when
    /// GroupId is empty. The stored value is the highest RepeatCount seen so far, so only the
    /// increase counts. For example, events with counts 3, then 5, then an end event with 5 give 3
    /// (store 3), then 2 (store 5), then 0, after which the entry is removed.
    /// </summary>
    internal static Tuple<int, ArenaRules.State> repeats(Gift gift, ArenaRules.State state)
    {
        if (gift.Streakable)
        {
            string viewerId = gift.Viewer.Id;
            // An empty GroupId falls back to the gift's own Id, so ungrouped streaks are still
            // keyed separately.
            string comboId = gift.GroupId != "" ? gift.GroupId : gift.Id;
            Tuple<string, string> key = new Tuple<string, string>(viewerId, comboId);
            FSharpOption<int> stored = MapModule.TryFind(key, state.combos);
            int seen = (stored != null) ? stored.Value : 0;
            // Keeping the maximum means a late or repeated smaller count never lowers the mark.
            // Removing the entry on RepeatEnd makes a later streak with the same ids start again
            // from 0.
            FSharpMap<Tuple<string, string>, int> combos = gift.RepeatEnd ? state.combos.Remove(key) : state.combos.Add(key, seen < gift.RepeatCount ? gift.RepeatCount : seen);
            int fresh = gift.RepeatCount - seen;
            // The result is floored at 0, so a RepeatCount below the stored mark adds nothing
            // rather than a negative amount.
            return new Tuple<int, ArenaRules.State>(0 < fresh ? fresh : 0, new ArenaRules.State(state.teams, state.likes, combos));
        }
        else
        {
            // Gifts that are not streakable count as RepeatCount units, with at least 1, so a
            // count of 0 or less still spawns once.
            int repeatCount = gift.RepeatCount;
            return new Tuple<int, ArenaRules.State>(1 < repeatCount ? repeatCount : 1, state);
        }
    }

    /// <summary>
    /// The single entry point for events. nothing means unchanged state, no commands and no notes.
    /// It is returned for any other event kind, and for likes when config.Likes is null, which
    /// turns likes off. The like branch passes config.Likes on so that HandleLike can read its
    /// value directly.
    /// </summary>
    public static ArenaRules.Outcome handle(ArenaConfig.Config config, Team tieBreak, ArenaRules.State state, LiveEvent @event)
    {
        ArenaRules.Outcome nothing = new ArenaRules.Outcome(state, FSharpList<Command>.Empty, FSharpList<string>.Empty);
        return @event switch
        {
            LiveEvent.Chat _ => HandleChat(config, state, @event, nothing, null),
            LiveEvent.Gift _ => HandleGift(config, tieBreak, state, @event, nothing, null),
            LiveEvent.Like like when config.Likes != null => HandleLike(config, tieBreak, state, like._viewer, like._count, config.Likes, null),
            _ => nothing,
        };
    }

    /// <summary>
    /// Compares the trimmed text, ignoring case, with JoinBlue first and then JoinRed, so JoinBlue
    /// wins if both are configured the same. Any other text is ignored. A viewer may switch teams
    /// because Add overwrites an existing entry. Chat never produces spawn commands, and unitVar is
    /// not read.
    /// </summary>
    internal static ArenaRules.Outcome HandleChat(ArenaConfig.Config config, ArenaRules.State state, LiveEvent @event, ArenaRules.Outcome nothing, Unit unitVar)
    {
        Viewer viewer = ((LiveEvent.Chat)@event)._viewer;
        string text = ((LiveEvent.Chat)@event)._text;
        string command = text.Trim();
        FSharpOption<Team> chosen = command.Equals(config.JoinBlue, StringComparison.OrdinalIgnoreCase) ? FSharpOption<Team>.Some(Team.Blue) : command.Equals(config.JoinRed, StringComparison.OrdinalIgnoreCase) ? FSharpOption<Team>.Some(Team.Red) : null;
        if (chosen != null)
        {
            Team team = chosen.Value;
            // Sending the command for the team the viewer is already on returns nothing, so
            // repeated join messages produce no duplicate notes.
            return Operators.op_Equality(MapModule.TryFind(viewer.Id, state.teams), FSharpOption<Team>.Some(team))
                ? nothing
                : new ArenaRules.Outcome(new ArenaRules.State(state.teams.Add(viewer.Id, team), state.likes, state.combos), nothing.commands, ListModule.Singleton($"{ViewerModule.label(viewer)} entrou no time {(Team.Red.Equals(team) ? "vermelho" : "azul")}"));
        }
        else
            return nothing;
    }

    /// <summary>
    /// Finds the coin tier with ArenaConfig.tierFor. If no tier matches, the state is returned
    /// unchanged, and only a gift that is not streakable or an event that ends a streak gets an
    /// explaining note, so a long combo gives at most one note. If a tier matches, repeats decides
    /// the unit count, teamOf places the sender, and spawns builds the commands for the tier's
    /// monster.
    /// </summary>
    internal static ArenaRules.Outcome HandleGift(ArenaConfig.Config config, Team tieBreak, ArenaRules.State state, LiveEvent @event, ArenaRules.Outcome nothing, Unit unitVar)
    {
        Gift gift = ((LiveEvent.Gift)@event).item;
        // Falls back to a generated name that includes the id when the gift has no name.
        string name = gift.Name != "" ? gift.Name : $"presente {gift.Id}";
        FSharpOption<ArenaConfig.CoinTier> match = ArenaConfig.tierFor(gift.Coins, config.Tiers);
        if (match == null)
        {
            // Intermediate streak events with no tier are dropped silently; the final event of the
            // streak reports the reason once.
            if (gift.Streakable && !gift.RepeatEnd)
                return nothing;
            else
            {
                FSharpList<ArenaConfig.CoinTier> tiers = config.Tiers;
                // Three reasons are given: no tiers are configured, the coins are positive but
                // below the first tier's From value, or the coin value is 0 or less, which is
                // treated as not received.
                string reason =
                    tiers.IsEmpty
                    ? "não há faixas de moedas configuradas"
                    : gift.Coins > 0
                        ? $"vale {ArenaConfig.coins(gift.Coins)}, menos que a primeira faixa ({ArenaConfig.coins(tiers.Head.From)})"
                        : "o valor dele em moedas não veio";
                return new ArenaRules.Outcome(state, nothing.commands, ListModule.Singleton($"{name} (id {gift.Id}) não cria monstro: {reason}"));
            }
        }
        else
        {
            ArenaConfig.CoinTier tier = match.Value;
            Tuple<int, ArenaRules.State> counted = repeats(gift, state);
            int count = counted.Item1;
            ArenaRules.State afterRepeats = counted.Item2;
            // A count of zero happens, for example, on an end event that adds nothing new.
            // afterRepeats is still returned so that the combo update, or its removal, is kept.
            if (count == 0)
                return new ArenaRules.Outcome(afterRepeats, nothing.commands, nothing.notes);
            else
            {
                // The team is resolved after repeats, so the join happens on the state that
                // already holds the combo update, and the join note comes before the gift note.
                Tuple<Team, ArenaRules.State, FSharpList<string>> joined = teamOf(tieBreak, gift.Viewer, afterRepeats);
                Team team = joined.Item1;
                ArenaRules.State afterJoin = joined.Item2;
                FSharpList<string> joinNotes = joined.Item3;
                FSharpList<Command> commands = spawns(config, gift.Viewer, team, tier.Monster, count);
                return new ArenaRules.Outcome(afterJoin, commands, Operators.op_Append(
                    joinNotes,
                    ListModule.Singleton(
                        $"{ViewerModule.label(gift.Viewer)} mandou {name} ({ArenaConfig.coins(gift.Coins)}) ×{count} → {count} × {monsterLabel(config, tier.Monster)} (time {(Team.Red.Equals(team) ? "vermelho" : "azul")})")));
            }
        }
    }

    /// <summary>
    /// Likes are summed per viewer, and each full group of rule.Every likes becomes one unit while
    /// the remainder is carried over. For example, with Every 10, a stored 7 and an incoming 15,
    /// the total is 22, batches is 2 and 2 is stored. Team placement happens even when no batch
    /// completes, so a viewer joins on their first like.
    /// </summary>
    internal static ArenaRules.Outcome HandleLike(ArenaConfig.Config config, Team tieBreak, ArenaRules.State state, Viewer viewer, int count, FSharpOption<ArenaConfig.LikeRule> likes, Unit unitVar)
    {
        // This is only reached from handle when config.Likes is set, so Value is present.
        ArenaConfig.LikeRule rule = likes.Value;
        Tuple<Team, ArenaRules.State, FSharpList<string>> joined = teamOf(tieBreak, viewer, state);
        Team team = joined.Item1;
        ArenaRules.State afterJoin = joined.Item2;
        FSharpList<string> joinNotes = joined.Item3;
        FSharpOption<int> stored = MapModule.TryFind(viewer.Id, afterJoin.likes);
        int total = ((stored != null) ? stored.Value : 0) + count;
        // Integer division gives the number of completed batches, and the modulo below keeps the
        // leftover that has not spawned yet.
        int batches = total / rule.Every;
        ArenaRules.State next = new ArenaRules.State(afterJoin.teams, afterJoin.likes.Add(viewer.Id, total % rule.Every), afterJoin.combos);
        // When no batch is complete, only the join notes, which may be empty, are returned along
        // with the updated like total.
        return batches == 0 ? new ArenaRules.Outcome(next, FSharpList<Command>.Empty, joinNotes) : new ArenaRules.Outcome(next, spawns(config, viewer, team, rule.Monster, batches), Operators.op_Append(joinNotes, ListModule.Singleton($"{ViewerModule.label(viewer)}: {batches * rule.Every} likes → {batches} × {monsterLabel(config, rule.Monster)} (time {(Team.Red.Equals(team) ? "vermelho" : "azul")})")));
    }

    /// <summary>
    /// Arena state made of three immutable maps. Handlers always build a new State instead of
    /// changing one, and equality, hashing and ordering are structural over all three maps.
    /// </summary>
    [Serializable]
    public sealed class State : IEquatable<ArenaRules.State>, IStructuralEquatable, IComparable<ArenaRules.State>, IComparable, IStructuralComparable
    {
        /// <summary>
        /// Maps a viewer id to a team. It is set by chat commands or by automatic placement in
        /// teamOf.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpMap<string, Team> teams;
        /// <summary>
        /// Maps a viewer id to leftover likes, which stay below the rule's Every value after each
        /// HandleLike call.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpMap<string, int> likes;
        /// <summary>
        /// Maps (viewer id, combo id) to the highest RepeatCount seen in a streak that is still
        /// open. The entry is removed when the streak ends.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpMap<Tuple<string, string>, int> combos;

        public State(FSharpMap<string, Team> teams, FSharpMap<string, int> likes, FSharpMap<Tuple<string, string>, int> combos)
        { this.teams = teams; this.likes = likes; this.combos = combos; }

        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public FSharpMap<string, Team> Teams { get { return teams; } }

        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public FSharpMap<string, int> Likes { get { return likes; } }

        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public FSharpMap<Tuple<string, string>, int> Combos { get { return combos; } }

        /// <summary>
        /// Formats the record with the structured %+A printer, which shows field names.
        /// </summary>
        public override string ToString()
        { return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ArenaRules.State, string>>(new PrintfFormat<FSharpFunc<ArenaRules.State, string>, Unit, string, string, ArenaRules.State>("%+A")).Invoke(this); }

        /// <summary>
        /// Orders lexicographically by teams, then likes, then combos, with each step using the
        /// generic comparer. A null argument orders before any instance.
        /// </summary>
        public int CompareTo(ArenaRules.State obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    int teamsOrder;
                    if ((teamsOrder = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<FSharpMap<string, Team>>(LanguagePrimitives.GenericComparer, teams, obj.teams)) < 0)
                        return teamsOrder;
                    else
                        if (0 < teamsOrder)
                        return teamsOrder;
                    else
                    {
                        int likesOrder;
                        if ((likesOrder = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<FSharpMap<string, int>>(LanguagePrimitives.GenericComparer, likes, obj.likes)) < 0)
                            return likesOrder;
                        else
                            if (0 < likesOrder)
                            return likesOrder;
                        else
                            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<FSharpMap<Tuple<string, string>, int>>(LanguagePrimitives.GenericComparer, combos, obj.combos);
                    }
                }
                else
                    return 1;
            }
            else
                return obj == null ? 0 : -1;
        }
        /// <summary>
        /// Casts first, so an argument that is not a State throws InvalidCastException.
        /// </summary>
        public int CompareTo(object obj)
        { return CompareTo((ArenaRules.State)obj); }

        /// <summary>
        /// Follows the same order as CompareTo, but passes the supplied comparer down to each map
        /// comparison.
        /// </summary>
        public int CompareTo(object obj, System.Collections.IComparer comp)
        {
            ArenaRules.State other = (ArenaRules.State)obj;
            if (this != null)
            {
                if (other != null)
                {
                    int teamsOrder;
                    if ((teamsOrder = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<FSharpMap<string, Team>>(comp, teams, other.teams)) < 0)
                        return teamsOrder;
                    else
                        if (0 < teamsOrder)
                        return teamsOrder;
                    else
                    {
                        int likesOrder;
                        if ((likesOrder = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<FSharpMap<string, int>>(comp, likes, other.likes)) < 0)
                            return likesOrder;
                        else
                            if (0 < likesOrder)
                            return likesOrder;
                        else
                            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<FSharpMap<Tuple<string, string>, int>>(comp, combos, other.combos);
                    }
                }
                else
                    return 1;
            }
            else
                return other == null ? 0 : -1;
        }

        /// <summary>
        /// Combines the field hashes in reverse order (combos, likes, teams). Each step adds a
        /// constant to the field hash and mixes in the running value shifted left by 6 and right by
        /// 2, so the field order affects the result.
        /// </summary>
        public int GetHashCode(System.Collections.IEqualityComparer comp)
        {
            if (this != null)
            {
                int hash = 0;
                hash = (-1640531527 + LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpMap<Tuple<string, string>, int>>(comp, combos)) +
                    ((hash << 6) + (hash >> 2));
                hash = (-1640531527 + LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpMap<string, int>>(comp, likes)) +
                    ((hash << 6) + (hash >> 2));
                hash = (-1640531527 + LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpMap<string, Team>>(comp, teams)) +
                    ((hash << 6) + (hash >> 2));
                return hash;
            }
            else
                return 0;
        }

        /// <summary>
        /// Uses the default generic equality comparer, which keeps it consistent with
        /// Equals(State).
        /// </summary>
        public sealed override int GetHashCode()
        { return GetHashCode(LanguagePrimitives.GenericEqualityComparer); }

        /// <summary>
        /// Compares teams, likes and combos with the supplied comparer, and stops at the first map
        /// that differs.
        /// </summary>
        public bool Equals(ArenaRules.State obj, System.Collections.IEqualityComparer comp)
        {
            return
                this != null ?
                    obj != null ?
                        LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpMap<string, Team>>(comp, teams, obj.teams) ?
                            LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpMap<string, int>>(comp, likes, obj.likes) ?
                                LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpMap<Tuple<string, string>, int>>(comp, combos, obj.combos)
                            : false
                        : false
                    : false
                : obj == null
            ;
        }

        /// <summary>
        /// Any value that is not a State, including null, compares unequal.
        /// </summary>
        public bool Equals(object obj, System.Collections.IEqualityComparer comp)
        {
            ArenaRules.State other = obj as ArenaRules.State;
            return other == null ? false : Equals(other, comp);
        }

        /// <summary>
        /// Uses ER equality for each map, so the result agrees with the plain Equals and
        /// GetHashCode.
        /// </summary>
        public bool Equals(ArenaRules.State obj)
        {
            return
                this != null ?
                    obj != null ?
                        LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpMap<string, Team>>(teams, obj.teams) ?
                            LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpMap<string, int>>(likes, obj.likes) ?
                                LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpMap<Tuple<string, string>, int>>(combos, obj.combos)
                            : false
                        : false
                    : false
                : obj == null
            ;
        }

        /// <summary>
        /// Non-State values and null give false; otherwise the typed Equals decides.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            ArenaRules.State other = obj as ArenaRules.State;
            return other == null ? false : Equals(other);
        }
    }

    /// <summary>
    /// The result of one handled event: the state to use next, the spawn commands in order, and the
    /// notes in the order they were produced. Equality and ordering are structural, field by field.
    /// </summary>
    [Serializable]
    public sealed class Outcome : IEquatable<ArenaRules.Outcome>, IStructuralEquatable, IComparable<ArenaRules.Outcome>, IComparable, IStructuralComparable
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal ArenaRules.State state;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpList<Command> commands;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpList<string> notes;

        public Outcome(ArenaRules.State state, FSharpList<Command> commands, FSharpList<string> notes)
        { this.state = state; this.commands = commands; this.notes = notes; }

        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public ArenaRules.State State { get { return state; } }

        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public FSharpList<Command> Commands { get { return commands; } }

        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public FSharpList<string> Notes { get { return notes; } }

        public override string ToString()
        { return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ArenaRules.Outcome, string>>(new PrintfFormat<FSharpFunc<ArenaRules.Outcome, string>, Unit, string, string, ArenaRules.Outcome>("%+A")).Invoke(this); }

        public int CompareTo(ArenaRules.Outcome obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    int stateOrder;
                    // Compares the states first, with State's own structural comparison, then the
                    // command lists, then the notes.
                    if ((stateOrder = state.CompareTo(obj.state, LanguagePrimitives.GenericComparer)) < 0)
                        return stateOrder;
                    else
                        if (0 < stateOrder)
                        return stateOrder;
                    else
                    {
                        int commandsOrder;
                        if ((commandsOrder = commands.CompareTo(obj.commands, LanguagePrimitives.GenericComparer)) < 0)
                            return commandsOrder;
                        else
                            if (0 < commandsOrder)
                            return commandsOrder;
                        else
                            return notes.CompareTo(obj.notes, LanguagePrimitives.GenericComparer);
                    }
                }
                else
                    return 1;
            }
            else
                return obj == null ? 0 : -1;
        }
        public int CompareTo(object obj)
        { return CompareTo((ArenaRules.Outcome)obj); }

        /// <summary>
        /// Follows the same order as CompareTo, but passes comp on to the state comparison and both
        /// list comparisons.
        /// </summary>
        public int CompareTo(object obj, System.Collections.IComparer comp)
        {
            ArenaRules.Outcome other = (ArenaRules.Outcome)obj;
            if (this != null)
            {
                if (other != null)
                {
                    int stateOrder;
                    if ((stateOrder = state.CompareTo(other.state, comp)) < 0)
                        return stateOrder;
                    else
                        if (0 < stateOrder)
                        return stateOrder;
                    else
                    {
                        int commandsOrder;
                        if ((commandsOrder = commands.CompareTo(other.commands, comp)) < 0)
                            return commandsOrder;
                        else
                            if (0 < commandsOrder)
                            return commandsOrder;
                        else
                            return notes.CompareTo(other.notes, comp);
                    }
                }
                else
                    return 1;
            }
            else
                return other == null ? 0 : -1;
        }

        /// <summary>
        /// Uses the same mixing scheme as State's hash, but with notes, commands and state as the
        /// inputs, in that order.
        /// </summary>
        public int GetHashCode(System.Collections.IEqualityComparer comp)
        {
            if (this != null)
            {
                int hash = 0;
                hash = (-1640531527 + notes.GetHashCode(comp)) + ((hash << 6) + (hash >> 2));
                hash = (-1640531527 + commands.GetHashCode(comp)) + ((hash << 6) + (hash >> 2));
                hash = (-1640531527 + state.GetHashCode(comp)) + ((hash << 6) + (hash >> 2));
                return hash;
            }
            else
                return 0;
        }

        public sealed override int GetHashCode()
        { return GetHashCode(LanguagePrimitives.GenericEqualityComparer); }

        /// <summary>
        /// Checks state, commands and notes with comp in turn, and returns false at the first field
        /// that differs.
        /// </summary>
        public bool Equals(ArenaRules.Outcome obj, System.Collections.IEqualityComparer comp)
        {
            return
                this != null ?
                    obj != null ?
                        state.Equals(obj.state, comp) ?
                            commands.Equals(obj.commands, comp) ?
                                notes.Equals(obj.notes, comp)
                            : false
                        : false
                    : false
                : obj == null
            ;
        }

        public bool Equals(object obj, System.Collections.IEqualityComparer comp)
        {
            ArenaRules.Outcome other = obj as ArenaRules.Outcome;
            return other == null ? false : Equals(other, comp);
        }

        /// <summary>
        /// The state uses its own Equals, and both lists use ER equality, in line with the
        /// parameterless GetHashCode.
        /// </summary>
        public bool Equals(ArenaRules.Outcome obj)
        {
            return
                this != null ?
                    obj != null ?
                        state.Equals(obj.state) ?
                            LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpList<Command>>(commands, obj.commands) ?
                                LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpList<string>>(notes, obj.notes)
                            : false
                        : false
                    : false
                : obj == null
            ;
        }

        public sealed override bool Equals(object obj)
        {
            ArenaRules.Outcome other = obj as ArenaRules.Outcome;
            return other == null ? false : Equals(other);
        }
    }
}
