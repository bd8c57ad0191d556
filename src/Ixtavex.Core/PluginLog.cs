using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Ixtavex.Core
{
    /// <summary>
    /// Plugin-side operational log: <%LOCALAPPDATA%\Ixtavex\plugin.log>, appended by the add-in only.
    /// Emails, paths and file names in every line are privacy-masked.
    /// </summary>
    public static class PluginLog
    {
        /// <summary>
        /// 5L * 1024 * 1024 = 5,242,880 bytes.
        /// </summary>
        private const long MaxBytes = 5L * 1024 * 1024;
        private static readonly object Sync = new object();
        private static readonly Regex Email = new Regex(@"[\w.+-]+@[\w-]+(?:\.[\w-]+)+");
        private static readonly Regex Paths = new Regex(@"(?:(?<![A-Za-z])[A-Za-z]:[\\/]|\\\\|(?<![:/\w])//\w|/Users/|/home/|file:/)[^""<>|\r\n]*");
        // Drawing/office file names, preceded by optional path segments and optional dimension
        // prefixes/generic stem words. Identifiers are masked; provider names such as "PS_Site"
        // remain because no file extension follows.
        private static readonly Regex Files = new Regex(@"(?:(?<=(?<![^\s(\[<=:])['""])[^'""<>|/\\\r\n]*|(?:(?:(?<![^""'<>|/:*?\r\n])|(?<=[:""'<>|/*?] ))(?:[^\s""'<>|/\\:*?][^""'<>|/\\:*?\r\n]*\\)+)?(?:(?<![^\s""'(\[<=\\])(?:[A-Z0-9][^\s""'<>|/\\:*?]*|[-&]) )*[^\s""'<>|/\\:*?]*)\.(?i:dwg|dxf|dwt|dws|dgn|rvt|rfa|rte|rft|ifc|nwd|nwc|skp|pc3|ctb|stb|pdf|png|jpe?g|gif|bmp|tiff?|svg|webp|heic|docx?|xlsx?|xlsm|csv|pptx?|txt|rtf|kmz|kml|shp|las|laz|zip|mp4|mov)(?!\w)");

        /// <summary>Override hook for tests/diagnostics; defaults to LocalAppData\Ixtavex\plugin.log.</summary>
        public static string LogPath { get; } =
            Environment.GetEnvironmentVariable("IXTAVEX_PLUGIN_LOG")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixtavex", "plugin.log");

        /// <summary>Connection-task-local phase RAW milliseconds (null off a connection task);
        /// the dispatcher fills it, Request appends it to the logged line.</summary>
        public static readonly AsyncLocal<Split> Timing = new AsyncLocal<Split>();

        /// <summary>Mutable millisecond *split* for one dispatch, written by dispatcher phases.</summary>
        public sealed class Split { public long WaitMs; public long CompileMs; public long RunMs; public long CommitMs; }

        public static void Info(string message) => Write("INFO", message);

        public static void Error(string message, Exception? ex = null)
            => Write("ERROR", ex is null ? message : $"{message} | {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");

        /// <summary>Structured JSON-RPC summary with a millisecond duration.</summary>
        public static void Request(string method, bool? readOnly, string? description,
            long durationMs, bool ok, string? error = null)
        {
            var sb = new StringBuilder();
            sb.Append("method=").Append(method);
            // A null readOnly logs as "-" to tell it apart from false.
            sb.Append(" readOnly=").Append(readOnly is { } b ? b.ToString().ToLowerInvariant() : "-");
            // Newlines are flattened so each request stays on one log line; a null description
            // logs as an empty quoted string.
            sb.Append(" description=\"").Append((description ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ')).Append('"');
            sb.Append(" durationMs=").Append(durationMs);
            // Phase timings are appended only when the dispatcher has set Timing on the current
            // async flow; otherwise the line carries durationMs alone.
            if (Timing.Value is { } split)
                sb.Append(" waitMs=").Append(split.WaitMs).Append(" compileMs=").Append(split.CompileMs)
                  .Append(" runMs=").Append(split.RunMs).Append(" commitMs=").Append(split.CommitMs);
            sb.Append(ok ? " ok" : " error");
            if (!ok && error is not null)
                sb.Append(": ").Append(error.Replace('\n', ' ').Replace('\r', ' '));
            Write("REQ", sb.ToString());
        }

        private static void Write(string level, string message)
        {
            // Every failure, including the masking regexes, is swallowed, so a line can be lost
            // silently.
            try
            {
                // Masking order matters: emails go first so an address is never split by the path
                // or file patterns, and paths go before file names so a full path collapses to one
                // "<path>" rather than leaving its segments behind.
                message = Files.Replace(Paths.Replace(Email.Replace(message, "<email>"), "<path>"), "<file>");
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";

                // The lock serializes the size check, rotation and append across threads in this
                // process, so two writers cannot both rotate or interleave a move with an append.
                lock (Sync)
                {
                    var directory = Path.GetDirectoryName(LogPath)!;
                    Directory.CreateDirectory(directory);

                    // Single-generation rotation at ~5 MB: plugin.log[.old].
                    var info = new FileInfo(LogPath);
                    // Rotation runs before the append, so the file can exceed MaxBytes by up to
                    // one line; after a move the append starts a fresh plugin.log.
                    if (info.Exists && info.Length > MaxBytes)
                    {
                        var old = LogPath + ".old";
                        // Any earlier .old file is dropped first because File.Move throws when the
                        // destination exists; only one previous generation is ever kept.
                        File.Delete(old);
                        File.Move(LogPath, old);
                    }

                    File.AppendAllText(LogPath, line, Encoding.UTF8);
                }
            }
            catch { /* logging must never take down a plugin request */ }
        }
    }

    /// <summary>Snapshot of plugin-side state, returned by the get_status JSON-RPC method.</summary>
    public sealed record PluginStatus(
        bool IsRunning,
        bool OperationInProgress,
        string CurrentOperation,
        int QueueDepth);

    /// <summary>Thrown by a dispatcher to signal a JSON-RPC-level failure with a stable code.</summary>
    public sealed class JsonRpcDispatchException : Exception
    {
        public JsonRpcDispatchException(string code, string message) : base(message)
        {
            Code = code;
        }

        public string Code { get; }
    }
}
