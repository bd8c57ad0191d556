/*
 * Compiles C# scripts against a globals type and runs them, returning the value as JSON together
 * with captured console output and compiler warnings. Prepare rewrites each loop body so it calls
 * Check first, continues a preamble that holds the alias usings, compiles the script, rejects
 * errors, validates it through ScriptSandbox and caches the delegate by its flag and source.
 * ExecuteAsync links the caller's token, a per-run stop source and a timeout into one token. It
 * publishes that token through the Current async-local so Check can see it, and registers the stop
 * source in Running so CancelAll can reach the run by chat. Stoppable gives arbitrary work the
 * same registration, and Routed keeps console output apart for each async flow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Scripting;

namespace Ixtavex.Core;

public sealed class RoslynExecutor
{
    /// <summary>
    /// ExecuteAsync uses this limit when it gets no timeout; 900 seconds is fifteen minutes.
    /// </summary>
    public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(900);

    /// <summary>
    /// Metadata references are keyed by assembly path, ignoring case, and shared by all executors,
    /// so each file is read only once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MetadataReference> References = new(StringComparer.OrdinalIgnoreCase);
    // Scripts cancel cooperatively through this token: the host's stop and cancel
    // calls, and the per-script clock.
    private static readonly ConcurrentDictionary<CancellationTokenSource, string> Running = new();
    /// <summary>
    /// Outside a run this holds the default token, which never cancels, so Check does nothing
    /// there.
    /// </summary>
    private static readonly AsyncLocal<CancellationToken> Current = new();

    /// <summary>
    /// Injected loop code calls this; it throws OperationCanceledException once the current flow's
    /// token is cancelled.
    /// </summary>
    public static void Check() => Current.Value.ThrowIfCancellationRequested();

    // Every script is instrumented with a cancellation check at the top of each loop body,
    // so any running script can abort.
    private sealed class LoopChecks : CSharpSyntaxRewriter
    {
        /// <summary>
        /// The global:: qualified name binds to this method whatever names or usings the script
        /// declares.
        /// </summary>
        private static readonly StatementSyntax Call =
            SyntaxFactory.ParseStatement("global::Ixtavex.Core.RoslynExecutor.Check();");

        public override SyntaxNode? Visit(SyntaxNode? node)
        {
            // Children are visited first so nested loops are rewritten too. For example, "for(;;)
            // x++;" becomes "for(;;) { Check(); x++; }".
            var visited = base.Visit(node);
            return visited switch
            {
                ForStatementSyntax f => f.WithStatement(Checked(f.Statement)),
                CommonForEachStatementSyntax f => f.WithStatement(Checked(f.Statement)),
                WhileStatementSyntax w => w.WithStatement(Checked(w.Statement)),
                DoStatementSyntax d => d.WithStatement(Checked(d.Statement)),
                _ => visited,
            };
        }

        // "while (true);" and braceless bodies get braces before the check is added.
        private static BlockSyntax Checked(StatementSyntax body) => body is BlockSyntax b
            ? b.WithOpenBraceToken(b.OpenBraceToken.WithTrailingTrivia())
              .WithStatements(b.Statements.Insert(0, Call.WithTrailingTrivia(b.OpenBraceToken.TrailingTrivia)))
            : SyntaxFactory.Block(Call, body);
    }

    /// <summary>
    /// Runs synchronous work under a token that joins the caller's token to a private stop source
    /// registered under the current chat. The finally block restores the previous Current, so a
    /// nested call leaves the outer run's token in place.
    /// </summary>
    public static T Stoppable<T>(Func<CancellationToken, T> run, CancellationToken cancel = default)
    {
        using var stop = new CancellationTokenSource();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, stop.Token);
        var saved = Current.Value;
        Current.Value = linked.Token;
        Running.TryAdd(stop, PluginRuntime.Chat.Value!);
        try { return run(linked.Token); }
        finally
        {
            Running.TryRemove(stop, out _);
            Current.Value = saved;
        }
    }

    /// <summary>
    /// Cancels every registered stop source, or only those of the given chat, and returns how many
    /// were cancelled. A run can dispose its source between enumeration and Cancel, so that
    /// exception is swallowed and not counted.
    /// </summary>
    public static int CancelAll(string? chat = null)
    {
        var count = 0;
        foreach (var stop in Running.Where(r => chat == null || r.Value == chat).Select(r => r.Key))
            try { stop.Cancel(); count++; }
            catch (ObjectDisposedException) { }
        return count;
    }

    private readonly Type _globalsType;
    /// <summary>
    /// Entries containing '=' are alias usings and go to the preamble; the rest become plain
    /// imports.
    /// </summary>
    private readonly IEnumerable<string> _usings;
    private readonly string _app;

    public RoslynExecutor(Type globalsType, IEnumerable<string> usings, string app)
    {
        _globalsType = globalsType;
        _usings = usings;
        _app = app;
    }

    /// <summary>
    /// Called on every Prepare, so assemblies loaded since the last compile become referenceable.
    /// Dynamic assemblies, assemblies with no location and repeated paths are skipped.
    /// </summary>
    private ScriptOptions BuildOptions()
    {
        var references = new List<MetadataReference>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (asm.IsDynamic || string.IsNullOrEmpty(asm.Location) || !seen.Add(asm.Location)) continue;
            // AppDomain.GetAssemblies() may expose stale/missing locations; skip cleanly.
            var reference = References.GetOrAdd(asm.Location, location =>
            {
                // A failed load stores null, so that path is not retried and is left out of every
                // later list.
                try { return MetadataReference.CreateFromFile(location); }
                catch { return null!; }
            });
            if (reference != null) references.Add(reference);
        }
        return ScriptOptions.Default
            .WithReferences(references)
            .WithImports(_usings.Where(u => !u.Contains('=')))
            .WithLanguageVersion(LanguageVersion.Preview)
            .WithEmitDebugInformation(true)
            .WithAllowUnsafe(false);
    }

    // Alias usings live in a one-line preamble that the script continues.
    private Microsoft.CodeAnalysis.Scripting.Script? _preamble;

    /// <summary>
    /// The full flag is part of the cache key and is passed to the sandbox check, so the same
    /// source can be prepared both ways.
    /// </summary>
    public (ScriptRunner<object?> Run, string[] Warnings) Prepare(string code, bool full = false)
    {
        if (_scriptCache.TryGetValue((full, code), out var ready)) return ready;

        var clock = Stopwatch.StartNew();
        var tree = CSharpSyntaxTree.ParseText(code,
            new CSharpParseOptions(LanguageVersion.Preview, DocumentationMode.None, SourceCodeKind.Script));
        var options = BuildOptions();
        var preamble = _preamble;
        // The preamble is reused only while the reference list is equal element by element and in
        // order. Loading any new assembly causes it to be rebuilt.
        if (preamble == null || !preamble.Options.MetadataReferences.SequenceEqual(options.MetadataReferences))
            preamble = _preamble = CSharpScript.Create(
                string.Concat(_usings.Where(u => u.Contains('=')).Select(u => "using " + u + ";")),
                options.WithImports([]), _globalsType);
        // Continuing the preamble makes its alias usings visible to the script, and ToFullString
        // keeps the script's trivia.
        var script = preamble.ContinueWith(new LoopChecks().Visit(tree.GetRoot())!.ToFullString(), options);
        var diagnostics = script.Compile();
        var errors = diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
        if (errors.Count > 0)
        {
            var compilation = script.GetCompilation();
            throw new JsonRpcDispatchException(_app + ".COMPILATION_ERROR",
                "C# compilation failed:\n" + string.Join("\n",
                    errors.Select(d => Suggestions.Explain(compilation, d))));
        }
        // Validation runs only on error-free compilations.
        ScriptSandbox.Validate(script.GetCompilation(), full);

        var result = (Run: script.CreateDelegate(), Warnings: diagnostics.Where(d => d.Severity == DiagnosticSeverity.Warning).Select(d => d.ToString()).ToArray());
        // When 200 entries are reached, the whole cache is cleared rather than evicting one entry.
        if (_scriptCache.Count >= MaxCached) _scriptCache.Clear();
        _scriptCache.TryAdd((full, code), result);
        // Compile time is recorded only on a cache miss; a hit returns before this point.
        if (PluginLog.Timing.Value is { } mark) mark.CompileMs = clock.ElapsedMilliseconds;
        return result;
    }

    // Compilations cached by source; a script is compiled once per distinct body until the cache fills.
    private readonly ConcurrentDictionary<(bool Full, string Code), (ScriptRunner<object?> Run, string[] Warnings)> _scriptCache = new();
    private const int MaxCached = 200;

    public async Task<object?> ExecuteAsync(string code, object globals, CancellationToken cancel = default, TimeSpan? timeout = null, bool full = false)
    {
        // A request that is already cancelled fails before it is compiled.
        if (cancel.IsCancellationRequested) throw new JsonRpcDispatchException(_app + ".CANCELLED", "Script cancelled.");
        var cached = Prepare(code, full);
        var timing = PluginLog.Timing.Value;
        var clock = Stopwatch.StartNew();
        var limit = timeout ?? Timeout;
        using var stop = new CancellationTokenSource();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel, stop.Token);
        cts.CancelAfter(limit);
        // Globals that accept a token get the combined one, so host calls made by the script can
        // observe the cancel and the clock.
        if (globals is IScriptCancellation cancellable) cancellable.Cancellation = cts.Token;
        Current.Value = cts.Token;
        Running.TryAdd(stop, PluginRuntime.Chat.Value!);

        // Anything the script writes to the console is captured and returned with its result. The
        // console is routed once and each run names its own writer for its async flow, so
        // overlapping runs keep their output apart and the host's writer is never swapped out.
        var output = new StringWriter();
        // The lock keeps concurrent first runs from wrapping the console twice.
        lock (Capture)
            if (Console.Out != _routed)
            {
                Console.SetOut(new Routed(Console.Out));
                Console.SetError(new Routed(Console.Error));
                // If the host later replaces Console.Out, this no longer matches, and the new
                // writer is wrapped on the next run.
                _routed = Console.Out;
            }
        Capture.Value = output;
        clock.Restart();

        try
        {
            // A stale chat or position cancels through stop, so it is reported as CANCELLED rather
            // than TIMEOUT.
            if (PluginRuntime.Stale(PluginRuntime.Chat.Value, PluginRuntime.At.Value)) stop.Cancel();
            cts.Token.ThrowIfCancellationRequested();
            var value = await cached.Run(globals, cts.Token);
            var node = JsonSerializer.SerializeToNode(value, PluginRuntime.JsonSerializerOptions);
            ScriptResult result = new() { ["result"] = node };
            if (output.GetStringBuilder().Length > 0) result["output"] = output.ToString();
            if (cached.Warnings.Length > 0) result["warnings"] = cached.Warnings;
            // With no output or warnings, the bare value node is returned. For example, 5 comes
            // back as 5, but with printed text it comes back as {"result":5,"output":"..."}.
            return result.Count == 1 ? node : result;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested || stop.IsCancellationRequested)
        {
            // A cancel from the caller, from the stop source or from CancelAll is reported as
            // cancelled; other cancellations fall through to the timeout message.
            throw new JsonRpcDispatchException(_app + ".CANCELLED", "Script cancelled." + Written(output));
        }
        catch (OperationCanceledException)
        {
            throw new JsonRpcDispatchException(_app + ".TIMEOUT", $"Script execution timed out after {limit.TotalSeconds}s." + Written(output));
        }
        catch (Exception ex) when (ex is not JsonRpcDispatchException)
        {
            // Exceptions that already carry a dispatch code pass through unchanged.
            throw new JsonRpcDispatchException(_app + ".TRANSACTION_FAILED", PluginRuntime.Describe(ex) + Written(output));
        }
        finally
        {
            // CommitMs is subtracted from the run time.
            if (timing != null) timing.RunMs = clock.ElapsedMilliseconds - timing.CommitMs;
            Running.TryRemove(stop, out _);
        }
    }

    /// <summary>The writer of the run whose async flow writes to the console; null outside a run.</summary>
    private static readonly AsyncLocal<TextWriter?> Capture = new();
    /// <summary>
    /// Remembers the Routed writer installed on Console.Out, so the check above can tell whether
    /// wrapping is still in place.
    /// </summary>
    private static TextWriter? _routed;

    /// <summary>The console's writer: to the current run's writer, else to the host's own.</summary>
    private sealed class Routed(TextWriter host) : TextWriter
    {
        public override System.Text.Encoding Encoding => host.Encoding;
        /// <summary>
        /// Each write goes to the current flow's capture writer if there is one, otherwise to the
        /// host writer that was wrapped.
        /// </summary>
        public override void Write(char value) => (Capture.Value ?? host).Write(value);
        public override void Write(string? value) => (Capture.Value ?? host).Write(value);
        public override void Flush() => (Capture.Value ?? host).Flush();
    }

    /// <summary>
    /// Output printed before a failure is appended to the error message.
    /// </summary>
    private static string Written(StringWriter output) =>
        output.GetStringBuilder().Length > 0 ? $"\nOutput:\n{output}" : "";
}
