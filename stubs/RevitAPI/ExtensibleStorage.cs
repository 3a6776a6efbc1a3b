// Stands in for the Revit API (Autodesk.Revit.DB.ExtensibleStorage): schemas registered by GUID for
// the session, and entities kept on elements. Written from the add-in's calls.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public sealed class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new();

        internal Schema(Guid guid, IReadOnlyDictionary<string, Type> fields)
        {
            GUID = guid;
            Fields = fields;
        }

        public Guid GUID { get; }
        internal IReadOnlyDictionary<string, Type> Fields { get; }

        public static Schema? Lookup(Guid guid)
        {
            lock (Registered) return Registered.GetValueOrDefault(guid);
        }

        internal static Schema Register(Schema schema)
        {
            lock (Registered)
            {
                if (Registered.ContainsKey(schema.GUID))
                    throw new Exceptions.InvalidOperationException("A schema with this GUID is already registered.");
                return Registered[schema.GUID] = schema;
            }
        }
    }

    public sealed class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly Dictionary<string, Type> _fields = new();

        public SchemaBuilder(Guid guid) => _guid = guid;

        /// <summary>
        /// Schema name and access levels are ignored in this stub, unlike Revit, where the finished
        /// schema keeps them and enforces the access levels.
        /// </summary>
        public void SetSchemaName(string name) { }
        public void SetReadAccessLevel(AccessLevel level) { }
        public void SetWriteAccessLevel(AccessLevel level) { }
        public void AddSimpleField(string name, Type type) => _fields.Add(name, type);
        public Schema Finish() => Schema.Register(new Schema(_guid, _fields));
    }

    /// <summary>Field values of one schema; an entity made without a schema is not valid.</summary>
    public sealed class Entity
    {
        private readonly Dictionary<string, object?> _values = new();

        public Entity() { }
        public Entity(Schema schema) => Schema = schema;

        public Schema? Schema { get; }
        public bool IsValid() => Schema != null;

        public void Set<T>(string fieldName, T value)
        {
            if (Schema == null || !Schema.Fields.TryGetValue(fieldName, out var type) || type != typeof(T))
                throw new ArgumentException($"No field {fieldName} of type {typeof(T).Name}.");
            _values[fieldName] = value;
        }

        public T Get<T>(string fieldName)
        {
            if (Schema == null || !Schema.Fields.TryGetValue(fieldName, out var type) || type != typeof(T))
                throw new ArgumentException($"No field {fieldName} of type {typeof(T).Name}.");
            return _values.TryGetValue(fieldName, out var v) && v is T t ? t : default!;
        }
    }
}
