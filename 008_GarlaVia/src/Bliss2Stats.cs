/*
 * Decodes a device stats payload into a humidity value, a timestamp and a series of temperature
 * readings. The first seven bytes hold a BCD date and time, the humidity and a 9-bit base
 * temperature. Each later byte adds minutes and a signed change that accumulates onto the previous
 * temperature.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace GarlaVia
{
	public class Bliss2Stats
	{
		public DateTime Timestamp { get; set; }
		
		public int Humidity { get; set; }
		
		public IList<Bliss2TemperatureStat> Measures { get; set; } = new List<Bliss2TemperatureStat>();

		public static Bliss2Stats Parse(byte[] payload, string timezone)
		{
			var stats = new Bliss2Stats();

			if (payload.Length < 7)
				throw new ArgumentException(string.Format("Stats payload length is {0} while minimum is 7.", payload.Length));
			
			// Byte 5 holds humidity in its low seven bits and bit 8 of the base temperature in its
			// top bit. For example, bytes 0xB2, 0x10 give humidity 50 and temperature 256 + 16 =
			// 272.
			stats.Humidity = payload[5] & 0x7F;
			stats.Timestamp = ParseDateTime(new Span<byte>(payload, 0, 5), timezone);
			var temperature = ((payload[5] >> 7) << 8) + payload[6];
			stats.Measures.Add(new Bliss2TemperatureStat(0, temperature));

			var deltaMin = 0;
			
			for (var index = 7; index < payload.Length; index++)
			{
				// Each zero byte adds 8 minutes without a reading, and a payload ending in zero
				// bytes is rejected.
				while (payload[index] == 0)
				{
					deltaMin += 8; 
					index++;
				
					if (index >= payload.Length)
					{
						throw new ArgumentException("Received stats structure is invalid.");
					}
				}

				// Bit 7 is the sign, bits 4 to 6 plus one give 1 to 8 minutes, and bits 0 to 3
				// give the magnitude. For example, 0x93 adds 2 minutes and subtracts 3; a zero
				// magnitude only advances the minutes.
				var sign = ((payload[index] & 0x80) == 0) ? 1 : -1;
				
				deltaMin += ((payload[index] >> 4) & 0x07) + 1;
				
				var tempDelta = payload[index] & 0x0F;
					
				temperature += tempDelta * sign;
				
				if (tempDelta > 0) stats.Measures.Add(new Bliss2TemperatureStat(deltaMin, temperature));
			}

			// After reversing, the largest minute offset comes first and the base reading at
			// offset 0 comes last.
			stats.Measures = stats.Measures.Reverse().ToList();
	
			return stats;
		}
		
		public override string ToString()
		{
			return string.Format("[Bliss2Stats: Humidity={0}, Measures={1}]", Humidity, string.Join<Bliss2TemperatureStat>(", ", Measures));
		}

		private static DateTime ParseDateTime(Span<byte> buffer, string timezone)
		{
			if (buffer.Length < 5) throw new ArgumentNullException("Cannot parse date and time in stats.");
			
			// The bytes are the year after 2000, month, day, hour and minute, and seconds are
			// always 0.
			var utcDateTime = new DateTime(
					GarlaVia.BitUtils.FromBcdByte(buffer[0]) + 2000, 
					GarlaVia.BitUtils.FromBcdByte(buffer[1]), 
					GarlaVia.BitUtils.FromBcdByte(buffer[2]),
					GarlaVia.BitUtils.FromBcdByte(buffer[3]), 
					GarlaVia.BitUtils.FromBcdByte(buffer[4]), 
					0,
					DateTimeKind.Unspecified);

			return TzSupport.GetUtcDateTime(utcDateTime, timezone);
		}
	}
}
