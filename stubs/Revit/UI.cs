// Stand-in for the Revit API (Autodesk.Revit.UI, UI.Events, UI.Selection: the UI application, its documents, external
// events, and HostLoop, the host's side of the main loop): plain behaviour so the add-in's code runs here.
// A host program makes the application with HostLoop.Create, raises ApplicationInitialized with
// HostLoop.RaiseApplicationInitialized, then keeps HostLoop.Run (or Pump) going on its main thread: each pass runs the
// external events raised since, the commands posted since and the view changes asked for, then raises Idling.
using System.Collections.Concurrent;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }
    public interface IExternalApplication { Result OnStartup(UIControlledApplication application); Result OnShutdown(UIControlledApplication application); }
    public interface IExternalEventHandler { void Execute(UIApplication app); string GetName(); }
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// A request to run a handler on the main thread: Raise queues it, the host loop's next pass runs it.
    public class ExternalEvent : IDisposable
    {
        readonly IExternalEventHandler handler; int pending; bool disposed;
        ExternalEvent(IExternalEventHandler h) { handler = h; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler ?? throw Err.Arg("handler is null"));
        public bool IsPending => pending == 1;
        public ExternalEventRequest Raise()
        {
            if (disposed) return ExternalEventRequest.Denied;
            if (Interlocked.Exchange(ref pending, 1) == 1) return ExternalEventRequest.Pending;
            HostLoop.Queue(this);
            return ExternalEventRequest.Accepted;
        }
        internal void Run(UIApplication ui) { pending = 0; if (!disposed) handler.Execute(ui); }
        public void Dispose() => disposed = true;
    }

    /// The host's side of Revit's main loop.
    public static class HostLoop
    {
        static readonly ConcurrentQueue<ExternalEvent> raised = new();
        static readonly AutoResetEvent wake = new(false);
        /// The UI application the loop serves, made by Create.
        public static UIApplication UIApplication { get; private set; }
        /// Makes the application and its UI application; returns the start-up face an add-in's OnStartup is given.
        public static UIControlledApplication Create() { UIApplication = new UIApplication(new Application()); return new UIControlledApplication(UIApplication); }
        /// Raises ApplicationInitialized (sender: the Application), as the host does once every add-in has started.
        public static void RaiseApplicationInitialized() => UIApplication.Application.Raise(nameof(ControlledApplication.ApplicationInitialized), new DB.Events.ApplicationInitializedEventArgs());
        internal static void Queue(ExternalEvent e) { raised.Enqueue(e); wake.Set(); }
        /// One pass of the main loop: raised external events, posted commands and asked-for view changes, then Idling (sender: the UIApplication).
        public static void Pump()
        {
            var ui = UIApplication;
            while (raised.TryDequeue(out var e)) { e.Run(ui); EndOfCall(ui); }
            ui.RunPosted();
            ui.IdlingHandlers?.Invoke(ui, new IdlingEventArgs());
            EndOfCall(ui);
        }
        /// As the host does when an add-in's handler returns: transactions and groups it left open are rolled back (edit scopes may stay).
        static void EndOfCall(UIApplication ui)
        {
            foreach (var d in ui.Application.Docs.ToList())
                while (d.Scopes.LastOrDefault() is { Owner: not EditScope } s) { if (s.Owner is TransactionGroup) s.Undo(); else s.RollBack(); }
        }
        /// Pumps about every 100 ms (at once when an external event is raised) until stop is cancelled.
        public static void Run(CancellationToken stop)
        {
            while (!stop.IsCancellationRequested) { Pump(); WaitHandle.WaitAny(new[] { wake, stop.WaitHandle }, 100); }
        }
        /// Shows a dialog as the host would: DialogBoxShowing handlers may answer it; returns the answer (0 when none).
        public static int ShowDialog(string dialogId, string message, bool taskDialog = true)
        {
            DialogBoxShowingEventArgs e = taskDialog ? new TaskDialogShowingEventArgs(dialogId, message) : new MessageBoxShowingEventArgs(dialogId, message);
            UIApplication.DialogHandlers?.Invoke(UIApplication, e);
            return e.Answer;
        }
    }

    /// The application as an add-in's start sees it.
    public class UIControlledApplication
    {
        readonly UIApplication ui;
        internal UIControlledApplication(UIApplication ui) { this.ui = ui; }
        public ControlledApplication ControlledApplication => ui.Application;
        public AddInId ActiveAddInId { get; } = new(new Guid("6f1d2a3b-5c4e-4f10-9a7b-0c1d2e3f4a5b"));
        public event EventHandler<IdlingEventArgs> Idling { add => ui.Idling += value; remove => ui.Idling -= value; }
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add => ui.DialogBoxShowing += value; remove => ui.DialogBoxShowing -= value; }
    }

    public class UIApplication
    {
        internal EventHandler<IdlingEventArgs> IdlingHandlers;
        internal EventHandler<DialogBoxShowingEventArgs> DialogHandlers;
        readonly ConcurrentQueue<RevitCommandId> posted = new();
        UIDocument active;
        internal UIApplication(Application app) { Application = app; }
        public Application Application { get; }
        /// The stand-in has no window.
        public nint MainWindowHandle => 0;
        public UIDocument ActiveUIDocument => active is { } a && Application.Docs.Contains(a.Document) ? a : null;
        public event EventHandler<IdlingEventArgs> Idling { add => IdlingHandlers += value; remove => IdlingHandlers -= value; }
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add => DialogHandlers += value; remove => DialogHandlers -= value; }
        public UIDocument OpenAndActivateDocument(string path) => Activate(Application.Open(path, null));
        public UIDocument OpenAndActivateDocument(ModelPath path, OpenOptions options, bool detachAndPrompt) => Activate(Application.Open(ModelPathUtils.ConvertModelPathToUserVisiblePath(path), options));
        UIDocument Activate(Document doc)
        {
            doc.ActiveView ??= doc.Elements.Values.OfType<View>().FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan);
            return active = active?.Document == doc ? active : new UIDocument(doc);
        }
        public DockablePane GetDockablePane(DockablePaneId id) => new();
        /// Posts a command: it runs at the loop's next pass, after the current work returns.
        public void PostCommand(RevitCommandId id) => posted.Enqueue(id ?? throw Err.Arg("No command."));
        internal void RunPosted()
        {
            while (posted.TryDequeue(out var c))
                if (c.Name == "ID_SAVE" && ActiveUIDocument?.Document is { PathName.Length: > 0 } d) d.Save();
            foreach (var d in Application.Docs.ToList()) if (d.AskedView is { } v) { d.AskedView = null; if (v.IsValidObject) d.ActiveView = v; }
        }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value is null || value.Document != Document || value.IsTemplate) throw Err.Arg("The view cannot be made active.");
                if (Document.IsModifiable) throw Err.Op("The active view cannot change while a transaction is open.");
                Document.ActiveView = value;
            }
        }
        /// Asks for the view to become active at the loop's next pass.
        public void RequestViewChange(View view) => Document.AskedView = view;
        /// The window of the active view; it keeps its zoom while the document stays open.
        public IList<UIView> GetOpenUIViews()
        {
            if (Document.ActiveView is not { } v) return new List<UIView>();
            lock (Windows) return new List<UIView> { Windows.TryGetValue(v.Id.Value, out var w) ? w : Windows[v.Id.Value] = new UIView(v) };
        }
        readonly Dictionary<long, UIView> Windows = new();
    }

    /// A view's window: the rectangle it shows, in model coordinates; it starts round everything in the document.
    public class UIView
    {
        XYZ lo, hi;
        internal UIView(View view)
        {
            ViewId = view.Id;
            var boxes = view.Document.Elements.Values.Select(e => e.Extent()).Where(b => b is not null).Select(b => b.Value).ToList();
            (lo, hi) = boxes.Count == 0 ? (XYZ.Zero, XYZ.Zero) : (new XYZ(boxes.Min(b => b.Item1.X), boxes.Min(b => b.Item1.Y), boxes.Min(b => b.Item1.Z)), new XYZ(boxes.Max(b => b.Item2.X), boxes.Max(b => b.Item2.Y), boxes.Max(b => b.Item2.Z)));
        }
        public ElementId ViewId { get; }
        public IList<XYZ> GetZoomCorners() => new List<XYZ> { lo, hi };
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2)
        {
            lo = new XYZ(Math.Min(viewCorner1.X, viewCorner2.X), Math.Min(viewCorner1.Y, viewCorner2.Y), Math.Min(viewCorner1.Z, viewCorner2.Z));
            hi = new XYZ(Math.Max(viewCorner1.X, viewCorner2.X), Math.Max(viewCorner1.Y, viewCorner2.Y), Math.Max(viewCorner1.Z, viewCorner2.Z));
        }
    }

    public class DockablePaneId { public DockablePaneId(Guid guid) { Guid = guid; } public Guid Guid { get; } }

    /// A dockable pane; the stand-in has none registered, so none exists.
    public class DockablePane
    {
        internal DockablePane() { }
        public static bool PaneExists(DockablePaneId id) => false;
        public void Hide() => throw Err.Op("No pane is registered with that id.");
    }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002 }
    public enum PostableCommand { Save, Undo, Redo, ZoomToFit, Close }

    public class RevitCommandId
    {
        RevitCommandId(string name) { Name = name; }
        public string Name { get; }
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new("ID_" + command.ToString().ToUpperInvariant());
        public static RevitCommandId LookupCommandId(string name)
            => Enum.GetValues<PostableCommand>().Select(LookupPostableCommandId).FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
    public class DialogBoxShowingEventArgs : EventArgs
    {
        internal DialogBoxShowingEventArgs(string id, string message) { DialogId = id; Message = message; }
        public string DialogId { get; }
        public string Message { get; }
        internal int Answer;
        public bool OverrideResult(int resultCode) { Answer = resultCode; return true; }
    }
    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs { internal TaskDialogShowingEventArgs(string id, string m) : base(id, m) { } }
    public class MessageBoxShowingEventArgs : DialogBoxShowingEventArgs { internal MessageBoxShowingEventArgs(string id, string m) : base(id, m) { } }
}

namespace Autodesk.Revit.UI.Selection
{
    /// Picking in a document's window; the add-in names the namespace only.
    public enum ObjectType { Element, Face, Edge, PointOnElement }
}
