// Stand-in for AutoCAD / Civil 3D (Autodesk.AutoCAD.DatabaseServices: database, ids, transactions): plain
// behaviour so the add-in's code runs here. A database keeps its objects in memory by handle; a transaction
// logs what it adds and the state of what it changes, so an abort drops the one and restores the other.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Keeps a drawing's objects in memory, keyed by a number that also serves as the handle. Every
/// change goes through Database.Changing, which lets the innermost open transaction snapshot the
/// object once, by reflection. Abort restores those snapshots and removes objects added since the
/// transaction began, while Commit passes its log on to the enclosing transaction. Saving writes a
/// short text listing and keeps a deep copy under the full path, which opening that path later
/// returns.
/// </summary>
public enum OpenMode { ForRead, ForWrite, ForNotify }
public enum UnitsValue { Undefined, Inches, Feet, Millimeters, Centimeters, Meters }
public enum DwgVersion { Current }
public sealed class SecurityParameters { }

public struct Handle
{
    internal readonly long Value;
    public Handle(long value) { Value = value; }
    public override string ToString() => Value.ToString("X");
}

public struct ObjectId : IEquatable<ObjectId>
{
    internal Database Database;
    internal long Value;
    internal ObjectId(Database database, long value) { Database = database; Value = value; }

    public static ObjectId Null => default;
    public bool IsNull => Database == null;
    public bool IsValid => !IsNull && Database.Find(Value) != null;
    /// <summary>Erased, or no longer in its database (dropped by an abort).</summary>
    public bool IsErased => !IsNull && (Database.Find(Value)?.IsErased ?? true);
    public Handle Handle => new(Value);

    public bool Equals(ObjectId other) => ReferenceEquals(Database, other.Database) && Value == other.Value;
    public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    public override string ToString() => IsNull ? "(0)" : $"({Value})";
}

public sealed class ObjectIdCollection : IEnumerable<ObjectId>
{
    List<ObjectId> items = new();
    public ObjectIdCollection() { }
    public ObjectIdCollection(ObjectId[] ids) { items.AddRange(ids); }
    internal ObjectIdCollection(IEnumerable<ObjectId> ids) { items.AddRange(ids); }
    public int Count => items.Count;
    public ObjectId this[int index] => items[index];
    public int Add(ObjectId id) { items.Add(id); return items.Count - 1; }
    public IEnumerator<ObjectId> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class DBObject : IDisposable
{
    internal Database Db;
    internal long Id;
    internal ObjectId OwnerId;

    public ObjectId ObjectId => Db == null ? ObjectId.Null : new ObjectId(Db, Id);
    public Handle Handle => new(Id);
    public bool IsErased { get; internal set; }
    public ObjectId ExtensionDictionary { get; internal set; }

    public void Erase()
    {
        if (Db == null) throw new InvalidOperationException("the object is not in a database");
        if (IsErased) throw new InvalidOperationException("the object was already erased");
        Db.Changing(this);
        IsErased = true;
    }

    public void UpgradeOpen() => Db?.Changing(this);

    /// <summary>Gives the object its dictionary of named records (for Xrecords), once.</summary>
    public void CreateExtensionDictionary()
    {
        if (!ExtensionDictionary.IsNull || Db == null) return;
        Db.Changing(this);
        ExtensionDictionary = Db.Add(new DBDictionary { OwnerId = ObjectId });
    }

    /// <summary>
    /// Does nothing here; in AutoCAD, disposing a DBObject closes it, or deletes it if it was never
    /// added to a database.
    /// </summary>
    public void Dispose() { }
}

/// <summary>Named records under an owner.</summary>
public sealed class DBDictionary : DBObject, IEnumerable<KeyValuePair<string, ObjectId>>
{
    Dictionary<string, long> entries = new(StringComparer.OrdinalIgnoreCase);
    internal DBDictionary() { }

    IEnumerable<KeyValuePair<string, ObjectId>> Live => entries
        .Select(e => new KeyValuePair<string, ObjectId>(e.Key, new ObjectId(Db, e.Value)))
        .Where(e => !e.Value.IsErased);
    public bool Contains(string key) => Live.Any(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
    public ObjectId GetAt(string key) => Live.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)).Value is var id && !id.IsNull
        ? id : throw new ArgumentException($"no entry \"{key}\" in the dictionary");
    public ObjectId SetAt(string key, DBObject value)
    {
        Db.Changing(this);
        if (Contains(key)) Db.Find(entries[key]).Erase();
        var id = value.Db == null ? Db.Add(value) : value.ObjectId;
        value.OwnerId = ObjectId;
        entries[key] = id.Value;
        return id;
    }
    public void Remove(string key) { if (Contains(key)) Db.Find(entries[key]).Erase(); }
    public IEnumerator<KeyValuePair<string, ObjectId>> GetEnumerator() => Live.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Xrecord : DBObject
{
    public ResultBuffer Data { get; set; }
}

public enum DxfCode { Text = 1 }

public struct TypedValue
{
    public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
    public short TypeCode { get; }
    public object Value { get; }
}

public sealed class ResultBuffer : IEnumerable<TypedValue>
{
    List<TypedValue> values;
    public ResultBuffer(params TypedValue[] values) { this.values = values.ToList(); }
    public TypedValue[] AsArray() => values.ToArray();
    public IEnumerator<TypedValue> GetEnumerator() => values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

public sealed class ObjectEventArgs : EventArgs
{
    internal ObjectEventArgs(DBObject o) { DBObject = o; }
    public DBObject DBObject { get; }
}

public sealed class Database
{
    Dictionary<long, DBObject> objects = new();
    long next = 1;
    Dictionary<string, int> counters = new();
    internal short Dbmod;
    internal string Filename = "";
    internal string CurrentLayout = "Model";
    internal object Civil; // the Civil side's state (Autodesk.Civil.ApplicationServices.CivilState)
    UnitsValue insunits = UnitsValue.Meters;

    internal Database() { TransactionManager = new TransactionManager(this); }

    public TransactionManager TransactionManager { get; private set; }
    public ObjectId Clayer { get; set; }
    public ObjectId CurrentSpaceId { get; internal set; }
    public ObjectId LayerTableId { get; internal set; }
    public UnitsValue Insunits { get => insunits; set { insunits = value; Dbmod |= 1; } }
    /// <summary>
    /// Always zero here, unlike AutoCAD, where it points at the native database.
    /// </summary>
    public IntPtr UnmanagedObject => IntPtr.Zero;
    public SecurityParameters SecurityParameters => null;
    /// <summary>Raised as each object is added to the drawing.</summary>
    public event ObjectEventHandler ObjectAppended;

    /// <summary>
    /// createIfNotFound and identifier are ignored here: a handle not in this drawing always
    /// throws, even when createIfNotFound is true.
    /// </summary>
    public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier) =>
        objects.ContainsKey(objHandle.Value) ? new ObjectId(this, objHandle.Value)
        : throw new ArgumentException($"no object with handle {objHandle} in this drawing");

    /// <summary>Writes the drawing to the file (a short text listing of its objects) and keeps a copy of
    /// its content for this process, which opening the file reads back. Saving to the drawing's own
    /// file clears DBMOD; with bakAndRename an existing file is kept beside it as .bak.</summary>
    public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, SecurityParameters security) =>
        DrawingFiles.Save(this, fileName, bBakAndRename);

    internal DBObject Find(long id) => objects.TryGetValue(id, out var o) ? o : null;
    internal IEnumerable<DBObject> Objects => objects.Values.OrderBy(o => o.Id);
    /// <summary>Live (not erased) objects of a type, oldest first.</summary>
    internal IEnumerable<T> All<T>() where T : DBObject => Objects.OfType<T>().Where(o => !o.IsErased);
    internal ObjectIdCollection Ids<T>(Func<T, bool> where = null) where T : DBObject =>
        new(All<T>().Where(o => where == null || where(o)).Select(o => o.ObjectId));
    internal int Count(string kind) => counters[kind] = (counters.TryGetValue(kind, out var n) ? n : 0) + 1;

    internal ObjectId Add(DBObject o)
    {
        if (o.Db != null) throw new InvalidOperationException("the object is already in a database");
        o.Db = this; o.Id = next++;
        objects[o.Id] = o;
        TransactionManager.Top?.Added.Add(o);
        Dbmod |= 1;
        ObjectAppended?.Invoke(this, new ObjectEventArgs(o));
        return o.ObjectId;
    }

    internal void Remove(DBObject o) => objects.Remove(o.Id);

    /// <summary>Called before an object changes: the live transaction keeps its state to restore on abort.</summary>
    internal void Changing(DBObject o)
    {
        var top = TransactionManager.Top;
        if (top != null && !top.Added.Contains(o) && !top.Before.ContainsKey(o)) top.Before[o] = Copier.Snapshot(o);
        Dbmod |= 1;
    }

    internal static Database NewDrawing()
    {
        var db = new Database();
        var layers = new LayerTable();
        db.LayerTableId = db.Add(layers);
        db.Clayer = layers.Add(new LayerTableRecord { Name = "0" });
        db.CurrentSpaceId = db.Add(new BlockTableRecord { Name = "*Model_Space" });
        db.Add(new Layout("Model", true));
        db.Add(new Layout("Layout1", false));
        Autodesk.Civil.ApplicationServices.CivilState.Template(db);
        db.Dbmod = 0;
        return db;
    }

    internal Database Copy() => Copier.Clone(this);
}

public sealed class TransactionManager
{
    readonly Database db;
    internal readonly List<Transaction> Stack = new();
    internal TransactionManager(Database db) { this.db = db; }
    internal Transaction Top => Stack.Count > 0 ? Stack[Stack.Count - 1] : null;

    public Transaction StartTransaction() => Push(new Transaction(db));
    public Transaction StartOpenCloseTransaction() => Push(new OpenCloseTransaction(db));
    Transaction Push(Transaction t) { Stack.Add(t); return t; }
}

public class Transaction : IDisposable
{
    readonly Database db;
    readonly short dbmod;
    bool done;
    internal readonly List<DBObject> Added = new();
    internal readonly Dictionary<DBObject, object> Before = new();

    internal Transaction(Database db) { this.db = db; dbmod = db.Dbmod; }

    public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
    {
        if (done) throw new InvalidOperationException("the transaction has ended");
        if (id.IsNull) throw new ArgumentException("the ObjectId is null");
        var o = id.Database.Find(id.Value) ?? throw new InvalidOperationException($"no object {id.Handle} in the drawing");
        if (o.IsErased && !openErased) throw new InvalidOperationException($"object {id.Handle} was erased");
        if (mode == OpenMode.ForWrite) id.Database.Changing(o);
        return o;
    }

    /// <summary>The object is already logged when it was added to the database.</summary>
    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        if (obj.Db == null) throw new InvalidOperationException("add the object to the drawing first");
    }

    public void Commit()
    {
        if (done) throw new InvalidOperationException("the transaction has ended");
        var stack = db.TransactionManager.Stack;
        if (stack.LastOrDefault() != this) throw new InvalidOperationException("an inner transaction is still open");
        stack.RemoveAt(stack.Count - 1);
        done = true;
        if (db.TransactionManager.Top is Transaction outer)
        {
            outer.Added.AddRange(Added);
            foreach (var b in Before)
                if (!outer.Before.ContainsKey(b.Key) && !outer.Added.Contains(b.Key)) outer.Before[b.Key] = b.Value;
        }
    }

    public void Abort()
    {
        if (done) return;
        var stack = db.TransactionManager.Stack;
        while (stack.Count > 0 && stack[stack.Count - 1] != this) stack[stack.Count - 1].Abort();
        stack.Remove(this);
        done = true;
        foreach (var b in Before) Copier.Restore(b.Key, b.Value);
        foreach (var o in Added) db.Remove(o);
        db.Dbmod = dbmod;
    }

    public void Dispose() => Abort();
}

public sealed class OpenCloseTransaction : Transaction
{
    internal OpenCloseTransaction(Database db) : base(db) { }
}

/// <summary>Copies object state by reflection: a snapshot of one object (other database objects kept by
/// reference) to restore on abort, or a whole database with every reference moved to the copy.</summary>
internal static class Copier
{
    sealed class ByReference : IEqualityComparer<object>
    {
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }

    sealed class Context
    {
        public Database From, To;
        public readonly Dictionary<object, object> Seen = new(new ByReference());
    }

    static readonly Dictionary<Type, bool> plain = new();
    static readonly Dictionary<Type, FieldInfo[]> fields = new();

    static FieldInfo[] Fields(Type t)
    {
        lock (fields)
        {
            if (fields.TryGetValue(t, out var f)) return f;
            var all = new List<FieldInfo>();
            for (var c = t; c != null && c != typeof(object); c = c.BaseType)
                all.AddRange(c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return fields[t] = all.ToArray();
        }
    }

    /// <summary>Values that need no copy: primitives, strings and structs made only of such.</summary>
    static bool Plain(Type t)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
        if (!t.IsValueType || t == typeof(ObjectId)) return false;
        lock (plain) if (plain.TryGetValue(t, out var p)) return p;
        bool result = Fields(t).All(f => Plain(f.FieldType));
        lock (plain) plain[t] = result;
        return result;
    }

    /// <summary>The object's fields, deep-copied except database objects, which stay as they are.</summary>
    public static object Snapshot(DBObject o)
    {
        var cx = new Context();
        var clone = FormatterServices.GetUninitializedObject(o.GetType());
        foreach (var f in Fields(o.GetType())) f.SetValue(clone, Copy(f.GetValue(o), cx));
        return clone;
    }

    public static void Restore(DBObject o, object snapshot)
    {
        foreach (var f in Fields(o.GetType())) f.SetValue(o, f.GetValue(snapshot));
    }

    public static Database Clone(Database db)
    {
        var cx = new Context { From = db };
        return (Database)Copy(db, cx);
    }

    static object Copy(object v, Context cx)
    {
        if (v == null) return null;
        var t = v.GetType();
        if (Plain(t) || v is Type || v is Delegate || v is MemberInfo) return v;
        if (t.Namespace != null && t.Namespace.StartsWith("System") && t.Name.Contains("Comparer")) return v;
        if (v is ObjectId id) return cx.From != null && ReferenceEquals(id.Database, cx.From) ? new ObjectId(cx.To, id.Value) : id;
        if (cx.From == null && (v is Database || v is DBObject)) return v;
        if (v is Transaction) return null;
        if (cx.Seen.TryGetValue(v, out var done)) return done;
        if (v is TransactionManager) return cx.Seen[v] = new TransactionManager(cx.To);
        if (t.IsArray)
        {
            var a = (Array)v;
            if (Plain(t.GetElementType())) return cx.Seen[v] = a.Clone();
            var copy = Array.CreateInstance(t.GetElementType(), a.Length);
            cx.Seen[v] = copy;
            for (int i = 0; i < a.Length; i++) copy.SetValue(Copy(a.GetValue(i), cx), i);
            return copy;
        }
        if (t.IsValueType)
        {
            var boxed = RuntimeHelpers.GetObjectValue(v);
            foreach (var f in Fields(t)) if (!Plain(f.FieldType)) f.SetValue(boxed, Copy(f.GetValue(v), cx));
            return boxed;
        }
        var clone = FormatterServices.GetUninitializedObject(t);
        cx.Seen[v] = clone;
        if (ReferenceEquals(v, cx.From)) cx.To = (Database)clone;
        foreach (var f in Fields(t)) f.SetValue(clone, Copy(f.GetValue(v), cx));
        return clone;
    }
}

/// <summary>Drawing files: a short text listing on disk, and each saved drawing's content kept for this
/// process by full path, so opening a file saved here gives its content back.</summary>
internal static class DrawingFiles
{
    static readonly Dictionary<string, Database> saved = new(StringComparer.OrdinalIgnoreCase);

    public static void Save(Database db, string fileName, bool bak)
    {
        string full = Path.GetFullPath(fileName);
        if (bak && File.Exists(full)) File.Copy(full, Path.ChangeExtension(full, ".bak"), true);
        var text = new System.Text.StringBuilder();
        text.AppendLine("Ixtavex stand-in drawing");
        text.AppendLine("units " + db.Insunits);
        foreach (var o in db.Objects.Where(o => !o.IsErased))
            text.AppendLine($"{o.Handle} {o.GetType().Name} {Name(o)}".TrimEnd());
        File.WriteAllText(full, text.ToString());
        lock (saved) saved[full] = db.Copy();
        if (string.Equals(full, db.Filename, StringComparison.OrdinalIgnoreCase)) db.Dbmod = 0;
    }

    static string Name(DBObject o) =>
        o.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance)?.GetValue(o) as string
        ?? (o as Layout)?.LayoutName ?? "";

    /// <summary>The content saved at that path in this process, else a new drawing's.</summary>
    public static Database Open(string full)
    {
        Database db;
        lock (saved) db = saved.TryGetValue(full, out var s) ? s.Copy() : Database.NewDrawing();
        db.Filename = full;
        db.Dbmod = 0;
        return db;
    }

    public static Database Template(string template)
    {
        if (string.IsNullOrEmpty(template) || !Path.IsPathRooted(template)) return Database.NewDrawing();
        string full = Path.GetFullPath(template);
        lock (saved)
            if (saved.TryGetValue(full, out var s)) { var db = s.Copy(); db.Filename = ""; db.Dbmod = 0; return db; }
        return File.Exists(full) ? Database.NewDrawing() : throw new FileNotFoundException("no template " + full, full);
    }
}
