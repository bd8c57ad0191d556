using System.IO;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Ixtavex.Core;
using acAppServ = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ixtavex.Civil3d;

/// <summary>What the Civil 3D add-in does with a request: drawing-session, plot and script jobs,
/// each command's contract read from its parameters.</summary>
public static class CommandDispatcher
{
    static readonly ICivilExtension Civil = new CivilExtension();

    static readonly string[] Usings =
    {
        "System", "System.Linq", "System.Collections.Generic", "System.Text",
        "Autodesk.AutoCAD.ApplicationServices", "Autodesk.AutoCAD.DatabaseServices", "Autodesk.AutoCAD.Geometry",
    };

    static readonly RoslynExecutor Roslyn = new(Civil.Globals, Usings.Concat(Civil.Usings), "CIVIL3D");

    public static async Task<object?> DispatchAsync(string method, JsonObject parameters, CancellationToken cancellationToken) =>
        method switch
        {
            "executeCode" => await ExecuteCodeAsync(parameters, cancellationToken),
            "getCivil3dHealth" => await DrawingSession.InAppContextAsync<object>(() => new
            {
                host = "Civil 3D",
                port = PluginRuntime.Port,
                drawing = acAppServ.DocumentManager.MdiActiveDocument?.Name,
                serving = PluginRuntime.ServeQueue != null,
            }),
            "listDrawings" => await DrawingSession.ListAsync(),
            "openDrawing" => await DrawingSession.OpenAsync(parameters),
            "newDrawing" => await DrawingSession.NewAsync(parameters),
            "activateDrawing" => await DrawingSession.ActivateAsync(parameters),
            "saveDrawing" => await DrawingSession.SaveAsync(parameters),
            "checkpoint" => await DrawingSession.CheckpointAsync(parameters),
            "isModified" => await DrawingSession.IsModifiedAsync(parameters),
            "closeDrawing" => await DrawingSession.CloseAsync(parameters),
            "quit" => await DrawingSession.QuitAsync(),
            "plot" => await PlotSession.PlotAsync(parameters),
            "print" => await CivilExecution.WriteAsync((doc, db, tr) =>
            {
                ScriptContext context = Civil.Context(doc, db, tr);
                context.Cancellation = cancellationToken;
                return context.Print(parameters);
            }),
            "drawings" => await CivilExecution.ReadAsync((doc, db, tr) => Civil.Context(doc, db, tr).Drawings()),
            "postCommand" => await PostCommandAsync(PluginRuntime.GetRequiredString(parameters, "command")),
            "describeType" => TypeDescriber.Describe(PluginRuntime.GetRequiredString(parameters, "type"),
                PluginRuntime.GetOptionalString(parameters, "filter")),
            _ => throw new JsonRpcDispatchException("CIVIL3D.INVALID_INPUT",
                $"Unknown method '{method}'. Available: executeCode, getCivil3dHealth, listDrawings, openDrawing, " +
                "newDrawing, activateDrawing, saveDrawing, checkpoint, isModified, closeDrawing, quit, plot, print, drawings, postCommand, describeType"),
        };

    /// <summary>Runs a script on the active drawing inside one transaction, committed unless
    /// readOnly is true; a script that throws leaves nothing behind.</summary>
    static Task<object?> ExecuteCodeAsync(JsonObject parameters, CancellationToken cancellationToken)
    {
        string code = ScriptSandbox.Fence(PluginRuntime.GetRequiredString(parameters, "code"), parameters);
        double? timeoutS = PluginRuntime.GetOptionalDouble(parameters, "timeoutS");
        // Zero, negative or absent timeoutS all mean no timeout.
        TimeSpan? timeout = timeoutS is > 0 ? TimeSpan.FromSeconds(timeoutS.Value) : null;
        // Compiled on the calling thread, so AutoCAD's thread only runs it.
        Roslyn.Prepare(code);
        bool write = PluginRuntime.GetOptionalBool(parameters, "readOnly") is not true;
        return CivilExecution.ExecuteAsync((doc, db, tr) =>
        {
            // What the script adds is noted, so that the view follows it once the script wrote.
            var added = new List<ObjectId>();
            ObjectEventHandler note = (_, e) => added.Add(e.DBObject.ObjectId);
            db.ObjectAppended += note;
            object? result;
            try { result = OnThisThread(() => Roslyn.ExecuteAsync(code, Civil.Context(doc, db, tr), cancellationToken, timeout)); }
            finally { db.ObjectAppended -= note; }
            if (write) Follow(doc, tr, added);
            return result;
        }, write);
    }

    /// <summary>Frames the entities among the objects a write made, as the Revit add-in does; a camera
    /// failure is logged and never replaces the call's result.</summary>
    internal static void Follow(Autodesk.AutoCAD.ApplicationServices.Document doc, Transaction tr, IEnumerable<ObjectId> ids)
    {
        try { Camera.Follow(doc, tr, ids.Where(id => !id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Entity).ToList()); }
        catch (Exception e) { PluginLog.Error("camera follow failed", e); }
    }

    /// <summary>Waits for a script on AutoCAD's thread; its continuations run off the thread's
    /// message loop, which this wait holds.</summary>
    static T OnThisThread<T>(Func<Task<T>> run)
    {
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try { return run().GetAwaiter().GetResult(); }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
    }

    /// <summary>Types a command into the active drawing, once the sandbox has checked it against
    /// the aliases of acad.pgp; its dialogs are driven, where there are Win32 dialogs.</summary>
    static Task<object> PostCommandAsync(string command) => CivilExecution.OnDocumentAsync<object>(doc =>
    {
        string pgp;
        try { pgp = HostApplicationServices.Current.FindFile("acad.pgp", doc.Database, FindFileHint.Default); }
        catch (Autodesk.AutoCAD.Runtime.Exception) { pgp = ""; }
        ScriptSandbox.Command(command, ScriptSandbox.Aliases(pgp == "" ? [] : File.ReadAllLines(pgp)));
        doc.SendStringToExecute(command + "\n", true, false, false);
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) Dialogs.Drive(command);
        return new { sent = command };
    });
}
