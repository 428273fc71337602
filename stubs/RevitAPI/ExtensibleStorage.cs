// Stand-in for the Revit API (Autodesk.Revit.DB.ExtensibleStorage): an entity keeps its field values, length fields in internal feet.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Field
    {
        internal Field(string name, Type type, ForgeTypeId spec) { FieldName = name; ValueType = type; Spec = spec; }
        /// <summary>
        /// The name, value type and spec are internal here, whereas Revit's Field exposes
        /// FieldName, ValueType and GetSpecTypeId publicly.
        /// </summary>
        internal string FieldName { get; }
        internal Type ValueType { get; }
        internal ForgeTypeId Spec { get; }
    }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> schemas = new Dictionary<Guid, Schema>();
        internal readonly Dictionary<string, Field> fields = new Dictionary<string, Field>();
        internal Schema(Guid guid) { GUID = guid; }
        internal Guid GUID { get; }
        public static Schema Lookup(Guid guid) { lock (schemas) return schemas.TryGetValue(guid, out Schema s) ? s : null; }
        internal static void register(Schema s)
        {
            lock (schemas)
            {
                if (schemas.ContainsKey(s.GUID)) throw new InvalidOperationException("A schema with this GUID already exists.");
                schemas[s.GUID] = s;
            }
        }
        public Field GetField(string name) => fields.TryGetValue(name, out Field f) ? f : null;
    }

    public class FieldBuilder
    {
        internal string name;
        internal Type type;
        internal ForgeTypeId spec;
        public FieldBuilder SetSpec(ForgeTypeId specTypeId) { spec = specTypeId; return this; }
    }

    public class SchemaBuilder
    {
        private readonly Guid guid;
        private readonly List<FieldBuilder> fields = new List<FieldBuilder>();
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        /// <summary>
        /// The schema name is ignored here, unlike Revit, which keeps it as the schema's
        /// SchemaName.
        /// </summary>
        public SchemaBuilder SetSchemaName(string schemaName) => this;
        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            FieldBuilder f = new FieldBuilder { name = fieldName, type = fieldType };
            fields.Add(f);
            return f;
        }
        public Schema Finish()
        {
            Schema s = new Schema(guid);
            foreach (FieldBuilder f in fields) s.fields.Add(f.name, new Field(f.name, f.type, f.spec));
            Schema.register(s);
            return s;
        }
    }

    /// <summary>A field with a spec is read and written with a unit; values are kept in internal feet.</summary>
    public class Entity
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        internal Schema Schema { get; }
        public bool IsValid() => Schema != null;
        internal Entity copy()
        {
            Entity e = new Entity(Schema);
            foreach (KeyValuePair<string, object> v in values) e.values[v.Key] = v.Value;
            return e;
        }

        private Field check<T>(Field field, bool withUnit)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));
            if (Schema == null || Schema.GetField(field.FieldName) != field) throw new ArgumentException("The field does not belong to the entity's schema.");
            if (field.ValueType != typeof(T)) throw new ArgumentException("Field " + field.FieldName + " holds " + field.ValueType.Name + ", not " + typeof(T).Name + ".");
            if (withUnit != (field.Spec != null)) throw new ArgumentException("Field " + field.FieldName + (withUnit ? " has no spec: give no unit." : " has a spec: give a unit."));
            return field;
        }

        private static object convert(object value, ForgeTypeId unit, bool toInternal)
        {
            Func<double, double> c = d => toInternal ? UnitUtils.ConvertToInternalUnits(d, unit) : UnitUtils.ConvertFromInternalUnits(d, unit);
            if (value is XYZ p) return new XYZ(c(p.X), c(p.Y), c(p.Z));
            if (value is double d2) return c(d2);
            return value;
        }

        public void Set<T>(Field field, T value) => values[check<T>(field, false).FieldName] = value;
        public void Set<T>(string fieldName, T value) => Set(Schema?.GetField(fieldName), value);
        public void Set<T>(Field field, T value, ForgeTypeId unitTypeId) => values[check<T>(field, true).FieldName] = convert(value, unitTypeId, true);
        public T Get<T>(Field field) => values.TryGetValue(check<T>(field, false).FieldName, out object v) ? (T)v : default(T);
        public T Get<T>(string fieldName) => Get<T>(Schema?.GetField(fieldName));
        public T Get<T>(Field field, ForgeTypeId unitTypeId) =>
            values.TryGetValue(check<T>(field, true).FieldName, out object v) ? (T)convert(v, unitTypeId, false) : default(T);
    }
}
