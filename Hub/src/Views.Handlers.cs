/*
 * Adapts Avalonia UI events and value-change callbacks into Model.Msg values, plus a few filters
 * and key selectors over tiers and gifts. Each handler takes the dispatch function, and sometimes
 * a tier row or team, in its constructor. Its Invoke builds exactly one message from those
 * captured values and the incoming argument, passes it to dispatch and returns dispatch's result.
 * The stateless selectors and mappers have no fields, so each is used through a single shared
 * static Instance. Colors is separate: it turns a log Kind into a solid brush.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.FSharp.Core;

public static partial class Views
{
    /// <summary>
    /// Ignores the RoutedEventArgs entirely, so every click sends the same payload-free
    /// RequestActivation case no matter which control raised it.
    /// </summary>
    internal sealed class ActivateClickHandler : FSharpFunc<RoutedEventArgs, Unit>
    {
        /// <summary>
        /// Assigned only by the constructor, but public and mutable; Invoke reads it at call time,
        /// so reassigning it later would redirect messages sent by this handler.
        /// </summary>
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal ActivateClickHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(RoutedEventArgs args)
        {
            return dispatch.Invoke(Model.Msg.RequestActivation);
        }
    }

    internal sealed class BuyPassClickHandler : FSharpFunc<RoutedEventArgs, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal BuyPassClickHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(RoutedEventArgs args)
        {
            return dispatch.Invoke(Model.Msg.OpenPlans);
        }
    }

    /// <summary>
    /// Wraps the incoming text in SetUsername without trimming or validation, so empty or null text
    /// reaches dispatch unchanged.
    /// </summary>
    internal sealed class SetUsernameHandler : FSharpFunc<string, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal SetUsernameHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(string x)
        {
            return dispatch.Invoke(Model.Msg.NewSetUsername(x));
        }
    }

    internal sealed class ToggleLiveClickHandler : FSharpFunc<RoutedEventArgs, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal ToggleLiveClickHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(RoutedEventArgs args)
        {
            return dispatch.Invoke(Model.Msg.ToggleLive);
        }
    }

    internal sealed class ClearHistoryClickHandler : FSharpFunc<RoutedEventArgs, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal ClearHistoryClickHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(RoutedEventArgs args)
        {
            return dispatch.Invoke(Model.Msg.ClearLines);
        }
    }

    /// <summary>
    /// Projects a tier row to its From threshold, the lower coin bound that GiftInTierPredicate
    /// tests against.
    /// </summary>
    internal sealed class CoinsSelector : FSharpFunc<Model.TierRow, int>
    {
        internal CoinsSelector()
        {
        }

        public override int Invoke(Model.TierRow tier)
        {
            return tier.From;
        }

        /// <summary>
        /// Built once when the type initialises; sharing one instance is harmless because the class
        /// holds no state.
        /// </summary>
        internal static readonly CoinsSelector Instance = new CoinsSelector();
    }

    /// <summary>
    /// Filters gifts against one tier; the tier and its optional exclusive upper bound are both
    /// fixed at construction.
    /// </summary>
    internal sealed class GiftInTierPredicate : FSharpFunc<Live.GiftInfo, bool>
    {
        public Model.TierRow tier;
        /// <summary>
        /// Exclusive upper bound for this tier's range; an F# option, with None meaning the range
        /// is open-ended.
        /// </summary>
        public FSharpOption<int> next;

        internal GiftInTierPredicate(Model.TierRow tier, FSharpOption<int> next)
        {
            this.tier = tier;
            this.next = next;
        }

        /// <summary>
        /// Half-open range: a gift belongs to this tier when tier.From &lt;= Coins &lt; next.
        /// With tier.From = 100 and next = 500, gifts of 100 and 499 match but 500 falls to the
        /// next tier. Tiers next to each other therefore never both claim a gift.
        /// </summary>
        public override bool Invoke(Live.GiftInfo gift)
        {
            // The lower bound is checked first, so a gift below tier.From is rejected whatever
            // next holds, e.g. 50 coins with From = 100 gives false.
            if (gift.Coins >= tier.From)
            {
                // F# represents None as null, so a null next marks the highest tier, which has no
                // upper bound and takes every gift at or above tier.From.
                if (next == null)
                {
                    return true;
                }
                // If next is not above tier.From the range is empty: with From = 500 and next =
                // 100, a gift needs at least 500 and under 100 coins, so none match.
                return gift.Coins < next.Value;
            }
            return false;
        }
    }

    /// <summary>
    /// Builds a new (Coins, Name) tuple on each call, so two gifts with equal coins and names give
    /// equal but separate keys.
    /// </summary>
    internal sealed class GiftCoinsNameSelector : FSharpFunc<Live.GiftInfo, System.Tuple<int, string>>
    {
        internal GiftCoinsNameSelector()
        {
        }

        /// <summary>
        /// When this tuple is used as a key, it compares by Coins first and only uses Name to
        /// break ties.
        /// </summary>
        public override System.Tuple<int, string> Invoke(Live.GiftInfo gift)
        {
            return new System.Tuple<int, string>(gift.Coins, gift.Name);
        }

        internal static readonly GiftCoinsNameSelector Instance = new GiftCoinsNameSelector();
    }

    /// <summary>
    /// Projects a gift to its Name alone, so gifts with equal names compare equal under this key
    /// whatever their coins.
    /// </summary>
    internal sealed class GiftNameSelector : FSharpFunc<Live.GiftInfo, string>
    {
        internal GiftNameSelector()
        {
        }

        public override string Invoke(Live.GiftInfo gift)
        {
            return gift.Name;
        }

        internal static readonly GiftNameSelector Instance = new GiftNameSelector();
    }

    /// <summary>
    /// Captures the whole row at construction, but Invoke reads only tier.Key, so a stale From in
    /// the captured row has no effect.
    /// </summary>
    internal sealed class SetTierFromHandler : FSharpFunc<int, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;
        /// <summary>
        /// Snapshot of the row at the time the handler was built; only its Key is read.
        /// </summary>
        public Model.TierRow tier;

        internal SetTierFromHandler(FSharpFunc<Model.Msg, Unit> dispatch, Model.TierRow tier)
        {
            this.dispatch = dispatch;
            this.tier = tier;
        }

        /// <summary>
        /// The tier is addressed by its Key, which stays the same while its From is edited, so the
        /// handler keeps reaching the same row.
        /// </summary>
        public override Unit Invoke(int n)
        {
            return dispatch.Invoke(Model.Msg.NewSetTierFrom(tier.Key, n));
        }
    }

    /// <summary>
    /// The chosen monster is forwarded as given, paired with the captured row's Key in
    /// SetTierMonster.
    /// </summary>
    internal sealed class MonsterPickHandler : FSharpFunc<Protocol.Monster, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;
        public Model.TierRow tier;

        internal MonsterPickHandler(FSharpFunc<Model.Msg, Unit> dispatch, Model.TierRow tier)
        {
            this.dispatch = dispatch;
            this.tier = tier;
        }

        /// <summary>
        /// Like the other per-row handlers, it sends the captured tier.Key as the key, not a row
        /// index.
        /// </summary>
        public override Unit Invoke(Protocol.Monster m)
        {
            return dispatch.Invoke(Model.Msg.NewSetTierMonster(tier.Key, m));
        }
    }

    /// <summary>
    /// Click arguments are ignored; the row to remove is known only from the tier captured when the
    /// handler was built.
    /// </summary>
    internal sealed class RemoveClickHandler : FSharpFunc<RoutedEventArgs, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;
        public Model.TierRow tier;

        internal RemoveClickHandler(FSharpFunc<Model.Msg, Unit> dispatch, Model.TierRow tier)
        {
            this.dispatch = dispatch;
            this.tier = tier;
        }

        /// <summary>
        /// Removal is keyed by tier.Key, so the handler does not depend on the row's position in
        /// the list.
        /// </summary>
        public override Unit Invoke(RoutedEventArgs args)
        {
            return dispatch.Invoke(Model.Msg.NewRemoveTier(tier.Key));
        }
    }

    /// <summary>
    /// Only converts text to a SetJoinBlue message and does not dispatch it; DispatchMappedHandler
    /// supplies that step.
    /// </summary>
    internal sealed class JoinBlueMessageMapper : FSharpFunc<string, Model.Msg>
    {
        internal JoinBlueMessageMapper()
        {
        }

        public override Model.Msg Invoke(string item)
        {
            return Model.Msg.NewSetJoinBlue(item);
        }

        internal static readonly JoinBlueMessageMapper Instance = new JoinBlueMessageMapper();
    }

    /// <summary>
    /// Red-team counterpart of JoinBlueMessageMapper: converts text to SetJoinRed without
    /// dispatching it.
    /// </summary>
    internal sealed class JoinRedMessageMapper : FSharpFunc<string, Model.Msg>
    {
        internal JoinRedMessageMapper()
        {
        }

        public override Model.Msg Invoke(string item)
        {
            return Model.Msg.NewSetJoinRed(item);
        }

        internal static readonly JoinRedMessageMapper Instance = new JoinRedMessageMapper();
    }

    /// <summary>
    /// The team is a constructor argument, so one class serves both teams; the text goes unchanged
    /// into SetTeamName next to that team.
    /// </summary>
    internal sealed class TeamNameChangedHandler : FSharpFunc<string, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;
        public Protocol.Team team;

        internal TeamNameChangedHandler(FSharpFunc<Model.Msg, Unit> dispatch, Protocol.Team team)
        {
            this.dispatch = dispatch;
            this.team = team;
        }

        public override Unit Invoke(string text)
        {
            return dispatch.Invoke(Model.Msg.NewSetTeamName(team, text));
        }
    }

    /// <summary>
    /// Composes a text-to-message mapper with dispatch. With JoinBlueMessageMapper.Instance as
    /// toMessage, the text "abc" becomes SetJoinBlue("abc") and is then dispatched.
    /// </summary>
    internal sealed class DispatchMappedHandler : FSharpFunc<string, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;
        public FSharpFunc<string, Model.Msg> toMessage;

        internal DispatchMappedHandler(FSharpFunc<Model.Msg, Unit> dispatch, FSharpFunc<string, Model.Msg> toMessage)
        {
            this.dispatch = dispatch;
            this.toMessage = toMessage;
        }

        public override Unit Invoke(string x)
        {
            // The mapping runs before dispatch, so if toMessage throws, no message is dispatched.
            return dispatch.Invoke(toMessage.Invoke(x));
        }
    }

    /// <summary>
    /// The click only names the team in PickTeamImage; this handler carries no image data.
    /// </summary>
    internal sealed class PickTeamImageHandler : FSharpFunc<RoutedEventArgs, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;
        public Protocol.Team team;

        internal PickTeamImageHandler(FSharpFunc<Model.Msg, Unit> dispatch, Protocol.Team team)
        {
            this.dispatch = dispatch;
            this.team = team;
        }

        public override Unit Invoke(RoutedEventArgs args)
        {
            return dispatch.Invoke(Model.Msg.NewPickTeamImage(team));
        }
    }

    /// <summary>
    /// Like PickTeamImageHandler, sends only the captured team, here in RemoveTeamImage, with no
    /// image data.
    /// </summary>
    internal sealed class RemoveTeamImageHandler : FSharpFunc<RoutedEventArgs, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;
        public Protocol.Team team;

        internal RemoveTeamImageHandler(FSharpFunc<Model.Msg, Unit> dispatch, Protocol.Team team)
        {
            this.dispatch = dispatch;
            this.team = team;
        }

        public override Unit Invoke(RoutedEventArgs args)
        {
            return dispatch.Invoke(Model.Msg.NewRemoveTeamImage(team));
        }
    }

    /// <summary>
    /// Each click sends the payload-free FetchGifts case; nothing here stops repeated clicks from
    /// sending it several times.
    /// </summary>
    internal sealed class FetchGiftsClickHandler : FSharpFunc<RoutedEventArgs, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal FetchGiftsClickHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(RoutedEventArgs args)
        {
            return dispatch.Invoke(Model.Msg.FetchGifts);
        }
    }

    /// <summary>
    /// Save carries no data, so whatever it stores has to come from state built by earlier
    /// messages.
    /// </summary>
    internal sealed class SaveClickHandler : FSharpFunc<RoutedEventArgs, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal SaveClickHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(RoutedEventArgs args)
        {
            return dispatch.Invoke(Model.Msg.Save);
        }
    }

    /// <summary>
    /// Discard is likewise payload-free; the click arguments are ignored.
    /// </summary>
    internal sealed class DiscardDraftHandler : FSharpFunc<RoutedEventArgs, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal DiscardDraftHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(RoutedEventArgs args)
        {
            return dispatch.Invoke(Model.Msg.Discard);
        }
    }

    /// <summary>
    /// Unlike the other click handlers, this one reads the new checked state from the control that
    /// raised the event, since the RoutedEventArgs has no value of its own.
    /// </summary>
    internal sealed class LikesOnChangedHandler : FSharpFunc<RoutedEventArgs, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal LikesOnChangedHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(RoutedEventArgs args)
        {
            // Acts only when the source is a CheckBox; otherwise nothing is dispatched and null,
            // the runtime form of F# unit, is returned.
            if (args.Source is CheckBox checkBox)
            {
                // IsChecked is a nullable bool, so comparing with true maps both unchecked and
                // indeterminate to false.
                return dispatch.Invoke(Model.Msg.NewSetLikesOn(checkBox.IsChecked == true));
            }
            return null;
        }
    }

    /// <summary>
    /// The count goes into SetLikesEvery unchanged, with no range check here, so zero or negative
    /// values are sent as given.
    /// </summary>
    internal sealed class LikesCountHandler : FSharpFunc<int, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal LikesCountHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(int x)
        {
            return dispatch.Invoke(Model.Msg.NewSetLikesEvery(x));
        }
    }

    /// <summary>
    /// Sends the selected monster as SetLikesMonster; unlike MonsterPickHandler, it captures no
    /// tier.
    /// </summary>
    internal sealed class LikesMonsterChangedHandler : FSharpFunc<Protocol.Monster, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal LikesMonsterChangedHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(Protocol.Monster x)
        {
            return dispatch.Invoke(Model.Msg.NewSetLikesMonster(x));
        }
    }

    /// <summary>
    /// Tests whether a coin tier uses the same monster as the draft's LikesMonster. The draft is
    /// captured at construction, so later draft changes are seen only by a new matcher.
    /// </summary>
    internal sealed class CoinTierMatcher : FSharpFunc<ArenaConfig.CoinTier, bool>
    {
        public Model.Draft draft;

        internal CoinTierMatcher(Model.Draft draft)
        {
            this.draft = draft;
        }

        public override bool Invoke(ArenaConfig.CoinTier tier)
        {
            // The F# generic equality comparer compares the monster values structurally rather
            // than by reference.
            return tier.Monster.Equals(draft.LikesMonster, LanguagePrimitives.GenericEqualityComparer);
        }
    }

    /// <summary>
    /// AddTier carries no data; the click arguments are ignored.
    /// </summary>
    internal sealed class AddTierClickHandler : FSharpFunc<RoutedEventArgs, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal AddTierClickHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(RoutedEventArgs args)
        {
            return dispatch.Invoke(Model.Msg.AddTier);
        }
    }

    /// <summary>
    /// Forwards the raw search text in SetGiftSearch without trimming or case changes.
    /// </summary>
    internal sealed class GiftSearchChangedHandler : FSharpFunc<string, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal GiftSearchChangedHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(string x)
        {
            return dispatch.Invoke(Model.Msg.NewSetGiftSearch(x));
        }
    }

    /// <summary>
    /// The value goes into SetTowerHp unchanged, with no range check in this handler.
    /// </summary>
    internal sealed class TowerHpChangedHandler : FSharpFunc<int, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal TowerHpChangedHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(int x)
        {
            return dispatch.Invoke(Model.Msg.NewSetTowerHp(x));
        }
    }

    /// <summary>
    /// Forwards the text in SetSimUser as given, so an empty string is sent as is.
    /// </summary>
    internal sealed class SimUserChangedHandler : FSharpFunc<string, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal SimUserChangedHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(string x)
        {
            return dispatch.Invoke(Model.Msg.NewSetSimUser(x));
        }
    }

    /// <summary>
    /// The team is fixed to Blue in code rather than captured, unlike TeamNameChangedHandler, so a
    /// separate class exists for Red.
    /// </summary>
    internal sealed class SimJoinBlueHandler : FSharpFunc<RoutedEventArgs, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal SimJoinBlueHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(RoutedEventArgs args)
        {
            return dispatch.Invoke(Model.Msg.NewSimJoin(Protocol.Team.Blue));
        }
    }

    /// <summary>
    /// Mirror of SimJoinBlueHandler that always sends SimJoin with Protocol.Team.Red.
    /// </summary>
    internal sealed class SimJoinRedHandler : FSharpFunc<RoutedEventArgs, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal SimJoinRedHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(RoutedEventArgs args)
        {
            return dispatch.Invoke(Model.Msg.NewSimJoin(Protocol.Team.Red));
        }
    }

    /// <summary>
    /// The coin amount goes into SetSimCoins without validation.
    /// </summary>
    internal sealed class CoinsChangeHandler : FSharpFunc<int, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal CoinsChangeHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(int x)
        {
            return dispatch.Invoke(Model.Msg.NewSetSimCoins(x));
        }
    }

    /// <summary>
    /// The repeat count goes into SetSimRepeats without validation, so zero or a negative value is
    /// passed along unchanged.
    /// </summary>
    internal sealed class RepeatsChangeHandler : FSharpFunc<int, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal RepeatsChangeHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(int x)
        {
            return dispatch.Invoke(Model.Msg.NewSetSimRepeats(x));
        }
    }

    /// <summary>
    /// SendCoins has no payload; in this file the coin amount and repeat count are sent only by the
    /// separate SetSimCoins and SetSimRepeats messages.
    /// </summary>
    internal sealed class SendGiftHandler : FSharpFunc<RoutedEventArgs, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal SendGiftHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(RoutedEventArgs args)
        {
            return dispatch.Invoke(Model.Msg.SendCoins);
        }
    }

    /// <summary>
    /// The like count goes into SetSimLikes unchanged.
    /// </summary>
    internal sealed class LikesChangeHandler : FSharpFunc<int, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal LikesChangeHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(int x)
        {
            return dispatch.Invoke(Model.Msg.NewSetSimLikes(x));
        }
    }

    /// <summary>
    /// SendLikes has no payload; in this file the like count is sent only by the separate
    /// SetSimLikes message from LikesChangeHandler.
    /// </summary>
    internal sealed class SendLikesHandler : FSharpFunc<RoutedEventArgs, Unit>
    {
        public FSharpFunc<Model.Msg, Unit> dispatch;

        internal SendLikesHandler(FSharpFunc<Model.Msg, Unit> dispatch)
        {
            this.dispatch = dispatch;
        }

        public override Unit Invoke(RoutedEventArgs args)
        {
            return dispatch.Invoke(Model.Msg.SendLikes);
        }
    }

    // The log line colour per Kind.
    public static class Colors
    {
        /// <summary>
        /// Maps each Kind case to a brush of a fixed colour. Any case not listed, including ones added
        /// later, gets the neutral grey at the default.
        /// </summary>
        public static Avalonia.Media.IBrush ofKind(Engine.Kind kind) => new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(kind.Tag switch
        {
            Engine.Kind.Tags.Info => "#D0D4DA",
            Engine.Kind.Tags.Warning => "#FF8A65",
            Engine.Kind.Tags.Live => "#57D18A",
            Engine.Kind.Tags.Arena => "#C792EA",
            Engine.Kind.Tags.Game => "#6CB6FF",
            Engine.Kind.Tags.Command => "#5C6370",
            Engine.Kind.Tags.Gifts => "#F5C542",
            _ => "#9AA4B2"
        }));
    }
}
