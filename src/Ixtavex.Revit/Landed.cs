using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace Ixtavex.Revit;

/// <summary>What a run had already committed when it stopped or failed, and the elements it touched.</summary>
public static class Landed
{
    static readonly List<string> Names = new();
    static readonly Dictionary<Document, HashSet<ElementId>> Ids = new();
    static int added, changed, deleted;

    public static void Init(UIControlledApplication app) =>
        app.ControlledApplication.DocumentChanged += (_, e) => Seen(e);

    /// <summary>Forgets what came before: a run's account starts here.</summary>
    public static void Begin()
    {
        lock (Names) { Names.Clear(); Ids.Clear(); added = changed = deleted = 0; }
    }

    static void Seen(DocumentChangedEventArgs e)
    {
        lock (Names)
        {
            var doc = e.GetDocument();
            if (!Ids.TryGetValue(doc, out var ids)) Ids[doc] = ids = new();
            ICollection<ElementId> a = e.GetAddedElementIds(), m = e.GetModifiedElementIds(), x = e.GetDeletedElementIds();
            ids.UnionWith(a); ids.UnionWith(m); ids.UnionWith(x);
            // A rolled-back group takes back what it had; only commits count as written.
            if (e.Operation != UndoOperation.TransactionCommitted) return;
            Names.AddRange(e.GetTransactionNames());
            added += a.Count; changed += m.Count; deleted += x.Count;
        }
    }

    /// <summary>One line: the transactions committed since Begin and what they did, or that nothing was written.</summary>
    public static string Line()
    {
        lock (Names)
        {
            if (Names.Count == 0) return "Nothing was written.";
            var named = Names.GroupBy(n => n).Select(g => g.Count() == 1 ? g.Key : $"{g.Key} ×{g.Count()}");
            return $"Already written: {string.Join(", ", named)} ({added} added, {changed} changed, {deleted} deleted).";
        }
    }

    /// <summary>The ids added, changed or deleted in the document since Begin.</summary>
    public static List<ElementId> Touched(Document doc)
    {
        lock (Names) return Ids.TryGetValue(doc, out var ids) ? ids.ToList() : new();
    }
}
