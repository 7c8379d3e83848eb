using System;
using System.Text.Json.Nodes;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

/// <summary>What comes from a TikTok Live: viewers, gifts and the events the arena reacts to.</summary>
public static class Live
{
    /// <summary>A gift as the room's gift list describes it. Coins is its price in coins.</summary>
    [Serializable]
    public sealed class GiftInfo
    {
        internal readonly string id;
        internal readonly string name;
        internal readonly int coins;
        internal readonly string image;
        internal readonly int type;

        public GiftInfo(string id, string name, int coins, string image, int type)
        { this.id = id; this.name = name; this.coins = coins; this.image = image; this.type = type; }

        public string Id => id;
        public string Name => name;
        public int Coins => coins;
        /// <summary>The icon's address; empty when there is none.</summary>
        public string Image => image;
        /// <summary>1 marks a combo gift, sent in streaks.</summary>
        public int Type => type;
    }

    public static class GiftInfoModule
    {
        /// <summary>
        /// Reads a JSON list of gifts: "id" (text or number) is required, "name", "coins", "image"
        /// and "type" default to empty or zero.
        /// </summary>
        public static FSharpResult<FSharpList<GiftInfo>, string> decodeList(JsonNode node)
        {
            if (!(node is JsonArray items))
                return FSharpResult<FSharpList<GiftInfo>, string>.NewError("a lista de presentes não é uma lista");
            FSharpList<GiftInfo> gifts = FSharpList<GiftInfo>.Empty;
            for (int i = items.Count - 1; i >= 0; i--)
            {
                JsonNode item = items[i];
                FSharpOption<string> id = Json.tryGet<string>(item, "id");
                if (id == null && Json.tryGet<long>(item, "id") is FSharpOption<long> number)
                    id = FSharpOption<string>.Some(number.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (id == null)
                    return FSharpResult<FSharpList<GiftInfo>, string>.NewError($"presente {i + 1} da lista sem id");
                gifts = FSharpList<GiftInfo>.Cons(new GiftInfo(
                    id.Value,
                    Json.tryGet<string>(item, "name")?.Value ?? "",
                    Json.tryGet<int>(item, "coins")?.Value ?? 0,
                    Json.tryGet<string>(item, "image")?.Value ?? "",
                    Json.tryGet<int>(item, "type")?.Value ?? 0), gifts);
            }
            return FSharpResult<FSharpList<GiftInfo>, string>.NewOk(gifts);
        }
    }

    /// <summary>A viewer: a stable id, the @ user name and the nickname shown on screen.</summary>
    [Serializable]
    public sealed class Viewer
    {
        internal readonly string id;
        internal readonly string user;
        internal readonly string nick;

        public Viewer(string id, string user, string nick) { this.id = id; this.user = user; this.nick = nick; }

        public string Id => id;
        public string User => user;
        public string Nick => nick;
    }

    public static class ViewerModule
    {
        /// <summary>The name shown in the game: the nickname, or the user name when it has none.</summary>
        public static string displayName(Viewer viewer) => viewer.nick != "" ? viewer.nick : viewer.user;

        /// <summary>The viewer in the hub's log: "Ana (@ana)", or "@ana" when the nickname adds nothing.</summary>
        public static string label(Viewer viewer) =>
            viewer.nick != "" && viewer.nick != viewer.user ? $"{viewer.nick} (@{viewer.user})" : "@" + viewer.user;
    }

    /// <summary>
    /// One gift event. A streakable (combo) gift arrives as ticks with a growing RepeatCount that
    /// share GroupId; the last tick has RepeatEnd.
    /// </summary>
    [Serializable]
    public sealed class Gift
    {
        internal readonly Viewer viewer;
        internal readonly string id;
        internal readonly string name;
        internal readonly int coins;
        internal readonly string image;
        internal readonly bool streakable;
        internal readonly string groupId;
        internal readonly int repeatCount;
        internal readonly bool repeatEnd;

        public Gift(Viewer viewer, string id, string name, int coins, string image, bool streakable, string groupId, int repeatCount, bool repeatEnd)
        {
            this.viewer = viewer; this.id = id; this.name = name; this.coins = coins; this.image = image;
            this.streakable = streakable; this.groupId = groupId; this.repeatCount = repeatCount; this.repeatEnd = repeatEnd;
        }

        public Viewer Viewer => viewer;
        public string Id => id;
        public string Name => name;
        public int Coins => coins;
        public string Image => image;
        public bool Streakable => streakable;
        public string GroupId => groupId;
        public int RepeatCount => repeatCount;
        public bool RepeatEnd => repeatEnd;
    }

    [Serializable]
    public abstract class LiveEvent
    {
        public static LiveEvent NewChat(Viewer _viewer, string _text) => new Chat(_viewer, _text);
        public static LiveEvent NewGift(Live.Gift item) => new Gift(item);
        public static LiveEvent NewLike(Viewer _viewer, int _count) => new Like(_viewer, _count);

        [Serializable]
        public sealed class Chat : LiveEvent
        {
            internal readonly Viewer _viewer; internal readonly string _text;
            internal Chat(Viewer viewer, string text) { _viewer = viewer; _text = text; }
        }

        [Serializable]
        public sealed class Gift : LiveEvent
        {
            internal readonly Live.Gift item;
            internal Gift(Live.Gift item) { this.item = item; }
            public Live.Gift Item => item;
        }

        [Serializable]
        public sealed class Like : LiveEvent
        {
            internal readonly Viewer _viewer; internal readonly int _count;
            internal Like(Viewer viewer, int count) { _viewer = viewer; _count = count; }
        }
    }
}
