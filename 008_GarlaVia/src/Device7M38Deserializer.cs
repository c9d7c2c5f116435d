/*
 * Extends the Device7M deserializer for a 20-counter variant. It runs the base settings parse,
 * then overlays further fields read from fixed offsets in the same buffer: scroll flags for
 * counters 13 to 20 and extra parameters, contrast and touch key, limit groups 3 and 4 with their
 * delay and hysteresis, a third logic function, alarm enable bits, and the installation value.
 * Readings are rebuilt with a UTC time taken from bytes 24 to 27. The buffer must reach byte 496,
 * or the Span constructor throws.
 */
namespace GarlaVia
{
    public class Device7M38Deserializer : Device7MDeserializer
    {
        protected override int NumberOfCounters
        {
            get { return 20; }
        }

        public override Device7MSettings DeserializeSettings(byte[] bytes)
        {
            var settings = base.DeserializeSettings(bytes);

            // Backlight reads only bytes 286 and 287, the last two of the four-byte block at 284
            // that the serializer writes.
            LcdScrollParameters(new System.Span<byte>(bytes, 272, 8), settings.Display);
            BacklightControl(new System.Span<byte>(bytes, 286, 2), settings.Display);

            settings.LimitGroup3 = new Device7MLimitGroup();
            settings.LimitGroup3.Limits = new Device7MLimit[4];
            // Group 3 limits sit at 352 to 367 and group 4 at 368 to 383, four bytes each, with i
            // + 1 passed as a 1-based position.
            for (var i = 0; i < 4; i++)
                settings.LimitGroup3.Limits[i] = Limit12(new System.Span<byte>(bytes, 352 + i * 4, 4), i + 1);

            settings.LimitGroup4 = new Device7MLimitGroup();
            settings.LimitGroup4.Limits = new Device7MLimit[4];
            for (var j = 0; j < 4; j++)
                settings.LimitGroup4.Limits[j] = Limit12(new System.Span<byte>(bytes, 368 + j * 4, 4), j + 1);

            (settings.LimitGroup3.DelayTime,
             settings.LimitGroup3.Histeresys,
             settings.LimitGroup4.DelayTime,
             settings.LimitGroup4.Histeresys) = DelayAndHysteresis(new System.Span<byte>(bytes, 392, 8));

            // The tuple assignments above and below write into the groups and limits, so they must
            // come after both limit arrays are filled, or they throw NullReferenceException.
            settings.LogicFunction3 = LogicFunction(new System.Span<byte>(bytes, 416, 8));
            (settings.LimitGroup3.Limits[0].IsEnabled,
             settings.LimitGroup3.Limits[1].IsEnabled,
             settings.LimitGroup3.Limits[2].IsEnabled,
             settings.LimitGroup3.Limits[3].IsEnabled) = AlarmEnableFlags(bytes[430]);
            (settings.LimitGroup4.Limits[0].IsEnabled,
             settings.LimitGroup4.Limits[1].IsEnabled,
             settings.LimitGroup4.Limits[2].IsEnabled,
             settings.LimitGroup4.Limits[3].IsEnabled) = AlarmEnableFlags(bytes[431]);

            settings.InstallationValue = T1_8b(new System.Span<byte>(bytes, 496, 1));

            return settings;
        }

        private static void LcdScrollParameters(System.Span<byte> data, Device7MDisplay display)
        {
            if (data.Length != 8)
                throw new System.ArgumentException("data.Length for LcdScrollParameters should be 8", nameof(data));

            // Byte 3 bits 0 to 7 map to counters 13 to 20, for example 0x05 shows counters 13 and
            // 15; the parameter flags use only some bits of bytes 4 to 6.
            display.Counter13 = (data[3] & 1) == 0 ? false : true;
            display.Counter14 = (data[3] & 2) == 0 ? false : true;
            display.Counter15 = (data[3] & 4) == 0 ? false : true;
            display.Counter16 = (data[3] & 8) == 0 ? false : true;
            display.Counter17 = (data[3] & 16) == 0 ? false : true;
            display.Counter18 = (data[3] & 32) == 0 ? false : true;
            display.Counter19 = (data[3] & 64) == 0 ? false : true;
            display.Counter20 = (data[3] & 128) == 0 ? false : true;
            display.ActivePowerP1P3 = (data[4] & 2) == 0 ? false : true;
            display.ReactivePowerQ1Q3 = (data[4] & 8) == 0 ? false : true;
            display.ApparentPowerS1S3 = (data[4] & 32) == 0 ? false : true;
            display.VoltageU1U3 = (data[4] & 128) == 0 ? false : true;
            display.Uavg = (data[5] & 1) == 0 ? false : true;
            display.VoltageU12U31 = (data[5] & 2) == 0 ? false : true;
            display.CurrentI1I3 = (data[5] & 8) == 0 ? false : true;
            display.PowerFactorPF1PF3 = (data[5] & 128) == 0 ? false : true;
            display.PowerAnglePA1PA3 = (data[6] & 2) == 0 ? false : true;
        }

        private static void BacklightControl(System.Span<byte> data, Device7MDisplay display)
        {
            if (data.Length != 2)
                throw new System.ArgumentException("data.Length for BacklightControl should be 2", nameof(data));

            display.Contrast = T2_8b(data.Slice(0, 1));
            // Touch key control is bit 0 of the second byte; the other bits are ignored.
            display.TouchKeyControl = (data[1] & 1) != 0;
        }

        public override Device7MReadings DeserializeReadings(byte[] bytes)
        {
            // A new readings object is built that copies every base field except UtcTime, which is
            // read from bytes 24 to 27 instead.
            var payload = base.DeserializeReadings(bytes);

            return new Device7MReadings
            {
                UpdateCounter = payload.UpdateCounter,
                RunTime = payload.RunTime,
                ActiveTariffs = payload.ActiveTariffs,
                Counters = payload.Counters,
                UtcTime = T3(new System.Span<byte>(bytes, 24, 4))
            };
        }
    }
}
