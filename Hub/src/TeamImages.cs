/*
 * Picks, imports, previews and prunes team photos, exposing Avalonia's task-based storage and
 * bitmap calls as F# async values. A file from pick goes to import, which shrinks it, saves it as
 * PNG under the team images folder and returns the saved path, the in-memory bitmap and the source
 * size. sizeWarning judges that size, preview turns a saved path into a thumbnail, and cleanup
 * deletes folder files not in a kept list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static Protocol;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

public static class TeamImages
{
    public sealed record Imported
    {
        private readonly string imagePath;
        private readonly Bitmap previewBitmap;
        private readonly int pixelWidth;
        private readonly int pixelHeight;

        public Imported(string path, Bitmap preview, int width, int height)
        {
            imagePath = path;
            previewBitmap = preview;
            pixelWidth = width;
            pixelHeight = height;
        }

        public string Path => imagePath;

        public Bitmap Preview => previewBitmap;

        public int Width => pixelWidth;

        public int Height => pixelHeight;
    }

    /// <summary>
    /// Delay makes each run of the returned async call start afresh, so no task begins when the
    /// method is merely called and rerunning the async opens a new picker or import.
    /// </summary>
    private static FSharpAsync<T> Defer<T>(Func<Task<T>> start) =>
        ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(
            FSharpFunc<Unit, FSharpAsync<T>>.FromConverter(_ => FSharpAsync.AwaitTask(start())));

    public static FSharpAsync<FSharpOption<IStorageFile>> pick() =>
        Defer(async () =>
        {
            var lifetime = Application.Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

            // Without a classic desktop lifetime or a main window, no picker is shown and the
            // result is None.
            if (lifetime?.MainWindow is null) return FSharpOption<IStorageFile>.None;

            IReadOnlyList<IStorageFile> files =
                await lifetime.MainWindow.StorageProvider.OpenFilePickerAsync(
                    new FilePickerOpenOptions
                    {
                        Title = "Foto do time",
                        AllowMultiple = false,
                        FileTypeFilter = [new FilePickerFileType("Imagens")
                        {
                            Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp"],
                        }],
                    });

            // A cancelled picker gives an empty list, which TryHead turns into None.
            return SeqModule.TryHead(files);
        });

    public static FSharpAsync<FSharpResult<Imported, string>> import(Team team, IStorageFile file) =>
        Defer(async () =>
        {
            Bitmap resized = null;
            try
            {
                await using Stream stream = await file.OpenReadAsync();
                using Bitmap original = new Bitmap(stream);

                const int Max = 512;

                PixelSize size = original.PixelSize;
                // The longer side is capped at 512 and images are never enlarged: 2048x1024 gives
                // scale 0.25 and 512x256, while 300x200 gives min(1, 1.71) = 1.
                double scale = Math.Min(1, (double)Max / Math.Max(size.Width, size.Height));

                resized = original.CreateScaledBitmap(
                    new PixelSize(Math.Max(1, (int)(size.Width * scale)), Math.Max(1, (int)(size.Height * scale))),
                    Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);

                Directory.CreateDirectory(ArenaConfig.teamImagesFolder);

                // Names combine the team and a local timestamp to the second, so the same team
                // imported within one second maps to the same path.
                string path = Path.Combine(ArenaConfig.teamImagesFolder,
                    Wire.name(team) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");

                resized.Save(path);

                return FSharpResult<Imported, string>.NewOk(
                    new Imported(path, resized, size.Width, size.Height));
            }
            catch (Exception e)
            {
                // If saving or later steps fail, the scaled bitmap is freed here since no caller
                // will receive it; the original is freed by its using.
                resized?.Dispose();
                return FSharpResult<Imported, string>.NewError($"não consegui abrir a foto {file.Name}: {e.Message}");
            }
        });

    /// <summary>
    /// A warning for a photo much smaller than the 512-pixel side import keeps: with its larger
    /// side under 256 pixels it shows blurry on the tower. None when the size is fine.
    /// </summary>
    public static FSharpOption<string> sizeWarning(Imported image) =>
        Math.Max(image.Width, image.Height) < 256
            ? FSharpOption<string>.Some($"a foto tem só {image.Width}x{image.Height} pixels e vai aparecer borrada no jogo: use uma com pelo menos 512 pixels de lado")
            : FSharpOption<string>.None;

    public static FSharpAsync<FSharpOption<Bitmap>> preview(string path) =>
        Defer(async () =>
        {
            try
            {
                await using FileStream stream = File.OpenRead(path);

                // The thumbnail is decoded 96 pixels wide; a missing or unreadable file yields
                // None instead of throwing.
                return FSharpOption<Bitmap>.Some(
                    Bitmap.DecodeToWidth(stream, 96, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality));
            }
            catch
            {
                return FSharpOption<Bitmap>.None;
            }
        });

    public static void cleanup(FSharpList<string> keep)
    {
        if (!Directory.Exists(ArenaConfig.teamImagesFolder)) return;

        // Full paths let relative and absolute spellings of the same file match.
        FSharpSet<string> kept = new FSharpSet<string>(
            keep.Select(path => Path.GetFullPath(path)));

        foreach (string file in Directory.GetFiles(ArenaConfig.teamImagesFolder))
        {
            if (kept.Contains(Path.GetFullPath(file))) continue;

            // A file that cannot be deleted is left in place and the loop moves on; subfolders are
            // never touched.
            try { File.Delete(file); } catch { }
        }
    }
}
