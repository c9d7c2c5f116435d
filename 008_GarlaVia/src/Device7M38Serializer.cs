/*
 * Writes 7M38 settings by letting the base serializer fill the buffer, then patching fixed slices
 * at the same offsets the 7M38 deserializer reads. The flag words are read from the buffer and the
 * display flags are ORed on top, so bits already present are kept. LimitGroup3, LimitGroup4,
 * LogicFunction3 and all eight limits must be set, since each is dereferenced.
 */
namespace GarlaVia
{
    using System;

    public class Device7M38Serializer : Device7MSerializer
    {
        public override bool CheckTag(string tag)
        {
            return DeviceInfo.Is7M38FamilyTag(tag);
        }

        protected override Device7MDeserializer GetDeserializer()
        {
            return new Device7M38Deserializer();
        }

        protected override void WriteSettings(Device7MData data, System.Span<byte> buffer)
        {
            base.WriteSettings(data, buffer);
            // Only bytes 286 and 287 of this four-byte slice are written; 284 and 285 keep what
            // the base wrote.
            LcdScrollParameters(data, buffer.Slice(272, 8));
            BacklightControl(data, buffer.Slice(284, 4));
            for (var i = 0; i < 4; i++)
            {
                // Both groups are handled in one loop: limit i of group 3 goes at 352 + 4i and of
                // group 4 at 368 + 4i.
                Limit12(buffer.Slice(352 + i * 4, 4), data.Settings.LimitGroup3.Limits[i]);
                Limit12(buffer.Slice(368 + i * 4, 4), data.Settings.LimitGroup4.Limits[i]);
            }
            DelayAndHysteresis(data, buffer.Slice(392, 8));
            LogicFunction(buffer.Slice(416, 8), data.Settings.LogicFunction3);
            AlarmEnableFlags(buffer.Slice(430, 1), data.Settings.LimitGroup3);
            AlarmEnableFlags(buffer.Slice(431, 1), data.Settings.LimitGroup4);
            Installation(data, buffer.Slice(496, 1));
        }

        private static void LcdScrollParameters(Device7MData data, System.Span<byte> buffer)
        {
            if (buffer.Length != 8)
                throw new System.ArgumentException("data.Length for LcdScrollParameters should be 8", nameof(buffer));

            // Counters 13 to 20 map to the high bits 0x0100 to 0x8000 of the 16-bit word at slice
            // bytes 2 and 3.
            var counterFlags = Device7MDeserializer.T1(buffer.Slice(2, 2));

            counterFlags |= data.Settings.Display.Counter13 ? 0x0100 : 0;
            counterFlags |= data.Settings.Display.Counter14 ? 0x0200 : 0;
            counterFlags |= data.Settings.Display.Counter15 ? 0x0400 : 0;
            counterFlags |= data.Settings.Display.Counter16 ? 0x0800 : 0;
            counterFlags |= data.Settings.Display.Counter17 ? 0x1000 : 0;
            counterFlags |= data.Settings.Display.Counter18 ? 0x2000 : 0;
            counterFlags |= data.Settings.Display.Counter19 ? 0x4000 : 0;
            counterFlags |= data.Settings.Display.Counter20 ? 0x8000 : 0;
            T1(buffer.Slice(2, 2), counterFlags);

            // Parameter flags use bits 0x0002 to 0x8000 of the word at bytes 4 and 5, skipping
            // bits the display model does not carry.
            var parameterFlags = Device7MDeserializer.T1(buffer.Slice(4, 2));
            parameterFlags |= data.Settings.Display.ActivePowerP1P3 ? 0x0002 : 0;
            parameterFlags |= data.Settings.Display.ReactivePowerQ1Q3 ? 0x0008 : 0;
            parameterFlags |= data.Settings.Display.ApparentPowerS1S3 ? 0x0020 : 0;
            parameterFlags |= data.Settings.Display.VoltageU1U3 ? 0x0080 : 0;
            parameterFlags |= data.Settings.Display.Uavg ? 0x0100 : 0;
            parameterFlags |= data.Settings.Display.VoltageU12U31 ? 0x0200 : 0;
            parameterFlags |= data.Settings.Display.CurrentI1I3 ? 0x0800 : 0;
            parameterFlags |= data.Settings.Display.PowerFactorPF1PF3 ? 0x8000 : 0;
            T1(buffer.Slice(4, 2), parameterFlags);

            var parameterFlags2 = Device7MDeserializer.T1(buffer.Slice(6, 2));
            parameterFlags2 |= data.Settings.Display.PowerAnglePA1PA3 ? 0x0002 : 0;
            T1(buffer.Slice(6, 2), parameterFlags2);
        }

        private static void BacklightControl(Device7MData data, System.Span<byte> buffer)
        {
            if (buffer.Length != 4)
                throw new System.ArgumentException("data.Length for BacklightControl should be 4", nameof(buffer));

            // Contrast is cast to int and written with T2_8b, the same form the deserializer reads
            // back.
            T2_8b(buffer.Slice(2, 1), (int)data.Settings.Display.Contrast);
            T1_8b(buffer.Slice(3, 1), data.Settings.Display.TouchKeyControl ? 1 : 0);
        }

        private void DelayAndHysteresis(Device7MData data, System.Span<byte> buffer)
        {
            if (buffer.Length != 8)
                throw new System.ArgumentException("data.Length for DelayAndHysteresis should be 8", nameof(buffer));

            T1(buffer.Slice(0, 2), (int)data.Settings.LimitGroup3.DelayTime);
            // The cast applies before the multiplication, so the hysteresis becomes an int and is
            // then scaled by 100; delay time is written unscaled.
            T1(buffer.Slice(2, 2), (int)data.Settings.LimitGroup3.Histeresys * 100);
            T1(buffer.Slice(4, 2), (int)data.Settings.LimitGroup4.DelayTime);
            T1(buffer.Slice(6, 2), (int)data.Settings.LimitGroup4.Histeresys * 100);
        }

        private void Installation(Device7MData data, System.Span<byte> buffer)
        {
            if (buffer.Length != 1)
                throw new System.ArgumentException("data.Length for Installation should be 1", nameof(buffer));

            // One byte holds the installation value, cast to int first.
            T1_8b(buffer.Slice(0, 1), (int)data.Settings.InstallationValue);
        }
    }
}
