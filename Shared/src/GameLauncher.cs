/*
 * Finds a game's executable, starts it or adopts an already running copy, and reports its exit.
 * candidates builds an ordered path list, find turns it into Ok with the first existing path or
 * Error with every path tried, and Running.Start or Running.TryAttach then take a path. Both hand
 * the Process to watch, so onExit receives an Exited with the pid and exit code. Close asks the
 * main window to close before killing the process tree; the Process handle is released only
 * through IDisposable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

public static class GameLauncher
{
    /// <summary>
    /// Value type for a game: equality and hash use Folder and Exe, and ordering compares Folder
    /// ordinally, then Exe.
    /// </summary>
    [Serializable]
    public sealed class GameFiles : IEquatable<GameFiles>, IComparable<GameFiles>, IComparable
    {
        public string Folder { get; }
        public string Exe { get; }
        public GameFiles(string folder, string exe) { Folder = folder; Exe = exe; }

        public bool Equals(GameFiles other) =>
            other != null && string.Equals(Folder, other.Folder) && string.Equals(Exe, other.Exe);

        public override bool Equals(object obj) => Equals(obj as GameFiles);

        public override int GetHashCode() => HashCode.Combine(Folder, Exe);

        public int CompareTo(GameFiles other)
        {
            // Any instance sorts after null.
            if (other == null) return 1;
            var c = string.CompareOrdinal(Folder, other.Folder);
            return c != 0 ? c : string.CompareOrdinal(Exe, other.Exe);
        }

        int IComparable.CompareTo(object obj) => CompareTo((GameFiles)obj);
    }

    public static GameFiles arena { get; } = new GameFiles("arena-tower-defense", "ArenaTowerDefense.exe");

    /// <summary>
    /// Unfold generator: each step emits the directory's full path and moves to its Parent, and a
    /// null directory yields None (null), which ends the sequence after the filesystem root.
    /// </summary>
    private static readonly FSharpFunc<DirectoryInfo, FSharpOption<Tuple<string, DirectoryInfo>>> step =
        FSharpFunc<DirectoryInfo, FSharpOption<Tuple<string, DirectoryInfo>>>.FromConverter(
            d => d == null ? null : FSharpOption<Tuple<string, DirectoryInfo>>.Some(Tuple.Create(d.FullName, d.Parent)));

    // diretório + todos os ancestrais
    internal static System.Collections.Generic.IEnumerable<string> ancestors(string dir) =>
        SeqModule.Unfold(step, new DirectoryInfo(dir));

    // lista ordenada; quem abre fica com a 1ª que existir
    public static FSharpList<string> candidates(GameFiles game)
    {
        // The copy beside the running app always comes first, whether or not it exists.
        var dev  = System.IO.Path.Combine(AppContext.BaseDirectory, "games", game.Folder, game.Exe);
        // Looks upward for the first directory holding games/<Folder>/project.godot; e.g. base
        // /repo/app/bin with /repo/games/arena-tower-defense/project.godot present gives root
        // /repo, so the second candidate is
        // /repo/games/arena-tower-defense/build/windows/ArenaTowerDefense.exe.
        var root = ancestors(AppContext.BaseDirectory)
            .FirstOrDefault(dir => File.Exists(System.IO.Path.Combine(dir, "games", game.Folder, "project.godot")));
        return root != null
            ? FSharpList<string>.Cons(dev,
                FSharpList<string>.Cons(System.IO.Path.Combine(root, "games", game.Folder, "build", "windows", game.Exe),
                    FSharpList<string>.Empty))
            : FSharpList<string>.Cons(dev, FSharpList<string>.Empty);
    }

    /// <summary>Ok with the first candidate that exists, else Error with every place searched.</summary>
    public static FSharpResult<string, FSharpList<string>> find(GameFiles game)
    {
        var all = candidates(game);
        // Paths are checked in list order, so the copy beside the app wins over the build output
        // when both exist.
        var found = ListModule.TryFind(FSharpFunc<string, bool>.FromConverter(File.Exists), all);
        return found != null
            ? FSharpResult<string, FSharpList<string>>.NewOk(found.Value)
            : FSharpResult<string, FSharpList<string>>.NewError(all);
    }

    /// <summary>
    /// Exit report for one process; Code is -1 when the exit code could not be read.
    /// </summary>
    [Serializable]
    public sealed class Exited : IEquatable<Exited>, IComparable<Exited>, IComparable
    {
        public int Pid { get; }
        public int Code { get; }
        public Exited(int pid, int code) { Pid = pid; Code = code; }

        public bool Equals(Exited other) => other != null && Pid == other.Pid && Code == other.Code;

        public override bool Equals(object obj) => Equals(obj as Exited);

        public override int GetHashCode() => HashCode.Combine(Pid, Code);

        public int CompareTo(Exited other)
        {
            if (other == null) return 1;
            var c = Pid.CompareTo(other.Pid);
            return c != 0 ? c : Code.CompareTo(other.Code);
        }

        int IComparable.CompareTo(object obj) => CompareTo((Exited)obj);
    }

    [Serializable]
    public class Running : IDisposable
    {
        /// <summary>
        /// Owned by this instance and disposed through IDisposable.Dispose.
        /// </summary>
        internal Process proc;
        internal string path;

        internal Running(Process proc, string path) { this.proc = proc; this.path = path; }

        public int Pid => proc.Id;
        public string Path => path;
        public bool HasExited => proc.HasExited;

        public static FSharpResult<Running, string> Start(
            string path, string wsUrl, FSharpFunc<Exited, Unit> onExit)
        {
            var psi = new ProcessStartInfo(path);
            psi.ArgumentList.Add("--");
            psi.ArgumentList.Add("--ws-url=" + wsUrl);
            // Relative paths inside the game resolve against the executable's own folder.
            psi.WorkingDirectory = System.IO.Path.GetDirectoryName(path);
            psi.UseShellExecute = false;
            var proc = new Process { StartInfo = psi };
            // watch runs after Start because it reads proc.Id, which needs a started process; if
            // anything throws, the Process is disposed and the error text carries the path.
            try { proc.Start(); watch(proc, onExit); return FSharpResult<Running, string>.NewOk(new Running(proc, path)); }
            catch (Exception ex) { proc.Dispose(); return FSharpResult<Running, string>.NewError(
                $"não consegui abrir o jogo ({path}): {ex.Message}"); }
        }

        public static FSharpOption<Running> TryAttach(string path, FSharpFunc<Exited, Unit> onExit)
        {
            var full = System.IO.Path.GetFullPath(path);
            // Narrows by process name first, then matches the main module's full path ignoring
            // case; processes whose MainModule throws, such as ones that exited meanwhile, count
            // as no match.
            var procs = Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(path));
            var match = Microsoft.FSharp.Collections.ArrayModule.TryFind(
                FSharpFunc<Process, bool>.FromConverter(p => {
                    try { return string.Equals(p.MainModule.FileName, full, StringComparison.OrdinalIgnoreCase); }
                    catch { return false; }
                }), procs);
            // Every fetched Process handle except the matched one is disposed.
            foreach (var p in procs) { if (!FSharpOption<Process>.Some(p).Equals(match)) { p.Dispose(); } }  // nosso sobrevive
            if (match == null) return FSharpOption<Running>.None;
            var m = match.Value;
            try { watch(m, onExit); return FSharpOption<Running>.Some(new Running(m, full)); }
            catch (Exception) { m.Dispose(); return FSharpOption<Running>.None; }
        }

        /// <summary>
        /// Waits up to 5 seconds after the close request, then kills the whole tree; any exception,
        /// such as the process exiting between checks, is ignored, and the handle is not disposed
        /// here.
        /// </summary>
        public void Close()
        {
            try
            {
                if (!proc.HasExited)
                {
                    proc.CloseMainWindow();
                    if (!proc.WaitForExit(5000))
                        proc.Kill(entireProcessTree: true);
                }
            }
            catch (Exception) { }
        }

        void IDisposable.Dispose() => proc.Dispose();

        internal static void watch(Process proc, FSharpFunc<Exited, Unit> onExit)
        {
            // The pid is captured now because the handler may run after Id can no longer be read.
            var pid = proc.Id;
            Observable.FromEvent<EventHandler, EventArgs>(
                callback => (s, a) => callback(a),
                e => proc.Exited += e,
                e => proc.Exited -= e
            ).Subscribe(_ => {
                // Falls back to -1 when the exit code cannot be read.
                int code; try { code = proc.ExitCode; } catch (Exception) { code = -1; }
                onExit.Invoke(new Exited(pid, code));
            });
            // Enabled only after the subscription is attached, so the Exited event is raised only
            // once a handler is listening.
            proc.EnableRaisingEvents = true;
        }
    }
}
