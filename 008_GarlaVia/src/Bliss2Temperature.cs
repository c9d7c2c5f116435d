/*
 * Models temperatures as exchanged with the device and as JSON. Bliss2Temperature packs a 15-bit
 * value and a one-bit unit into two bytes, optionally followed by a preset byte. CopyTo and Parse
 * are inverses on those two bytes. In JSON the type appears as "value" and "unit", with the unit
 * written as "C" or "F" by the converter. Bliss2TemperatureStat pairs a minute offset with a
 * temperature for decoded statistics.
 */
using System;
using Newtonsoft.Json;


namespace GarlaVia
{
	public struct Bliss2TemperatureStat
	{
		public Bliss2TemperatureStat(int minuteDelta, int temperature)
		{
			this.MinuteDelta = minuteDelta;
			this.Temperature = temperature;
		}

		public int MinuteDelta { get; set; }
		
		public int Temperature { get; set; }
		
		public override string ToString()
		{
			return string.Format("[D={0}, T={1}]", MinuteDelta, Temperature);
		}
	}

	/// <summary>
	/// Applied to UnitOfMeasure through the attribute below. Reading any string other than "C" or
	/// "F" throws, as does writing a unit outside those two cases.
	/// </summary>
	public class Bliss2TemperatureUnitOfMeasureConverter : JsonConverter
	{
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var uom = (Bliss2TemperatureUnitOfMeasure)value;
			switch (uom)
			{
				case Bliss2TemperatureUnitOfMeasure.Celsius: writer.WriteValue("C"); break;
				case Bliss2TemperatureUnitOfMeasure.Fahrenheit: writer.WriteValue("F"); break;
				default: throw new NotSupportedException("Invalid Bliss2TemperatuerUnitOfMeasure: " + uom.ToString());
			}
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			switch ((string)reader.Value)
			{
				case "C": return Bliss2TemperatureUnitOfMeasure.Celsius;
				case "F": return Bliss2TemperatureUnitOfMeasure.Fahrenheit;
				default: throw new NotSupportedException("Invalid Bliss2TemperatureUnitOfMeasure: " + reader.Value?.ToString());
			}
		}

		public override bool CanConvert(Type objectType) => objectType == typeof(string);
	}

	public struct Bliss2Temperature : IEquatable<Bliss2Temperature>
	{
		public static readonly Bliss2Temperature None = new Bliss2Temperature(0, 0, 0);
		
		public Bliss2Temperature(int temperature, Bliss2TemperatureUnitOfMeasure unitOfMeasure, byte preset = 0)
		{
			Temperature = temperature;
			UnitOfMeasure = unitOfMeasure;
			Preset = preset;
		}
		
		[JsonProperty("value")]
		public int Temperature { get; set; }
		
		[JsonProperty("unit")]
		[JsonConverter(typeof(Bliss2TemperatureUnitOfMeasureConverter))]
		public Bliss2TemperatureUnitOfMeasure UnitOfMeasure { get; set; }
		
		public byte Preset { get; set; }

		[JsonIgnore]
		public byte Byte1 => (byte)(((Temperature & 0xFF00) >> 8) | ((int)UnitOfMeasure << 7));

		[JsonIgnore]
		public byte Byte2 => (byte)(Temperature & 0xFF);

		/// <summary>
		/// Writes only the two value bytes, so parsing the result back gives preset 0.
		/// </summary>
		public void CopyTo(byte[] destination, int offset = 0)
		{
			if (destination == null) throw new ArgumentNullException(nameof(destination));
			if (destination.Length < offset + 2) throw new ArgumentException("Not enough space in destination array", nameof(destination));
			
			destination[offset] = Byte1;
			destination[offset + 1] = Byte2;
		}
		
		public static Bliss2Temperature Parse(Span<byte> buffer)
		{
			// A third byte becomes the preset. Bit 7 of the first byte selects the unit, so values
			// range from 0 to 32767.
			if (buffer.Length < 2 || buffer.Length > 3) throw new ArgumentException("Buffer size should be 2 or 3 bytes", nameof(buffer));
			return new Bliss2Temperature(((buffer[0] & 0x7F) << 8) + buffer[1], (Bliss2TemperatureUnitOfMeasure)((buffer[0] & 0x80) >> 7), (buffer.Length == 3) ? buffer[2] : (byte)0);
		}

		/// <summary>
		/// In the one-byte differential form, the low seven bits give a value from 0 to 127 and bit
		/// 7 gives the unit.
		/// </summary>
		public static Bliss2Temperature ParseDifferential(byte value)
		{
			return new Bliss2Temperature(value & 0x7F, (Bliss2TemperatureUnitOfMeasure)((value & 0x80) >> 7), 0);
		}

		public bool Equals(Bliss2Temperature other)
		{
			// Preset takes part in equality, so the same value and unit with different presets are
			// not equal.
			return UnitOfMeasure == other.UnitOfMeasure && Temperature == other.Temperature && Preset == other.Preset;
		}

		public override bool Equals(object obj)
		{
			return (obj != null) && (obj is Bliss2Temperature) && Equals((Bliss2Temperature)obj);
		}
		
		public override int GetHashCode()
		{
			return (Temperature | (Preset << 16) | ((int)UnitOfMeasure << 24));
		}

		public override string ToString()
		{
			// Shows "C" only when the unit's numeric value is 0, and "F" for any other value.
			return string.Format("{0} {1} P{2}", Temperature, (UnitOfMeasure == 0) ? "C" : "F", Preset);
		}
		
		public static bool operator ==(Bliss2Temperature lhs, Bliss2Temperature rhs)
		{
			return lhs.Equals(rhs);
		}

		public static bool operator !=(Bliss2Temperature lhs, Bliss2Temperature rhs)
		{
			return !(lhs == rhs);
		}
	}
}
