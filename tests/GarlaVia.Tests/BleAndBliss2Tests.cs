/*
 * Checks BLE frame signing and the reply check, the Bliss2 settings and values JSON, and the 12B2
 * configuration and header codecs. The nested TestDevice and TestKey supply the fields the
 * encoders read: the device's tag and colon-separated hex address, and the key's secret. The
 * signing test rebuilds the expected AES-CCM tag with BouncyCastle and compares it with the four
 * trailing bytes of the frame. The other tests write a value, read it back and compare the parts
 * that must survive the round trip.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GarlaVia;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace GarlaVia.Tests
{
    public class BleAndBliss2Tests
    {
        private class TestDevice : IDevice
        {
            public string Handle { get; set; }
            public string Tag { get; set; }
            public string Address { get; set; }
            public byte[] Data { get; set; }
            public string Name { get; set; }
            public string Configuration { get; set; }
            public string GatewayHandle { get; set; }
            public int FirmwareVersion { get; set; }
            public byte[] GetHandleBytes() => null;
            /// <summary>
            /// The address string is decoded as hex with ":" as the separator, so
            /// "AA:BB:CC:DD:EE:FF" gives six bytes.
            /// </summary>
            public byte[] GetAddressBytes() => BitUtils.DecodeHexString(Address, ":");
        }

        private class TestKey : IKey
        {
            public string Handle { get; set; }
            public int Index { get; set; }
            public byte[] Secret { get; set; }
            public bool IsVolatile { get; set; }
            public int Counter { get; set; }
            public string Type { get; set; }
        }

        /// <summary>
        /// Bytes 1 to 16 form a 16-byte key, which the test uses for AES-128.
        /// </summary>
        private static readonly byte[] Secret = Enumerable.Range(1, 16).Select(x => (byte)x).ToArray();

        /// <summary>
        /// A button-mode command for a 1372 is signed with the device key over its whole frame, and
        /// the reply check takes a well-formed reply and refuses one whose button byte was changed.
        /// </summary>
        [Fact]
        public async Task BleCommandIsSignedAndReplyChecked()
        {
            var device = new TestDevice { Tag = "1372", Address = "AA:BB:CC:DD:EE:FF" };
            var encoder = BleDeviceEncoder.CreateWithKey(device, new TestKey { Secret = Secret }, null);
            // The frame is the opcode, four bytes, these 23 payload bytes and a four-byte tag, so
            // 1 + 4 + 23 + 4 = 32. Payload byte i therefore lands at frame index i + 5; for
            // example, the button at 19 lands at 24.
            var payload = new byte[23];
            payload[16] = 1; // channel
            payload[19] = 1; // button
            var frame = await encoder.EncodeCommand(DorririaDeviceData.CommandButtonMode, payload, 32);

            Assert.Equal(32, frame.Length);
            Assert.Equal(DorririaDeviceData.CommandButtonMode, frame[0]);
            var signed = frame.ToArray();
            // The tag is computed over the whole 32-byte frame with its own last four bytes
            // zeroed, so those bytes are cleared before the tag is recomputed.
            Array.Clear(signed, 28, 4);
            // This is a 13-byte CCM nonce: two fixed bytes, the last four address bytes, frame
            // bytes 1 to 4 and three zeros (2 + 4 + 4 + 3).
            var nonce = new byte[] { 0x05, 0x61, 0xCC, 0xDD, 0xEE, 0xFF }.Concat(frame.Skip(1).Take(4)).Concat(new byte[3]).ToArray();
            var cipher = new CcmBlockCipher(new AesEngine());
            // A 32-bit MAC size gives a four-byte tag. Since only associated data is fed in,
            // DoFinal writes just that tag.
            cipher.Init(true, new AeadParameters(new KeyParameter(Secret), 32, nonce));
            cipher.ProcessAadBytes(signed, 0, signed.Length);
            var mac = new byte[4];
            cipher.DoFinal(mac, 0);
            Assert.Equal(mac, frame.Skip(28));

            Assert.True(BleDeviceEncoder.IsValidCommand("1372", 0x10, 0, frame));
            // Index 24 is payload byte 19, the button, so after the change the stored tag no
            // longer matches the frame.
            frame[24] = 5;
            Assert.False(BleDeviceEncoder.IsValidCommand("1372", 0x10, 0, frame));
        }

        [Fact]
        public void Bliss2SettingsAndValuesJsonRoundTrip()
        {
            var settings = Bliss2SettingsExtensions.DefaultSettings();
            // The settings start from DefaultSettings, which supplies the WINTER season and the
            // AUTO powerSupplySet checked below.
            settings.Primary = new Bliss2PrimaryModeParameters { Mode = Bliss2Mode.ManualTimer };
            settings.ManualTimer = new Bliss2ManualTimerParameters
            {
                SetPoint = new Bliss2Temperature(215, Bliss2TemperatureUnitOfMeasure.Celsius),
                Stop = new DateTime(2030, 1, 2, 10, 30, 0),
                Fallback = new Bliss2PrimaryModeParameters { Mode = Bliss2Mode.Away },
            };
            // Property names come out in camel case, and enum values in upper case with hyphens,
            // as in "MANUAL-TIMER".
            var json = settings.Serialize();
            Assert.Contains("\"season\":\"WINTER\"", json);
            Assert.Contains("\"mode\":\"MANUAL-TIMER\"", json);
            Assert.Contains("\"powerSupplySet\":\"AUTO\"", json);

            var back = Bliss2SettingsExtensions.Deserialize(json);
            Assert.True(back.IsValid());
            // The round trip must give an equal object and an identical JSON string, so no field
            // may be dropped or reformatted.
            Assert.True(back.Equals(settings, 0, 0));
            Assert.Equal(json, back.Serialize());
            // The set point comes back as the raw 215 held in the temperature, looked up by the
            // mode's JSON name.
            Assert.Equal(215, back.GetSetPoint("MANUAL-TIMER", DateTime.Now));

            var values = new Bliss2Values
            {
                Mode = Bliss2Mode.Auto,
                SetPoint = new Bliss2Temperature(200, Bliss2TemperatureUnitOfMeasure.Celsius),
                Temperature = new Bliss2Temperature(193, Bliss2TemperatureUnitOfMeasure.Celsius),
                Humidity = 45,
                BatteryLevel = 100,
                WifiLevel = 60,
                DeviceType = Bliss2DeviceType.Thermostat,
                PowerSupplyDetected = Bliss2PowerSupply.Cable,
            };
            var valuesJson = values.Serialize();
            // The detected power supply is written as the upper-case "CABLE", like the settings'
            // enum values.
            Assert.Contains("\"powerSupplyDetected\":\"CABLE\"", valuesJson);
            var valuesBack = Bliss2ValuesExtensions.Deserialize(valuesJson);
            Assert.True(valuesBack.IsValid());
            Assert.Equal(valuesJson, valuesBack.Serialize());
        }

        /// <summary>
        /// A 12B2 is known from its info block, and its PIN reaches both the configuration and the
        /// signed BLE header.
        /// </summary>
        [Fact]
        public void Device12B2CarriesPinAndWeeklyModel()
        {
            var info = new byte[32];
            // The family code sits as ASCII at byte 12 of a 32-byte info block. The dot in "12.B2"
            // is dropped from the tag value.
            Encoding.ASCII.GetBytes("12.B2").CopyTo(info, 12);
            Assert.Equal("12B2", new DeviceNfcTag(info).Value);

            var data = new Device12B2Data
            {
                LocationType = CoordinateType.LatLng,
                Latitude = 9,
                Longitude = -34,
                TimezoneOffset = 1,
                WeeklyEvents = new[]
                {
                    new Device12B2WeeklyEvent
                    {
                        Event = new Device12B2ClockEvent { Type = EventType.On, Time = new TimeSpan(7, 0, 0), Channel = Channel12B2.A },
                        Model = Device12B2ModelType.EnsureOff,
                        WeekDays = new[] { WeekDay.Monday },
                    },
                },
            };
            var serializer = new Device12B2Serializer();
            // Passing a PIN to Serialize is what makes the read configuration report IsPinEnabled.
            var read = serializer.Deserialize(serializer.Serialize(data, "1234"));
            Assert.True(read.IsPinEnabled);
            // A negative longitude must keep its sign through the configuration bytes.
            Assert.Equal(-34, read.Longitude);
            Assert.Equal(Device12B2ModelType.EnsureOff, read.WeeklyEvents.Single().Model);

            var device = new TestDevice { Tag = "12B2", Address = "AA:BB:CC:DD:EE:FF" };
            var encoder = BleDeviceEncoder.CreateWithNewMasterKey<Device12B2Encoder>(device, new TestKey { Secret = Secret });
            // The header is built from three payload bytes, a four-byte field, the source and the
            // PIN.
            var header = encoder.Encode12B2Header(new byte[] { 1, 2, 3 }, new byte[4], Device12B2Source.AppBle, "1234");
            // The PIN is stored as the number 1234 in the two bytes at offset 2, and decoding the
            // header recovers the payload length of 3.
            Assert.Equal(1234, BitUtils.GetInt16(header, 2, true));
            Assert.Equal(3, encoder.Decode12B2Header(header).PayloadLength);
        }

        /// <summary>
        /// A 12B2 set to a US city and holding an astro-off pulse reads back with that city and an
        /// off event.
        /// </summary>
        [Fact]
        public void Device12B2CityAndAstroOffPulseReadBack()
        {
            // The location is given as a country, state and city instead of coordinates, and no
            // PIN is passed to Serialize.
            var data = new Device12B2Data
            {
                LocationType = CoordinateType.ZipCode,
                Country = CountryType.Usa,
                CityState = "NY",
                City = "New York",
                WeeklyEvents = new[]
                {
                    new Device12B2WeeklyEvent
                    {
                        Event = new Device12B2AstroEvent { Type = EventType.Off, PulseDuration = TimeSpan.FromMinutes(2), Channel = Channel12B2.A },
                        WeekDays = new[] { WeekDay.Monday },
                    },
                },
            };
            var serializer = new Device12B2Serializer();
            var read = serializer.Deserialize(serializer.Serialize(data, null));
            Assert.Equal((CountryType.Usa, "NY", "New York"), (read.Country.Value, read.CityState, read.City));
            // The event must come back as an astro event and keep Off as its type.
            Assert.Equal(EventType.Off, Assert.IsType<Device12B2AstroEvent>(read.WeeklyEvents.Single().Event).Type);
        }

        /// <summary>
        /// A 12B2 holding a daily event and a yearly period on February 29 reads back from its
        /// configuration.
        /// </summary>
        [Fact]
        public void Device12B2FebruaryTwentyNinthReadsBack()
        {
            // 2024 is a leap year, so February 29 is a valid date both for the daily event and as
            // the end of the yearly period.
            var data = new Device12B2Data
            {
                LocationType = CoordinateType.LatLng,
                Latitude = 9,
                Longitude = 45,
                TimezoneOffset = 1,
                DailyEvents = new[]
                {
                    new Device12B2DailyEvent
                    {
                        Event = new Device12B2ClockEvent { Type = EventType.On, Time = new TimeSpan(7, 0, 0), Channel = Channel12B2.A },
                        Date = new DateTime(2024, 2, 29),
                    },
                },
                YearlyEvents = new[]
                {
                    new Device12B2YearlyEvent
                    {
                        Event = new Device12B2ClockEvent { Type = EventType.Off, Time = new TimeSpan(20, 0, 0), Channel = Channel12B2.A },
                        StartDate = new DateTime(2024, 2, 1),
                        EndDate = new DateTime(2024, 2, 29),
                    },
                },
            };
            var serializer = new Device12B2Serializer();
            var read = serializer.Deserialize(serializer.Serialize(data, null));
            var daily = read.DailyEvents.Single().Date;
            // Only the month and day of the dates read back are compared.
            Assert.Equal((2, 29), (daily.Month, daily.Day));
            var yearly = read.YearlyEvents.Single();
            Assert.Equal((2, 1), (yearly.StartDate.Month, yearly.StartDate.Day));
            Assert.Equal((2, 29), (yearly.EndDate.Month, yearly.EndDate.Day));
        }
    }
}
