/*
 * Converts between JSON and a JsonString wrapper that keeps JSON text unparsed. Writing emits the
 * stored text as a raw value, or null when the wrapper is empty. Reading accepts only null,
 * objects and arrays. It walks the reader's tokens from the opening token through all nested
 * depths and rebuilds compact JSON text, tracking whether a comma is due, then appends the closing
 * bracket that ends the walk. Any other token produces a JsonSerializationException built by
 * ParseError.
 */
using System;
using System.Globalization;
using System.Text;
using Gluon.Model;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Gluon.Support.NewtonsoftJson
{
    public class JsonStringConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(JsonString);
        }

        public override void WriteJson([NotNull] JsonWriter writer, object value, [NotNull] JsonSerializer serializer)
        {
            // The direct cast relies on CanConvert having limited this converter to JsonString
            // values.
            JsonString jsonString = (JsonString)value;
            if (jsonString.IsEmpty)
            {
                writer.WriteNull();
            }
            else
            {
                // The text is written unescaped and unchecked, so the output is valid JSON only if
                // the stored text already is.
                writer.WriteRawValue(jsonString.Text);
            }
        }

        public override object ReadJson([NotNull] JsonReader reader, Type objectType, object existingValue, [NotNull] JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.StartObject:
                case JsonToken.StartArray:
                    return new JsonString(ExtractJson(reader, serializer));
                case JsonToken.Null:
                    return JsonString.Empty;
                default:
                    // Bare scalars such as strings, numbers or booleans at this position are
                    // rejected rather than wrapped.
                    throw ParseError(reader);
            }
        }

        private string ExtractJson(JsonReader reader, JsonSerializer serializer)
        {
            StringBuilder result = new StringBuilder();
            // True after a complete value, meaning the next value, nested opener or property name
            // needs a leading comma; property names reset it, so the value after a colon gets
            // none.
            bool previousTokenWasValueToken = false;

            // Example: for {"a":1} the root StartObject is at depth 0, the name and value are at
            // depth 1, and the final EndObject is back at depth 0, so the loop builds {"a":1 and
            // stops on the closing token without appending it.
            int startDepth = reader.Depth;
            do
            {
                switch (reader.TokenType)
                {
                    case JsonToken.StartArray:
                        if (previousTokenWasValueToken)
                        {
                            result.Append(',');
                            previousTokenWasValueToken = false;
                        }

                        result.Append('[');
                        break;
                    case JsonToken.EndArray:
                        result.Append(']');
                        previousTokenWasValueToken = true;
                        break;
                    case JsonToken.StartConstructor:
                        if (previousTokenWasValueToken)
                        {
                            result.Append(',');
                            previousTokenWasValueToken = false;
                        }

                        // Rebuilds Newtonsoft's constructor syntax, such as new Date(, with the
                        // arguments and closing parenthesis added by later tokens.
                        result.Append("new ").Append(reader.Value).Append('(');
                        break;
                    case JsonToken.EndConstructor:
                        result.Append(")");
                        previousTokenWasValueToken = true;
                        break;
                    case JsonToken.StartObject:
                        if (previousTokenWasValueToken)
                        {
                            result.Append(',');
                            previousTokenWasValueToken = false;
                        }

                        result.Append('{');
                        break;
                    case JsonToken.EndObject:
                        result.Append('}');
                        previousTokenWasValueToken = true;
                        break;
                    case JsonToken.String:
                        if (previousTokenWasValueToken)
                        {
                            result.Append(',');
                        }

                        // The reader hands back the unescaped value, so it is escaped and quoted
                        // again here.
                        result.Append(JsonConvert.ToString(reader.Value?.ToString()));
                        previousTokenWasValueToken = true;
                        break;
                    case JsonToken.Raw:
                    case JsonToken.Integer:
                    case JsonToken.Float:
                    case JsonToken.Boolean:
                        if (previousTokenWasValueToken)
                        {
                            result.Append(',');
                        }

                        // Convert.ToString would give True or False, which is not valid JSON, so
                        // booleans are written in lowercase by hand.
                        if (reader.Value is bool booleanValue)
                        {
                            result.Append(booleanValue ? "true" : "false");
                        }
                        else
                        {
                            // Invariant culture keeps a dot as the decimal separator whatever the
                            // thread culture is, so 1.5 never becomes 1,5.
                            result.Append(Convert.ToString(reader.Value, CultureInfo.InvariantCulture));
                        }

                        previousTokenWasValueToken = true;
                        break;
                    // Dates reach here only if the reader parses date strings, and are appended
                    // as quoted ISO strings.
                    case JsonToken.Date:
                        if (previousTokenWasValueToken)
                        {
                            result.Append(',');
                        }

                        result.Append(JsonConvert.ToString(reader.Value));
                        previousTokenWasValueToken = true;
                        break;
                    case JsonToken.Null:
                        if (previousTokenWasValueToken)
                        {
                            result.Append(',');
                        }

                        result.Append("null");
                        previousTokenWasValueToken = true;
                        break;
                    case JsonToken.PropertyName:
                        if (previousTokenWasValueToken)
                        {
                            result.Append(',');
                            previousTokenWasValueToken = false;
                        }

                        // Names are escaped and quoted like string values before the colon is
                        // added.
                        result.Append(JsonConvert.ToString(reader.Value?.ToString())).Append(':');
                        break;
                    // Tokens with no case here, such as comments, add nothing to the output; these
                    // three instead stop extraction with a parse error.
                    case JsonToken.None:
                    case JsonToken.Undefined:
                    case JsonToken.Bytes:
                        throw ParseError(reader);
                }
            } while (reader.Read() && reader.Depth > startDepth);

            // The loop exits on the token back at the starting depth, which has to close the
            // structure; any other token there raises a parse error.
            if (reader.TokenType == JsonToken.EndObject)
            {
                result.Append('}');
            }
            else if (reader.TokenType == JsonToken.EndArray)
            {
                result.Append(']');
            }
            else
            {
                throw ParseError(reader);
            }

            return result.ToString();
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so callers can write throw
        /// ParseError(reader) in switch arms; line and position are added only when the reader is a
        /// JsonTextReader.
        /// </summary>
        [NotNull]
        private Exception ParseError(JsonReader reader)
        {
            string errorMessage;
            if (reader is JsonTextReader textReader)
            {
                errorMessage = string.Format("Only nulls, objects and arrays can be converted to JsonString. Path '{0}', line {1}, position {2}.",
                    reader.Path, textReader.LineNumber, textReader.LinePosition);
            }
            else
            {
                errorMessage = "Only nulls, objects and arrays can be converted to JsonString.";
            }

            return new JsonSerializationException(errorMessage);
        }
    }
}
