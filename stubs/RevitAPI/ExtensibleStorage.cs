// Stand-in for Revit's API (RevitAPI): extensible storage, schemas of named fields and entities that elements hold.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>A registered layout of fields, known for the whole session by its GUID.</summary>
    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> registered = new Dictionary<Guid, Schema>();
        private readonly List<Field> fields;

        internal Schema(Guid guid, IEnumerable<Field> fields)
        {
            GUID = guid;
            this.fields = fields.ToList();
        }

        public Guid GUID { get; }
        public static Schema Lookup(Guid guid)
        {
            lock (registered) return registered.TryGetValue(guid, out var s) ? s : null;
        }

        internal static void Register(Schema schema)
        {
            lock (registered)
            {
                if (registered.ContainsKey(schema.GUID)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schema with this GUID is already registered.");
                registered[schema.GUID] = schema;
            }
        }

        public Field GetField(string fieldName) => fields.FirstOrDefault(f => f.FieldName == fieldName);
    }

    public class Field
    {
        internal Field(string name, Type valueType) { FieldName = name; ValueType = valueType; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public class SchemaBuilder
    {
        private readonly Guid guid;
        private readonly List<Field> fields = new List<Field>();
        private string name;

        public SchemaBuilder(Guid guid) { this.guid = guid; }

        public SchemaBuilder SetSchemaName(string schemaName)
        {
            if (string.IsNullOrEmpty(schemaName) || !char.IsLetter(schemaName[0]) || !schemaName.All(c => char.IsLetterOrDigit(c) || c == '_'))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A schema name is letters, digits and underscores, starting with a letter.");
            name = schemaName;
            return this;
        }

        /// <summary>
        /// Revit's AddSimpleField returns a FieldBuilder for units and documentation, and it
        /// rejects types outside its supported set; this one returns nothing and accepts any Type.
        /// </summary>
        public void AddSimpleField(string fieldName, Type fieldType)
        {
            if (fields.Any(f => f.FieldName == fieldName)) throw new Autodesk.Revit.Exceptions.ArgumentException($"The field \"{fieldName}\" exists.");
            fields.Add(new Field(fieldName, fieldType));
        }

        /// <summary>Registers the schema for the session and returns it.</summary>
        public Schema Finish()
        {
            if (name == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The schema has no name.");
            var schema = new Schema(guid, fields);
            Schema.Register(schema);
            return schema;
        }
    }

    /// <summary>Values of a schema's fields; an element keeps a copy when it is set on it.</summary>
    public class Entity
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Entity() { }

        public Entity(Schema schema)
        {
            Schema = schema ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(schema));
        }

        internal Entity(Entity other)
        {
            Schema = other.Schema;
            foreach (var kv in other.values) values[kv.Key] = kv.Value;
        }

        public Schema Schema { get; }
        public bool IsValid() => Schema != null;

        public T Get<T>(string fieldName) => Get<T>(FieldOf(fieldName));

        /// <summary>
        /// Unlike Revit, which asks for a unit argument when reading or writing double, float, XYZ
        /// or UV fields, this stub reads and writes every field type without one.
        /// </summary>
        public T Get<T>(Field field)
        {
            CheckType<T>(field);
            if (values.TryGetValue(field.FieldName, out var v)) return (T)v;
            return typeof(T) == typeof(string) ? (T)(object)"" : default(T);
        }

        public void Set<T>(string fieldName, T value) => Set(FieldOf(fieldName), value);

        public void Set<T>(Field field, T value)
        {
            CheckType<T>(field);
            values[field.FieldName] = value;
        }

        private Field FieldOf(string name)
        {
            if (Schema == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity has no schema.");
            return Schema.GetField(name) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"The schema has no field \"{name}\".");
        }

        private static void CheckType<T>(Field field)
        {
            if (field.ValueType != typeof(T)) throw new Autodesk.Revit.Exceptions.ArgumentException($"The field \"{field.FieldName}\" holds {field.ValueType.Name}, not {typeof(T).Name}.");
        }
    }
}
