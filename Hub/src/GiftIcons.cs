/*
 * Loads gift icons as F# async values: load runs loadCached inside a TryWith, which downloads an
 * icon into a per-Id file under the cache folder when that file is missing, then decodes it to a
 * 64-pixel-wide bitmap. Any exception becomes None.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

public static partial class GiftIcons{
    internal static readonly HttpClient http;
    internal static readonly string folder;

    static GiftIcons(){
        http = new HttpClient { Timeout = TimeSpan.FromSeconds(15.0) };
        folder = Path.Combine(ArenaConfig.folder, "cache", "gifts");
    }

    public static FSharpAsync<FSharpOption<Bitmap>> load(Live.GiftInfo gift){
        FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
        return builder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<FSharpOption<Bitmap>>>(_ => {
            string image = gift.Image;
            // Only an empty string returns None here; a null image goes on to the cache lookup.
            if (image != null && image.Length == 0)
                return builder.Return(FSharpOption<Bitmap>.None);
            // Delay starts the task only when the async runs inside TryWith, so its failures are
            // caught.
            FSharpAsync<FSharpOption<Bitmap>> cached = builder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<FSharpOption<Bitmap>>>(__ => FSharpAsync.AwaitTask(loadCached(gift))));
            return builder.TryWith(cached, FuncConvert.FromFunc<Exception, FSharpAsync<FSharpOption<Bitmap>>>(ex => noIcon(ex)));
        }));
    }

    /// The TryWith handler of load: an icon that fails to load is None.
    internal static FSharpAsync<FSharpOption<Bitmap>> noIcon(Exception ex) => ExtraTopLevelOperators.DefaultAsyncBuilder.Return(FSharpOption<Bitmap>.None);

    static async Task<FSharpOption<Bitmap>> loadCached(Live.GiftInfo gift){
        // The file is keyed by Id, not URL, so a changed image for the same Id keeps the old
        // bytes.
        string file = Path.Combine(folder, gift.Id + ".img");
        if (!File.Exists(file)){
            byte[] bytes = await http.GetByteArrayAsync(gift.Image);
            // The first download creates the folder.
            Directory.CreateDirectory(folder);
            await File.WriteAllBytesAsync(file, bytes);
        }
        using (FileStream stream = File.OpenRead(file)){
            Bitmap bitmap = Bitmap.DecodeToWidth(stream, 64, BitmapInterpolationMode.HighQuality);
            return FSharpOption<Bitmap>.Some(bitmap);
        }
    }
}
