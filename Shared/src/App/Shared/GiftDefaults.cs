/*
 * Holds the fallback gift catalog and the path of the gift list file, both set once by the static
 * constructor when the class is first used.
 */
namespace App.Shared
{
    internal static class GiftDefaults
    {
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static readonly global::GiftCatalog.Catalog Default;

        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static readonly string DefaultPath;

        static GiftDefaults()
        {
            Default = new global::GiftCatalog.Catalog(global::Microsoft.FSharp.Collections.MapModule.Empty<string, global::Live.GiftInfo>(), null, "");
            // gifts.json sits in ArenaConfig.folder, the same data folder that ArenaConfig.save
            // creates.
            DefaultPath = global::System.IO.Path.Combine(global::ArenaConfig.folder, "gifts.json");
        }
    }
}
