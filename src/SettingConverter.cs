/*
 * Chooses the concrete Setting class from the JSON's ObjType and then lets the serializer fill it,
 * so a property typed as Setting can be deserialized. Because CanWrite is false, Json.NET
 * serializes settings with its normal contract and never calls WriteJson.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Api
{
    /// <summary>
    /// Reads a setting from JSON into its concrete class by ObjType. It writes nothing itself, so
    /// settings serialize with their own members.
    /// </summary>
    public class SettingConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(Setting).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var json = JObject.Load(reader);
            Setting setting;

            // A present CustomValue property, whatever its value, makes ObjType 1 the choice
            // variant that accepts a custom value. A missing ObjType or any value other than 1 or
            // 2 throws.
            switch ((int?)json["ObjType"])
            {
                case 1:
                    setting = json["CustomValue"] != null ? new ChoiceWithCustomSetting(new string[0]) : new ChoiceSetting();
                    break;
                case 2:
                    setting = new TextSetting();
                    break;
                default:
                    throw new JsonSerializationException("Unknown setting ObjType '" + json["ObjType"] + "'");
            }

            // The first reader was consumed by JObject.Load, so the new object is populated from a
            // fresh reader over the loaded JSON.
            serializer.Populate(json.CreateReader(), setting);
            return setting;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
