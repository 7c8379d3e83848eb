using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.FSharp.Core;

namespace License
{
    /// <summary>
    /// The licence stored on this machine: whose it is, the token the licence server handed out,
    /// and the last good answer: until when the licence runs, when that answer came and until when
    /// it may be reused without internet.
    /// </summary>
    [Serializable]
    public sealed class License
    {
        internal readonly string user;
        internal readonly string token;
        internal readonly DateTime expires;
        internal readonly DateTime checkedAt;
        internal readonly DateTime validUntil;

        public License(string user, string token, DateTime expires, DateTime checkedAt, DateTime validUntil)
        { this.user = user; this.token = token; this.expires = expires; this.checkedAt = checkedAt; this.validUntil = validUntil; }

        public string User => user;
        public string Token => token;
        public DateTime Expires => expires;
        public DateTime CheckedAt => checkedAt;
        public DateTime ValidUntil => validUntil;
    }

    /// <summary>Why there is no licence: none stored, a stored one that can't be read, or the
    /// server's refusal.</summary>
    [Serializable]
    public abstract class Problem
    {
        public static class Tags { public const int Missing = 0; public const int Unreadable = 1; public const int Refused = 2; }

        public static Problem NewUnreadable(string reason) => new Unreadable(reason);
        public static Problem NewRefused(string reason) => new Refused(reason);

        public abstract int Tag { get; }
        public bool IsMissing => this is Missing;
        public bool IsRefused => this is Refused;

        [Serializable]
        public sealed class Missing : Problem
        {
            Missing() { }
            public static Missing Instance { get; } = new Missing();
            public override int Tag => Tags.Missing;
        }

        [Serializable]
        public sealed class Unreadable : Problem
        {
            internal readonly string reason;
            internal Unreadable(string reason) { this.reason = reason; }
            public string Reason => reason;
            public override int Tag => Tags.Unreadable;
        }

        [Serializable]
        public sealed class Refused : Problem
        {
            internal readonly string reason;
            internal Refused(string reason) { this.reason = reason; }
            public string Reason => reason;
            public override int Tag => Tags.Refused;
        }
    }
}

/// <summary>
/// The licence as the licence server sees it. The server's address is the HUB_LICENSE_URL
/// setting; it answers POSTs of JSON to /check and /activate with a JSON object whose "status" is
/// allowed (with user, token, expires and validUntil), expired, revoked or refused (with a reason).
/// </summary>
public static class LicenseOnline
{
    /// <summary>Where an allowed answer came from: the server now, or the last good answer reused
    /// without internet.</summary>
    [Serializable]
    public abstract class Source
    {
        public abstract int Tag { get; }
        public bool IsOnline => this is Online;
        public bool IsOffline => this is Offline;

        [Serializable]
        public sealed class Online : Source { Online() { } public static Online Instance { get; } = new Online(); public override int Tag => 0; }

        [Serializable]
        public sealed class Offline : Source { Offline() { } public static Offline Instance { get; } = new Offline(); public override int Tag => 1; }
    }

    [Serializable]
    public sealed class Grant
    {
        internal readonly Source source;
        internal readonly DateTime expires;
        public Grant(Source source, DateTime expires) { this.source = source; this.expires = expires; }
        public Source Source => source;
        public DateTime Expires => expires;
    }

    /// <summary>Why a stored licence may not be used now.</summary>
    [Serializable]
    public abstract class Block
    {
        public static class Tags { public const int Expired = 0; public const int Revoked = 1; public const int Unchecked = 2; public const int Stale = 3; }

        public static Block NewExpired(DateTime expires) => new Expired(expires);

        public abstract int Tag { get; }
        public bool IsExpired => this is Expired;
        public bool IsRevoked => this is Revoked;
        public bool IsUnchecked => this is Unchecked;
        public bool IsStale => this is Stale;

        [Serializable]
        public sealed class Expired : Block
        {
            internal readonly DateTime expires;
            internal Expired(DateTime expires) { this.expires = expires; }
            public DateTime Expires => expires;
            public override int Tag => Tags.Expired;
        }

        /// <summary>The server cancelled the licence.</summary>
        [Serializable]
        public sealed class Revoked : Block { Revoked() { } public static Revoked Instance { get; } = new Revoked(); public override int Tag => Tags.Revoked; }

        /// <summary>No server and no good answer to reuse.</summary>
        [Serializable]
        public sealed class Unchecked : Block { Unchecked() { } public static Unchecked Instance { get; } = new Unchecked(); public override int Tag => Tags.Unchecked; }

        /// <summary>No server, and the last good answer is past its validity.</summary>
        [Serializable]
        public sealed class Stale : Block { Stale() { } public static Stale Instance { get; } = new Stale(); public override int Tag => Tags.Stale; }
    }

    [Serializable]
    public abstract class Status
    {
        public static Status NewAllowed(Grant item) => new Allowed(item);
        public static Status NewBlocked(Block item) => new Blocked(item);

        public abstract int Tag { get; }
        public bool IsAllowed => this is Allowed;

        [Serializable]
        public sealed class Allowed : Status
        {
            internal readonly Grant item;
            internal Allowed(Grant item) { this.item = item; }
            public Grant Item => item;
            public override int Tag => 0;
        }

        [Serializable]
        public sealed class Blocked : Status
        {
            internal readonly Block item;
            internal Blocked(Block item) { this.item = item; }
            public Block Item => item;
            public override int Tag => 1;
        }
    }

    /// <summary>What the hub may do: anything with the development build's open access (which
    /// nothing in this program gives), nothing without a licence, wait for the check of a stored
    /// one, or what the check said.</summary>
    [Serializable]
    public abstract class Access
    {
        public static class Tags { public const int Allowed = 0; public const int Unlicensed = 1; public const int Pending = 2; public const int Checked = 3; }

        public static Access NewUnlicensed(License.Problem item) => new Unlicensed(item);
        public static Access NewPending(License.License item) => new Pending(item);
        public static Access NewChecked(License.License item1, Status item2) => new Checked(item1, item2);

        public abstract int Tag { get; }
        public bool IsChecked => this is Checked;
        /// <summary>The open access, where the streamer types the @ of any live.</summary>
        public bool IsAllowed => this is Allowed;
        /// <summary>A stored licence that no check has confirmed yet.</summary>
        public bool IsUnchecked => this is Pending;

        [Serializable]
        public sealed class Allowed : Access { Allowed() { } public override int Tag => Tags.Allowed; }

        [Serializable]
        public sealed class Unlicensed : Access
        {
            internal readonly License.Problem item;
            internal Unlicensed(License.Problem item) { this.item = item; }
            public License.Problem Item => item;
            public override int Tag => Tags.Unlicensed;
        }

        [Serializable]
        public sealed class Pending : Access
        {
            internal readonly License.License item;
            internal Pending(License.License item) { this.item = item; }
            public License.License Item => item;
            public override int Tag => Tags.Pending;
        }

        [Serializable]
        public sealed class Checked : Access
        {
            internal readonly License.License item1;
            internal readonly Status item2;
            internal Checked(License.License item1, Status item2) { this.item1 = item1; this.item2 = item2; }
            public License.License Item1 => item1;
            public Status Item2 => item2;
            public override int Tag => Tags.Checked;
        }
    }

    /// <summary>What sending an activation code gave.</summary>
    [Serializable]
    public abstract class Activation
    {
        public static Activation NewActivated(Access item) => new Activated(item);
        public static Activation NewRefused(string reason) => new Refused(reason);

        public abstract int Tag { get; }
        public bool IsRefused => this is Refused;

        [Serializable]
        public sealed class Activated : Activation
        {
            internal readonly Access item;
            internal Activated(Access item) { this.item = item; }
            public Access Item => item;
            public override int Tag => 0;
        }

        [Serializable]
        public sealed class Refused : Activation
        {
            internal readonly string reason;
            internal Refused(string reason) { this.reason = reason; }
            public string Reason => reason;
            public override int Tag => 1;
        }
    }

    internal static string url
    {
        get
        {
            var setting = (Environment.GetEnvironmentVariable("HUB_LICENSE_URL") ?? "").Trim().TrimEnd('/');
            return setting != "" ? setting : "https://license.example/api";
        }
    }

    internal static string path => Path.Combine(ArenaConfig.folder, "license.json");

    static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    static string text(JsonObject o, string name) =>
        o?[name] is JsonValue v && v.TryGetValue(out string s) && s.Trim() != "" ? s.Trim() : null;

    /// <summary>A date in ISO 8601; one without an offset counts as UTC. Read as local time.</summary>
    static DateTime? date(JsonObject o, string name) =>
        DateTime.TryParse(text(o, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime d) ? d : null;

    static string iso(DateTime d) => d.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>The stored licence, not yet checked; nothing stored is Missing.</summary>
    internal static Access read()
    {
        if (!File.Exists(path)) return Access.NewUnlicensed(License.Problem.Missing.Instance);
        try
        {
            var o = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            string user = text(o, "user"), token = text(o, "token");
            if (user == null || token == null)
                return Access.NewUnlicensed(License.Problem.NewUnreadable("sem usuário ou token"));
            return Access.NewPending(new License.License(
                user, token, date(o, "expires") ?? default, date(o, "checkedAt") ?? default, date(o, "validUntil") ?? default));
        }
        catch (Exception ex)
        {
            return Access.NewUnlicensed(License.Problem.NewUnreadable(ex.Message));
        }
    }

    internal static void save(License.License license)
    {
        Directory.CreateDirectory(ArenaConfig.folder);
        var o = new JsonObject
        {
            ["user"] = license.user, ["token"] = license.token, ["expires"] = iso(license.expires),
            ["checkedAt"] = iso(license.checkedAt), ["validUntil"] = iso(license.validUntil),
        };
        var temp = path + ".tmp";
        File.WriteAllText(temp, o.ToJsonString(), new UTF8Encoding(false));
        File.Move(temp, path, true);
    }

    /// <summary>The server's answer, or None when it can't be reached or gives no answer.</summary>
    internal static async Task<JsonObject> ask(string action, JsonObject body)
    {
        try
        {
            using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(url + "/" + action, content);
            return JsonNode.Parse(await response.Content.ReadAsStringAsync()) is JsonObject o && text(o, "status") != null ? o : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    static Status granted(DateTime expires, Source source, DateTime now) =>
        now < expires
            ? Status.NewAllowed(new Grant(source, expires))
            : Status.NewBlocked(Block.NewExpired(expires));

    /// <summary>
    /// Without the server only the last good answer counts, and only until its validity: none is
    /// Unchecked, one past validUntil (or from a later time than now) is Stale.
    /// </summary>
    internal static Access offline(License.License license, DateTime now) =>
        Access.NewChecked(license,
            license.checkedAt == default ? Status.NewBlocked(Block.Unchecked.Instance)
            : now < license.checkedAt || now > license.validUntil ? Status.NewBlocked(Block.Stale.Instance)
            : granted(license.expires, Source.Offline.Instance, now));

    internal static Access answered(License.License license, JsonObject answer, DateTime now)
    {
        switch (text(answer, "status"))
        {
            case "allowed" when date(answer, "expires") is DateTime expires:
                var renewed = new License.License(
                    license.user, text(answer, "token") ?? license.token, expires, now, date(answer, "validUntil") ?? default);
                // A licence that can't be stored now is still allowed; only the reuse without
                // internet keeps the older answer.
                try { save(renewed); } catch (Exception) { }
                return Access.NewChecked(renewed, granted(expires, Source.Online.Instance, now));
            case "expired":
                return Access.NewChecked(license, Status.NewBlocked(Block.NewExpired(date(answer, "expires") ?? license.expires)));
            case "revoked":
                return Access.NewChecked(license, Status.NewBlocked(Block.Revoked.Instance));
            default:
                return Access.NewUnlicensed(License.Problem.NewRefused(text(answer, "reason") ?? "o servidor de licenças não aceitou a licença"));
        }
    }

    /// <summary>The licence stored on this machine, not checked.</summary>
    public static Access initial() => read();

    /// <summary>The stored licence as the server sees it now.</summary>
    public static async Task<Access> current()
    {
        var stored = read();
        // With nothing stored the server is asked all the same, so the streamer reads its answer;
        // a licence itself only comes by activation.
        if (stored is Access.Unlicensed u && u.item.IsMissing)
        {
            var reply = await ask("check", new JsonObject());
            return reply == null ? stored : Access.NewUnlicensed(License.Problem.NewRefused(text(reply, "reason") ?? "nenhuma licença neste computador"));
        }
        if (!(stored is Access.Pending pending)) return stored;
        var license = pending.item;
        var answer = await ask("check", new JsonObject { ["user"] = license.user, ["token"] = license.token });
        return answer == null ? offline(license, DateTime.Now) : answered(license, answer, DateTime.Now);
    }

    /// <summary>Sends an activation code; an accepted one is stored as this machine's licence.</summary>
    public static async Task<Activation> activateCurrent(string code)
    {
        code = (code ?? "").Trim();
        if (code == "") return Activation.NewRefused("digite o código de ativação");
        var answer = await ask("activate", new JsonObject { ["code"] = code });
        if (answer == null)
            return Activation.NewRefused("não deu para falar com o servidor de licenças; confira a internet e tente de novo");
        var now = DateTime.Now;
        string status = text(answer, "status"), user = text(answer, "user"), token = text(answer, "token");
        DateTime? expires = date(answer, "expires");
        if (status != "allowed" || user == null || token == null || expires == null)
            return Activation.NewRefused(text(answer, "reason") ?? status switch
            {
                "allowed" => "resposta incompleta do servidor de licenças",
                "expired" => "o código é de uma licença vencida",
                "revoked" => "o código é de uma licença cancelada",
                _ => "código de ativação não aceito",
            });
        var license = new License.License(user, token, expires.Value, now, date(answer, "validUntil") ?? default);
        save(license);
        return Activation.NewActivated(Access.NewChecked(license, granted(expires.Value, Source.Online.Instance, now)));
    }

    static string day(DateTime d) => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    public static bool isLicensed(Access access) =>
        access.IsAllowed || access is Access.Checked c && c.item2 is Status.Allowed;

    public static bool isBlocked(Access access) => access is Access.Checked c && c.item2 is Status.Blocked;

    /// <summary>Anything but an allowed licence can take an activation code.</summary>
    public static bool needsCode(Access access) => !isLicensed(access);

    /// <summary>No valid licence, or one that ran out or was cancelled: a pass is what helps.</summary>
    public static bool needsPass(Access access) =>
        access is Access.Unlicensed
        || access is Access.Checked c && c.item2 is Status.Blocked b && (b.item.IsExpired || b.item.IsRevoked);

    public static string describe(Access access)
    {
        switch (access)
        {
            case Access.Unlicensed u:
                return u.item switch
                {
                    License.Problem.Unreadable p => "license.json ilegível: " + p.reason,
                    License.Problem.Refused p => "licença recusada: " + p.reason,
                    _ => "programa não ativado",
                };
            case Access.Pending p:
                return $"licença de @{p.item.user} ainda não conferida";
            case Access.Checked c when c.item2 is Status.Allowed a:
                return a.item.source.IsOffline
                    ? $"sem internet: valendo a última conferência da licença de @{c.item1.user} até {day(c.item1.validUntil)}"
                    : $"licença de @{c.item1.user} válida até {day(a.item.expires)}";
            case Access.Checked c when c.item2 is Status.Blocked b:
                return b.item switch
                {
                    Block.Expired e => "licença vencida em " + day(e.expires),
                    Block.Revoked => "licença cancelada",
                    Block.Unchecked => "não deu para conferir a licença (sem internet)",
                    _ => "sem internet, e a última conferência da licença já não vale",
                };
            default:
                return "sem licença válida";
        }
    }

    public static string advice(Access access)
    {
        if (access is Access.Unlicensed u)
            return u.item.IsRefused ? "compre o passe e ative com o novo código" : "digite o código de ativação";
        if (needsPass(access)) return "compre o passe e ative com o novo código";
        if (isBlocked(access)) return "confira a internet e tente conectar de novo";
        return "";
    }

    /// <summary>The licence's user when it is allowed; else why not, as the user reads it.</summary>
    public static FSharpResult<string, string> allowedUser(Access access)
    {
        if (access is Access.Checked c && c.item2 is Status.Allowed)
            return FSharpResult<string, string>.NewOk(c.item1.user);
        var tip = advice(access);
        return FSharpResult<string, string>.NewError(tip == "" ? describe(access) : describe(access).TrimEnd('.') + ". " + tip);
    }
}
