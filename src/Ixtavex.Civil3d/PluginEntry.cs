using System.Collections.Concurrent;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Ixtavex.Core;
using acAppServ = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ixtavex.Civil3d;

/// <summary>The add-in's start in AutoCAD: the JSON-RPC server, the drawing session on AutoCAD's
/// thread, and the check-in with the open drawings.</summary>
public sealed class PluginEntry : IExtensionApplication
{
    public void Initialize()
    {
        try
        {
            Quiet.Install();
            PluginRuntime.App = "CIVIL3D";
            PluginRuntime.Dispatcher = CommandDispatcher.DispatchAsync;
            // Initialize runs on AutoCAD's thread, where the session's marshaller must be made.
            DrawingSession.Attach(new CivilExtension());
            PluginRuntime.StartServer();
            // Unsaved drawings are named without a folder, so they are checked in as virtual files.
            CheckIn.Start("Civil 3D", () => acAppServ.DocumentManager.Cast<Document>().Select(d => d.Name).ToList());
            acAppServ.DocumentManager.DocumentCreated += (_, _) => CheckIn.Update();
            acAppServ.DocumentManager.DocumentToBeDestroyed += (_, e) => CheckIn.Update(e.Document.Name);
            PluginLog.Info($"Initialize: listener started on 127.0.0.1:{PluginRuntime.Port} (log: {PluginLog.LogPath})");
        }
        catch (System.Exception e) { PluginLog.Error("Initialize failed", e); }
    }

    public void Terminate()
    {
        PluginRuntime.ServeQueue?.CompleteAdding();
        DrawingSession.Detach();
        PluginRuntime.StopServer();
        CheckIn.Stop();
        PluginLog.Info("Terminate: listener stopped");
    }

    /// <summary>Headless serve mode: this command holds a document's command-line thread and runs
    /// the queued jobs there, until the add-in terminates.</summary>
    [CommandMethod("IXTAVEXSERVE")]
    public static void Serve()
    {
        var queue = PluginRuntime.ServeQueue = new BlockingCollection<Action>();
        // What was handed to this thread before serve mode took it runs here first.
        DrawingSession.HandOver();
        PluginLog.Info("serving on the command line");
        try { foreach (var job in queue.GetConsumingEnumerable()) job(); }
        finally { PluginRuntime.ServeQueue = null; }
    }
}
