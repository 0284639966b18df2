/*
 * A Newtonsoft.Json converter that writes Revit XYZ values as objects with numeric X, Y and Z
 * properties and reads them back. CanConvert restricts it to the XYZ type exactly. Reading ignores
 * unknown property names, and any coordinate left out comes back as 0.
 */
using System;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration
{
    // Custom JsonConverter for XYZ
    public class XYZConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            XYZ xyz = (XYZ)value;
            writer.WriteStartObject();
            writer.WritePropertyName("X");
            writer.WriteValue(xyz.X);
            writer.WritePropertyName("Y");
            writer.WriteValue(xyz.Y);
            writer.WritePropertyName("Z");
            writer.WriteValue(xyz.Z);
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Deserialize JSON to XYZ
            double x = 0, y = 0, z = 0;

            // Any other starting token, such as a JSON null, gives the point (0,0,0) without
            // reading further.
            if (reader.TokenType == JsonToken.StartObject)
            {
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.PropertyName)
                    {
                        string propertyName = (string)reader.Value;
                        reader.Read();
                        switch (propertyName)
                        {
                            case "X":
                                x = Convert.ToDouble(reader.Value ?? 0.0);
                                break;
                            case "Y":
                                y = Convert.ToDouble(reader.Value ?? 0.0);
                                break;
                            case "Z":
                                z = Convert.ToDouble(reader.Value ?? 0.0);
                                break;
                        }
                    }
                    else if (reader.TokenType == JsonToken.EndObject)
                    {
                        // Stops on the object's closing token, which leaves the reader where the
                        // serializer expects it after a converter returns.
                        break;
                    }
                }
            }

            return new XYZ(x, y, z);
        }

        public override bool CanConvert(Type objectType)
        {
            // Indicates that this converter is used for XYZ types
            return objectType == typeof(XYZ);
        }
    }
}
