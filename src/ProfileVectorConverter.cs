/*
 * Converts Vector3 and nullable Vector3 values to and from JSON objects with x, y and z
 * properties.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;

namespace Zenvitia.BaseCam
{
    internal sealed class ProfileVectorConverter : JsonConverter
    {
        public override bool CanConvert(Type type) => type == typeof(Vector3) || type == typeof(Vector3?);

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            // A null nullable vector is written as JSON null.
            if (value == null) { writer.WriteNull(); return; }
            Vector3 v = (Vector3)value;
            new JObject { ["x"] = v.x, ["y"] = v.y, ["z"] = v.z }.WriteTo(writer);
        }

        public override object? ReadJson(JsonReader reader, Type type, object? existing, JsonSerializer serializer)
        {
            // A null token becomes null only when the target type is the nullable vector.
            if (reader.TokenType == JsonToken.Null && type == typeof(Vector3?)) return null;
            JObject o = JObject.Load(reader);
            return new Vector3((float)o["x"], (float)o["y"], (float)o["z"]);
        }
    }
}
