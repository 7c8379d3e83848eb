using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.FSharp.Core;

// The relay program that reaches TikTok Live: the hub starts it as a child process for one user
// and reads its standard output, one JSON object per line.
namespace Relay
{
    /// <summary>How the relay runs: the only case fetches the room's gift list and ends.</summary>
    [Serializable]
    public sealed class Mode
    {
        Mode() { }
        public static Mode GiftsOnly { get; } = new Mode();
        public int Tag => 0;
    }

    /// <summary>The connection state a status line reports.</summary>
    [Serializable]
    public sealed class State
    {
        internal readonly int _tag;
        State(int tag) { _tag = tag; }
        public static class Tags { public const int Connected = 0; public const int Disconnected = 1; public const int Failed = 2; }
        public static State Connected { get; } = new State(0);
        public static State Disconnected { get; } = new State(1);
        public static State Failed { get; } = new State(2);
        public int Tag => _tag;
        public bool IsConnected => _tag == Tags.Connected;
        public bool IsDisconnected => _tag == Tags.Disconnected;
        public bool IsFailed => _tag == Tags.Failed;
    }

    /// <summary>What the relay reports: a status line, any other output line, or its end.</summary>
    [Serializable]
    public abstract class Notice
    {
        public static class Tags { public const int Status = 0; public const int Message = 1; public const int Exited = 2; }

        public static Notice NewStatus(State item) => new Status(item);
        public static Notice NewMessage(string text) => new Message(text);
        public static Notice NewExited(int code) => new Exited(code);

        public abstract int Tag { get; }

        [Serializable]
        public sealed class Status : Notice
        {
            internal readonly State item;
            internal Status(State item) { this.item = item; }
            public State Item => item;
            public override int Tag => Tags.Status;
        }

        [Serializable]
        public sealed class Message : Notice
        {
            internal readonly string text;
            internal Message(string text) { this.text = text; }
            public string Text => text;
            public override int Tag => Tags.Message;
        }

        [Serializable]
        public sealed class Exited : Notice
        {
            internal readonly int code;
            internal Exited(int code) { this.code = code; }
            public int Code => code;
            public override int Tag => Tags.Exited;
        }
    }

    /// <summary>A running relay. Disposing it ends the program and stops its notices.</summary>
    public sealed class Relay : IDisposable
    {
        internal readonly Process proc;
        internal volatile bool disposed;

        Relay(Process proc) { this.proc = proc; }

        /// <summary>
        /// The program and its leading arguments: the HUB_RELAY setting (a command line, quotes
        /// allowed around parts with spaces), else the relay beside the hub.
        /// </summary>
        internal static List<string> command()
        {
            var setting = Environment.GetEnvironmentVariable("HUB_RELAY");
            var parts = new List<string>();
            if (string.IsNullOrWhiteSpace(setting))
            {
                parts.Add(Path.Combine(AppContext.BaseDirectory, "relay", "relay"));
                return parts;
            }
            var part = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in setting.Trim())
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted) { if (any) parts.Add(part.ToString()); part.Clear(); any = false; }
                else { part.Append(c); any = true; }
            }
            if (any) parts.Add(part.ToString());
            return parts;
        }

        /// <summary>
        /// A status line is a JSON object whose "status" is connected, disconnected or failed;
        /// anything else is left to the caller as a message.
        /// </summary>
        internal static Notice parse(string line)
        {
            if (line.TrimStart().StartsWith("{"))
            {
                try
                {
                    if (JsonNode.Parse(line) is JsonObject o && o["type"] == null
                        && o["status"] is JsonValue v && v.TryGetValue(out string status))
                    {
                        switch (status)
                        {
                            case "connected": return Notice.NewStatus(State.Connected);
                            case "disconnected": return Notice.NewStatus(State.Disconnected);
                            case "failed": return Notice.NewStatus(State.Failed);
                        }
                    }
                }
                catch (Exception) { }
            }
            return Notice.NewMessage(line);
        }

        public static FSharpResult<Relay, string> Start(string user, FSharpFunc<Notice, Unit> notify, FSharpOption<Mode> mode)
        {
            var parts = command();
            var psi = new ProcessStartInfo(parts[0])
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                CreateNoWindow = true,
            };
            for (int i = 1; i < parts.Count; i++) psi.ArgumentList.Add(parts[i]);
            psi.ArgumentList.Add(user);
            if (mode != null) psi.ArgumentList.Add("--gifts-only");
            var proc = new Process { StartInfo = psi };
            try { proc.Start(); }
            catch (Exception ex)
            {
                proc.Dispose();
                return FSharpResult<Relay, string>.NewError($"não consegui abrir o relay da live ({parts[0]}): {ex.Message}");
            }
            var relay = new Relay(proc);
            // One reader thread per relay keeps the lines in order; the exit comes after the last
            // line. Nothing is reported once the relay was disposed.
            new Thread(() => relay.pump(notify)) { IsBackground = true, Name = "relay " + user }.Start();
            return FSharpResult<Relay, string>.NewOk(relay);
        }

        void pump(FSharpFunc<Notice, Unit> notify)
        {
            int code;
            try
            {
                string line;
                while ((line = proc.StandardOutput.ReadLine()) != null)
                {
                    if (disposed) return;
                    if (line.Trim() != "") notify.Invoke(parse(line));
                }
                proc.WaitForExit();
                code = proc.ExitCode;
            }
            catch (Exception)
            {
                // A relay that was disposed ends quietly; any other failure to read counts as an
                // exit without a code of its own.
                if (disposed) return;
                code = -1;
            }
            if (!disposed) notify.Invoke(Notice.NewExited(code));
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); }
            catch (Exception) { }
            proc.Dispose();
        }
    }
}
