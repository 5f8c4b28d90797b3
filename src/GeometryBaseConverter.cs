using System;
using Finch.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Finch
{
    /// <summary>
    /// Reads the abstract GeometryBase (and its subclasses) into the concrete class named by the
    /// "type" value; groups read their items through the same converter. Writing is left to the
    /// default serializer, which already writes "type".
    /// </summary>
    public class GeometryBaseConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(GeometryBase).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            var jo = JObject.Load(reader);
            // An item without a type is read as the declared class when that class is concrete.
            var geometry = Create((string)jo["type"]) ?? (objectType.IsAbstract ? null : (GeometryBase)Activator.CreateInstance(objectType));
            if (geometry == null)
                throw new JsonSerializationException($"Unknown geometry type '{jo["type"]}'");

            serializer.Populate(jo.CreateReader(), geometry);
            return geometry;
        }

        private static GeometryBase Create(string type)
        {
            switch (type)
            {
                case "point": return new Point();
                case "line": return new Line();
                case "mesh": return new Mesh();
                case "brep": return new Brep();
                case "bezier_curve": return new BezierCurve();
                case "polyline": return new Polyline();
                case "polygon": return new Polygon();
                case "multipolygon": return new MultiPolygon();
                case "group": return new GeometryGroup();
                default: return null;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
