/*
 * Json.NET converter that lets a JsonString hold a raw JSON object or array: writing emits the
 * wrapped text as-is, and reading rebuilds the text of the current object or array from the
 * reader's tokens. JSON null maps to JsonString.Empty and back; any other token kind, such as a
 * bare number, raises the JsonSerializationException built by ParseError.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Gluon.Model
{
    public class JsonStringConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(JsonString);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var jsonString = (JsonString)value;

            if (jsonString.IsEmpty)
            {
                writer.WriteNull();
            }
            else
            {
                writer.WriteRawValue(jsonString.Text);
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    return JsonString.Empty;

                case JsonToken.StartArray:
                case JsonToken.StartObject:
                    // ExtractJson consumes tokens up to the matching end token, leaving the reader
                    // there as Json.NET expects of a converter.
                    return new JsonString(ExtractJson(reader, serializer));

                default:
                    throw ParseError(reader);
            }
        }

        /// <summary>
        /// Rebuilds compact text token by token; writeComma records that a value just ended, so the
        /// next value or property name gets a leading comma. Example: {"a":1,"b":[true]} is rebuilt
        /// as {, "a":, 1, ,"b":, [, true, ], then the final } after the loop.
        /// </summary>
        private string ExtractJson(JsonReader reader, JsonSerializer serializer)
        {
            var text          = new StringBuilder();
            var writeComma    = false;
            // Inner tokens are deeper than the start token; its closing token returns to this
            // depth and ends the loop before being appended.
            var originalDepth = reader.Depth;

            do
            {
                switch (reader.TokenType)
                {
                    case JsonToken.StartArray:
                        // Opening a container uses up a pending comma and clears the flag, so its
                        // first member gets none.
                        if (writeComma) { text.Append(','); writeComma = false; }
                        text.Append('[');
                        break;

                    case JsonToken.EndArray:
                        text.Append(']');
                        writeComma = true;
                        break;

                    case JsonToken.StartConstructor:
                        if (writeComma) { text.Append(','); writeComma = false; }
                        text.Append("new ").Append(reader.Value).Append('(');
                        break;

                    case JsonToken.EndConstructor:
                        text.Append(")");
                        writeComma = true;
                        break;

                    case JsonToken.StartObject:
                        if (writeComma) { text.Append(','); writeComma = false; }
                        text.Append('{');
                        break;

                    case JsonToken.EndObject:
                        text.Append('}');
                        writeComma = true;
                        break;

                    case JsonToken.String:
                        if (writeComma) { text.Append(','); }
                        text.Append(JsonConvert.ToString(reader.Value));
                        writeComma = true;
                        break;

                    case JsonToken.Raw:
                    case JsonToken.Integer:
                    case JsonToken.Float:
                    case JsonToken.Boolean:
                        if (writeComma) { text.Append(','); }
                        // Raw text is appended unchanged; JsonConvert.ToString gives numbers and
                        // booleans their JSON form, e.g. lowercase true rather than bool's True.
                        text.Append(reader.TokenType == JsonToken.Raw ? reader.Value : JsonConvert.ToString(reader.Value));
                        writeComma = true;
                        break;

                    case JsonToken.Date:
                        if (writeComma) { text.Append(','); }
                        // Parsed dates are written back as quoted ISO 8601 strings, Json.NET's
                        // default format.
                        text.Append(JsonConvert.ToString(reader.Value));
                        writeComma = true;
                        break;

                    case JsonToken.Null:
                        if (writeComma) { text.Append(','); }
                        text.Append("null");
                        writeComma = true;
                        break;

                    case JsonToken.PropertyName:
                        if (writeComma) { text.Append(','); writeComma = false; }
                        // The name is quoted and escaped and the flag cleared, so the value after
                        // the colon gets no comma.
                        text.Append(JsonConvert.ToString(reader.Value)).Append(':');
                        break;

                    case JsonToken.None:
                    case JsonToken.Undefined:
                    case JsonToken.Bytes:
                        throw ParseError(reader);
                }

            } while (reader.Read() && reader.Depth > originalDepth);

            // Only a closing brace or bracket may end the loop; anything else, such as input
            // ending before the close, raises the parse error.
            if (reader.TokenType == JsonToken.EndObject)
            {
                text.Append('}');
            }
            else if (reader.TokenType == JsonToken.EndArray)
            {
                text.Append(']');
            }
            else
            {
                throw ParseError(reader);
            }

            return text.ToString();
        }

        /// <summary>
        /// Path, line and position are added only when the reader is a JsonTextReader.
        /// </summary>
        private Exception ParseError(JsonReader reader)
        {
            string message;

            if (reader is JsonTextReader textReader)
            {
                message = $"Only nulls, objects and arrays can be converted to JsonString. Path '{reader.Path}', line {textReader.LineNumber}, position {textReader.LinePosition}.";
            }
            else
            {
                message = $"Only nulls, objects and arrays can be converted to JsonString.";
            }

            return new JsonSerializationException(message);
        }
    }
}
