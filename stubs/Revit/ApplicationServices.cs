// Stand-in for the Revit API (Autodesk.Revit.ApplicationServices: the application, its documents and events): plain behaviour so the add-in's code runs here.
// The application's events are raised by the calls that cause them; their sender is the Application.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// The application as an add-in sees it at start-up: its events.
    public class ControlledApplication
    {
        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DocumentOpeningEventArgs> DocumentOpening;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentSavingEventArgs> DocumentSaving;
        public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;
        public event EventHandler<DocumentReloadingLatestEventArgs> DocumentReloadingLatest;
        public event EventHandler<DocumentReloadedLatestEventArgs> DocumentReloadedLatest;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        /// Raises the event of that name with the application as sender; true when a handler cancelled it.
        internal bool Raise(string name, EventArgs e)
        {
            (typeof(ControlledApplication).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(this) as Delegate)?.DynamicInvoke(this, e);
            return e is RevitAPIPreDocEventArgs { Cancelled: true };
        }
        internal void Changed(Document d, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted, UndoOperation how, string name)
            => Raise(nameof(DocumentChanged), new DocumentChangedEventArgs(d, added, modified, deleted, how, name));
        internal FailureProcessingResult Processing(FailuresAccessor acc) { var e = new FailuresProcessingEventArgs(acc); Raise(nameof(FailuresProcessing), e); return e.Result; }
    }

    public class Application : ControlledApplication
    {
        internal readonly List<Document> Docs = new();
        /// <summary>
        /// This is a fixed value in this stub, whereas Revit returns the version of the running
        /// application.
        /// </summary>
        public string VersionNumber => "2026";
        public string DefaultProjectTemplate { get; set; } = "";
        public string SharedParametersFilename { get; set; } = "";
        public DocumentSet Documents { get { var s = new DocumentSet(); s.AddRange(Docs); return s; } }
        public Creation.Application Create { get; } = new();

        Document Made(Document d) { Docs.Add(d); Raise(nameof(DocumentCreated), new DocumentCreatedEventArgs(d)); return d; }
        /// A new project with the stand-in's template content.
        public Document NewProjectDocument(string templateFileName)
            => string.IsNullOrEmpty(templateFileName) || File.Exists(templateFileName) ? Made(Template.Project(this, Document.NextTitle())) : throw Err.Arg($"The template {templateFileName} does not exist.");
        /// <summary>
        /// The unitSystem argument is ignored in this stub: the project gets the same template
        /// content as a call with an empty template name, unlike Revit, whose default template
        /// depends on the unit system.
        /// </summary>
        public Document NewProjectDocument(UnitSystem unitSystem) => NewProjectDocument("");
        public Document NewFamilyDocument(string templateFileName) => Made(Template.Family(this, "Family" + (Docs.Count(d => d.IsFamilyDocument) + 1), templateFileName ?? ""));
        public Document OpenDocumentFile(string path) => Open(path, null);

        /// The open document at path, or the content saved there in this process, or a new document titled after the file.
        internal Document Open(string path, OpenOptions options)
        {
            path = Path.GetFullPath(path);
            if (Docs.FirstOrDefault(d => !d.IsLinked && Same(d.PathName, path)) is { } open) return open;
            if (!File.Exists(path)) throw Err.Arg($"The file {path} does not exist.");
            Raise(nameof(DocumentOpening), new DocumentOpeningEventArgs());
            var doc = Load(path);
            // Of the open options, this stub honours only DetachAndPreserveWorksets, which merely
            // sets IsDetached; every other option is ignored.
            if (options?.DetachFromCentralOption is DetachFromCentralOption.DetachAndPreserveWorksets) doc.IsDetached = true;
            Docs.Add(doc);
            Raise(nameof(DocumentOpened), new DocumentOpenedEventArgs(doc));
            return doc;
        }
        internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        Document Load(string path)
        {
            // The file's bytes are never read in this stub. Unlike Revit, the content comes only
            // from a save made in this process, or else it is the template content.
            var d = Document.Saved.TryGetValue(path, out var saved) ? saved.Copy(this) : Template.Project(this, "");
            d.PathName = path; d.Title = Path.GetFileNameWithoutExtension(path);
            return d;
        }
        /// A linked model's document, opened as a link.
        internal Document Link(string path) { if (!File.Exists(path)) return null; var d = Load(Path.GetFullPath(path)); d.IsLinked = true; Docs.Add(d); return d; }

        static readonly Dictionary<string, DefinitionFile> files = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The file is never parsed in this stub: its DefinitionFile starts empty and is kept per
        /// path for the whole process, whereas Revit reads the groups and definitions written in
        /// the file.
        /// </summary>
        public DefinitionFile OpenSharedParameterFile()
            => SharedParametersFilename is { Length: > 0 } f && File.Exists(f) ? (files.TryGetValue(f, out var d) ? d : files[f] = new DefinitionFile()) : null;
    }

    public class DocumentSet : List<Document> { }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIPreDocEventArgs : EventArgs
    {
        internal RevitAPIPreDocEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
        internal bool Cancelled;
        public void Cancel() => Cancelled = true;
    }

    public class RevitAPIPostDocEventArgs : EventArgs
    {
        internal RevitAPIPostDocEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }

    public class ApplicationInitializedEventArgs : EventArgs { }
    public class DocumentCreatedEventArgs : RevitAPIPostDocEventArgs { internal DocumentCreatedEventArgs(Document d) : base(d) { } }
    /// <summary>
    /// Unlike Revit's, these arguments in this stub carry no path or document type and cannot be
    /// cancelled, so a handler cannot stop an open.
    /// </summary>
    public class DocumentOpeningEventArgs : EventArgs { }
    public class DocumentOpenedEventArgs : RevitAPIPostDocEventArgs { internal DocumentOpenedEventArgs(Document d) : base(d) { } }
    public class DocumentClosingEventArgs : RevitAPIPreDocEventArgs { internal DocumentClosingEventArgs(Document d) : base(d) { } }
    public class DocumentClosedEventArgs : EventArgs { }
    public class DocumentSavingEventArgs : RevitAPIPreDocEventArgs { internal DocumentSavingEventArgs(Document d) : base(d) { } }
    public class DocumentSavingAsEventArgs : RevitAPIPreDocEventArgs { internal DocumentSavingAsEventArgs(Document d) : base(d) { } }
    public class DocumentSavedAsEventArgs : RevitAPIPostDocEventArgs { internal DocumentSavedAsEventArgs(Document d) : base(d) { } }
    public class DocumentSynchronizingWithCentralEventArgs : RevitAPIPreDocEventArgs { internal DocumentSynchronizingWithCentralEventArgs(Document d) : base(d) { } }
    public class DocumentSynchronizedWithCentralEventArgs : RevitAPIPostDocEventArgs { internal DocumentSynchronizedWithCentralEventArgs(Document d) : base(d) { } }
    public class DocumentReloadingLatestEventArgs : RevitAPIPreDocEventArgs { internal DocumentReloadingLatestEventArgs(Document d) : base(d) { } }
    public class DocumentReloadedLatestEventArgs : RevitAPIPostDocEventArgs { internal DocumentReloadedLatestEventArgs(Document d) : base(d) { } }

    public class FailuresProcessingEventArgs : EventArgs
    {
        readonly FailuresAccessor acc;
        internal FailureProcessingResult Result = FailureProcessingResult.Continue;
        internal FailuresProcessingEventArgs(FailuresAccessor a) { acc = a; }
        public FailuresAccessor GetFailuresAccessor() => acc;
        public void SetProcessingResult(FailureProcessingResult r) => Result = r;
    }

    public enum UndoOperation { TransactionCommitted, TransactionGroupRolledBack }

    public class DocumentChangedEventArgs : EventArgs
    {
        readonly Document doc; readonly ICollection<ElementId> added, modified, deleted; readonly string name;
        internal DocumentChangedEventArgs(Document d, ICollection<ElementId> a, ICollection<ElementId> m, ICollection<ElementId> x, UndoOperation how, string n)
        { doc = d; added = a; modified = m; deleted = x; Operation = how; name = n; }
        public UndoOperation Operation { get; }
        public Document GetDocument() => doc;
        public ICollection<ElementId> GetAddedElementIds() => added.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => modified.ToList();
        public ICollection<ElementId> GetDeletedElementIds() => deleted.ToList();
        public IList<string> GetTransactionNames() => new List<string> { name };
    }
}
