/*
 * Round-trips NFC tag data through the serializer for each device family. CreateFactory builds a
 * provider with every serializer registered against DeviceNfcSerializer and returns the factory
 * from a new scope. FinderInfo and MeterInfo build the info blocks that name a family, and Meter
 * builds a complete meter object as JSON. For each family, the theory derives the tag from the
 * info block, asks the factory for a serializer, turns the JSON into data, writes it to memory and
 * reads it back. It then requires the read data to serialize to the same JSON and to write the
 * same bytes again.
 */
using System;
using System.Linq;
using System.Text;
using GarlaVia;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarlaVia.Tests
{
    public class NfcSerializerTests
    {
        // The registrations of ToolboxNfc's App.ConfigureServices.
        private static DeviceNfcSerializerFactory CreateFactory()
        {
            // Each call builds its own provider and scope, so the returned factory and its
            // serializers are not shared between tests.
            var services = new ServiceCollection();
            services.AddScoped<DeviceNfcSerializerFactory>();
            services.AddScoped<DeviceNfcSerializer, Device12AxSerializer>();
            services.AddScoped<DeviceNfcSerializer, Device12A4Serializer>();
            services.AddScoped<DeviceNfcSerializer, Device1251Serializer>();
            services.AddScoped<DeviceNfcSerializer, Device126xSerializer>();
            services.AddScoped<DeviceNfcSerializer, Device1281Serializer>();
            services.AddScoped<DeviceNfcSerializer, Device8402Serializer>();
            services.AddScoped<DeviceNfcSerializer, Device7M24Serializer>();
            services.AddScoped<DeviceNfcSerializer, Device7M38Serializer>();
            services.AddScoped<DeviceNfcSerializer, Device7051Serializer>();
            return services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<DeviceNfcSerializerFactory>();
        }

        /// <summary>
        /// Returns a zeroed 32-byte Finder info block with the given values copied in from index
        /// onward, so FinderInfo(27, 0x51) sets byte 27 to 0x51.
        /// </summary>
        private static byte[] FinderInfo(int index, params byte[] values)
        {
            var info = new byte[32];
            values.CopyTo(info, index);
            return info;
        }

        /// <summary>
        /// Each row holds the family, its info block, the serializer type the factory must return,
        /// and the page JSON written with single quotes that the tests turn into double quotes.
        /// Finder families put their code byte at 27 or 31, 7051 puts its ASCII name at 12, and the
        /// 8402 block is 23 bytes of 0xFF followed by nine zeros. The 1251 Monday interval from
        /// 22:00 to 02:00 crosses midnight.
        /// </summary>
        public static TheoryData<string, byte[], Type, string> Families => new TheoryData<string, byte[], Type, string>
        {
            { "1251", FinderInfo(27, 0x51), typeof(Device1251Serializer),
                "{'programType':'Weekly','timezone':'Europe','dailyProgram':{'intervals':[{'from':'06:00','to':'08:30'}]},'weeklyProgram':[" +
                "{'day':'Saturday','intervals':[]},{'day':'Sunday','intervals':[]},{'day':'Monday','intervals':[{'from':'07:00','to':'09:00'},{'from':'22:00','to':'02:00'}]}," +
                "{'day':'Tuesday','intervals':[]},{'day':'Wednesday','intervals':[]},{'day':'Thursday','intervals':[]},{'day':'Friday','intervals':[]}]}" },
            // A pulse of two hours is past a signed byte on the tag.
            { "1261", FinderInfo(31, 0x61), typeof(Device126xSerializer),
                "{'timezone':'Brazil','holiday':{'dayOn':10,'dayOff':1,'monthOn':8,'monthOff':8}," +
                "'clockEvents':[{'type':'On','time':'07:30','weekDays':['Monday','Friday']}],'pulseEvents':[{'duration':120,'time':'12:00','weekDays':['Sunday']},{'duration':7200,'time':'13:00','weekDays':['Sunday']}]}" },
            // Dusk 150 minutes is past a signed byte once multiplied: it reads back only when the byte is taken as signed first.
            { "1281", FinderInfo(27, 0x81), typeof(Device1281Serializer),
                "{'timezone':'Europe','locationType':'ZipCode','country':'Italy','zipCode':'20','offsetDawn':-30,'offsetDusk':150}" },
            { "12A1", FinderInfo(31, 0xA1), typeof(Device12AxSerializer),
                "{'locationType':'LatLng','latitude':45,'longitude':9,'timezoneOffset':1.0," +
                "'astroEvents':[{'type':'Off','offset':-15,'weekDays':['Saturday','Sunday']}],'clockEvents':[{'type':'On','time':'18:00','weekDays':['Monday']}],'pulseEvents':[]}" },
            // A named Canadian city goes to the device as its coordinates and comes back as the city.
            { "12A4", FinderInfo(31, 0xA4), typeof(Device12A4Serializer),
                "{'locationType':'ZipCode','country':'Canada','city':'Toronto','latitude':44,'longitude':-79," +
                "'astroEvents':[{'type':'On','offset':10,'pwm':80,'weekDays':['Tuesday']}],'pwmEvents':[{'pwm':40,'time':'23:00','weekDays':['Tuesday']}]}" },
            { "8402", Enumerable.Repeat((byte)0xFF, 23).Concat(new byte[9]).ToArray(), typeof(Device8402Serializer),
                "{'channel1':{'function':'GI','t1':{'value':50,'scale':'Decisecond'},'t2':{'value':1200,'scale':'Second'},'countMode':'Decreasing','pauseEnabled':true,'resetEnabled':false}," +
                "'channel2':{'function':'PI','t1':{'value':600,'scale':'MinuteSecond'},'t2':{'value':36000,'scale':'HourMinute'},'countMode':'Increasing','pauseEnabled':false,'resetEnabled':true}}" },
            { "7051", FinderInfo(12, Encoding.ASCII.GetBytes("7051 NFC")), typeof(Device7051Serializer),
                "{'function':'OC','superiorThreshold':100,'inferiorThreshold':20.0,'hysteresis':2,'inibitionTime':{'value':5,'scale':'Decisecond'},'delayTime':{'value':3,'scale':'Decisecond'}}" },
            { "7M24", MeterInfo("7M.24.8.230.0110"), typeof(Device7M24Serializer), Meter(12) },
            { "7M38", MeterInfo("7M.38.8.400.0112"), typeof(Device7M38Serializer), Meter(20) },
        };

        /// <summary>
        /// A tag comes near: its info block names the family, the factory picks the serializer, the
        /// page's payload is written to memory, and that memory reads back as the same data and
        /// writes back as the same bytes.
        /// </summary>
        [Theory]
        [MemberData(nameof(Families))]
        public void FamilyRoundTrip(string family, byte[] info, Type serializerType, string payload)
        {
            var is7M = family.StartsWith("7M");
            // For a meter, the model read from the info block loses its dots, so
            // "7M.24.8.230.0110" gives the tag "7M2482300110".
            var tag = is7M ? Device7MDeserializer.DeserializeInfoBlock(info).Model.Replace(".", string.Empty) : new DeviceNfcTag(info).Value;
            var serializer = CreateFactory().GetSerializer(tag);
            Assert.IsType(serializerType, serializer);

            var data = serializer.JsonToData(payload.Replace('\'', '"'));
            // Only Finder serializers supply an NFC command; for the others, command stays null.
            var command = (serializer as DeviceNfcFinderSerializer)?.GetNfcCommand(data);
            var memory = serializer.Serialize(data, command, null);
            if (is7M)
            {
                // The meter's info block is copied over the first 64 bytes of the written memory
                // before it is read, so the deserializer sees the model that chose this
                // serializer.
                info.CopyTo(memory, 0);
            }

            var read = serializer.Deserialize(memory, tag);
            // The data is compared as JSON text, so every serialized property of the read data
            // must equal what was written.
            Assert.Equal(JsonSupport.Serialize(data), JsonSupport.Serialize(read));

            // For a meter, bytes 272 to 799 of the first write (528 bytes) are passed on to the
            // second write.
            var again = serializer.Serialize(read, command, null, is7M ? memory.Skip(272).Take(528).ToArray() : null);
            // Bytes 2 to 9 of a Finder block hold the CRC and the clock of the moment of writing;
            // the info block of a meter is the device's own.
            var skip = is7M ? Enumerable.Range(0, 64) : read is DeviceNfcData ? Enumerable.Range(2, 8) : Enumerable.Empty<int>();
            // Bytes are compared position by position after the skipped indexes are dropped from
            // both sides, so the two writes must also match in length outside them.
            Assert.Equal(memory.Where((b, i) => !skip.Contains(i)), again.Where((b, i) => !skip.Contains(i)));
        }

        /// <summary>
        /// Coordinates the user typed go to the tag as custom coordinates, whatever country the
        /// page still has selected, and read back as the same coordinates and offset.
        /// </summary>
        [Theory]
        [InlineData("12A4", "{'locationType':'LatLng','country':'Canada','latitude':45,'longitude':-75,'timezoneOffset':-5.0," +
            "'astroEvents':[{'type':'On','offset':10,'pwm':80,'weekDays':['Tuesday']}],'pwmEvents':[]}")]
        [InlineData("12A1", "{'locationType':'LatLng','country':'Italy','latitude':45,'longitude':9,'timezoneOffset':1.0," +
            "'astroEvents':[{'type':'Off','offset':-15,'weekDays':['Saturday']}],'clockEvents':[],'pulseEvents':[]}")]
        [InlineData("1281", "{'timezone':'Europe','locationType':'LatLng','country':'Usa','latitude':40,'longitude':-80,'timezoneOffset':-5.0,'offsetDawn':-30,'offsetDusk':30}")]
        public void LatLngWithCountryKeepsCoordinates(string tag, string payload)
        {
            // Each row names a country yet selects LatLng; the 1281 row pairs the Usa country with
            // its own coordinates and offset.
            var serializer = CreateFactory().GetSerializer(tag);
            var data = serializer.JsonToData(payload.Replace('\'', '"'));
            var memory = serializer.Serialize(data, (serializer as DeviceNfcFinderSerializer).GetNfcCommand(data), null);

            // Both sides go through JObject.FromObject, so they share property names, and each
            // value is compared through its ToString text.
            var sent = JObject.FromObject(data);
            var read = JObject.FromObject(serializer.Deserialize(memory, tag));
            foreach (var name in new[] { "LocationType", "Latitude", "Longitude", "TimezoneOffset" })
                Assert.Equal(sent[name].ToString(), read[name].ToString());
        }

        /// <summary>
        /// A weekly 1251 program may carry the daily information as an entry with no day; it is
        /// written, not refused as a second Sunday.
        /// </summary>
        [Fact]
        public void WeeklyProgramWithDailyEntryIsWritten()
        {
            var serializer = CreateFactory().GetSerializer("1251");
            // The first weekly entry has no day and carries the daily interval from 06:00 to
            // 08:30. Sunday has its own interval further on.
            var data = serializer.JsonToData(("{'programType':'Weekly','timezone':'Europe','weeklyProgram':[{'intervals':[{'from':'06:00','to':'08:30'}]}," +
                "{'day':'Saturday','intervals':[]},{'day':'Sunday','intervals':[{'from':'09:00','to':'10:00'}]},{'day':'Monday','intervals':[]}," +
                "{'day':'Tuesday','intervals':[]},{'day':'Wednesday','intervals':[]},{'day':'Thursday','intervals':[]},{'day':'Friday','intervals':[]}]}").Replace('\'', '"'));

            // The weekly update command is given directly here instead of coming from
            // GetNfcCommand.
            var memory = serializer.Serialize(data, NfcCommand.UpdateProgWeekly, null);

            var read = (Device1251Data)serializer.Deserialize(memory, "1251");
            Assert.Equal(ChronoProgramType.Weekly, read.ProgramType);
            // Sunday's own 09:00 to 10:00 interval must survive and not be replaced by the dayless
            // entry.
            var sunday = read.WeeklyProgram.Single(p => p.Day == DayOfWeek.Sunday).Intervals.Single();
            Assert.Equal((TimeSpan.FromHours(9), TimeSpan.FromHours(10)), (sunday.From, sunday.To));
        }

        /// <summary>
        /// A meter's info block gives its IP address from its four bytes at 48 to 51.
        /// </summary>
        [Fact]
        public void MeterInfoBlockGivesIpAddress()
        {
            var info = MeterInfo("7M.24.8.230.0110");
            // Five bytes go in from index 48, but only the four at 48 to 51 form the address, so
            // the 0x55 at 52 does not appear.
            new byte[] { 0xC0, 0xA8, 0x01, 0x0A, 0x55 }.CopyTo(info, 48);
            // Each address byte is shown as two upper-case hex digits, joined by dashes.
            Assert.Equal("C0-A8-01-0A", Device7MDeserializer.DeserializeInfoBlock(info).IpAddress);
        }

        /// <summary>
        /// Builds a zeroed 64-byte meter info block with the model as ASCII at 16 and eight ASCII
        /// digits at 32.
        /// </summary>
        private static byte[] MeterInfo(string model)
        {
            var info = new byte[64];
            Encoding.ASCII.GetBytes(model).CopyTo(info, 16);
            Encoding.ASCII.GetBytes("12345678").CopyTo(info, 32);
            return info;
        }

        private static string Meter(int counters)
        {
            // The info is decoded from the same block MeterInfo builds, so the JSON carries the
            // model that the family row's info block names. Twelve counters go with the 7M.24
            // model, and any other count goes with 7M.38.
            var info = Device7MDeserializer.DeserializeInfoBlock(MeterInfo(counters == 12 ? "7M.24.8.230.0110" : "7M.38.8.400.0112"));
            // Group E has no delay and hysteresis of its own.
            Device7MLimitGroup Limits(bool enabled, int delay = 5, int hysteresis = 2) => new Device7MLimitGroup
            {
                Limits = Enumerable.Range(1, 4).Select(i => new Device7MLimit { Index = i, Function = "LT", IsEnabled = enabled }).ToArray(),
                DelayTime = delay,
                Histeresys = hysteresis,
            };
            // Limits builds four enabled or disabled LT limits. Group E passes 0 for delay and
            // hysteresis, while groups 1 and 2 take the defaults of 5 and 2. Every logic function
            // uses the same fixed functions and parameter.
            Device7MLogicFunction Logic() => new Device7MLogicFunction { Function1 = "AND", Function2 = "OR", Function3 = "AND", Parameter1 = 1 };
            // Counter readings are the index times 1.5, so counter 3 reads 4.5. Counters 1 to 4
            // are disabled with parameter 0; from 5 on they are enabled with their index as
            // parameter, tariff 2 and quadrant I. The passwords are four NUL characters, which is
            // what the read gives back.
            var meter = new Device7M
            {
                Data = new Device7MData
                {
                    Info = info,
                    Readings = new Device7MReadings
                    {
                        UpdateCounter = 7,
                        RunTime = 3600,
                        ActiveTariffs = new Device7MCounterTariffSelector { Tariff1 = true },
                        Counters = Enumerable.Range(1, counters).Select(i => i * 1.5).ToArray(),
                    },
                    Settings = new Device7MSettings
                    {
                        // The user passwords are read from the tag but never written to it.
                        User = new Device7MUser { LevelOnePassword = "\0\0\0\0", LevelTwoPassword = "\0\0\0\0" },
                        Counters = Enumerable.Range(1, counters).Select(i => new Device7MCounter
                        {
                            Index = i,
                            IsEnabled = i > 4,
                            Parameter = i > 4 ? i : 0,
                            TariffSelector = new Device7MCounterTariffSelector { Tariff2 = i > 4 },
                            Configuration = new Device7MCounterConfiguration { QuadrantI = i > 4 },
                        }).ToArray(),
                        Display = new Device7MDisplay { ScrollMode = "KWH", ScrollInterval = 5, Counter1 = true, Counter2 = true, Counter3 = true, Counter4 = true, Counter6 = true, Frequency = true },
                        CounterDescriptionMode = "LETTERS",
                        LimitGroup1 = Limits(true),
                        LimitGroup2 = Limits(false),
                        LimitGroupE = Limits(true, 0, 0),
                        LogicFunction1 = Logic(),
                        LogicFunction2 = Logic(),
                        IrRelay = new Device7MIrRelay { OperatingMode = 1, EnableGroup2 = true, PulseLength = 100 },
                        Communication = new Device7MCommunication { ModbusAddress = 3, ModbusSpeed = 19200, ModbusStopBit = 1, ModbusParity = "EVEN", MbusAddress = 4, MbusSpeed = 2400 },
                        // No command: a read tag holds the command record behind its NDEF header
                        // (Offsets.CommandsHeader), not where the write puts it.
                        DeviceNfcCommand = 0,
                    },
                },
            };
            // The 20-counter 7M38 also gets limit groups 3 and 4, a third logic function and a
            // display flag for counter 17.
            if (counters == 20)
            {
                meter.Data.Settings.LimitGroup3 = Limits(false);
                meter.Data.Settings.LimitGroup4 = Limits(false);
                meter.Data.Settings.LogicFunction3 = Logic();
                meter.Data.Settings.Display.Counter17 = true;
            }
            // The meter is written with JsonSupport, the same serializer FamilyRoundTrip compares
            // with, so this text is in the form JsonToData reads.
            return JsonSupport.Serialize(meter);
        }
    }
}
