/*
 * Registers a Revit external application that configures the shared plugin runtime at startup,
 * starts its listener and shuts it down on exit. Startup runs the initialisers in a fixed order.
 * When PluginRuntime.Launched is set, it also adds window-related handling and a one-shot idle
 * handler that hides the Assistant pane. A non-empty IXTAVEX_DETACH variable adds another one-shot
 * idle handler that opens that model detached. Application and document events keep a captured
 * Application reference current for the CheckIn document list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Ixtavex.Core;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB.Events;

namespace Ixtavex.Revit
{
    public sealed class PluginEntry : IExternalApplication
    {
        /// <summary>
        /// Identifies the dockable pane that HideAssistant hides.
        /// </summary>
        private static readonly DockablePaneId Assistant = new DockablePaneId(new Guid("3E852507-4F81-4234-B0D8-15C61CA8A261"));

        /// <summary>
        /// Windows API call that stops Windows from replacing an unresponsive Revit window with a
        /// ghost window; it is made only in launched mode.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern void DisableProcessWindowsGhosting();

        /// <summary>
        /// Any exception returns Failed, but steps that already ran, such as subscribed handlers,
        /// stay in effect.
        /// </summary>
        public Result OnStartup(UIControlledApplication app)
        {
            try
            {
                Quiet.Install();
                PluginRuntime.App = "REVIT";
                PluginRuntime.Dispatcher = Ixtavex.Revit.CommandDispatcher.DispatchAsync;
                RevitExecution.Init(app);
                if (PluginRuntime.Launched)
                    MinimizeGuard.Install();

                if (PluginRuntime.Launched)
                    DisableProcessWindowsGhosting();

                DocumentSession.Init(app);
                Landed.Init(app);
                if (PluginRuntime.Launched)
                    app.Idling += HideAssistant;
                // Any non-empty value turns this on; the value itself is read later in
                // OpenDetached.
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("IXTAVEX_DETACH")))
                    app.Idling += OpenDetached;
                PluginRuntime.StartServer();
                // Stays null until one of the events below fires, so CheckIn's callback returns an
                // empty list until then.
                var revit = (Autodesk.Revit.ApplicationServices.Application)null;
                // Linked models are skipped, and an unsaved document, whose PathName is empty, is
                // reported by its Title.
                CheckIn.Start("Revit", () => revit == null ? Array.Empty<string>()
                    : revit.Documents.Cast<Document>().Where(d => !d.IsLinked).Select(d => d.PathName == "" ? d.Title : d.PathName));
                app.ControlledApplication.ApplicationInitialized += (s, _) => { revit = (Autodesk.Revit.ApplicationServices.Application)s; CheckIn.Update(null); };
                app.ControlledApplication.DocumentCreated += (s, _) => { revit = (Autodesk.Revit.ApplicationServices.Application)s; CheckIn.Update(null); };
                app.ControlledApplication.DocumentOpened += (s, _) => { revit = (Autodesk.Revit.ApplicationServices.Application)s; CheckIn.Update(null); };
                app.ControlledApplication.DocumentClosed += (s, _) => { revit = (Autodesk.Revit.ApplicationServices.Application)s; CheckIn.Update(null); };
                app.ControlledApplication.DocumentSavedAs += (s, _) => { revit = (Autodesk.Revit.ApplicationServices.Application)s; CheckIn.Update(null); };
                PluginLog.Info($"OnStartup: listener started on 127.0.0.1:{PluginRuntime.Port} (log: {PluginLog.LogPath})");

                return Result.Succeeded;
            }
            catch (Exception e)
            {
                PluginLog.Error("OnStartup failed", e);

                return Result.Failed;
            }
        }

        private static void HideAssistant(object sender, IdlingEventArgs e)
        {
            // Returns while still subscribed, so the check repeats on every idle tick until the
            // pane exists.
            if (!DockablePane.PaneExists(Assistant))
                return;

            var app = (UIApplication)sender;
            // Unsubscribes before hiding, so a failed Hide is logged once rather than retried
            // every idle tick.
            app.Idling -= HideAssistant;

            try
            {
                app.GetDockablePane(Assistant).Hide();
            }
            catch (Exception ex)
            {
                PluginLog.Error("hiding the Assistant pane failed", ex);
            }
        }

        // `IXTAVEX_DETACH` names an existing central model, in the user-visible form Revit's own Open dialog shows.
        private static void OpenDetached(object sender, IdlingEventArgs e)
        {
            var app = (UIApplication)sender;
            // Unsubscribes before opening, so a failing open is attempted only once.
            app.Idling -= OpenDetached;
            var options = DocumentSession.EveryWorkset(DetachFromCentralOption.DetachAndPreserveWorksets);

            try
            {
                app.OpenAndActivateDocument(
                    ModelPathUtils.ConvertUserVisiblePathToModelPath(Environment.GetEnvironmentVariable("IXTAVEX_DETACH")),
                    options, false);
            }
            catch (Exception ex)
            {
                PluginLog.Error("opening the detached copy failed", ex);

                // The flag is cleared only when the open throws; a successful open leaves it
                // unchanged.
                DocumentSession.Starting = false;
            }
        }

        public Result OnShutdown(UIControlledApplication app)
        {
            // The listener is stopped first, then CheckIn.
            PluginRuntime.StopServer();
            CheckIn.Stop();
            PluginLog.Info("OnShutdown: listener stopped");
            return Result.Succeeded;
        }
    }
}
