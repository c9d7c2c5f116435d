/*
 * Serialize turns a Device7M into an 840-byte image with info at 0..63, readings at 64..271,
 * settings at 272..799, the command block at 800..835 and an end marker at 839. Deserialize reads
 * the same regions back through a Device7MDeserializer that the subclass supplies. Settings start
 * from a caller-supplied buffer and are then patched field by field, and two CRC-16/Modbus values
 * are taken over the patched settings before the command block is added. Many helpers write only
 * part of their slice, so the starting buffer's other bytes pass through unchanged.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using GarlaVia.CRC;

namespace GarlaVia
{
    public abstract class Device7MSerializer : DeviceNfcSerializer
    {
        /// <summary>
        /// Set once in the constructor and used by Deserialize for readings and settings; the info
        /// block goes through a static method instead.
        /// </summary>
        private readonly Device7MDeserializer deserializer;

        protected abstract Device7MDeserializer GetDeserializer();

        /// <summary>
        /// GetDeserializer is dispatched virtually from here, so an override runs before any
        /// derived constructor body and must not rely on state that body sets.
        /// </summary>
        public Device7MSerializer()
        {
            this.deserializer = GetDeserializer();
        }

        public override byte[] Serialize(DeviceNfc data, 
            NfcCommand? command, string? pin, byte[]? startingBuffer = null, bool toInnerRepresentation = false, ILogger? logger = null)
        {
            // A null argument fails this test as well as any other DeviceNfc type, and both throw.
            if (!(data is Device7M device))
                throw new ArgumentNullException("Data to serialize is not an instance of Device7MData.");

            if (!device.IsValid())
                throw new InvalidOperationException("Device7MData is not valid.");

            // 272 bytes, then 528 settings bytes, then 36 command bytes reach byte 835, which
            // leaves 836..838 zero and 839 for the end marker.
            byte[] ret = new byte[840];

            // With no starting buffer the settings start as 528 zero bytes, so any byte no helper
            // writes stays zero.
            if (startingBuffer == null)
                startingBuffer = new byte[528];

            // The copy comes before every writer so that they overlay the caller's existing
            // configuration; a buffer longer than 568 bytes does not fit and Array.Copy throws.
            Array.Copy(startingBuffer, 0, ret, 272, startingBuffer.Length);

            WriteInfo(device.Data, ret.AsSpan(0, 64));
            WriteReadings(device.Data, ret.AsSpan(64, 208));
            Span<byte> settings = ret.AsSpan(272, 528);
            WriteSettings(device.Data, settings);
            // The CRCs are taken over a copy made after WriteSettings, so they must follow every
            // settings write; the last four settings bytes hold them and are left out of both
            // sums.
            WritePasswordAndSettingsCRC16(settings.Slice(528 - 4, 4), settings.ToArray());
            // The command block comes straight after the settings and neither CRC covers it.
            WriteCommand(device.Data, ret.AsSpan(272 + 528, 36));

            ret[839] = 0xFE;
            return ret;
        }

        public override DeviceNfc Deserialize(byte[] config, string? tag = null, ILogger? logger = null)
        {
            // The settings read spans bytes 272..838, so config must hold at least 839 bytes or
            // AsSpan throws.
            Device7M deviceWrapper = new Device7M();
            Device7MData device7MData = new Device7MData();
            deviceWrapper.Data = device7MData;

            device7MData.Info = Device7MDeserializer.DeserializeInfoBlock(config.AsSpan(0, 64).ToArray());
            device7MData.Readings = deserializer.DeserializeReadings(config.AsSpan(64, 208).ToArray());
            device7MData.Settings = deserializer.DeserializeSettings(config.AsSpan(272, 567).ToArray());

            return deviceWrapper;
        }

        public override DeviceNfc JsonToData(string config)
        {
            return JsonSupport.Deserialize<Device7M>(config);
        }

        private void WriteInfo(Device7MData data, Span<byte> buffer)
        {
        }

        /// <summary>
        /// Inside the 208-byte readings slice only the update counter, the run time, the tariff
        /// byte and the scaled counters are written; bytes 0..15, 24..27 and 29..31 stay zero.
        /// </summary>
        private void WriteReadings(Device7MData data, Span<byte> buffer)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            Device7MReadings readings = data.Readings;

            T3(buffer.Slice(16, 4), readings.UpdateCounter);
            T3(buffer.Slice(20, 4), readings.RunTime);
            buffer[28] = TariffSelector(readings.ActiveTariffs);
            // unused one byte

            int noBytes = readings.Counters.Length;
            // Counter i goes to bytes 32+4i, so the slice has room for 44 counters; a 45th would
            // start at 208 and make Slice throw.
            for (int i = 0; i < noBytes; i++)
            {
                // Values are scaled by 1000 and rounded, so 12.3456 is stored as 12346.
                T3(buffer.Slice(32 + i*4, 4), (int)Math.Round(readings.Counters[i] * 1000));
            }
        }

        /// <summary>
        /// The settings slice is filled at fixed offsets, and ranges no call touches, such as
        /// 20..79 and 80..95 (the first four counter slots), keep the starting buffer's content.
        /// </summary>
        protected virtual void WriteSettings(Device7MData data, Span<byte> buffer)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            // These 20 header bytes are overwritten on every call, whatever the starting buffer
            // held.
            buffer[0] = 0x04; //header1
            buffer[1] = 0x03; //header2
            buffer[2] = 0x00; //header3
            buffer[3] = 0x00; //header4
            buffer[4] = 0x02; //header5
            buffer[5] = 0x07; //header6
            buffer[6] = 0x63; //header7 - 'c'
            buffer[7] = 0x66; //header8 - 'f'
            buffer[8] = 0x67; //header9 - 'g'
            buffer[9] = 0x00; //noBytes
            buffer[10] = 0x00; //noBytes
            buffer[11] = 0x00; //noBytes
            buffer[12] = 0x00; //noBytes
            buffer[13] = 0x00; //noBytes
            buffer[14] = 0x00; //noBytes
            buffer[15] = 0x00; //noBytes
            buffer[16] = 0x00; //noBytes
            buffer[17] = 0x00; //noBytes
            buffer[18] = 0x00; //noBytes
            buffer[19] = 0x00; //noBytes

            // Counters are sorted by Index and the first four are dropped; the rest get positions
            // 4, 5, … in sort order rather than by their Index value, so Index values 0,1,2,3,7,9
            // put Index 7 at offset 96 and Index 9 at 100.
            var counters = (from o in data.Settings.Counters orderby o.Index select o).Skip(4).Select((Counter, Index) => new { Counter, Index = Index + 4 });
            foreach (var counterIndex in counters) //index is already position in the array
            {
                Counter(buffer.Slice(80 + counterIndex.Index * 4, 4), counterIndex.Counter);
            }

            // Each block helper checks its slice length and throws ArgumentException if the offset
            // and length given here disagree with what it expects.
            LcdScrollParameters(data, buffer.Slice(272, 8));
            LcdReturnMode(data, buffer.Slice(280, 4));
            BacklightControl(data, buffer.Slice(284, 4));
            // Four limits of four bytes for each group, where the deserializer reads them.
            for (var i = 0; i < 4; i++)
            {
                Limit12(buffer.Slice(320 + i * 4, 4), data.Settings.LimitGroup1.Limits[i]);
                Limit12(buffer.Slice(336 + i * 4, 4), data.Settings.LimitGroup2.Limits[i]);
            }
            DelayAndHysteresis(data, buffer.Slice(384, 8));
            LogicFunction(buffer.Slice(400, 8), data.Settings.LogicFunction1);
            LogicFunction(buffer.Slice(408, 8), data.Settings.LogicFunction2);
            AlarmEnableFlags(buffer.Slice(428, 1), data.Settings.LimitGroup1);
            AlarmEnableFlags(buffer.Slice(429, 1), data.Settings.LimitGroup2);
            IrRelay(data, buffer.Slice(432, 4));
            CommunicationAndBluetooth(data, buffer.Slice(448, 17));
            // This runs after CommunicationAndBluetooth, whose slice also covers byte 460 (its
            // offset 12, written as zero), so the operating mode is what remains at 460.
            IrRelayOperatingMode(data, buffer.Slice(460, 1));
        }

        /// <summary>
        /// Stores two CRC-16/Modbus values in the four-byte slice, the first over settings bytes
        /// 32..63 and the second over 64..523; allData must be the full 528-byte settings copy.
        /// </summary>
        private void WritePasswordAndSettingsCRC16(Span<byte> data, byte[] allData)
        {
            if (data.Length != 4)
                throw new ArgumentException("data.Length for WritePasswordAndSettingsCRC16 should be 4", nameof(data));

            //calc crc of COM
            byte[] onlyComContent = allData.AsSpan(32
                , 64-32).ToArray();

           byte[] crcCom = new Crc(CrcStdParams.StandardParameters[CrcAlgorithms.Crc16Modbus]).ComputeHash(onlyComContent);
           // The first hash byte becomes the high byte, and T1 then writes the low byte first, so
           // hash bytes 0x12 and 0x34 are stored as 0x34 then 0x12.
           T1(data.Slice(0, 2), (crcCom[0]<<8) | crcCom[1]);

            //calc crc of Settings
            byte[] onlySettingsContent = allData.AsSpan(64
                , 528 - 4 - 64).ToArray();

            // This range is 460 bytes, from 64 up to the CRC area at 524.
            var crcSettings = new Crc(CrcStdParams.StandardParameters[CrcAlgorithms.Crc16Modbus]).ComputeHash(onlySettingsContent);
            T1(data.Slice(2, 2), (crcSettings[0] << 8) | crcSettings[1]);
        }

        /// <summary>
        /// All 36 command bytes are written except the password (16..19) and time (20..23) fields,
        /// which depend on the command flags.
        /// </summary>
        private void WriteCommand(Device7MData data, Span<byte> buffer)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            buffer[0] = 0x54; //header1
            buffer[1] = 0x03; //header2
            buffer[2] = 0x21; //header3
            buffer[3] = 0x63; //header4
            buffer[4] = 0x6d; //header5
            buffer[5] = 0x64; //header6
            buffer[6] = 0x00;
            buffer[7] = 0x00;
            buffer[8] = 0x00;
            buffer[9] = 0x00;
            buffer[10] = 0x00;
            buffer[11] = 0x00;
            buffer[12] = 0x00;
            buffer[13] = 0x00;
            buffer[14] = 0x00;
            buffer[15] = 0x00;

            // The password is picked in order: Save first, then the reset and time commands, then
            // the installation save. With Save set the fixed password is used whatever else is
            // set, and with none of these flags bytes 16..19 are left untouched.
            var data8Data = ((Device7MNfcCommand)data.Settings.DeviceNfcCommand);
            if (data8Data.HasFlag(Device7MNfcCommand.Save))
            {
                InsertPassword(buffer.Slice(16, 4), "AAAA");
            }
            else if (data8Data.HasFlag(Device7MNfcCommand.ResetCounter)
                || data8Data.HasFlag(Device7MNfcCommand.ResetAlarmOutputs)
                || data8Data.HasFlag(Device7MNfcCommand.SetUTCTime))
            {
                InsertPassword(buffer.Slice(16, 4), "AAAA");
            }
            else if (data8Data.HasFlag(Device7MNfcCommand.SaveNfcInstallationSetting))
            {
                // An installation save sends the user's inserted password when one is required and
                // another fixed value otherwise; InsertPassword throws unless the string has
                // exactly four characters.
                if (data.IsInstallationValuePasswordRequired())
                    InsertPassword(buffer.Slice(16, 4), data.Settings.InsertedPassword);
                else
                    InsertPassword(buffer.Slice(16, 4), "DCBA");
            }

            // This check stands apart from the password chain, so the time is written even when
            // Save decided the password.
            if (data8Data.HasFlag(Device7MNfcCommand.SetUTCTime))
            {
                SetUTCTime(buffer.Slice(20, 4), data.Settings.UtcTime);
            }
            // The reset mask is written on every call, even when no reset flag is set.
            ResetCounters(buffer.Slice(24, 4), data.Settings.Counters);
            buffer[28] = 0x00;
            buffer[29] = 0x00;
            buffer[30] = 0x00;
            buffer[31] = 0x00;
            OperatorCommadRegister(buffer.Slice(32, 1), data.Settings.DeviceNfcCommand);
            buffer[33] = 0x00;
            buffer[34] = 0x00;
            buffer[35] = 0x00;
        }

        /// <summary>
        /// Writes a little-endian 16-bit value and keeps only its low 16 bits, so 70000 (0x11170)
        /// is stored as 0x70, 0x11.
        /// </summary>
        protected static void T1(Span<byte> data, int value)
        {
            if (data.Length != 2)
                throw new ArgumentException("T1 type requires exactly 2 bytes.");

            data[0] = (byte)(value & 0x000000FF);
            data[1] = (byte)((value & 0x0000FF00) >> 8);
        }

        /// <summary>
        /// Writes a little-endian 32-bit value, so 0x12345678 becomes 0x78, 0x56, 0x34, 0x12; a
        /// negative value is stored in two's complement, so -1 gives four 0xFF bytes.
        /// </summary>
        private static void T3(Span<byte> data, int value)
        {
            if (data.Length != 4)
                throw new ArgumentException("T3 type requires exactly 4 bytes.");

            data[0] = (byte)(value & 0x000000FF);
            data[1] = (byte)((value & 0x0000FF00) >> 8);
            data[2] = (byte)((value & 0x00FF0000) >> 16);
            data[3] = (byte)((value & 0xFF000000) >> 24);
        }

        /// <summary>
        /// Each char is cast to byte, which keeps only its low 8 bits, so a character above U+00FF
        /// loses its high byte.
        /// </summary>
        private static void T_str4(Span<byte> data, string value)
        {
            if (data.Length != 4)
                throw new ArgumentException("T_str4 type requires exactly 4 bytes.");

            if (value.Length != 4)
                throw new ArgumentException("T_str4 type requires a 4-char string.");

            data[0] = (byte)value[0];
            data[1] = (byte)value[1];
            data[2] = (byte)value[2];
            data[3] = (byte)value[3];
        }

        private static void T_str16(Span<byte> data, string value)
        {
            if (data.Length != 16)
                throw new ArgumentException("T_str16 type requires exactly 16 bytes.");

            if (value.Length != 16)
                throw new ArgumentException("T_str16 type requires a 16-char string.");

            for (int i = 0; i < 16; i++)
                data[i] = (byte)(value[i] & 0xFF);
        }

        /// <summary>
        /// Keeps only the low byte, so 300 (0x12C) is stored as 0x2C.
        /// </summary>
        protected static void T1_8b(Span<byte> data, int value)
        {
            if (data.Length != 1)
                throw new ArgumentException("T1_8b type requires exactly 1 byte.");

            data[0] = (byte)(value & 0x000000FF);
        }

        protected static void T2_8b(Span<byte> data, int value)
        {
            if (data.Length != 1)
                throw new ArgumentException("T2_8b type requires exactly 1 byte.");

            int tmpValue;

            if ((value & 0x80) == 0)
                tmpValue = value;
            else
                tmpValue = ~(value - 1) * -1;

            data[0] = (byte)(tmpValue & 0x000000FF);
        }

        /// <summary>
        /// Byte 0 collects the enable bits (group 1 with logic function 2 gives 0x41), byte 1 holds
        /// the output signal, and bytes 2..3 hold the pulse length in little-endian order.
        /// </summary>
        private void IrRelay(Device7MData data, Span<byte> buffer)
        {
            if (buffer.Length != 4)
                throw new ArgumentException("buffer.Length for IrRelay should be 4", "buffer");

            int b = 0;
            b |= data.Settings.IrRelay.EnableGroup1 ? 0x01 : 0x00;
            b |= data.Settings.IrRelay.EnableGroup2 ? 0x02 : 0x00;
            b |= data.Settings.IrRelay.EnableGroupE ? 0x10 : 0x00;
            b |= data.Settings.IrRelay.EnableLogicFunction1 ? 0x20 : 0x00;
            b |= data.Settings.IrRelay.EnableLogicFunction2 ? 0x40 : 0x00;

            T1_8b(buffer.Slice(0, 1), b);
            T1_8b(buffer.Slice(1, 1), (int)data.Settings.IrRelay.OutputSignal);
            T1(buffer.Slice(2, 2), (int)data.Settings.IrRelay.PulseLength);
        }

        private void IrRelayOperatingMode(Device7MData data, Span<byte> buffer)
        {
            if (buffer.Length != 1)
                throw new ArgumentException("data.Length for IrRelayOperatingMode should be 1", "buffer");

            T1_8b(buffer, (int)data.Settings.IrRelay.OperatingMode);
        }

        private void CommunicationAndBluetooth(Device7MData data, Span<byte> buffer)
        {
            if (buffer.Length != 17)
                throw new ArgumentException("buffer.Length for CommunicationAndBluetooth should be 17", "buffer");

            // Baud rates map to codes 0..5 in ascending order, so 2400 gives 3; any other rate
            // throws and aborts the whole Serialize.
            int ConvertMbusSpeed(int value)
            {
                switch (value)
                {
                    case 300: return 0;
                    case 600: return 1;
                    case 1200: return 2;
                    case 2400: return 3;
                    case 4800: return 4;
                    case 9600: return 5;
                    default: throw new ApplicationException($"Mbus speed value {value} not handled");
                }
            }

            // Rates 1200 to 115200 map to codes 0..7, so 19200 gives 4.
            int ConvertModbusSpeed(int value)
            {
                switch (value) 
                {
                    case 1200: return 0;
                    case 2400: return 1;
                    case 4800: return 2;
                    case 9600: return 3;
                    case 19200: return 4;
                    case 38400: return 5;
                    case 57600: return 6;
                    case 115200: return 7;
                    default: throw new ApplicationException($"Modbus speed value {value} not handled");
                }
            }

            // The match is case-insensitive through ToUpper, so "even" gives 2; a null parity
            // throws NullReferenceException.
            int ConvertModbusParity(string value)
            {
                switch (value.ToUpper()) 
                {
                    case "NO": return 0;
                    case "ODD": return 1;
                    case "EVEN": return 2;
                    default: throw new ApplicationException("Modbus parity value " + value + " not handled");
                }
            }

            int ConvertModbusStopBit(int value)
            {
                switch (value)
                {
                    case 1: return 0;
                    case 2: return 1;
                    default: throw new ApplicationException($"Modbus stop bit value {value} not handled");
                }
            }

            T1_8b(buffer.Slice(0, 1), (int)data.Settings.Communication.ModbusAddress);
            T1_8b(buffer.Slice(1, 1), ConvertModbusSpeed((int)data.Settings.Communication.ModbusSpeed));
            T1_8b(buffer.Slice(2, 1), ConvertModbusStopBit((int)data.Settings.Communication.ModbusStopBit));
            T1_8b(buffer.Slice(3, 1), ConvertModbusParity(data.Settings.Communication.ModbusParity));

            T1(buffer.Slice(4, 2), (int)data.Settings.Communication.MbusAddress);
            T1(buffer.Slice(6, 2), ConvertMbusSpeed((int)data.Settings.Communication.MbusSpeed));
            // Without the overwrite flag, bytes 8..11 keep the starting buffer's content and are
            // not zeroed.
            if (data.Settings.Communication.MbusOverwriteSecondaryAddress)
                T3(buffer.Slice(8, 4), (int)data.Settings.Communication.MbusSecondaryAddress);

            // not used in this application
            T1_8b(buffer.Slice(12, 1), 0);
            T1_8b(buffer.Slice(16, 1), 0);
        }

        /// <summary>
        /// Bit n is set when limit n is enabled, so limits 0 and 2 give 0x05; the group must hold
        /// at least four limits.
        /// </summary>
        protected static void AlarmEnableFlags(Span<byte> data, Device7MLimitGroup limitGroup)
        {
            if (data.Length != 1)
                throw new ArgumentException("data.Length for AlarmEnableFlags should be 1", "data");

            int tmp = 0;
            tmp |= limitGroup.Limits[0].IsEnabled ? 0x01 : 0x00;
            tmp |= limitGroup.Limits[1].IsEnabled ? 0x02 : 0x00;
            tmp |= limitGroup.Limits[2].IsEnabled ? 0x04 : 0x00;
            tmp |= limitGroup.Limits[3].IsEnabled ? 0x08 : 0x00;
            T1_8b(data, tmp);
        }

        /// <summary>
        /// Bytes 0..3 take the low bytes of the four parameters and bytes 4..6 the function codes.
        /// A null function leaves its byte as it was, byte 7 is never written, and names are
        /// matched case-sensitively, so any other string throws NotImplementedException.
        /// </summary>
        protected static void LogicFunction(Span<byte> data, Device7MLogicFunction func)
        {
            int FunctionToInt(string function)
            {
                switch (function)
                {
                    case "AND":
                        return 0;
                    case "OR":
                        return 1;
                    default:
                        throw new System.NotImplementedException("Function " + function + " not handled.");
                }
            }

            if (data.Length != 8)
                throw new ArgumentException("data.Length for LogicFunction should be 8", "data");

            T1_8b(data.Slice(0, 1), (int)func.Parameter1);
            T1_8b(data.Slice(1, 1), (int)func.Parameter2);
            T1_8b(data.Slice(2, 1), (int)func.Parameter3);
            T1_8b(data.Slice(3, 1), (int)func.Parameter4);
            if (func.Function1 != null)
                T1_8b(data.Slice(4, 1), FunctionToInt(func.Function1));
            if (func.Function2 != null)
                T1_8b(data.Slice(5, 1), FunctionToInt(func.Function2));
            if (func.Function3 != null)
                T1_8b(data.Slice(6, 1), FunctionToInt(func.Function3));
        }

        /// <summary>
        /// Each group takes two little-endian 16-bit values: the delay, then the hysteresis times
        /// 100.
        /// </summary>
        private void DelayAndHysteresis(Device7MData data, Span<byte> buffer)
        {
            if (buffer.Length != 8)
                throw new ArgumentException("data.Length for DelayAndHysteresis should be 8", "buffer");

            T1(buffer.Slice(0, 2), (int)data.Settings.LimitGroup1.DelayTime);
            // The cast binds before the multiplication, so the hysteresis is converted to int and
            // then scaled; 3 gives 300.
            T1(buffer.Slice(2, 2), (int)data.Settings.LimitGroup1.Histeresys * 100);
            T1(buffer.Slice(4, 2), (int)data.Settings.LimitGroup2.DelayTime);
            T1(buffer.Slice(6, 2), (int)data.Settings.LimitGroup2.Histeresys * 100);
        }

        /// <summary>
        /// GT sets bit 0x40 and LT sets nothing; the match is case-sensitive and any other string
        /// throws ArgumentException.
        /// </summary>
        private static byte LimitFunctionToInt(string function)
        {
            switch (function)
            {
                case "GT":
                    return 0x40;
                case "LT":
                    return 0x00;
                default:
                    throw new ArgumentException("Function [" + function + "] not handled.");
            }
        }

        private static void LimitE(Span<byte> data, Device7MLimit limit)
        {
            if (data.Length != 8)
                throw new ArgumentException("data.Length for LimitE should be 8", nameof(data));

            T1(data.Slice(0, 2), limit.Parameter);
            byte tmp = data[1];
            tmp |= LimitFunctionToInt(limit.Function);
            tmp |= limit.SwitchOnRelay ? (byte)0x10 : (byte)0x00;
            T1(data.Slice(2, 2), tmp);
            T3(data.Slice(4, 4), (int)limit.CompareValue);
        }

        /// <summary>
        /// Byte 0 takes the low byte of the parameter, byte 1 the function and relay flags, and
        /// bytes 2..3 the compare value converted to int and cut to its low 16 bits.
        /// </summary>
        protected static void Limit12(Span<byte> data, Device7MLimit limit)
        {
            if (data.Length != 4)
                throw new ArgumentException("data.Length for Limit12 should be 4", nameof(data));

            T1_8b(data.Slice(0, 1), limit.Parameter);
            // data[1] is read before it is written, so any bits left from the starting buffer,
            // other than the function and relay flags, are merged in.
            byte tmp = (byte)(data[1] & ~0x50);
            // GT with the relay on adds 0x40 | 0x10 = 0x50 to the kept bits.
            tmp |= LimitFunctionToInt(limit.Function);
            tmp |= limit.SwitchOnRelay ? (byte)0x10 : (byte)0x00;
            T1_8b(data.Slice(1, 1), tmp);
            T1(data.Slice(2, 2), (int)limit.CompareValue);
        }

        private static void UserPasswords(Span<byte> data, Device7MUser user)
        {
            if (data.Length != 8)
                throw new ArgumentException("data.Length for UserPasswords should be 8", nameof(data));

            for (int i = 0; i < 8; i++)
                data[i] = 0x00;
        }

        private void Wifi(Span<byte> data)
        {
            if (data.Length != 32)
                throw new ArgumentException("data.Length for Wifi should be 32", nameof(data));

            for (int i = 0; i < 32; i++)
                data[i] = 0x00;
        }

        private static void Counter(Span<byte> data, Device7MCounter counter)
        {
            if (data.Length != 4)
                throw new ArgumentException("data.Length for Counter should be 4", "data");

            int counterConfiguration = 0;
            counterConfiguration |= counter.Configuration.QuadrantI ? 0x01 : 0x00;
            counterConfiguration |= counter.Configuration.QuadrantII ? 0x02 : 0x00;
            counterConfiguration |= counter.Configuration.QuadrantIII ? 0x04 : 0x00;
            counterConfiguration |= counter.Configuration.QuadrantIV ? 0x08 : 0x00;
            counterConfiguration |= counter.Configuration.AbsoluteValue ? 0x10 : 0x00;
            counterConfiguration |= counter.Configuration.InvertValue ? 0x20 : 0x00;

            int counterTariffSelector = 0;
            counterTariffSelector |= counter.TariffSelector.Tariff1 ? 0x01 : 0x00;
            counterTariffSelector |= counter.TariffSelector.Tariff2 ? 0x02 : 0x00;
            counterTariffSelector |= counter.TariffSelector.Tariff3 ? 0x04 : 0x00;
            counterTariffSelector |= counter.TariffSelector.Tariff4 ? 0x08 : 0x00;
            counterTariffSelector |= counter.TariffSelector.Tariff5 ? 0x10 : 0x00;
            counterTariffSelector |= counter.TariffSelector.Tariff6 ? 0x20 : 0x00;

            T1_8b(data.Slice(0, 1), counter.IsEnabled ? counter.Parameter : 0x00);
            T1_8b(data.Slice(1, 1), counter.IsEnabled ? counterConfiguration : 0x00);
            // Only the low 8 bits of the exponent survive the cast to byte, so -3 is stored as
            // 0xFD.
            data[2] = (byte)((int)counter.Exponent);
            T1_8b(data.Slice(3, 1), counterTariffSelector);
        }

        /// <summary>
        /// Builds four little-endian 16-bit masks. The first is always 0x000F, and the rest follow
        /// the display switches, so active power plus frequency gives a third mask of 0x1001,
        /// stored as 0x01, 0x10.
        /// </summary>
        private void LcdScrollParameters(Device7MData data, Span<byte> buffer)
        {
            if (buffer.Length != 8)
                throw new ArgumentException("data.Length for LcdScrollParameters should be 8", "buffer");

            // Display1 group is considered always enabled
            int mask1 = 0;
            mask1 |= 0x01; // A+
            mask1 |= 0x02; // A-
            mask1 |= 0x04; // R+
            mask1 |= 0x08; // R-
            T1(buffer.Slice(0, 2), mask1);

            int mask2 = 0;
            mask2 |= data.Settings.Display.Counter5 ? 0x01 : 0x00;
            mask2 |= data.Settings.Display.Counter6 ? 0x02 : 0x00;
            mask2 |= data.Settings.Display.Counter7 ? 0x04 : 0x00;
            mask2 |= data.Settings.Display.Counter8 ? 0x08 : 0x00;
            mask2 |= data.Settings.Display.Counter9 ? 0x10 : 0x00;
            mask2 |= data.Settings.Display.Counter10 ? 0x20 : 0x00;
            mask2 |= data.Settings.Display.Counter11 ? 0x40 : 0x00;
            mask2 |= data.Settings.Display.Counter12 ? 0x80 : 0x00;
            T1(buffer.Slice(2, 2), mask2);

            int mask3 = 0;
            mask3 |= data.Settings.Display.ActivePower ? 0x0001 : 0x0000;
            mask3 |= data.Settings.Display.ReactivePower ? 0x0004 : 0x0000;
            mask3 |= data.Settings.Display.ApparentPower ? 0x0010 : 0x0000;
            mask3 |= data.Settings.Display.InstantaneousVoltage ? 0x0040 : 0x0000;
            mask3 |= data.Settings.Display.InstantaneousCurrent ? 0x0400 : 0x0000;
            mask3 |= data.Settings.Display.Frequency ? 0x1000 : 0x0000;
            mask3 |= data.Settings.Display.ActiveTarif ? 0x2000 : 0x0000;
            mask3 |= data.Settings.Display.PowerFactor ? 0x4000 : 0x0000;
            T1(buffer.Slice(4, 2), mask3);

            int mask4 = 0;
            mask4 |= data.Settings.Display.PowerAngle ? 0x01 : 0x00;
            mask4 |= data.Settings.Display.ThdVoltage ? 0x04 : 0x00;
            mask4 |= data.Settings.Display.ThdCurrent ? 0x08 : 0x00;
            T1(buffer.Slice(6, 2), mask4);
        }

        /// <summary>
        /// Byte 0 holds the scroll mode, byte 1 the interval and byte 2 the description mode, and
        /// byte 3 is not written. Both names are matched case-insensitively, and an unknown name
        /// throws.
        /// </summary>
        private void LcdReturnMode(Device7MData data, Span<byte> buffer)
        {
            int ConvertCounterDescriptionMode(string mode) 
            {
                switch (mode.ToUpper())
                {
                    case "OBIS": return 0;
                    case "LETTERS": return 1;
                    default: throw new ApplicationException($"Counter description code {mode} not handled");
                }
            }

            if (buffer.Length != 4)
                throw new ArgumentException("data.Length for LcdReturnMode should be 4", "buffer");

            int lcdReturnMode = 0;
            switch (data.Settings.Display.ScrollMode.ToUpper())
            {
                case "AUTO": // auto switching
                    lcdReturnMode = 0;
                    break;
                case "KWH": // return to kwh
                    lcdReturnMode = 1;
                    break;
                case "HOLD":
                    lcdReturnMode = 2;
                    break;
                default:
                    throw new NotImplementedException($"Value {data.Settings.Display.ScrollMode} not implemented for ScrollMode");
            }

            T1_8b(buffer.Slice(0, 1), lcdReturnMode);
            T1_8b(buffer.Slice(1, 1), (int)data.Settings.Display.ScrollInterval);
            T1_8b(buffer.Slice(2, 1), ConvertCounterDescriptionMode(data.Settings.CounterDescriptionMode));
        }

        /// <summary>
        /// Only bytes 0 and 1 are written, so bytes 2..3 keep the starting buffer's content.
        /// </summary>
        private void BacklightControl(Device7MData data, Span<byte> buffer)
        {
            if (buffer.Length != 4)
                throw new ArgumentException("data.Length for BacklightControl should be 4", "buffer");

            T1_8b(buffer.Slice(0, 1), (int)data.Settings.Display.BacklightIntensity);
            T1_8b(buffer.Slice(1, 1), (int)data.Settings.Display.BacklightTimeOff);
        }

        private static void InsertPassword(Span<byte> data, string password) 
        {
            if (data.Length != 4)
                throw new ArgumentException("data.Length for InsertPassword should be 4", "data");

            T_str4(data.Slice(0, 4), password);
        }

        private void SetUTCTime(Span<byte> data, int utcTime) 
        {
            if (data.Length != 4)
                throw new ArgumentException("data.Length for SetUTCTime should be 4", "data");

            T3(data.Slice(0, 4), utcTime);
        }

        /// <summary>
        /// Counters at array positions 4 and up map to bits 0, 1, …, so resets at positions 4 and 6
        /// give 0x05. Positions 0..3 are ignored, and unlike WriteSettings this follows array order
        /// without sorting by Index.
        /// </summary>
        private void ResetCounters(Span<byte> data, Device7MCounter[] counters)
        {
            if (data.Length != 4)
                throw new ArgumentException("data.Length for ResetCounters should be 4", "data");

            int tmp = 0;
            for (int i = 4; i < counters.Length; i++)
            {
                if (counters[i].IsReset)
                    tmp = tmp | (0x01 << (i - 4));
            }
            T3(data.Slice(0, 4), tmp);
        }

        private void OperatorCommadRegister(Span<byte> data, int command)
        {
            if (data.Length != 1)
                throw new ArgumentException("data.Length for OperatorCommadRegister should be 1", nameof(data));

            T1_8b(data, command);
        }

        /// <summary>
        /// ORs the six tariff flags into bits 0..5 of one byte, so Tariff1 with Tariff3 gives 0x05.
        /// </summary>
        private byte TariffSelector(Device7MCounterTariffSelector tariffSelector)
        {
            return (byte)((byte)((byte)((byte)((byte)((byte)(0
                | (byte)(tariffSelector.Tariff1 ? 0x01 : 0x00))
                | (byte)(tariffSelector.Tariff2 ? 0x02 : 0x00))
                | (byte)(tariffSelector.Tariff3 ? 0x04 : 0x00))
                | (byte)(tariffSelector.Tariff4 ? 0x08 : 0x00))
                | (byte)(tariffSelector.Tariff5 ? 0x10 : 0x00))
                | (byte)(tariffSelector.Tariff6 ? 0x20 : 0x00));
        }


        /// <summary>
        /// SettingsOffset 0x110 (272) and SettingsLength 0x210 (528) match the settings region
        /// Serialize uses, and each *Header value equals the size NdefExternalRecordHeaderBytes
        /// returns for that record.
        /// </summary>
        public static class Offsets
        {
            public const int CommandsHeader = 0x06;
            public const int CommandsLength = 0x27;

            public const int InfoHeader = 0x06;
            public const int InfoLength = 0x40;

            public const int ReadingsHeader = 0x07;
            public const int ReadingsLength = 0xD0;

            public const int SettingsHeader = 0x09;
            public const int SettingsOffset = 0x110;
            public const int SettingsLength = 0x210;

            public const int WriteCommandOffset = 0x330;

            public const int ReadBufferLength = 0x347;

            /// <summary>
            /// Maps an NDEF record-type string to its header size, comparing against the
            /// NfcDevice7MData constants; any other string throws NotSupportedException.
            /// </summary>
            public static int NdefExternalRecordHeaderBytes(string recordType)
            {
                switch (recordType)
                {
                    case NfcDevice7MData.NdefExternalRecordTypeInfo:
                        return 6;
                    case NfcDevice7MData.NdefExternalRecordTypeSettings:
                        return 9;
                    case NfcDevice7MData.NdefExternalRecordTypeReadings:
                        return 7;
                    case NfcDevice7MData.NdefExternalRecordTypeCommands:
                        return 6;
                    default:
                        throw new NotSupportedException("Record Type " + recordType + " not handled.");
                }
            }

            public const int InstallationOffset = 0x300;
            public const int InstallationLenght = 1;

        }
    }
}
