// Stand-in for AutoCAD / Civil 3D (Autodesk.AutoCAD.ApplicationServices, .Core, .EditorInput, .Runtime):
// plain behaviour so the add-in's code runs here. The application holds the open documents; a host makes
// its first drawing with Application.DocumentManager.Add(null). Context calls run their callback on the
// calling thread.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>An add-in's entry point: the host calls Initialize once at start and Terminate at exit.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}

namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    // Only the namespace is referenced (a using directive); this keeps it in the assembly.
    internal static class NamespaceMarker { }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        static readonly Dictionary<string, object> variables = new(StringComparer.OrdinalIgnoreCase);

        public static DocumentCollection DocumentManager { get; } = new();
        public static Window MainWindow { get; } = new();

        /// <summary>DBMOD is the active drawing's modification flags (0 with none open); other variables
        /// hold what was set.</summary>
        public static object GetSystemVariable(string name)
        {
            if (string.Equals(name, "DBMOD", StringComparison.OrdinalIgnoreCase))
                return DocumentManager.MdiActiveDocument?.Database.Dbmod ?? (short)0;
            lock (variables)
                return variables.TryGetValue(name, out var v) ? v : throw new ArgumentException($"unknown system variable {name}");
        }

        public static void SetSystemVariable(string name, object value)
        {
            if (string.Equals(name, "DBMOD", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("DBMOD is read-only");
            lock (variables) variables[name] = value;
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static Window MainWindow => Core.Application.MainWindow;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
    }

    /// <summary>The application's main window; it has no native window here.</summary>
    public sealed class Window
    {
        internal Window() { }
        public IntPtr Handle => IntPtr.Zero;
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public delegate void ExecuteInApplicationContextCallback(object userData);

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    /// <summary>The open documents. Add and Open make a document and activate it (DocumentCreated, then
    /// DocumentActivated); closing raises DocumentToBeDestroyed and activates the last one left.</summary>
    public sealed class DocumentCollection : IEnumerable
    {
        readonly List<Document> documents = new();
        Document active;
        int drawings;

        internal DocumentCollection() { }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        public int Count { get { lock (documents) return documents.Count; } }
        public Document CurrentDocument => MdiActiveDocument;

        public Document MdiActiveDocument
        {
            get => active;
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                lock (documents) if (!documents.Contains(value)) throw new ArgumentException("the document is not open");
                if (ReferenceEquals(active, value)) return;
                active = value;
                DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }

        /// <summary>A new drawing named DrawingN.dwg. A null, empty or bare template name gives the
        /// stand-in's template (layer 0, model space, layouts Model and Layout1, the Civil "Standard"
        /// styles and parts lists); a full path gives that file's content when it was saved in this
        /// process, else the template, and throws when the file does not exist.</summary>
        public Document Add(string templateFileName)
        {
            var db = DrawingFiles.Template(templateFileName);
            return Opened(new Document($"Drawing{Interlocked.Increment(ref drawings)}.dwg", db, false));
        }

        /// <summary>Opens an existing file; the document is titled by its full path.</summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            string full = Path.GetFullPath(fileName);
            if (!File.Exists(full)) throw new FileNotFoundException("no drawing " + full, full);
            return Opened(new Document(full, DrawingFiles.Open(full), forReadOnly));
        }

        Document Opened(Document doc)
        {
            lock (documents) documents.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            MdiActiveDocument = doc;
            return doc;
        }

        internal void Close(Document doc)
        {
            lock (documents) if (!documents.Contains(doc)) throw new InvalidOperationException("the document is not open");
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            Document last;
            lock (documents) { documents.Remove(doc); last = documents.LastOrDefault(); }
            if (!ReferenceEquals(active, doc)) return;
            active = null;
            if (last != null) MdiActiveDocument = last;
        }

        public void ExecuteInApplicationContext(ExecuteInApplicationContextCallback callback, object data) => callback(data);

        public Task ExecuteInCommandContextAsync(Func<object, Task> callback, object data)
        {
            try { return callback(data); }
            catch (Exception e) { var failed = new TaskCompletionSource<object>(); failed.SetException(e); return failed.Task; }
        }

        public IEnumerator GetEnumerator() { lock (documents) return documents.ToList().GetEnumerator(); }
    }

    public sealed partial class Document
    {
        int locks;
        internal ViewTableRecord View = new();

        internal Document(string name, Database database, bool readOnly)
        {
            Name = name; Database = database; IsReadOnly = readOnly;
            Editor = new Editor(this);
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
        public bool IsReadOnly { get; }

        public DocumentLock LockDocument() { Interlocked.Increment(ref locks); return new DocumentLock(this); }
        internal void Unlock() => Interlocked.Decrement(ref locks);

        public void CloseAndSave(string fileName)
        {
            Database.SaveAs(fileName, true, DwgVersion.Current, null);
            Core.Application.DocumentManager.Close(this);
        }

        public void CloseAndDiscard() => Core.Application.DocumentManager.Close(this);

        /// <summary>The document's automation object: its public Save() saves to the document's own file.</summary>
        public object GetAcadDocument() => new AcadDocument(this);
    }

    internal sealed class AcadDocument
    {
        readonly Document doc;
        internal AcadDocument(Document doc) { this.doc = doc; }

        public void Save()
        {
            if (!Path.IsPathRooted(doc.Name)) throw new InvalidOperationException(doc.Name + " has never been saved");
            if (doc.IsReadOnly) throw new InvalidOperationException(doc.Name + " is read-only");
            doc.Database.SaveAs(doc.Name, true, DwgVersion.Current, null);
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        Document doc;
        internal DocumentLock(Document doc) { this.doc = doc; }
        public void Dispose() { doc?.Unlock(); doc = null; }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    using Autodesk.AutoCAD.ApplicationServices;

    public sealed class Editor
    {
        readonly Document doc;
        internal Editor(Document doc) { this.doc = doc; }

        /// <summary>Writes to the console (the command line here).</summary>
        public void WriteMessage(string message, params object[] parameter) =>
            Console.Write(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));

        public ViewTableRecord GetCurrentView() => doc.View.CopyView();
        public void SetCurrentView(ViewTableRecord value) => doc.View = value.CopyView();
        public void Regen() { }
    }
}
