/*
 * Three Json.NET converters map the Bliss2 season, mode and power supply enums to and from fixed
 * upper-case strings, with one switch in each direction per enum. Writing casts the boxed value to
 * the enum, and reading casts the token's value to string. The two switches in a converter must
 * list the same pairs, or a written value would not read back. Matching is exact and
 * case-sensitive, so "winter" or any unlisted name or enum value throws NotSupportedException.
 * Only the power supply converter accepts a JSON null and claims the nullable type.
 */
using System;
using Newtonsoft.Json;

namespace GarlaVia
{
	/// <summary>
	/// Writes the season as "WINTER" or "SUMMER" in JSON, as the first-generation settings do; any
	/// other string or value throws.
	/// </summary>
	public class Bliss2SeasonConverter : JsonConverter
	{
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var season = (Bliss2Season)value;
			switch (season)
			{
				case Bliss2Season.Winter: writer.WriteValue("WINTER"); break;
				case Bliss2Season.Summer: writer.WriteValue("SUMMER"); break;
				default: throw new NotSupportedException("Invalid Bliss2Season: " + season.ToString());
			}
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// A JSON null gives a null string here, which falls to the default case and throws. A
			// non-string token, such as a number, fails the cast instead.
			switch ((string)reader.Value)
			{
				case "WINTER": return Bliss2Season.Winter;
				case "SUMMER": return Bliss2Season.Summer;
				default: throw new NotSupportedException("Invalid Bliss2Season: " + reader.Value?.ToString());
			}
		}

		/// <summary>
		/// Only the plain enum type is claimed, so this check does not route a Bliss2Season?
		/// property here.
		/// </summary>
		public override bool CanConvert(Type objectType) => objectType == typeof(Bliss2Season);
	}

	/// <summary>
	/// Writes the mode with the names GetSetPoint takes ("AUTO", "MANUAL", "MANUAL-TIMER",
	/// "AUTOAWAY", "OFF", "FUTURE-PROG"), and "LOCAL-MANUAL" for a set point changed on the device.
	/// </summary>
	public class Bliss2ModeConverter : JsonConverter
	{
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var mode = (Bliss2Mode)value;
			switch (mode)
			{
				case Bliss2Mode.Off: writer.WriteValue("OFF"); break;
				case Bliss2Mode.Auto: writer.WriteValue("AUTO"); break;
				case Bliss2Mode.Manual: writer.WriteValue("MANUAL"); break;
				case Bliss2Mode.ManualTimer: writer.WriteValue("MANUAL-TIMER"); break;
				case Bliss2Mode.FutureProgram: writer.WriteValue("FUTURE-PROG"); break;
				// Away is written as "AUTOAWAY" and not as its enum name, and ReadJson maps that
				// string back in its matching case.
				case Bliss2Mode.Away: writer.WriteValue("AUTOAWAY"); break;
				case Bliss2Mode.LocalManual: writer.WriteValue("LOCAL-MANUAL"); break;
				default: throw new NotSupportedException("Invalid Bliss2Mode: " + mode.ToString());
			}
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// The null token is not special-cased here, so a JSON null reaches the default case
			// and throws.
			switch ((string)reader.Value)
			{
				case "OFF": return Bliss2Mode.Off;
				case "AUTO": return Bliss2Mode.Auto;
				case "MANUAL": return Bliss2Mode.Manual;
				case "MANUAL-TIMER": return Bliss2Mode.ManualTimer;
				case "FUTURE-PROG": return Bliss2Mode.FutureProgram;
				case "AUTOAWAY": return Bliss2Mode.Away;
				case "LOCAL-MANUAL": return Bliss2Mode.LocalManual;
				default: throw new NotSupportedException("Invalid Bliss2Mode: " + reader.Value?.ToString());
			}
		}

		public override bool CanConvert(Type objectType) => objectType == typeof(Bliss2Mode);
	}

	/// <summary>
	/// Writes the power supply as "UNAVAILABLE", "BATTERY", "CABLE" or "AUTO". A JSON null reads
	/// back as null, for the nullable properties that carry it.
	/// </summary>
	public class Bliss2PowerSupplyConverter : JsonConverter
	{
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var powerSupply = (Bliss2PowerSupply)value;
			switch (powerSupply)
			{
				case Bliss2PowerSupply.Unavailable: writer.WriteValue("UNAVAILABLE"); break;
				case Bliss2PowerSupply.Battery: writer.WriteValue("BATTERY"); break;
				case Bliss2PowerSupply.Cable: writer.WriteValue("CABLE"); break;
				case Bliss2PowerSupply.Auto: writer.WriteValue("AUTO"); break;
				default: throw new NotSupportedException("Invalid Bliss2PowerSupply: " + powerSupply.ToString());
			}
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// The null token is checked before the string cast, so it returns null instead of
			// reaching the throwing default. Returning null only fits a Bliss2PowerSupply? target.
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}

			switch ((string)reader.Value)
			{
				case "UNAVAILABLE": return Bliss2PowerSupply.Unavailable;
				case "BATTERY": return Bliss2PowerSupply.Battery;
				case "CABLE": return Bliss2PowerSupply.Cable;
				case "AUTO": return Bliss2PowerSupply.Auto;
				default: throw new NotSupportedException("Invalid Bliss2PowerSupply: " + reader.Value?.ToString());
			}
		}

		/// <summary>
		/// This claims both the enum and its nullable form, which is how ReadJson's null branch is
		/// reached for nullable properties.
		/// </summary>
		public override bool CanConvert(Type objectType) => objectType == typeof(Bliss2PowerSupply) || objectType == typeof(Bliss2PowerSupply?);
	}
}
