using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kernel.Plugins.Events
{
    /// <summary>
    /// Reads EventType from a name or a number and always writes it back as the name.
    /// </summary>
    public class EventTypeConverter : JsonConverter<EventType>
    {
        public override EventType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return ConvertString(reader);
        }

        /// <summary>
        /// Convert string or number to EventType
        /// </summary>
        /// <param name="reader"></param>
        /// <returns>EventType</returns>
        public static EventType ConvertString(Utf8JsonReader reader)
        {
            string value;

            if (reader.TokenType == JsonTokenType.Number)
            {
                // A number is read as double, so 1 becomes "1"; a fractional value such as 1.5
                // gives "1.5" and fails both parses below.
                double number = reader.GetDouble();
                value = number.ToString();
            }
            else
            {
                value = reader.GetString();
            }

            /* convert string to EventType */
            if (Enum.TryParse(value, out EventType eventType) && Enum.IsDefined(eventType))
            {
                return eventType;
            }

            /* convert int to EventType */
            if (int.TryParse(value, out int intType))
            {
                // Checks the string form, not intType, against the defined names.
                if (Enum.IsDefined(typeof(EventType), value))
                {
                    return (EventType)intType;
                }
            }

            // Reached only when parsing failed or named no defined value: the enum's default value.
            return default;
        }

        public override void Write(Utf8JsonWriter writer, EventType pluginRequestType, JsonSerializerOptions options)
        {
            writer.WriteStringValue(pluginRequestType.ToString());
        }
    }
}
