/*
 * Holds one shared starting value for the arena rules: a State built once, in the static
 * constructor, from three empty maps.
 */
namespace App.Shared
{
    internal static class ArenaStore
    {
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static readonly global::ArenaRules.State Initial;

        static ArenaStore()
        {
            // Every map starts empty, so no key has a value yet.
            Initial = new global::ArenaRules.State(global::Microsoft.FSharp.Collections.MapModule.Empty<string, global::Protocol.Team>(), global::Microsoft.FSharp.Collections.MapModule.Empty<string, int>(), global::Microsoft.FSharp.Collections.MapModule.Empty<global::System.Tuple<string, string>, int>());
        }
    }
}
