/*
 * Defines a `Notice` sum type with three cases and the fields of a `Server` class. `Connected` and
 * `Disconnected` each carry a client count, and `Received` carries text plus a result that is
 * either a `Protocol.Event` or an error string. The type has its own structural equality, hashing
 * and ordering. Ordering compares the case rank first (`Connected`, then `Disconnected`, then
 * `Received`) and only then the fields, so the helpers `CompareNotices` and `CompareNoticesWith`
 * rely on both arguments being the same case once the ranks match. A shared predicate recognises a
 * `sec-websocket-key` header line without regard to case.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.FSharp.Core;
using static Microsoft.FSharp.Core.ExtraTopLevelOperators;
#nullable disable warnings

[Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Module)]
public static partial class GameServer
{
    /// <summary>
    /// Assumes both notices are non-null, because the public `CompareTo` checks for null before
    /// calling. For example, `Connected(5)` against any `Received` gives 0 - 2 = -2, so a
    /// `Connected` always sorts first whatever its count.
    /// </summary>
    internal static int CompareNotices(Notice @this, Notice obj, Unit unitVar)
    {
        // Ranks each case the same way `Tag` does: `Received` is 2, `Disconnected` is 1 and
        // anything else is 0, which can only be `Connected`.
        int num = ((!(@this is Notice.Received)) ? (@this is Notice.Disconnected) ? 1 : 0 : 2);
        int num2 = ((!(obj is Notice.Received)) ? (obj is Notice.Disconnected) ? 1 : 0 : 2);
        if (num != num2)
        {
            return num - num2;
        }

        // From here on the ranks are equal, so the casts of `obj` below always match the case of
        // `this`.
        if (!(@this is Notice.Connected))
        {
            if (@this is Notice.Disconnected)
            {
                Notice.Disconnected disconnected = (Notice.Disconnected)@this;
                Notice.Disconnected disconnected2 = (Notice.Disconnected)obj;
                int clients = disconnected._clients;
                int clients2 = disconnected2._clients;
                // A three-way comparison without subtraction, so `clients - clients2` can't
                // overflow at the ends of the int range. For example, 3 against 7 gives -1.
                return (clients <= clients2) ? ((clients < clients2) ? (-1) : 0) : 1;
            }

            Notice.Received received = (Notice.Received)@this;
            Notice.Received received2 = (Notice.Received)obj;
            // Ordinal text comparison decides first, and the results in `item2` are compared only
            // when the texts are identical.
            int num3 = string.CompareOrdinal(received._text, received2._text);
            if (num3 != 0)
            {
                return num3;
            }

            FSharpResult<Protocol.Event, string> item = received.item2;
            FSharpResult<Protocol.Event, string> item2 = received2.item2;
            // Orders the two results with F#'s generic comparer, so the `Protocol.Event` values
            // take part in the ordering.
            return item.CompareTo((object)item2, LanguagePrimitives.GenericComparer);
        }

        Notice.Connected connected = (Notice.Connected)@this;
        Notice.Connected connected2 = (Notice.Connected)obj;
        int clients3 = connected._clients;
        int clients4 = connected2._clients;
        return (clients3 <= clients4) ? ((clients3 < clients4) ? (-1) : 0) : 1;
    }

    /// <summary>
    /// Same ordering as `CompareNotices`, but the results are compared with the caller's `comp`.
    /// `obj` is the untyped argument and `objTemp` is its cast, so `objTemp` is used only once
    /// `obj` is known to be non-null.
    /// </summary>
    internal static int CompareNoticesWith(IComparer comp, Notice @this, object obj, Notice objTemp, Unit unitVar)
    {
        if (obj != null)
        {
            int num = (@this is Notice.Received) ? 2 : ((@this is Notice.Disconnected) ? 1 : 0);
            int num2 = ((objTemp is Notice.Received) ? 2 : ((objTemp is Notice.Disconnected) ? 1 : 0));
            if (num != num2)
            {
                return num - num2;
            }

            if (!(@this is Notice.Connected))
            {
                if (@this is Notice.Disconnected)
                {
                    Notice.Disconnected disconnected = (Notice.Disconnected)@this;
                    Notice.Disconnected disconnected2 = (Notice.Disconnected)objTemp;
                    int clients = disconnected._clients;
                    int clients2 = disconnected2._clients;
                    return (clients <= clients2) ? ((clients < clients2) ? (-1) : 0) : 1;
                }

                Notice.Received received = (Notice.Received)@this;
                Notice.Received received2 = (Notice.Received)objTemp;
                int num3 = string.CompareOrdinal(received._text, received2._text);
                if (num3 != 0)
                {
                    return num3;
                }

                FSharpResult<Protocol.Event, string> item = received.item2;
                FSharpResult<Protocol.Event, string> item2 = received2.item2;
                return item.CompareTo((object)item2, comp);
            }

            Notice.Connected connected = (Notice.Connected)@this;
            Notice.Connected connected2 = (Notice.Connected)objTemp;
            int clients3 = connected._clients;
            int clients4 = connected2._clients;
            return (clients3 <= clients4) ? ((clients3 < clients4) ? (-1) : 0) : 1;
        }

        // A null `obj` gives 1, so any notice sorts after null.
        return 1;
    }

    /// <summary>
    /// An immutable tagged union with structural equality, hashing and comparison that all follow
    /// the same case-then-fields rules. Its constructor is internal, so the three nested case
    /// classes are its only subclasses.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [RequireQualifiedAccess]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public abstract class Notice : System.IEquatable<Notice>, IStructuralEquatable, IComparable<Notice>, IComparable, IStructuralComparable
    {
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicNestedTypes | DynamicallyAccessedMemberTypes.NonPublicNestedTypes | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Notice))]
        [DebuggerNonUserCode]
        internal Notice()
        {
        }

        /// <summary>
        /// The factories `NewConnected`, `NewDisconnected` and `NewReceived` are the public way to
        /// build each case. The nested constructors are internal.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        [DebuggerNonUserCode]
        public static Notice NewConnected(int _clients)
        {
            return new Connected(_clients);
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        public bool IsConnected => this is Connected;

        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        [DebuggerNonUserCode]
        public static Notice NewDisconnected(int _clients)
        {
            return new Disconnected(_clients);
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        public bool IsDisconnected => this is Disconnected;

        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        [DebuggerNonUserCode]
        public static Notice NewReceived(string _text, FSharpResult<Protocol.Event, string> item2)
        {
            return new Received(_text, item2);
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        public bool IsReceived => this is Received;

        /// <summary>
        /// `Equals` checks `Tag` first, so it rejects mismatched cases before the casts that would
        /// otherwise throw.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        public int Tag => this switch
        {
            Received => 2,
            Disconnected => 1,
            _ => 0,
        };

        [SpecialName]
        [DebuggerNonUserCode]
        internal object __DebugDisplay()
        {
            // Debugger text uses structured `%A` formatting with the `+0.8` flags.
            return PrintFormatToString(new PrintfFormat<FSharpFunc<Notice, string>, Unit, string, string>("%+0.8A")).Invoke(this);
        }

        public override string ToString()
        {
            // `ToString` renders the case name and its fields through F#'s `%+A` formatter.
            return PrintFormatToString(new PrintfFormat<FSharpFunc<Notice, string>, Unit, string, string, Notice>("%+A")).Invoke(this);
        }

        public int CompareTo(Notice obj)
        {
            // Two nulls compare equal, and a non-null notice sorts after null.
            if ((object)this != null)
            {
                return (object)obj != null ? CompareNotices(this, obj, null) : 1;
            }

            return !((object)obj != null) ? 0 : -1;
        }

        public int CompareTo(object obj)
        {
            // The cast throws `InvalidCastException` when `obj` isn't a `Notice`.
            return CompareTo((Notice)obj);
        }

        public int CompareTo(object obj, IComparer comp)
        {
            // The cast comes before the null check, so a non-`Notice` argument throws even when
            // `this` is non-null.
            Notice asObj = (Notice)obj;
            if ((object)this != null)
            {
                return CompareNoticesWith(comp, this, obj, asObj, null);
            }

            return obj == null ? 0 : -1;
        }

        /// <summary>
        /// Mixes a case seed into the field hash with a fixed constant and shifts, wrapping
        /// silently on overflow. For example, `Connected(5)` has seed 0 and hashes to -1640531527 +
        /// 5 = -1640531522. `Disconnected(5)` has seed 1, so it adds (1&lt;&lt;6)+(1&gt;&gt;2) = 64
        /// and gets -1640531527 + 69 = -1640531458.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
        {
            if (!((object)this == null))
            {
                int num = 0;
                if (!(this is Connected))
                {
                    if (this is Disconnected)
                    {
                        Disconnected disconnected = (Disconnected)this;
                        num = 1;
                        return -1640531527 + (disconnected._clients + ((num << 6) + (num >> 2)));
                    }

                    // Folds in two steps: first the `item2` hash with seed 2, then the text hash
                    // into that value. A null text counts as 0.
                    Received received = (Received)this;
                    num = 2;
                    num = -1640531527 + (received.item2.GetHashCode(comp) + ((num << 6) + (num >> 2)));
                    string text = received._text;
                    int num2;
                    if (text != null)
                    {
                        // The text is hashed with `string.GetHashCode`, not `comp`, matching the
                        // ordinal `string.Equals` that equality uses.
                        num2 = text.GetHashCode();
                    }
                    else
                    {
                        num2 = 0;
                    }

                    return -1640531527 + (num2 + ((num << 6) + (num >> 2)));
                }

                Connected connected = (Connected)this;
                num = 0;
                return -1640531527 + (connected._clients + ((num << 6) + (num >> 2)));
            }

            return 0;
        }

        [DebuggerNonUserCode]
        public override sealed int GetHashCode()
        {
            // Hashes with F#'s generic equality comparer, so equal notices under `Equals(object)`
            // also hash alike.
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// Equal means same case and equal fields: the counts for `Connected` and `Disconnected`,
        /// and the text and then the results (compared with `comp`) for `Received`.
        /// </summary>
        public bool Equals(Notice obj, IEqualityComparer comp)
        {
            if ((object)this != null)
            {
                if ((object)obj != null)
                {
                    if (Tag != obj.Tag)
                    {
                        return false;
                    }

                    if (!(this is Connected))
                    {
                        if (this is Disconnected)
                        {
                            Disconnected disconnected = (Disconnected)this;
                            return disconnected._clients == ((Disconnected)obj)._clients;
                        }

                        Received received = (Received)this;
                        Received other = (Received)obj;
                        if (string.Equals(received._text, other._text))
                        {
                            return received.item2.Equals((object)other.item2, comp);
                        }

                        return false;
                    }

                    Connected connected = (Connected)this;
                    return connected._clients == ((Connected)obj)._clients;
                }

                return false;
            }

            // A null `this` equals only a null `obj`.
            return (object)obj == null;
        }

        public bool Equals(object obj, IEqualityComparer comp)
        {
            Notice notice = obj as Notice;
            // Any object that isn't a `Notice`, null included, is unequal.
            return notice != null && Equals(notice, comp);
        }

        /// <summary>
        /// Same rules as the comparer overload, except that the results in `item2` are compared
        /// with F#'s generic equivalence-relation equality.
        /// </summary>
        public bool Equals(Notice obj)
        {
            if ((object)this != null)
            {
                if ((object)obj != null)
                {
                    if (Tag != obj.Tag)
                    {
                        return false;
                    }

                    if (!(this is Connected))
                    {
                        if (this is Disconnected)
                        {
                            Disconnected disconnected = (Disconnected)this;
                            return disconnected._clients == ((Disconnected)obj)._clients;
                        }

                        Received received = (Received)this;
                        Received other = (Received)obj;
                        if (string.Equals(received._text, other._text))
                        {
                            return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpResult<Protocol.Event, string>>(received.item2, other.item2);
                        }

                        return false;
                    }

                    Connected connected = (Connected)this;
                    return connected._clients == ((Connected)obj)._clients;
                }

                return false;
            }

            return (object)obj == null;
        }

        [DebuggerNonUserCode]
        public override sealed bool Equals(object obj)
        {
            Notice notice = obj as Notice;
            return notice != null && Equals(notice);
        }

        /// <summary>
        /// The case for a connection, carrying a client count.
        /// </summary>
        [Serializable]
        [DebuggerTypeProxy(typeof(ConnectedView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Connected : Notice
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly int _clients;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Notice))]
            [DebuggerNonUserCode]
            internal Connected(int _clients)
            {
                // The field is readonly, so the count can't change after construction. This keeps
                // hashes and comparisons stable.
                this._clients = _clients;
            }

            [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
            [DebuggerNonUserCode]
            public int clients
            {
                [DebuggerNonUserCode]
                get { return this._clients; }
            }
        }

        /// <summary>
        /// The case for a disconnection, carrying a client count. It has the same shape as
        /// `Connected` and is kept apart only by its type and `Tag`.
        /// </summary>
        [Serializable]
        [DebuggerTypeProxy(typeof(DisconnectedView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Disconnected : Notice
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly int _clients;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Notice))]
            [DebuggerNonUserCode]
            internal Disconnected(int _clients)
            {
                this._clients = _clients;
            }

            [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
            [DebuggerNonUserCode]
            public int clients
            {
                [DebuggerNonUserCode]
                get { return this._clients; }
            }
        }

        [Serializable]
        [DebuggerTypeProxy(typeof(ReceivedView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Received : Notice
        {
            /// <summary>
            /// The received text, compared ordinally and hashed with `string.GetHashCode`.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string _text;

            /// <summary>
            /// The outcome for the received text: either an `Ok` holding a `Protocol.Event` or an
            /// `Error` holding a message.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly FSharpResult<Protocol.Event, string> item2;

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Notice))]
            [DebuggerNonUserCode]
            internal Received(string _text, FSharpResult<Protocol.Event, string> item2)
            {
                this._text = _text;
                this.item2 = item2;
            }

            [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
            [DebuggerNonUserCode]
            public string Text
            {
                [DebuggerNonUserCode]
                get { return this._text; }
            }

            [CompilationMapping(SourceConstructFlags.Field, 2, 1)]
            [DebuggerNonUserCode]
            public FSharpResult<Protocol.Event, string> Item2
            {
                [DebuggerNonUserCode]
                get { return this.item2; }
            }
        }

        /// <summary>
        /// `DebuggerTypeProxy` points at these view classes. Each view shows its case's fields
        /// under the same names as the case's public properties.
        /// </summary>
        internal class ConnectedView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Connected _obj;

            [DebuggerNonUserCode]
            public ConnectedView(Connected obj)
            {
                _obj = obj;
            }

            [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
            [DebuggerNonUserCode]
            public int clients
            {
                [DebuggerNonUserCode]
                get { return _obj._clients; }
            }
        }

        internal class DisconnectedView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Disconnected _obj;

            [DebuggerNonUserCode]
            public DisconnectedView(Disconnected obj)
            {
                _obj = obj;
            }

            [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
            [DebuggerNonUserCode]
            public int clients
            {
                [DebuggerNonUserCode]
                get { return _obj._clients; }
            }
        }

        internal class ReceivedView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal Received _obj;

            [DebuggerNonUserCode]
            public ReceivedView(Received obj)
            {
                _obj = obj;
            }

            [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
            [DebuggerNonUserCode]
            public string Text
            {
                [DebuggerNonUserCode]
                get { return _obj._text; }
            }

            [CompilationMapping(SourceConstructFlags.Field, 2, 1)]
            [DebuggerNonUserCode]
            public FSharpResult<Protocol.Event, string> Item2
            {
                [DebuggerNonUserCode]
                get { return _obj.item2; }
            }
        }
    }

    /// <summary>
    /// A reusable F# predicate over one text line. The single `Instance` can be passed wherever an
    /// `FSharpFunc&lt;string, bool&gt;` is expected.
    /// </summary>
    [Serializable]
    internal sealed class WebSocketKeyMatcher : FSharpFunc<string, bool>
    {
        internal static readonly WebSocketKeyMatcher Instance = new WebSocketKeyMatcher();

        [DebuggerNonUserCode]
        internal WebSocketKeyMatcher()
        {
        }

        public override bool Invoke(string line)
        {
            // The match ignores case because HTTP header names are case-insensitive. For example,
            // "Sec-WebSocket-Key: abc" matches, while " sec-websocket-key:" with a leading space
            // doesn't.
            return line.StartsWith("sec-websocket-key:", StringComparison.OrdinalIgnoreCase);
        }
    }

    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public partial class Server : IDisposable
    {
        /// <summary>
        /// The TCP port that the server works with.
        /// </summary>
        internal int port;

        /// <summary>
        /// A callback that takes each `Notice` and returns unit.
        /// </summary>
        internal FSharpFunc<Notice, Unit> notify;

        /// <summary>
        /// Open sockets keyed by an integer id. `ConcurrentDictionary` lets several threads add,
        /// remove and enumerate entries at once.
        /// </summary>
        internal ConcurrentDictionary<int, WebSocket> clients;

        /// <summary>
        /// A `SemaphoreSlim`, which admits at most its configured count of holders at a time and
        /// can be awaited asynchronously.
        /// </summary>
        internal SemaphoreSlim sendLock;

        /// <summary>
        /// A mutable F# reference cell holding an integer counter.
        /// </summary>
        internal FSharpRef<int> nextClientId;

        /// <summary>
        /// The `TcpListener` that accepts incoming connections.
        /// </summary>
        internal TcpListener listener;
    }
}
