/*
 * Lets Json.NET write Revit XYZ values as an object with X, Y and Z number properties and read
 * them back into a new XYZ. CanConvert accepts only the exact XYZ type, and the converter takes
 * effect only where it is registered with a serializer or attached to a member.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R27.Entegrations.Commands.App.UI;
using BusbarPluginV2_R27.Entegrations.Commands.Services;
using BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.LineCalculator.GeometryCalculators;
using BusbarPluginV2_R27.MenuUI.MenuDB;
using Newtonsoft.Json;
using System;
using Connector = Autodesk.Revit.DB.Connector;

namespace BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration
{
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
            double x = 0, y = 0, z = 0;
            // Any token other than an object start, such as a JSON null, yields (0, 0, 0) without
            // reading further.
            if (reader.TokenType == JsonToken.StartObject)
            {
                while (reader.Read())
                {
                    // Property names match case-sensitively; unknown names holding a plain value
                    // are skipped and missing ones stay 0, so {"X":1,"Z":2} reads as (1, 0, 2).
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
                        // Reading stops at the object's end token.
                        break;
                    }
                }
            }
            return new XYZ(x, y, z);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(XYZ);
        }
    }

}
