[global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Module)]
public static partial class GiftCatalog
{
    /// <summary>
    /// Immutable record for a gift catalogue: gifts keyed by id, an optional timestamp and a source
    /// label. Equality, hashing and ordering all work field by field in the order gifts, updated,
    /// source. Instances come from BuildCatalog when JSON is decoded and from withRoomList when a
    /// room's list is merged in.
    /// </summary>
    [global::System.Serializable]
    [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.RecordType)]
    public sealed class Catalog : global::System.IEquatable<global::GiftCatalog.Catalog>, global::System.Collections.IStructuralEquatable, global::System.IComparable<global::GiftCatalog.Catalog>, global::System.IComparable, global::System.Collections.IStructuralComparable
    {
        /// <summary>
        /// Keyed by each gift's Id: BuildCatalog builds it through KeyById and withRoomList adds to
        /// it through AddGift. Either way a repeated id keeps only the last gift seen.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        internal global::Microsoft.FSharp.Collections.FSharpMap<string, global::Live.GiftInfo> gifts;

        /// <summary>
        /// None when the JSON had no "updated" string or the string would not parse. withRoomList
        /// always sets it to Some. summary picks its message partly on whether it is present.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        internal global::Microsoft.FSharp.Core.FSharpOption<global::System.DateTimeOffset> updated;

        /// <summary>
        /// Empty when the decoded JSON had no "source" field, and summary reads an empty value as
        /// the list that ships with the program. Otherwise withRoomList sets it to the room name
        /// passed in.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        internal string source;

        // Properties
        [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 0)]
        public global::Microsoft.FSharp.Collections.FSharpMap<string, global::Live.GiftInfo> Gifts
        {
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            get
            {
                return this.gifts;
            }
        }

        [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 1)]
        public global::Microsoft.FSharp.Core.FSharpOption<global::System.DateTimeOffset> Updated
        {
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            get
            {
                return this.updated;
            }
        }

        [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Field, 2)]
        public string Source
        {
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            get
            {
                return this.source;
            }
        }

        // Constructors
        [global::System.Diagnostics.CodeAnalysis.DynamicDependencyAttribute(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields | global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties | global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(global::GiftCatalog.Catalog))]
        public Catalog(global::Microsoft.FSharp.Collections.FSharpMap<string, global::Live.GiftInfo> gifts, global::Microsoft.FSharp.Core.FSharpOption<global::System.DateTimeOffset> updated, string source)
        {
            // The arguments are stored as given and nothing is checked, so a null map or null
            // source is kept as is.
            this.gifts = gifts;
            this.updated = updated;
            this.source = source;
        }

        // Methods
        public override string ToString()
        {
            // "%+A" prints the record in F# structured form, field names included, so the output
            // can be large when there are many gifts.
            return global::Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<global::Microsoft.FSharp.Core.FSharpFunc<global::GiftCatalog.Catalog, string>>(new global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.FSharpFunc<global::GiftCatalog.Catalog, string>, global::Microsoft.FSharp.Core.Unit, string, string, global::GiftCatalog.Catalog>("%+A")).Invoke(this);
        }

        /// <summary>
        /// Orders by gifts, then updated, then source, and stops at the first field that differs. A
        /// null argument returns 1, so every catalogue sorts after null.
        /// </summary>
        public int CompareTo(global::GiftCatalog.Catalog obj)
        {
            if (obj != null)
            {
                // F# generic comparison on maps compares their entries in key order, so two
                // catalogues with the same ids and gifts compare as equal here.
                int num = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Collections.FSharpMap<string, global::Live.GiftInfo>>(global::Microsoft.FSharp.Core.LanguagePrimitives.GenericComparer, this.gifts, obj.gifts);
                if (num < 0)
                {
                    return num;
                }
                else if (num > 0)
                {
                    return num;
                }
                else
                {
                    // An empty option is null, and generic comparison puts None before any Some
                    // timestamp.
                    int num2 = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<global::System.DateTimeOffset>>(global::Microsoft.FSharp.Core.LanguagePrimitives.GenericComparer, this.updated, obj.updated);
                    if (num2 < 0)
                    {
                        return num2;
                    }
                    else if (num2 > 0)
                    {
                        return num2;
                    }
                    else
                    {
                        // Ordinal comparison of source, so case and culture have no effect: "A"
                        // sorts before "a".
                        return string.CompareOrdinal(this.source, obj.source);
                    }
                }
            }
            else
            {
                return 1;
            }
        }

        public int CompareTo(object obj)
        {
            // A non-Catalog argument makes the cast throw InvalidCastException, while null casts
            // without error and yields 1 from the typed overload.
            return this.CompareTo((global::GiftCatalog.Catalog)obj);
        }

        /// <summary>
        /// Same steps as CompareTo(Catalog), except the supplied comparer is used for the gifts and
        /// updated fields. Source is still compared ordinally.
        /// </summary>
        public int CompareTo(object obj, global::System.Collections.IComparer comp)
        {
            // A direct cast rather than "as", so an object of another type throws instead of
            // comparing.
            global::GiftCatalog.Catalog val = (global::GiftCatalog.Catalog)obj;
            if (val != null)
            {
                int num = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Collections.FSharpMap<string, global::Live.GiftInfo>>(comp, this.gifts, val.gifts);
                if (num < 0)
                {
                    return num;
                }
                else if (num > 0)
                {
                    return num;
                }
                else
                {
                    int num2 = global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<global::System.DateTimeOffset>>(comp, this.updated, val.updated);
                    if (num2 < 0)
                    {
                        return num2;
                    }
                    else if (num2 > 0)
                    {
                        return num2;
                    }
                    else
                    {
                        return string.CompareOrdinal(this.source, val.source);
                    }
                }
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Mixes the three field hashes in turn, each step adding the field hash to shifted copies
        /// of the running value plus a fixed constant. Fields that Equals treats as equal give the
        /// same inputs, so equal catalogues hash alike.
        /// </summary>
        public int GetHashCode(global::System.Collections.IEqualityComparer comp)
        {
            int num = 0;
            // A null source adds 0, so null and empty sources hash the same, though Equals still
            // tells them apart.
            num = -1640531527 + (((this.source != null) ? this.source.GetHashCode() : 0) + ((num << 6) + (num >> 2)));
            num = -1640531527 + (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<global::System.DateTimeOffset>>(comp, this.updated) + ((num << 6) + (num >> 2)));
            num = -1640531527 + (global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<global::Microsoft.FSharp.Collections.FSharpMap<string, global::Live.GiftInfo>>(comp, this.gifts) + ((num << 6) + (num >> 2)));
            return num;
        }

        /// <summary>
        /// Uses F#'s default equality comparer, which keeps this hash in line with Equals(Catalog).
        /// </summary>
        public sealed override int GetHashCode()
        {
            return this.GetHashCode(global::Microsoft.FSharp.Core.LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// Equal only when all three fields match. Gifts and updated are compared with the supplied
        /// comparer and source with ordinal string equality. The &amp;&amp; chain stops at the
        /// first field that differs.
        /// </summary>
        public bool Equals(global::GiftCatalog.Catalog obj, global::System.Collections.IEqualityComparer comp)
        {
            if (obj != null)
            {
                return global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<global::Microsoft.FSharp.Collections.FSharpMap<string, global::Live.GiftInfo>>(comp, this.gifts, obj.gifts) && global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<global::System.DateTimeOffset>>(comp, this.updated, obj.updated) && string.Equals(this.source, obj.source);
            }
            return false;
        }

        /// <summary>
        /// Any argument that is not a Catalog, null included, gives false rather than throwing.
        /// </summary>
        public bool Equals(object obj, global::System.Collections.IEqualityComparer comp)
        {
            global::GiftCatalog.Catalog catalog = obj as global::GiftCatalog.Catalog;
            if (catalog != null)
            {
                return this.Equals(catalog, comp);
            }
            return false;
        }

        /// <summary>
        /// Uses F#'s equivalence-relation equality for gifts and updated, which is what the sealed
        /// Equals(object) and the == behaviour of collections rely on.
        /// </summary>
        public bool Equals(global::GiftCatalog.Catalog obj)
        {
            if (obj != null)
            {
                return global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<global::Microsoft.FSharp.Collections.FSharpMap<string, global::Live.GiftInfo>>(this.gifts, obj.gifts) && global::Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<global::Microsoft.FSharp.Core.FSharpOption<global::System.DateTimeOffset>>(this.updated, obj.updated) && string.Equals(this.source, obj.source);
            }
            return false;
        }

        /// <summary>
        /// Non-Catalog and null arguments give false, and everything else goes to the typed Equals.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            global::GiftCatalog.Catalog catalog = obj as global::GiftCatalog.Catalog;
            if (catalog != null)
            {
                return this.Equals(catalog);
            }
            return false;
        }
    }

    /// <summary>
    /// Returns GiftDefaults.Default on each read, so whatever that member yields is what callers
    /// get as the empty catalogue.
    /// </summary>
    [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Value)]
    public static global::GiftCatalog.Catalog empty
    {
        get
        {
            return global::App.Shared.GiftDefaults.Default;
        }
    }

    /// <summary>
    /// File location that load reads and puts in front of its error messages, taken from
    /// GiftDefaults.DefaultPath.
    /// </summary>
    [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Value)]
    public static string path
    {
        get
        {
            return global::App.Shared.GiftDefaults.DefaultPath;
        }
    }

    /// <summary>
    /// Maps a gift to the key (Coins, Name), so that sorting puts cheaper gifts first and ties by
    /// name ordinally.
    /// </summary>
    [global::System.Serializable]
    internal sealed class ListOrder : global::Microsoft.FSharp.Core.FSharpFunc<global::Live.GiftInfo, global::System.Tuple<int, string>>
    {
        // Constructors
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        internal ListOrder()
        {
        }

        public override global::System.Tuple<int, string> Invoke(global::Live.GiftInfo g)
        {
            return new global::System.Tuple<int, string>(g.Coins, g.Name);
        }

        /// <summary>
        /// One shared instance, created once by the static constructor.
        /// </summary>
        internal static readonly global::GiftCatalog.ListOrder Instance;

        static ListOrder()
        {
            Instance = new global::GiftCatalog.ListOrder();
        }
    }

    /// <summary>
    /// Second step of decode. It receives the "gifts" child node and turns it into a catalogue,
    /// keeping the root node so the fields next to "gifts" can still be read.
    /// </summary>
    [global::System.Serializable]
    internal sealed class DecodeGifts : global::Microsoft.FSharp.Core.FSharpFunc<global::System.Text.Json.Nodes.JsonNode, global::Microsoft.FSharp.Core.FSharpResult<global::GiftCatalog.Catalog, string>>
    {
        /// <summary>
        /// Root document node, passed on to BuildCatalog so it can read "updated" and "source" from
        /// it.
        /// </summary>
        public global::System.Text.Json.Nodes.JsonNode node;

        // Constructors
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        internal DecodeGifts(global::System.Text.Json.Nodes.JsonNode node)
        {
            this.node = node;
        }

        public override global::Microsoft.FSharp.Core.FSharpResult<global::GiftCatalog.Catalog, string> Invoke(global::System.Text.Json.Nodes.JsonNode giftsNode)
        {
            // Any error from decoding the gift list is passed back as is, and BuildCatalog runs
            // only after a successful decode.
            return global::Json.result.Bind<global::Microsoft.FSharp.Collections.FSharpList<global::Live.GiftInfo>, string, global::GiftCatalog.Catalog>(global::Live.GiftInfoModule.decodeList(giftsNode), new global::GiftCatalog.BuildCatalog(this.node));
        }
    }

    /// <summary>
    /// Last step of decode. It turns the decoded gift list plus the root's optional "updated" and
    /// "source" fields into a Catalog. It always returns Ok: missing or bad optional fields fall
    /// back to None or "" and never fail.
    /// </summary>
    [global::System.Serializable]
    internal sealed class BuildCatalog : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Collections.FSharpList<global::Live.GiftInfo>, global::Microsoft.FSharp.Core.FSharpResult<global::GiftCatalog.Catalog, string>>
    {
        public global::System.Text.Json.Nodes.JsonNode node;

        // Constructors
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        internal BuildCatalog(global::System.Text.Json.Nodes.JsonNode node)
        {
            this.node = node;
        }

        public override global::Microsoft.FSharp.Core.FSharpResult<global::GiftCatalog.Catalog, string> Invoke(global::Microsoft.FSharp.Collections.FSharpList<global::Live.GiftInfo> gifts)
        {
            // Json.tryGet gives an option, and a missing "updated" field leads to updated = None.
            global::Microsoft.FSharp.Core.FSharpOption<string> stamp = global::Json.tryGet<string>(this.node, "updated");
            global::Microsoft.FSharp.Core.FSharpOption<global::System.DateTimeOffset> updated;
            if (stamp == null)
            {
                updated = null;
            }
            else
            {
                string value = stamp.Value;
                global::System.DateTimeOffset parsed;
                // Parses with the invariant culture and RoundtripKind, so an ISO-8601 value such
                // as "2024-05-01T12:00:00Z" keeps its offset. No machine culture is involved.
                if (global::System.DateTimeOffset.TryParse(value, global::System.Globalization.CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.RoundtripKind, out parsed))
                {
                    updated = global::Microsoft.FSharp.Core.FSharpOption<global::System.DateTimeOffset>.Some(parsed);
                }
                else
                {
                    // A timestamp that cannot be parsed is dropped to None without an error, and
                    // the catalogue is still built.
                    updated = null;
                }
            }

            // Pairs each gift with its Id and builds a map. With duplicate ids the later list
            // entry wins, so [a(id 1), b(id 1)] keeps b.
            global::Microsoft.FSharp.Collections.FSharpMap<string, global::Live.GiftInfo> byId = global::Microsoft.FSharp.Collections.MapModule.OfList<string, global::Live.GiftInfo>(global::Microsoft.FSharp.Collections.ListModule.Map<global::Live.GiftInfo, global::System.Tuple<string, global::Live.GiftInfo>>(global::GiftCatalog.KeyById.Instance, gifts));
            global::Microsoft.FSharp.Core.FSharpOption<string> sourceField = global::Json.tryGet<string>(this.node, "source");
            string source;
            if (sourceField == null)
            {
                // A missing source becomes "", which summary shows as the program's bundled list.
                source = "";
            }
            else
            {
                source = sourceField.Value;
            }

            return global::Microsoft.FSharp.Core.FSharpResult<global::GiftCatalog.Catalog, string>.NewOk(new global::GiftCatalog.Catalog(byId, updated, source));
        }
    }

    /// <summary>
    /// Turns a gift into an (Id, gift) pair, the form that Map.ofList needs in BuildCatalog.
    /// </summary>
    [global::System.Serializable]
    internal sealed class KeyById : global::Microsoft.FSharp.Core.FSharpFunc<global::Live.GiftInfo, global::System.Tuple<string, global::Live.GiftInfo>>
    {
        // Constructors
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        internal KeyById()
        {
        }

        public override global::System.Tuple<string, global::Live.GiftInfo> Invoke(global::Live.GiftInfo g)
        {
            return new global::System.Tuple<string, global::Live.GiftInfo>(g.Id, g);
        }

        internal static readonly global::GiftCatalog.KeyById Instance;

        static KeyById()
        {
            Instance = new global::GiftCatalog.KeyById();
        }
    }

    /// <summary>
    /// Fold step for withRoomList. It adds one gift to the map under its Id.
    /// </summary>
    [global::System.Serializable]
    internal sealed class AddGift : global::Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<global::Microsoft.FSharp.Collections.FSharpMap<string, global::Live.GiftInfo>, global::Live.GiftInfo, global::Microsoft.FSharp.Collections.FSharpMap<string, global::Live.GiftInfo>>
    {
        // Constructors
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        internal AddGift()
        {
        }

        public override global::Microsoft.FSharp.Collections.FSharpMap<string, global::Live.GiftInfo> Invoke(global::Microsoft.FSharp.Collections.FSharpMap<string, global::Live.GiftInfo> known, global::Live.GiftInfo gift)
        {
            string key = gift.Id;
            // F# Map.Add replaces an existing entry with the same key, so a room's newer data for
            // a known gift overwrites the old record.
            return known.Add(key, gift);
        }

        internal static readonly global::GiftCatalog.AddGift Instance;

        static AddGift()
        {
            Instance = new global::GiftCatalog.AddGift();
        }
    }

    /// <summary>
    /// Filter for search. A gift matches when its Id equals the query exactly or its Name contains
    /// the query.
    /// </summary>
    [global::System.Serializable]
    internal sealed class MatchesQuery : global::Microsoft.FSharp.Core.FSharpFunc<global::Live.GiftInfo, bool>
    {
        public string query;

        // Constructors
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        internal MatchesQuery(string query)
        {
            this.query = query;
        }

        public override bool Invoke(global::Live.GiftInfo g)
        {
            // Id match is ordinal and case-sensitive, unlike the name check below it.
            if (string.Equals(g.Id, this.query))
            {
                return true;
            }
            // Case-insensitive ordinal substring check. An empty query is contained in every name,
            // so it matches all gifts. Example: query "rose" matches "Red Rose".
            return g.Name.Contains(this.query, global::System.StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Sort key for search results: coins ascending, then name ordinally.
    /// </summary>
    [global::System.Serializable]
    internal sealed class SearchOrder : global::Microsoft.FSharp.Core.FSharpFunc<global::Live.GiftInfo, global::System.Tuple<int, string>>
    {
        // Constructors
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        internal SearchOrder()
        {
        }

        /// <summary>
        /// Tuple keys compare item by item, so (5,"Heart") sorts before (5,"Rose") and both come
        /// after (1,"Zebra").
        /// </summary>
        public override global::System.Tuple<int, string> Invoke(global::Live.GiftInfo g)
        {
            return new global::System.Tuple<int, string>(g.Coins, g.Name);
        }

        internal static readonly global::GiftCatalog.SearchOrder Instance;

        static SearchOrder()
        {
            Instance = new global::GiftCatalog.SearchOrder();
        }
    }

    // Methods
    public static global::Microsoft.FSharp.Core.FSharpResult<global::GiftCatalog.Catalog, string> decode(string text)
    {
        global::Microsoft.FSharp.Core.FSharpResult<global::GiftCatalog.Catalog, string> result;
        // Any exception from parsing or decoding is caught, so decode hands back an Error and
        // never throws.
        try
        {
            global::System.Text.Json.Nodes.JsonNode node = global::System.Text.Json.Nodes.JsonNode.Parse(text, default(global::System.Nullable<global::System.Text.Json.Nodes.JsonNodeOptions>), default(global::System.Text.Json.JsonDocumentOptions));
            // Requires a "gifts" field on the root. If Json.field fails, its error is returned and
            // DecodeGifts does not run.
            result = global::Json.result.Bind<global::System.Text.Json.Nodes.JsonNode, string, global::GiftCatalog.Catalog>(global::Json.@field(node, "gifts"), new global::GiftCatalog.DecodeGifts(node));
        }
        catch (global::System.Exception ex)
        {
            // The Portuguese prefix is followed by the exception message, so callers see the
            // parser's own text.
            result = global::Microsoft.FSharp.Core.FSharpResult<global::GiftCatalog.Catalog, string>.NewError("JSON inválido: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Reads the catalogue from path when the file exists. A missing file is not an error: it
    /// returns Ok(initial()) instead.
    /// </summary>
    public static global::Microsoft.FSharp.Core.FSharpResult<global::GiftCatalog.Catalog, string> load()
    {
        if (global::System.IO.File.Exists(global::GiftCatalog.path))
        {
            // The read is outside decode's try, so an I/O failure while reading comes out of load
            // as an exception and not as an Error.
            global::Microsoft.FSharp.Core.FSharpResult<global::GiftCatalog.Catalog, string> fSharpResult = global::GiftCatalog.decode(global::System.IO.File.ReadAllText(global::GiftCatalog.path));
            if (fSharpResult.IsError)
            {
                string errorValue = fSharpResult.ErrorValue;
                // Puts the file path in front of the decode error so the message says which file
                // was bad.
                return global::Microsoft.FSharp.Core.FSharpResult<global::GiftCatalog.Catalog, string>.NewError(global::GiftCatalog.path + ": " + errorValue);
            }
            global::GiftCatalog.Catalog resultValue = fSharpResult.ResultValue;
            return global::Microsoft.FSharp.Core.FSharpResult<global::GiftCatalog.Catalog, string>.NewOk(resultValue);
        }
        return global::Microsoft.FSharp.Core.FSharpResult<global::GiftCatalog.Catalog, string>.NewOk(global::GiftCatalog.initial());
    }

    /// <summary>
    /// Merges a room's gift list into an existing catalogue. It sets updated to the given time and
    /// source to the given room. Gifts already in the catalogue but not in the list stay, and gifts
    /// with a matching Id are replaced.
    /// </summary>
    [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[] { 1, 1, 1, 1 })]
    public static global::GiftCatalog.Catalog withRoomList(string source, global::System.DateTimeOffset time, global::Microsoft.FSharp.Collections.FSharpList<global::Live.GiftInfo> gifts, global::GiftCatalog.Catalog catalog)
    {
        // Folds from the old map, so when the list holds the same id twice the later entry wins.
        // Example: existing {1:a, 2:b} plus [c(id 2), d(id 3)] gives {1:a, 2:c, 3:d}.
        return new global::GiftCatalog.Catalog(global::Microsoft.FSharp.Collections.ListModule.Fold<global::Live.GiftInfo, global::Microsoft.FSharp.Collections.FSharpMap<string, global::Live.GiftInfo>>(global::GiftCatalog.AddGift.Instance, catalog.gifts, gifts), global::Microsoft.FSharp.Core.FSharpOption<global::System.DateTimeOffset>.Some(time), source);
    }

    /// <summary>
    /// Returns the gifts matching the trimmed query, sorted by coins and then name. The result is
    /// empty when nothing matches.
    /// </summary>
    [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[] { 1, 1 })]
    public static global::Microsoft.FSharp.Collections.FSharpList<global::Live.GiftInfo> search(string query, global::GiftCatalog.Catalog catalog)
    {
        // Trimming first means "  rose " behaves like "rose", and a query of spaces only becomes
        // empty and matches every gift.
        string value = query.Trim();
        global::System.Collections.Generic.IEnumerable<global::Live.GiftInfo> matches = global::Microsoft.FSharp.Collections.SeqModule.Filter<global::Live.GiftInfo>(new global::GiftCatalog.MatchesQuery(value), catalog.gifts.Values);
        // Map values are listed in key order, and Seq.sortBy is stable, so gifts with equal coins
        // and names keep their id order.
        return global::Microsoft.FSharp.Collections.SeqModule.ToList<global::Live.GiftInfo>(global::Microsoft.FSharp.Collections.SeqModule.SortBy<global::Live.GiftInfo, global::System.Tuple<int, string>>(global::GiftCatalog.SearchOrder.Instance, matches));
    }

    /// <summary>
    /// Describes what a gift spawns: the monster's wire name followed by the power label of the
    /// coin tier that its Coins amount falls into.
    /// </summary>
    [global::Microsoft.FSharp.Core.CompilationArgumentCountsAttribute(new int[] { 1, 1 })]
    public static string monsterFor(global::Microsoft.FSharp.Collections.FSharpList<global::ArenaConfig.CoinTier> tiers, global::Live.GiftInfo gift)
    {
        // The tier is looked up from the gift's coin value in the given tier list. With no tier, a
        // fixed message is returned.
        global::Microsoft.FSharp.Core.FSharpOption<global::ArenaConfig.CoinTier> tier = global::ArenaConfig.tierFor(gift.Coins, tiers);

        if (tier != null)
        {
            global::ArenaConfig.CoinTier value = tier.Value;
            // Power comes from the tier's lower bound (From), not from the gift's exact coin
            // count, so all gifts in one tier get the same label.
            return global::Protocol.Wire.name<global::Protocol.Monster>(value.Monster) + " " + global::Protocol.PowerModule.label(global::ArenaConfig.powerOf(value.From));
        }
        else
        {
            // Fixed Portuguese message, used when the gift's coins match no tier.
            return "não cria monstro";
        }
    }

    /// <summary>
    /// Builds a one-line Portuguese status message for the catalogue. The cases are checked in
    /// order: no gifts, no timestamp, empty source (bundled list), then a named room.
    /// </summary>
    public static string summary(global::GiftCatalog.Catalog catalog)
    {
        global::Microsoft.FSharp.Core.FSharpOption<global::System.DateTimeOffset> updated = catalog.updated;
        // An empty map comes first, so an empty catalogue gets the "no list saved" message even
        // when it has a timestamp.
        if (catalog.gifts.IsEmpty)
        {
            return "nenhuma lista salva ainda: atualize a lista de presentes ou conecte na live";
        }

        // Without a timestamp only the gift count is shown, with a note that the list holds only
        // gifts seen in lives.
        if (updated == null)
        {
            return global::Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<string>(new global::Microsoft.FSharp.Core.PrintfFormat<string, global::Microsoft.FSharp.Core.Unit, string, string, int>("%P() na lista (só os que chegaram em lives)", new object[]
            {
                catalog.gifts.Count
            }, null));
        }

        global::System.DateTimeOffset value = updated.Value;
        // Empty source means the bundled list. It shows the date only, converted to the machine's
        // local time zone and formatted as dd/MM/yyyy.
        if (catalog.source != null && catalog.source.Length == 0)
        {
            return global::Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<string>(new global::Microsoft.FSharp.Core.PrintfFormat<string, global::Microsoft.FSharp.Core.Unit, string, string, global::System.Tuple<int, string>>("%P() na lista que vem com o programa (de %P()); atualize para usar a da sua sala", new object[]
            {
                catalog.gifts.Count,
                value.ToLocalTime().ToString("dd/MM/yyyy")
            }, null));
        }

        // Here source is either non-empty or null. A null source concatenates as empty text, which
        // gives " da sala de @" with no name.
        string room = (catalog.source != null && catalog.source.Length == 0) ? "" : (" da sala de @" + catalog.source);
        // Shows the count, the room suffix and the local date and time as dd/MM/yyyy HH:mm, filled
        // into the format's placeholders in that order.
        return global::Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<string>(new global::Microsoft.FSharp.Core.PrintfFormat<string, global::Microsoft.FSharp.Core.Unit, string, string, global::System.Tuple<int, string, string>>("%P() na lista%P(), buscada em %P()", new object[]
        {
            catalog.gifts.Count,
            room,
            value.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
        }, null));
    }
}
