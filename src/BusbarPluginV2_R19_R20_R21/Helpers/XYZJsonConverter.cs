/*
 * Writes a Revit XYZ as a JSON object with numeric X, Y and Z properties and reads such an object
 * back.
 */
using System;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Helpers
{
    public class XYZJsonConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var point = (XYZ)value;
            writer.WriteStartObject();
            writer.WritePropertyName("X"); writer.WriteValue(point.X);
            writer.WritePropertyName("Y"); writer.WriteValue(point.Y);
            writer.WritePropertyName("Z"); writer.WriteValue(point.Z);
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType,
            object existingValue, JsonSerializer serializer)
        {
            double x = 0, y = 0, z = 0;
            // Any other starting token, a JSON null included, yields the origin (0, 0, 0) instead
            // of null.
            if (reader.TokenType == JsonToken.StartObject)
            {
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.PropertyName)
                    {
                        // Names are matched case-sensitively; unknown properties are skipped and
                        // missing or null ones stay 0, so {"X":1} reads as (1, 0, 0).
                        var property = (string)reader.Value;
                        reader.Read();
                        switch (property)
                        {
                            case "X": x = Convert.ToDouble(reader.Value ?? 0.0); break;
                            case "Y": y = Convert.ToDouble(reader.Value ?? 0.0); break;
                            case "Z": z = Convert.ToDouble(reader.Value ?? 0.0); break;
                        }
                    }
                    else if (reader.TokenType == JsonToken.EndObject)
                        break;
                }
            }
            return new XYZ(x, y, z);
        }

        public override bool CanConvert(Type objectType)
        {
            // Only the exact XYZ type is handled, not derived types.
            return objectType == typeof(XYZ);
        }
    }
}
