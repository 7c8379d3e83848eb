/*
 * Holds static message-subscription state: an F# list of subscription handlers and a mutable
 * integer counter.
 */
using global::Microsoft.FSharp.Core;
using global::Microsoft.FSharp.Collections;

#pragma warning disable 1591
namespace App.Subscriptions {
  #nullable disable annotations
  internal static class MessageSubscriptions {
    /// <summary>
    /// Each handler receives a dispatch function that takes a Msg and returns unit. The list is
    /// built by consing Update.ServerStarter.Instance onto the empty list, so it holds exactly one
    /// handler. F# lists are immutable, so its contents are fixed once set.
    /// </summary>
    [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    internal static readonly global::Microsoft.FSharp.Collections.FSharpList<global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpFunc<global::Model.Msg, global::Microsoft.FSharp.Core.Unit>, global::Microsoft.FSharp.Core.Unit>> Handlers = global::Microsoft.FSharp.Collections.FSharpList<global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpFunc<global::Model.Msg, global::Microsoft.FSharp.Core.Unit>, global::Microsoft.FSharp.Core.Unit>>.Cons(global::Update.ServerStarter.Instance, global::Microsoft.FSharp.Collections.FSharpList<global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpFunc<global::Model.Msg, global::Microsoft.FSharp.Core.Unit>, global::Microsoft.FSharp.Core.Unit>>.Empty);
    
    /// <summary>
    /// Starts at zero and is not readonly, so any code in the assembly can change it.
    /// </summary>
    [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    internal static int Counter = 0;
  }
}
#pragma warning restore 1591
