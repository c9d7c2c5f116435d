/*
 * Converts Device126xData, which holds clock events, pulse events and an optional holiday, to and
 * from the tag's byte layout. Serialize starts from the base class buffer. For any command other
 * than UpdateCalendar, it resizes the buffer to 22 bytes plus 4 per timer step and writes the
 * holiday dates at 17–20, the step count at 21 and the steps from 22. It then stores a CRC16 at
 * offset 2. Deserialize reads the same layout back, caps it at 50 steps, and splits the steps into
 * clock and pulse events again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging;

namespace GarlaVia
{
    public class Device126xSerializer : DeviceNfcFinderSerializer
    {
        /// <summary>
        /// Check if tag is compatible with this device.
        /// </summary>
        public override bool CheckTag(string tag) => DeviceInfo.Is126xFamilyTag(tag);

        /// <summary>
        /// Offset in tag where device program info can be found.
        /// </summary>
        public override int InfoOffset { get => 0x00; }

        /// <summary>
        /// Offset in tag where device program can be read from.
        /// </summary>
        public override int ReadOffset { get => 0x20; }

        /// <summary>
        /// Offset in tag where device program can be written to.
        /// </summary>
        public override int WriteOffset { get => 0x100; }

        /// <summary>
        /// Size in bytes of device configuration.
        /// </summary>
        public override int ConfigSize { get => 222; }

        /// <summary>
        /// Smallest buffer Deserialize accepts: everything up to and including the step-count byte
        /// at index 21, which is 22 bytes with zero steps.
        /// </summary>
        private int MinConfigSize = 22;

        public override byte[] Serialize(DeviceNfc data, NfcCommand? command, string pin, byte[] startingBuffer = null, bool toInnerRepresentation = false, ILogger logger = null)
        {
            if (!(data is Device126xData))
            {
                throw new ArgumentNullException("Data to serialize is not an instance of Device126xData.");
            }

            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            var castedData = (data as Device126xData);
            if (!castedData.IsValid())
            {
                throw new InvalidOperationException("Device126xData is not valid.");
            }

            // The base class builds the start of the buffer. This method only adds the program
            // section and the checksum.
            var config = base.Serialize(data, command, pin);

            // For UpdateCalendar the buffer stays as the base built it, and only the CRC is
            // refreshed.
            if (command != NfcCommand.UpdateCalendar)
            {
                var steps = ComputeSteps(castedData);
                // The buffer holds 17 bytes before the holiday, 4 holiday bytes, 1 count byte and
                // 4 bytes per step. For example, 3 clock and 2 pulse events give 17 + 5 + 20 = 42
                // bytes. Array.Resize zero-fills any growth and drops bytes past the new length.
                int resize = 17 + 5 + steps.Count * 4;
                Array.Resize(ref config, resize);

                if (castedData.Holiday != null)
                {
                    config[17] = (byte)castedData.Holiday.MonthOff;
                    config[18] = (byte)castedData.Holiday.DayOff;
                    config[19] = (byte)castedData.Holiday.MonthOn;
                    config[20] = (byte)castedData.Holiday.DayOn;
                }
                else
                {
                    // Default pattern used when there is no holiday. Its day-off byte is 0, so
                    // Deserialize reads it back as a null Holiday.
                    config[17] = 0x01;
                    config[18] = 0x00;
                    config[19] = 0x01;
                    config[20] = 0x01;
                }

                // The count is stored as a single byte. Deserialize reads at most 50 steps from
                // it.
                config[21] = (byte)steps.Count;
                for (int i = 0; i < steps.Count; ++i)
                {
                    var data2 = steps[i].GetData();
                    // Step i starts at 22 + 4·i, so the third step (i = 2) fills bytes 30–33.
                    Array.Copy(data2, 0, config, 22 + i * 4, data2.Length);
                }
            }

            // The CRC is written last because it is computed over the buffer after every other
            // byte is set.
            BitUtils.PutInt16(BitUtils.CRC16(config, 0), config, 2);

            return config;
        }

        public override DeviceNfc Deserialize(byte[] config, string tag = null, ILogger logger = null)
        {
            // A buffer shorter than the 22-byte header plus count byte is rejected before any
            // index is read.
            if (config.Length < MinConfigSize)
            {
                throw new ArgumentNullException("config");
            }

            var data = new Device126xData();

            var flags = (NfcCommonFlags)config[1];
            data.FromNfcFlags(flags);

            var holiday = new HolidayProgram();
            holiday.MonthOff = config[17];
            holiday.DayOff = config[18];
            holiday.MonthOn = config[19];
            holiday.DayOn = config[20];
            // Any zero in the four date bytes means no holiday. This matches the 01/00/01/01
            // default that Serialize writes.
            if (holiday.DayOn == 0 || holiday.DayOff == 0 || holiday.MonthOn == 0 || holiday.MonthOff == 0)
            {
                data.Holiday = null;
            }
            else
            {
                data.Holiday = holiday;
            }

            // The count byte is capped at 50. A corrupt value such as 200 reads only 50 steps, and
            // 22 + 50·4 = 222 bytes, which equals ConfigSize.
            int numSteps = Math.Min(config[21], (byte)50);
            if (config.Length < MinConfigSize + numSteps * 4)
            {
                throw new ArgumentNullException("config");
            }

            var steps = new List<TimerStep>();
            for (int i = 0; i < numSteps; ++i)
            {
                steps.Add(TimerStep.FromConfig(config, 22 + i * 4));
            }

            // For tag "1261" the step channel is ignored when events are rebuilt; for other tags
            // the channel takes part.
            data.ClockEvents = TimerStep.GetClockEvents(steps, ignoreChannel: tag == "1261").ToArray();
            data.PulseEvents = TimerStep.GetPulseEvents(steps, ignoreChannel: tag == "1261").ToArray();

            return data;
        }

        /// <summary>
        /// Clock events are placed first, then pulse events, and this order fixes each step's byte
        /// position in Serialize.
        /// </summary>
        private static List<TimerStep> ComputeSteps(Device126xData data)
        {
            var result = new List<TimerStep>();

            foreach (var e in data.ClockEvents)
            {
                result.Add(new TimerStep(e));
            }

            foreach (var e in data.PulseEvents)
            {
                result.Add(new TimerStep(e));
            }

            return result;
        }

        public override DeviceNfc JsonToData(string config)
        {
            return JsonSupport.Deserialize<Device126xData>(config);
        }

        public override NfcCommand GetNfcCommand(DeviceNfc data)
        {
            return NfcCommand.UpdateProgram;
        }
    }
}
