/*
 * Builds, stores and reads Bliss2 thermostat settings. Settings go to and from JSON with the
 * shared DeviceSupport serializer settings, and a factory builds a complete default configuration.
 * GetSetPoint finds the set point that applies to a mode string at a thermostat-local time. It
 * passes "AUTO", and a future program in Auto mode, to GetAutoSetPoint, which walks the weekly
 * schedule. A known mode whose parameters are null yields 0, while an unknown mode throws.
 */
using System;
using System.Linq;
using Newtonsoft.Json;


namespace GarlaVia
{
	public static class Bliss2SettingsExtensions
	{
		public static string Serialize(this Bliss2Settings blissSettings)
		{
			if (blissSettings == null) return null;

			var settings = JsonConvert.SerializeObject(blissSettings, DeviceSupport.JsonSerializerSettings);
			return settings;
		}
		
		public static Bliss2Settings Deserialize(string json)
		{
			if (json == null) return null;

			var blissSettings = JsonConvert.DeserializeObject<Bliss2Settings>(json, DeviceSupport.JsonSerializerSettings);
			return blissSettings;
		}		

		public static Bliss2Settings DefaultSettings()
		{
			var unitOfMeasure = Bliss2TemperatureUnitOfMeasure.Celsius;
			return new Bliss2Settings
			{
				Primary = new Bliss2PrimaryModeParameters
				{
					Mode = Bliss2Mode.Auto					
				},
				Season = Bliss2Season.Winter,
				UnitOfMeasure = unitOfMeasure,
				ThermalDifferential = new Bliss2Temperature(2, unitOfMeasure),
				AntiFreezeTemperature = new Bliss2Temperature(50, unitOfMeasure),
				AutomaticSchedule = DefaultAutomaticSchedule(unitOfMeasure),
				Away = new Bliss2AwayParameters()
				{
					Enabled = false,
					SetPoint = new Bliss2Temperature(50, unitOfMeasure),
					Fallback = DefaultFallback(unitOfMeasure)
				},
				FutureProgram = null,
				ManualTimer = null,
				PowerSupplySet = Bliss2PowerSupply.Auto,
				ThermalInertia = 20,
				TemperatureOffset = 0,
				Brightness = new Bliss2Brightness()
				{
					IsAuto = false,
					ManualLevel = 10
				}
			};
		}

		public static Bliss2AutomaticSchedule DefaultAutomaticSchedule(Bliss2TemperatureUnitOfMeasure unitOfMeasure)
		{
			// Both set points are built once, and this same array instance is given to all seven
			// days below. Changing an element of one day's SetPoints therefore changes it for
			// every day, so replace the array rather than editing it.
			var defaultSetPoints = new[]
			{
				new Bliss2AutomaticScheduleSetPoint()
				{
					Hour = 7,
					Minute = 0,
					SetPoint = new Bliss2Temperature(unitOfMeasure == Bliss2TemperatureUnitOfMeasure.Celsius ? 220 : 710, unitOfMeasure)
				}, new Bliss2AutomaticScheduleSetPoint()
				{
					Hour = 23,
					Minute = 0,
					SetPoint = new Bliss2Temperature(unitOfMeasure == Bliss2TemperatureUnitOfMeasure.Celsius ? 180 : 640, unitOfMeasure)
				}
			};

			var days = new Bliss2AutomaticScheduleDay[7];
			// Days are numbered 1 to 7, matching GetAutoSetPoint's mapping of Monday = 1 through
			// Sunday = 7.
			for (var i = 0; i < 7; i++)
			{
				days[i] = new Bliss2AutomaticScheduleDay()
				{
					Day = i + 1,
					SetPoints = defaultSetPoints
				};
			}
			
			return new Bliss2AutomaticSchedule
			{
				Days = days
			};
		}
		
		public static Bliss2PrimaryModeParameters DefaultFallback(Bliss2TemperatureUnitOfMeasure unitOfMeasure)
		{
			return new Bliss2PrimaryModeParameters
			{
				Mode = Bliss2Mode.Auto
			
			};
		}

		/// <summary>
		/// Mode strings are matched exactly and case-sensitively. An unrecognised string throws
		/// NotSupportedException, and a future program with no mode falls through to the final
		/// return 0.
		/// </summary>
		public static int GetSetPoint(this Bliss2Settings settings, string mode, DateTime thermostatNow)
		{
			if (settings == null) throw new ArgumentNullException(nameof(settings));
			
			switch (mode)
			{
				case "AUTO":
					return settings.GetAutoSetPoint(thermostatNow);
					
				case "MANUAL":
					var manual = settings.Primary;
					return (manual == null) ? 0 : manual.ManualSetPoint.Temperature;
					
				case "MANUAL-TIMER":
					var timer = settings.ManualTimer;
					return (timer == null) ? 0 : timer.SetPoint.Temperature;
						
				case "AUTOAWAY":
					var away = settings.Away;
					return (away == null) ? 0 : away.SetPoint.Temperature;
					
				case "OFF":
					return settings.AntiFreezeTemperature.Temperature;
					
				case "FUTURE-PROG":
					if (settings.FutureProgram == null || settings.FutureProgram.Mode == null) break;
					
					switch (settings.FutureProgram.Mode.Mode)
					{
						case Bliss2Mode.Off:
							return settings.AntiFreezeTemperature.Temperature;
							
						case Bliss2Mode.Auto:
							return settings.GetAutoSetPoint(thermostatNow);
							
						case Bliss2Mode.Manual:
							return settings.FutureProgram?.Mode?.ManualSetPoint.Temperature ?? 0;
							
						default:
							throw new NotSupportedException("Unknown Future Program mode: " + settings.FutureProgram.Mode.Mode.ToString());											
					}
					
				default:
					throw new NotSupportedException("Unknown mode: " + mode);											
			}
			
			return 0;
		}

		public static int GetAutoSetPoint(this Bliss2Settings settings, DateTime thermostatNow)
		{
			if (settings == null) throw new ArgumentNullException(nameof(settings));
						
			var hour = thermostatNow.Hour;
			var minute = thermostatNow.Minute;
			var dow = (int)thermostatNow.DayOfWeek;
			// DayOfWeek counts Sunday as 0, so it is remapped to 7, giving Monday = 1 to Sunday =
			// 7. Monday's previous day then wraps to 7.
			if (dow == 0) dow = 7;
			var previousDow = dow - 1;
			if (previousDow == 0) previousDow = 7;
				
			// SingleOrDefault throws if the schedule holds two entries with the same day number.
			// It yields null if the day is absent, which leads to the return 0 below.
			var currentSetPoints = settings.AutomaticSchedule?.Days?.SingleOrDefault(x => x.Day == dow);
			var previousSetPoints = settings.AutomaticSchedule?.Days?.SingleOrDefault(x => x.Day == previousDow);
		
			if (currentSetPoints?.SetPoints == null || previousSetPoints?.SetPoints == null) return 0;
				
			var lastSetPoint = previousSetPoints.SetPoints.OrderByDescending(x => x.Hour).FirstOrDefault();
				
			// Points are ordered by hour only, so points within the same hour keep their stored
			// order. The first point whose hour is not before the current hour decides: if the
			// time has not reached it, the preceding point applies, otherwise this one does.
			foreach (var setPoint in currentSetPoints.SetPoints.OrderBy(x => x.Hour))
			{
				if (setPoint.Hour >= hour)
				{
					if (lastSetPoint == null)
					{
						return setPoint.SetPoint.Temperature;
					}
					else
					{
						// Worked on the default Celsius schedule. At 06:30, hour 6 < 7, so
						// yesterday's 23:00 point gives 180. At 07:30, minute 30 is not below 0,
						// giving 220. At 23:30 the loop passes 07:00 and stops at 23:00, giving
						// 180.
						return (minute < setPoint.Minute || hour < setPoint.Hour)
							? (lastSetPoint?.SetPoint.Temperature ?? 0)
							: setPoint.SetPoint.Temperature;
					}
				}
					
				lastSetPoint = setPoint;
			}
				
			// Reached when the current hour is later than every point today, so the latest point
			// applies. The result is 0 only if both days' lists are empty.
			if (lastSetPoint == null) return 0;
				
			return lastSetPoint.SetPoint.Temperature;
		}
	}	
}
