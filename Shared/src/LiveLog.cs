/// <summary>
/// Writes text lines to a log file at path, opening it only when first written. LogWriter.Write
/// goes through the Lazy writer, and LogWriterFactory.Invoke builds a StreamWriter for its
/// LogWriter's path. Dispose closes that writer only if it was ever created.
/// </summary>
[global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Module)]
public static class LiveLog
{
    [global::System.Serializable]
    [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.ObjectType)]
    public class LogWriter : global::System.IDisposable
    {
        internal string path;

        /// <summary>
        /// Nothing is opened until Value is first read, so a LogWriter that never writes leaves no
        /// file.
        /// </summary>
        internal global::System.Lazy<global::System.IO.StreamWriter> writer;

        // Properties
        public string Path
        {
            get
            {
                return this.path;
            }
        }

        // Methods
        public void Write(string text)
        {
            this.writer.Value.WriteLine(text);
        }

        void global::System.IDisposable.Dispose()
        {
            // Checking IsValueCreated keeps Dispose from opening the file just to close it.
            if (this.writer.IsValueCreated)
            {
                this.writer.Value.Dispose();
            }
        }
    }

    [global::System.Serializable]
    internal sealed class LogWriterFactory : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::System.IO.StreamWriter>
    {
        [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        public global::LiveLog.LogWriter @this;

        public override global::System.IO.StreamWriter Invoke(global::Microsoft.FSharp.Core.Unit unitVar)
        {
            // Missing folders are made first, since the StreamWriter constructor needs the
            // directory to exist.
            global::System.IO.Directory.CreateDirectory(global::System.IO.Path.GetDirectoryName(this.@this.path));
            // This constructor overwrites an existing file rather than appending to it.
            global::System.IO.StreamWriter streamWriter = new global::System.IO.StreamWriter(this.@this.path);
            // Each WriteLine reaches the file at once instead of waiting for Dispose.
            streamWriter.AutoFlush = true;
            return streamWriter;
        }
    }
}
