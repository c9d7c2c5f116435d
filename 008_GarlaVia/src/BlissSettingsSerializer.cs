/*
 * Encodes fields of a BlissSettings object into a BinaryWriter as tagged records. Each Write
 * method emits a one-character tag followed by its value bytes, with 16-bit words written low byte
 * first and timestamps as seven single bytes. The methods are independent, so the caller decides
 * which records go out and in what order. Some methods change the settings they read:
 * WriteUpdateStep stores a default step, and WritePin may overwrite the pin. Mode and season are
 * skipped when the settings hold no value, and unknown text values throw InvalidOperationException
 * after their tag is written.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;

namespace GarlaVia
{
    public class BlissSettingsSerializer
    {
        private readonly BlissSettings settings;

        public BlissSettingsSerializer(BlissSettings settings)
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public void WriteMode(BinaryWriter writer, string mode)
        {
            // The check looks at settings.Mode, but the byte written comes from the mode argument;
            // an unrecognised argument throws after the M tag is already in the stream.
            if (string.IsNullOrEmpty(settings.Mode))
                return;

            // With BinaryWriter's default UTF-8 encoding, each ASCII tag character takes one byte.
            writer.Write('M');
            switch (mode)
            {
                case "AUTO": writer.Write((byte)0); break;
                case "MANUAL": writer.Write((byte)1); break;
                case "MANUAL-SCHEDULE": writer.Write((byte)2); break;
                case "AUTOAWAY": writer.Write((byte)3); break;
                case "OFF": writer.Write((byte)4); break;

                default:
                    throw new InvalidOperationException("Unknown Bliss1 settings Mode: " + settings.Mode);
            }
        }

        public void WriteSeason(BinaryWriter writer)
        {
            if (string.IsNullOrEmpty(settings.Season))
                return;

            writer.Write('G');
            switch (settings.Season)
            {
                case "SUMMER": writer.Write((byte)0); break;
                case "WINTER": writer.Write((byte)1); break;
                default:
                    throw new InvalidOperationException("Unknown Bliss1 settings Season: " + settings.Season);
            }
        }

        public void WriteThermalDifferential(BinaryWriter writer)
        {
            writer.Write('D');
            // Only the low byte of the differential is sent.
            writer.Write((byte)settings.ThermalDifferential);
        }

        public void WriteAntiFreezeTemperature(BinaryWriter writer)
        {
            writer.Write('A');
            WriteWord16(writer, settings.AntiFreezeTemperature);
        }

        public void WriteUpdateStep(BinaryWriter writer)
        {
            // An empty step is saved back into settings as HIGH before it is written.
            if (string.IsNullOrEmpty(settings.UpdateStep))
                settings.UpdateStep = "HIGH";
            writer.Write('U');
            switch (settings.UpdateStep)
            {
                case "LOW": writer.Write((byte)0); break;
                case "MEDIUM": writer.Write((byte)1); break;
                case "HIGH": writer.Write((byte)2); break;
                default:

                    // Numeric text is clamped to 0..4, so "7" writes 4 and "-3" writes 0; any
                    // other text falls back to 2, the HIGH code.
                    if (int.TryParse(settings.UpdateStep, out var step))
                        writer.Write((byte)Math.Max(Math.Min(step, 4), 0));
                    else
                        writer.Write((byte)2);

                    break;
            }
        }

        public void WritePin(BinaryWriter writer, BlissPinSettings pinSettings)
        {
            // Reset replaces the caller's PinValue with the fixed reset value. A non-numeric pin
            // throws from int.Parse, and only the low 16 bits are written.
            if (pinSettings.Reset)
                pinSettings.PinValue = "1618";

            writer.Write('P');
            WriteWord16(writer, int.Parse(pinSettings.PinValue));
        }

        public void WriteUpdateTimestamp(BinaryWriter writer, string timeZone)
        {
            writer.Write('O');
            // WriteTimestamp converts the current UTC time into timeZone.
            WriteTimestamp(writer, DateTime.UtcNow, timeZone);
        }

        public void WriteManualSetPoint(BinaryWriter writer)
        {
            writer.Write('S');
            WriteWord16(writer, settings.ManualSetPoint);
        }

        public void WriteAutoAway(BinaryWriter writer)
        {
            writer.Write('W');
            writer.Write((byte)(settings.AutoAwayEnabled ? 1 : 0));
            WriteWord16(writer, settings.AutoAwaySetPoint);
        }

        /// <summary>
        /// A null ManualSchedule writes an off flag, set point 0 and the current time for Start and
        /// Stop.
        /// </summary>
        public void WriteManualSchedule(BinaryWriter writer, string timeZone)
        {
            writer.Write('Y');
            writer.Write((byte)((settings.ManualSchedule?.IsOn ?? false) ? 1 : 0));
            WriteWord16(writer, settings.ManualSchedule?.SetPoint ?? 0);
            // A given Start or Stop is written without passing timeZone, so WriteTimestamp applies
            // neither conversion nor the UTC check to it.
            if (settings.ManualSchedule?.Start != null)
                WriteTimestamp(writer, TzSupport.ExtractUnspecifiedDateTime(settings.ManualSchedule.Start));
            else
                WriteTimestamp(writer, DateTime.UtcNow, timeZone);

            if (settings.ManualSchedule?.Stop != null)
                WriteTimestamp(writer, TzSupport.ExtractUnspecifiedDateTime(settings.ManualSchedule.Stop));
            else
                WriteTimestamp(writer, DateTime.UtcNow, timeZone);
        }

        public void WriteRetransmissionRequest(BinaryWriter writer)
        {
            writer.Write('R');
        }

        public void WriteAutomaticScheduleMask(BinaryWriter writer, int? forceValue = null)
        {
            writer.Write('Z');
            int mask = 0;

            if (settings.AutomaticSchedule != null)
                mask = settings.AutomaticSchedule.Days.Select(x => 1 << (x.Day - 1)).Sum();

            // When forceValue is given, it replaces the computed mask.
            writer.Write((byte)(forceValue ?? mask));
        }

        public void WriteAutomaticScheduleDay(BinaryWriter writer, int dayNumber)
        {
            // dayNumber is 1-based here and is passed on as dayNumber - 1.
            var setpoints = settings.GetAutomaticScheduleDay(dayNumber - 1);
            if (setpoints == null || setpoints.SetPoints == null)
                throw new InvalidOperationException(string.Format("Day {0} does not exists in schedule", dayNumber));

            // Entries are read in their stored order, and exactly 24 words are written, one per
            // hour; hours before the first entry use its set point. With entries 06:00 at 200 and
            // 22:30 at 160, hours 0-21 write 200, hour 22 writes 160 + (30 << 10) = 30880, and
            // hour 23 writes 160.
            var seqEnum = setpoints.SetPoints.AsEnumerable().GetEnumerator();
            bool hasNext = seqEnum.MoveNext();
            int nextHour = seqEnum.Current.Hour;
            int setpoint = seqEnum.Current.SetPoint;

            for (int hour = 0; hour < 24; hour++)
            {
                // Advances past every entry of an earlier hour; the last of those becomes the
                // active set point.
                while (nextHour < hour && hasNext)
                {
                    hasNext = seqEnum.MoveNext();
                    if (hasNext)
                    {
                        nextHour = seqEnum.Current.Hour;
                        if (nextHour < hour)
                            setpoint = seqEnum.Current.SetPoint;
                    }
                }

                if (nextHour == hour)
                {
                    setpoint = seqEnum.Current.SetPoint;

                    // An hour that has an entry carries its minute in bits 10 and up; hours
                    // without one repeat the last active set point with no minute.
                    WriteWord16(writer, setpoint + (seqEnum.Current.Minute << 10));
                }
                else
                {
                    WriteWord16(writer, setpoint);
                }
            }
        }

        private void WriteWord16(BinaryWriter writer, int value)
        {
            // Little-endian with the upper bits dropped: 0x1234 writes 34 then 12, and 0x12345
            // writes the same two bytes.
            writer.Write((byte)(value & 0xFF));
            writer.Write((byte)((value & 0xFF00) >> 8));
        }

        private void WriteWord32(BinaryWriter writer, int value)
        {
            // Four bytes, least significant first.
            writer.Write((byte)(value & 0xFF));
            writer.Write((byte)((value & 0xFF00) >> 8));
            writer.Write((byte)((value & 0xFF0000) >> 16));
            writer.Write((byte)((value & 0xFF000000) >> 24));
        }

        private void WriteTimestamp(BinaryWriter writer, DateTime value, string timeZone = null)
        {
            // With a time zone, value must be UTC and is converted to that zone's local time;
            // without one, it is written as given.
            if (timeZone != null && value.Kind != DateTimeKind.Utc)
                throw new ArgumentException(string.Format("Expected UTC DateTime (received {0})", value.Kind), "value");

            if (timeZone != null)
            {
                var tzi = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
                if (tzi == null)
                    throw new NotSupportedException("Unknown time zone: " + timeZone);

                value = TimeZoneInfo.ConvertTimeFromUtc(value, tzi);
            }

            // The year is stored in one byte as an offset from 2000.
            writer.Write((byte)(value.Year - 2000));
            writer.Write((byte)value.Month);
            writer.Write((byte)value.Day);
            // The weekday runs from 1 for Monday to 7 for Sunday, in place of .NET's 0 for Sunday.
            writer.Write((byte)(value.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)value.DayOfWeek));
            writer.Write((byte)value.Hour);
            writer.Write((byte)value.Minute);
            writer.Write((byte)value.Second);
        }
    }
}
