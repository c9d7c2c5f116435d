/*
 * Converts a 1251 schedule between its object form and the fixed byte layout of its configuration
 * block. Serialize validates the data and lets the base class build the common buffer. Unless only
 * the calendar is being updated, it then packs eight 48-bit programs into bytes 10 to 57, and it
 * always stamps a CRC16 at offset 2 last. Deserialize reads the same eight slots back. In each
 * 48-bit mask, bit i stands for the half hour starting at minute i*30. The slots run Saturday,
 * Sunday through Friday, then the daily program.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace GarlaVia
{
    public class Device1251Serializer : DeviceNfcFinderSerializer
    {
        public override bool CheckTag(string tag)
            => DeviceInfo.Is1251FamilyTag(tag);

        public override int InfoOffset => 0;

        public override int ReadOffset => 32;

        public override int WriteOffset => 256;

        /// <summary>
        /// Deserialize refuses any buffer shorter than this; the calendar handled here ends at byte
        /// 57, so this class's code never touches bytes 58 and 59.
        /// </summary>
        public override int ConfigSize => 60;

        /// <summary>
        /// Throws for data that is not a Device1251Data, for a missing command, or for data that
        /// fails IsValid. So a daily schedule with no DailyProgram, or a weekly one with repeated
        /// days, never reaches the byte packing.
        /// </summary>
        public override byte[] Serialize(DeviceNfc data, NfcCommand? command, string pin, byte[] startingBuffer = null, bool toInnerRepresentation = false, ILogger logger = null)
        {
            // force data type
            if (!(data is Device1251Data))
                throw new ArgumentNullException("Data to serialize is not an instance of Device1251Data.");

            if (!command.HasValue) throw new ArgumentNullException(nameof(command));
            var dataArray = data as Device1251Data;
            if (!dataArray.IsValid(logger))
                throw new InvalidOperationException("Device1251Data is not valid.");

            // serialize generic information
            var buffer = base.Serialize(data, command, pin, startingBuffer, toInnerRepresentation, logger);

            // UpdateCalendar sends only the ten header and clock bytes of the base buffer.
            if (command != NfcCommand.UpdateCalendar)
            {
                // serialize calendar configuration
                var cal = ComputeProgram(dataArray);
                // ComputeProgram puts the daily program at index 0 and Sunday to Saturday at
                // indexes 1 to 7, but the block starts with Saturday. So index 7 goes to bytes 10
                // to 15, indexes 1 to 6 follow in order, and the daily program comes last at 52 to
                // 57. Each mask is written little-endian in six bytes: a mask with bits 16 to 19
                // set (0xF0000) becomes 00 00 0F 00 00 00.
                var temp = cal[7];
                buffer[10] = (byte)(temp & 0xFF);
                buffer[11] = (byte)((temp >> 0x08) & 0xFF);
                buffer[12] = (byte)((temp >> 0x10) & 0xFF);
                buffer[13] = (byte)((temp >> 0x18) & 0xFF);
                buffer[14] = (byte)((temp >> 0x20) & 0xFF);
                buffer[15] = (byte)((temp >> 0x28) & 0xFF);

                // Sunday takes bytes 16 to 21, and each following day moves six bytes on, so
                // Friday ends at byte 51.
                temp = cal[1];
                buffer[16] = (byte)(temp & 0xFF);
                buffer[17] = (byte)((temp >> 0x08) & 0xFF);
                buffer[18] = (byte)((temp >> 0x10) & 0xFF);
                buffer[19] = (byte)((temp >> 0x18) & 0xFF);
                buffer[20] = (byte)((temp >> 0x20) & 0xFF);
                buffer[21] = (byte)((temp >> 0x28) & 0xFF);
                temp = cal[2];
                buffer[22] = (byte)(temp & 0xFF);
                buffer[23] = (byte)((temp >> 0x08) & 0xFF);
                buffer[24] = (byte)((temp >> 0x10) & 0xFF);
                buffer[25] = (byte)((temp >> 0x18) & 0xFF);
                buffer[26] = (byte)((temp >> 0x20) & 0xFF);
                buffer[27] = (byte)((temp >> 0x28) & 0xFF);
                temp = cal[3];
                buffer[28] = (byte)(temp & 0xFF);
                buffer[29] = (byte)((temp >> 0x08) & 0xFF);
                buffer[30] = (byte)((temp >> 0x10) & 0xFF);
                buffer[31] = (byte)((temp >> 0x18) & 0xFF);
                buffer[32] = (byte)((temp >> 0x20) & 0xFF);
                buffer[33] = (byte)((temp >> 0x28) & 0xFF);
                temp = cal[4];
                buffer[34] = (byte)(temp & 0xFF);
                buffer[35] = (byte)((temp >> 0x08) & 0xFF);
                buffer[36] = (byte)((temp >> 0x10) & 0xFF);
                buffer[37] = (byte)((temp >> 0x18) & 0xFF);
                buffer[38] = (byte)((temp >> 0x20) & 0xFF);
                buffer[39] = (byte)((temp >> 0x28) & 0xFF);
                temp = cal[5];
                buffer[40] = (byte)(temp & 0xFF);
                buffer[41] = (byte)((temp >> 0x08) & 0xFF);
                buffer[42] = (byte)((temp >> 0x10) & 0xFF);
                buffer[43] = (byte)((temp >> 0x18) & 0xFF);
                buffer[44] = (byte)((temp >> 0x20) & 0xFF);
                buffer[45] = (byte)((temp >> 0x28) & 0xFF);
                temp = cal[6];
                buffer[46] = (byte)(temp & 0xFF);
                buffer[47] = (byte)((temp >> 0x08) & 0xFF);
                buffer[48] = (byte)((temp >> 0x10) & 0xFF);
                buffer[49] = (byte)((temp >> 0x18) & 0xFF);
                buffer[50] = (byte)((temp >> 0x20) & 0xFF);
                buffer[51] = (byte)((temp >> 0x28) & 0xFF);
                // The daily program is written for weekly commands too, so both schedules always
                // travel together in the block.
                temp = cal[0];
                buffer[52] = (byte)(temp & 0xFF);
                buffer[53] = (byte)((temp >> 0x08) & 0xFF);
                buffer[54] = (byte)((temp >> 0x10) & 0xFF);
                buffer[55] = (byte)((temp >> 0x18) & 0xFF);
                buffer[56] = (byte)((temp >> 0x20) & 0xFF);
                buffer[57] = (byte)((temp >> 0x28) & 0xFF);
            }

            // The checksum is computed after every other byte is in place and stored as a 16-bit
            // value at offset 2; changing any byte after this line would leave the stored CRC
            // stale.
            BitUtils.PutInt16(BitUtils.CRC16(buffer), buffer, 2);

            return buffer;
        }

        /// <summary>
        /// Reads the program type from the flags and reads both schedules whatever that type is, so
        /// the result always holds seven weekly entries and a daily program. A buffer shorter than
        /// ConfigSize is refused with ArgumentNullException.
        /// </summary>
        public override DeviceNfc Deserialize(byte[] config, string tag = null, ILogger logger = null)
        {
            // check buffer
            if (config.Length < ConfigSize)
                throw new ArgumentNullException(nameof(config));

            // create device1251data
            var data = new Device1251Data();
            // The flags come from the single byte at offset 1; FromNfcFlags turns a set ProgWeekly
            // into Weekly and an unset one into Daily.
            var flags = (NfcCommonFlags)config[1];
            data.FromNfcFlags(flags);

            var temp = 0L;
            var progs = new List<ChronoProgram>();

            // deserialize calendar configuration (7 weekdays + 1 daily program => 8 programs)
            temp = config[10] | (config[11] & 0xFFL) << 8 | ((config[12] & 0xFFL) << 16) | ((config[13] & 0xFFL) << 24) | ((config[14] & 0xFFL) << 32) | ((config[15] & 0xFFL) << 40);
            // Each six-byte slot is rebuilt little-endian into a 48-bit mask, in the same
            // Saturday-first order that Serialize writes, so the list runs Saturday, Sunday, …,
            // Friday.
            progs.Add(new ChronoProgram { Day = DayOfWeek.Saturday, Intervals = LongToIntervals(temp) });
            temp = config[16] | (config[17] & 0xFFL) << 8 | ((config[18] & 0xFFL) << 16) | ((config[19] & 0xFFL) << 24) | ((config[20] & 0xFFL) << 32) | ((config[21] & 0xFFL) << 40);
            progs.Add(new ChronoProgram { Day = DayOfWeek.Sunday, Intervals = LongToIntervals(temp) });
            temp = config[22] | (config[23] & 0xFFL) << 8 | ((config[24] & 0xFFL) << 16) | ((config[25] & 0xFFL) << 24) | ((config[26] & 0xFFL) << 32) | ((config[27] & 0xFFL) << 40);
            progs.Add(new ChronoProgram { Day = DayOfWeek.Monday, Intervals = LongToIntervals(temp) });
            temp = config[28] | (config[29] & 0xFFL) << 8 | ((config[30] & 0xFFL) << 16) | ((config[31] & 0xFFL) << 24) | ((config[32] & 0xFFL) << 32) | ((config[33] & 0xFFL) << 40);
            progs.Add(new ChronoProgram { Day = DayOfWeek.Tuesday, Intervals = LongToIntervals(temp) });
            temp = config[34] | (config[35] & 0xFFL) << 8 | ((config[36] & 0xFFL) << 16) | ((config[37] & 0xFFL) << 24) | ((config[38] & 0xFFL) << 32) | ((config[39] & 0xFFL) << 40);
            progs.Add(new ChronoProgram { Day = DayOfWeek.Wednesday, Intervals = LongToIntervals(temp) });
            temp = config[40] | (config[41] & 0xFFL) << 8 | ((config[42] & 0xFFL) << 16) | ((config[43] & 0xFFL) << 24) | ((config[44] & 0xFFL) << 32) | ((config[45] & 0xFFL) << 40);
            progs.Add(new ChronoProgram { Day = DayOfWeek.Thursday, Intervals = LongToIntervals(temp) });
            temp = config[46] | (config[47] & 0xFFL) << 8 | ((config[48] & 0xFFL) << 16) | ((config[49] & 0xFFL) << 24) | ((config[50] & 0xFFL) << 32) | ((config[51] & 0xFFL) << 40);
            progs.Add(new ChronoProgram { Day = DayOfWeek.Friday, Intervals = LongToIntervals(temp) });
            data.WeeklyProgram = progs.ToArray();

            temp = config[52] | (config[53] & 0xFFL) << 8 | ((config[54] & 0xFFL) << 16) | ((config[55] & 0xFFL) << 24) | ((config[56] & 0xFFL) << 32) | ((config[57] & 0xFFL) << 40);
            // The daily program gets no Day, which keeps it apart from the seven weekly entries.
            data.DailyProgram = new ChronoProgram { Intervals = LongToIntervals(temp) };

            return data;
        }

        /// <summary>
        /// Index 0 holds the daily mask, and indexes 1 to 7 hold the masks for DayOfWeek Sunday (0)
        /// through Saturday (6), each found by testing every weekly entry. A missing day, a null
        /// WeeklyProgram or a null DailyProgram leaves 0. An entry with a null Day matches no day.
        /// If two entries share a day, the later one wins, but IsValid rejects that case first.
        /// </summary>
        private long[] ComputeProgram(Device1251Data data)
        {
            var calendar = new long[8];

            calendar[0] = IntervalsToLong(data.DailyProgram?.Intervals);

            if (data.WeeklyProgram != null)
            {
                var d = DayOfWeek.Sunday;
                for (int i = 1; i < calendar.Length; i++)
                {
                    foreach(var w in data.WeeklyProgram)
                    {
                        if (w.Day == d)
                        {
                            calendar[i] = IntervalsToLong(w.Intervals);
                        }
                    }
                    // Incrementing the enum steps to the next day, so d is Saturday when i reaches
                    // 7.
                    d++;
                }
            }

            return calendar;
        }

        /// <summary>
        /// Returns a mask in which bit i is set when the half hour starting at minute i*30 falls
        /// inside any interval; a null or empty list gives 0.
        /// </summary>
        private long IntervalsToLong(TimeInterval[] intervals)
        {
            if (intervals == null || intervals.Length == 0)
                return 0L;

            var result = 0L;

            // Any interval whose From equals To counts as the whole day. The constant is 2^48 − 1,
            // which sets every bit the loop below could set, whatever the other intervals say.
            if (intervals.Any(i => i.From == i.To))
            {
                result = 281474976710655L;
            }
            else
            {
                // The loop runs from slot 47 down and shifts left before each test, which leaves
                // slot i at bit i. Example: 08:00–10:00 gives From 480 and To 600, so slots 16 to
                // 19 (480, 510, 540, 570) are set.
                for (int i = 47; i >= 0; --i)
                {
                    var interval = i * 30;
                    result = result << 1;
                    foreach (var item in intervals)
                    {
                        var from = item.From.TotalMinutes;
                        var to = item.To.TotalMinutes;

                        // The first clause tests a plain range [From, To), and the second tests
                        // one that wraps past midnight, so 22:00–02:00 sets slots 44 to 47 and 0
                        // to 3. Only slot start times are tested: 08:15–09:00 sets slot 17 (510)
                        // but not slot 16 (480).
                        if (((from <= to) && (interval >= from) && (interval < to)) || ((from > to) && ((interval >= from) || (interval < to))))
                        {
                            result = result | 1;
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Scans bits 0 to 47. A 0→1 edge opens an interval at that slot's start time, and a 1→0
        /// edge closes it at that slot's start time, so bits 16 to 19 give 08:00–10:00.
        /// </summary>
        private TimeInterval[] LongToIntervals(long program)
        {
            var intervalTmp = new List<TimeInterval>();
            var tempInterval = new TimeInterval() { To = TimeSpan.Zero, From = TimeSpan.Zero };
            var inside = false;

            for (int i = 0; i < 48; i++)
            {
                var bit = (program >> i & 1) != 0;
                var time = TimeSpan.FromMinutes(i * 30);
                if (bit && !inside)
                {
                    tempInterval.From = time;
                    inside = true;
                }
                else if (!bit && inside)
                {
                    tempInterval.To = time;
                    intervalTmp.Add(tempInterval);
                    tempInterval = new TimeInterval() { To = TimeSpan.Zero, From = TimeSpan.Zero };
                    inside = false;
                }
            }

            // A non-zero From here means a run was still open at slot 47, because closing a run
            // resets tempInterval. If another run starts at midnight, the two form one wrapping
            // interval: bits 44 to 47 and 0 to 3 give 22:00–02:00 rather than two pieces. The
            // merged interval is appended last, which changes the list order.
            if (tempInterval.From != TimeSpan.Zero)
            {
                var index = intervalTmp.FindIndex(x => x.From.TotalMinutes == 0);
                if (index == -1)
                {
                    // With no run at slot 0 the interval ends at midnight, stored as To 00:00;
                    // IntervalsToLong reads From greater than To as wrapping and restores bits
                    // through 47.
                    tempInterval.To = TimeSpan.FromMinutes(0);
                    intervalTmp.Add(tempInterval);
                }
                else
                {
                    tempInterval.To = intervalTmp[index].To;
                    intervalTmp.RemoveAt(index);
                    intervalTmp.Add(tempInterval);
                }
            }
            else if (inside)
            {
                // This is reached only when all 48 bits are set, so the run opened at slot 0 never
                // closed. The result is 00:00–00:00, which IntervalsToLong treats as the full day,
                // so the round trip holds.
                tempInterval.To = TimeSpan.Zero;
                intervalTmp.Add(tempInterval);
            }

            return intervalTmp.ToArray();
        }

        /// <summary>
        /// Validity is not checked here; Serialize calls IsValid before packing.
        /// </summary>
        public override DeviceNfc JsonToData(string config)
        {
            // decode config
            return JsonSupport.Deserialize<Device1251Data>(config);
        }

        /// <summary>
        /// Any ProgramType other than Daily, including an unrecognised value, leads to the weekly
        /// command.
        /// </summary>
        public override NfcCommand GetNfcCommand(DeviceNfc data)
        {
            if ((data as Device1251Data).ProgramType == ChronoProgramType.Daily)
            {
                return NfcCommand.UpdateProgDaily;
            }
            else
            {
                return NfcCommand.UpdateProgWeekly;
            }
        }
    }
}
