using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Ixtavex.Core;

namespace Ixtavex.Revit;

// Everything the script gets. Revit API calls are free; durable changes go
// through Transact.
public class ScriptContext : IScriptCancellation
{
    public UIApplication UIApp { get; init; } = null!;
    public Application App => UIApp.Application;

    public Document Doc => DocumentSession.Require();

    public bool Cancelled => Cancellation.IsCancellationRequested;
    /// <summary>
    /// The getter is private, so scripts see cancellation only through Cancelled and
    /// ThrowIfCancelled.
    /// </summary>
    public CancellationToken Cancellation { private get; set; }
    public void ThrowIfCancelled() => Cancellation.ThrowIfCancellationRequested();

    // Progress line out: console (here) and the host HUD.
    public static bool Running;
    public void Say(string text) { Console.WriteLine(text); PluginRuntime.Progress(text); }

    // Every edit scope a script creates is registered here, so that one left
    // open can be cancelled afterwards.
    private static readonly List<EditScope> EditScopes = [];

    public sealed class SketchEditScope : Autodesk.Revit.DB.SketchEditScope
    {
        public SketchEditScope(Document document, string name) : base(document, name) { EditScopes.Add(this); }
    }

    public sealed class StairsEditScope : Autodesk.Revit.DB.StairsEditScope
    {
        public StairsEditScope(Document document, string name) : base(document, name) { EditScopes.Add(this); }
    }

    // An edit scope the script started must not outlive the script. So:
    // cancel whatever's still registered and return a message for the caller
    // (empty when nothing was open).
    public static string CancelOpenEditScopes()
    {
        // Only scopes still valid and active are cancelled; one the script already committed or
        // cancelled is skipped and not reported.
        var open = EditScopes.Where(s => s.IsValidObject && s.IsActive).ToList();
        // The registry is cleared before cancelling, so one run's scopes never carry into the next
        // even if Cancel throws.
        EditScopes.Clear();
        foreach (var scope in open)
        {
            scope.Cancel();
        }
        return open.Count == 0 ? ""
            : $" Closed an edit mode the script left open ({string.Join(", ", open.Select(s => s.GetType().Name))}): its changes were rolled back.";
    }

    // ---- helpers scripts use -----------------------------------------------

    public View FindView(string name) => Find<View>(v => !v.IsTemplate && Same(v.Name, name), "View", name);
    public ViewSheet FindSheet(string number) => Find<ViewSheet>(s => Same(s.SheetNumber, number), "Sheet", number);

    /// <summary>
    /// Names and sheet numbers match case-insensitively, so "a101" finds sheet "A101".
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private T Find<T>(Func<T, bool> match, string kind, string wanted) where T : Element
    {
        // The first match wins; when several elements share a name or number, which one comes back
        // depends on collector order.
        var hit = new FilteredElementCollector(Doc).OfClass(typeof(T)).Cast<T>().FirstOrDefault(match);
        return hit ?? throw new InvalidOperationException($"{kind} \"{wanted}\" not found");
    }

    // body returns the value; a transaction that Revit rolls back throws
    // instead of returning (the caller would otherwise trust a lie).
    public T Transact<T>(string name, Func<T> body)
    {
        RoslynExecutor.Check();
        using var t = new Transaction(Doc, name);
        t.SetFailureHandlingOptions(t.GetFailureHandlingOptions()
            .SetFailuresPreprocessor(new Failures())
            .SetClearAfterRollback(true)
            .SetForcedModalHandling(false));
        t.Start();
        T result = body();
        // Failures.Seen is shared across transactions; this count marks where this commit's
        // messages start, so the error below reports only those.
        int seenBefore = Failures.Seen.Count;
        var commitWatch = System.Diagnostics.Stopwatch.StartNew();
        // Commit can return a status other than Committed when the failures preprocessor lets
        // Revit roll back, so the status is checked rather than assumed.
        var status = t.Commit();
        if (PluginLog.Timing.Value is { } split)
        {
            split.CommitMs += commitWatch.ElapsedMilliseconds;
        }
        if (status != TransactionStatus.Committed)
        {
            throw new InvalidOperationException($"transaction \"{name}\" was not committed ({status})" +
                (Failures.Seen.Count > seenBefore ? ". Revit refused: " + string.Join("; ", Failures.Seen.Skip(seenBefore)) : ""));
        }
        return result;
    }

    /// <summary>
    /// The void overload wraps the body to return null, so both overloads share the same commit
    /// check and failure report.
    /// </summary>
    public void Transact(string name, Action body) => Transact<object?>(name, () => { body(); return null; });
}
