// Stand-in for the Revit API (Autodesk.Revit.DB.ExtensibleStorage: schemas and entities): plain behaviour so the add-in's code runs here.
// Written from the add-in's calls. A schema is a named set of fields, kept for the process; an entity holds a value per field.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema
    {
        internal static readonly Dictionary<Guid, Schema> All = new();
        internal readonly Dictionary<string, Type> Fields = new();
        internal Schema(Guid guid, string name) { GUID = guid; SchemaName = name; }
        internal Guid GUID { get; }
        internal string SchemaName { get; }
        public static Schema Lookup(Guid guid) => All.TryGetValue(guid, out var s) ? s : null;
    }

    public class SchemaBuilder
    {
        readonly Guid guid; string name = ""; readonly Dictionary<string, Type> fields = new();
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        public SchemaBuilder SetSchemaName(string schemaName) { name = schemaName; return this; }
        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) { fields[fieldName] = fieldType; return new FieldBuilder(); }
        public Schema Finish()
        {
            if (Schema.All.ContainsKey(guid)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schema with that GUID exists.");
            var s = new Schema(guid, name);
            foreach (var (k, v) in fields) s.Fields[k] = v;
            return Schema.All[guid] = s;
        }
    }

    public class FieldBuilder { }

    public class Entity
    {
        readonly Dictionary<string, object> values = new();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        internal Schema Schema { get; }
        public bool IsValid() => Schema is not null;
        public void Set<T>(string fieldName, T value)
        {
            if (Schema is null || !Schema.Fields.TryGetValue(fieldName, out var t) || !t.IsAssignableFrom(typeof(T))) throw new Autodesk.Revit.Exceptions.ArgumentException($"The schema has no {typeof(T).Name} field {fieldName}.");
            values[fieldName] = value;
        }
        /// <summary>
        /// A field name the schema lacks, or one never set, gives default here; Revit's Entity.Get
        /// throws an ArgumentException when the schema has no field of that name.
        /// </summary>
        public T Get<T>(string fieldName) => values.TryGetValue(fieldName, out var v) ? (T)v : default;
    }
}
