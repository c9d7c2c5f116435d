/*
 * Central Json.NET settings and TimeSpan and DateTime converters. Serialize and Deserialize both
 * build their settings from JsonSerializerSettings, which uses camelCase names, compact output and
 * ISO dates, and drops nulls unless keepNull is set. Each converter class writes its value as a
 * fixed-format string and parses the same format back, returning the type's default value when
 * parsing fails.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace GarlaVia
{
    public static class JsonSupport
    {
        public static string Serialize(object obj, bool keepNull = false)
        {
            // Null input returns a null string, not the JSON text "null".
            if (obj == null)
                return null;

            return JsonConvert.SerializeObject(obj, JsonSerializerSettings(keepNull));
        }

        public static TInstance Deserialize<TInstance>(string json) where TInstance : class
        {
            if (json == null)
                return null;

            // Uses the default settings, where NullValueHandling.Ignore makes JSON nulls leave the
            // target property untouched rather than overwrite it.
            return JsonConvert.DeserializeObject<TInstance>(json, JsonSerializerSettings());
        }

        /// <summary>
        /// Returns a new settings object on every call, so a caller can change it without affecting
        /// other callers.
        /// </summary>
        public static JsonSerializerSettings JsonSerializerSettings(bool keepNull = false)
        {
            return new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Formatting = Formatting.None,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DefaultValueHandling = DefaultValueHandling.Include,
                NullValueHandling = keepNull ? NullValueHandling.Include : NullValueHandling.Ignore
            };
        }
    }

    class TimespanConverter : JsonConverter<TimeSpan>
    {
        /// <summary>
        /// Hours and minutes only: 1 day 2 h 5 min 30 s is written as "02:05", dropping days and
        /// seconds.
        /// </summary>
        public const string TimeSpanFormatString = @"hh\:mm";

        public override void WriteJson(JsonWriter writer, TimeSpan value, JsonSerializer serializer)
        {
            string val = value.ToString(TimeSpanFormatString) ?? "";
            writer.WriteValue(val);
        }
        
        public override TimeSpan ReadJson(JsonReader reader, Type objectType, TimeSpan existingValue, bool hasExistingValue,
            JsonSerializer serializer)
        {
            TimeSpan timeSpan;
            // A failed parse is ignored and leaves timeSpan at zero, so bad or null input reads as
            // 00:00; a non-string token makes the cast throw InvalidCastException.
            TimeSpan.TryParseExact((string) reader.Value, TimeSpanFormatString, null, out timeSpan);
            return timeSpan;
        }
    }

    class MinSecTimespanConverter : JsonConverter<TimeSpan>
    {
        /// <summary>
        /// Minutes and seconds only: 1 h 2 min 3 s is written as "02:03", dropping the hours.
        /// </summary>
        public const string TimeSpanFormatString = @"mm\:ss";

        public override void WriteJson(JsonWriter writer, TimeSpan value, JsonSerializer serializer)
        {
            string val = value.ToString(TimeSpanFormatString) ?? "";
            writer.WriteValue(val);
        }

        public override TimeSpan ReadJson(JsonReader reader, Type objectType, TimeSpan existingValue, bool hasExistingValue,
            JsonSerializer serializer)
        {
            TimeSpan timeSpan;
            TimeSpan.TryParseExact((string) reader.Value, TimeSpanFormatString, null, out timeSpan);
            return timeSpan;
        }
    }

    class DateConverter : JsonConverter<DateTime>
    {
        /// <summary>
        /// With a null format provider the current culture applies, and '/' in the pattern stands
        /// for that culture's date separator, so the written and accepted text depend on culture.
        /// </summary>
        public const string DateFormatString = "dd/MM/yyyy";

        public override void WriteJson(JsonWriter writer, DateTime value, JsonSerializer serializer)
        {
            string val = value.ToString(DateFormatString) ?? "";
            writer.WriteValue(val);
        }

        public override DateTime ReadJson(JsonReader reader, Type objectType, DateTime existingValue, bool hasExistingValue,
            JsonSerializer serializer)
        {
            DateTime timestamp;
            // An unparsable string leaves timestamp at DateTime.MinValue instead of throwing.
            DateTime.TryParseExact((string) reader.Value, DateFormatString, null, DateTimeStyles.None, out timestamp);
            return timestamp;
        }
    }

    class IsoDateConverter : JsonConverter<DateTime>
    {
        /// <summary>
        /// Fixed year-month-day pattern: the time of day is dropped on write, and values read back
        /// fall at midnight.
        /// </summary>
        public const string DateFormatString = "yyyy-MM-dd";

        public override void WriteJson(JsonWriter writer, DateTime value, JsonSerializer serializer)
        {
            string val = value.ToString(DateFormatString) ?? "";
            writer.WriteValue(val);
        }

        public override DateTime ReadJson(JsonReader reader, Type objectType, DateTime existingValue, bool hasExistingValue,
            JsonSerializer serializer)
        {
            DateTime timestamp;
            DateTime.TryParseExact((string)reader.Value, DateFormatString, null, DateTimeStyles.None, out timestamp);
            return timestamp;
        }
    }
}
