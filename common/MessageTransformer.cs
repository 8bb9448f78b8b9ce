using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torritix.Pla.P1.Common.Dto;

namespace Torritix.Pla.P1.Common
{
    /// <summary>
    /// Turns flat JSON messages into lists of fields and back.
    /// </summary>
    public static class MessageTransformer
    {
        /// <summary>
        /// Appends the field, or gives an existing field of that name the new value in place, so
        /// that the list itself is unchanged and no name stands twice. isUpdatingSameFields marks
        /// the value as a JSON object of fields, written nested.
        /// </summary>
        public static void FieldsUpdate(List<JsonFieldItem> fields, string name, string value, bool isUpdatingSameFields, bool dontDuplicatFields)
        {
            JsonFieldItem field = fields.FirstOrDefault(f => f.Name == name);
            if (field == null)
            {
                fields.Add(new JsonFieldItem { Name = name, Value = value, IsJson = isUpdatingSameFields });
            }
            else
            {
                field.Value = value;
                field.IsJson = isUpdatingSameFields;
            }
        }

        public static string FieldsToMessage(List<JsonFieldItem> fields)
        {
            using (var text = new StringWriter(CultureInfo.InvariantCulture))
            using (var writer = new JsonTextWriter(text))
            {
                writer.WriteStartObject();
                foreach (JsonFieldItem field in fields)
                {
                    writer.WritePropertyName(field.Name);
                    if (field.IsJson && !string.IsNullOrEmpty(field.Value))
                    {
                        writer.WriteRawValue(field.Value);
                    }
                    else
                    {
                        writer.WriteValue(field.Value);
                    }
                }

                writer.WriteEndObject();
                return text.ToString();
            }
        }

        /// <summary>
        /// The fields of a JSON object; a nested value is kept as its JSON text.
        /// </summary>
        public static List<JsonFieldItem> MessageToFields(string json)
        {
            return Parse(json).Properties().Select(p => p.Value is JValue
                ? new JsonFieldItem { Name = p.Name, Value = (string)p.Value }
                : new JsonFieldItem { Name = p.Name, Value = p.Value.ToString(Formatting.None), IsJson = true }).ToList();
        }

        public static string ValueFromFields(List<JsonFieldItem> fields, string name)
        {
            return fields.FirstOrDefault(f => f.Name == name)?.Value;
        }

        public static List<JsonFieldItem> RemoveField(List<JsonFieldItem> fields, string name)
        {
            return fields.Where(f => f.Name != name).ToList();
        }

        public static List<JsonFieldItem> EventValueToFields(string eventValue)
        {
            return MessageToFields(eventValue);
        }

        /// <summary>
        /// One object: the event's fields, then the profile's; a profile field replaces an event
        /// field of the same name.
        /// </summary>
        public static string JsonAddUpdate(string eventJson, string profileJson)
        {
            JObject message = Parse(eventJson);
            foreach (JProperty property in Parse(profileJson).Properties())
            {
                message[property.Name] = property.Value;
            }

            return message.ToString(Formatting.None);
        }

        private static JObject Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(reader);
            }
        }
    }
}
