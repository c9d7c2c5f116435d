/*
 * Decodes raw device memory blocks into Device7M info, readings and settings objects by reading
 * fields at fixed byte offsets. Multi-byte values are little-endian: T1 yields an unsigned 16-bit
 * value and T3 a signed 32-bit int, while T1_8b and T2_8b read one byte unsigned or signed.
 * DeserializeSettings calls one helper per region of the block; each helper checks its slice
 * length, maps codes to numbers or strings, and throws on codes it does not know. Subclasses
 * supply NumberOfCounters, which sets how many counter entries are read, and the settings block
 * must reach at least offset 567.
 */
using System;
using System.Collections.Generic;

namespace GarlaVia
{
    public abstract class Device7MDeserializer
    {
        /// <summary>
        /// Readings take 4 bytes per counter from offset 32, and settings take 4 bytes per counter
        /// from offset 80. The arrays must be long enough for this count.
        /// </summary>
        protected abstract int NumberOfCounters { get; }

        /// <summary>
        /// The array must hold at least 52 bytes, because the address ends at index 51.
        /// SoftwareReference is little-endian, so bytes 0x05 0x01 give 261.
        /// </summary>
        public static Device7MInfoBlock DeserializeInfoBlock(byte[] bytes)
        {
            var infoBlock = new Device7MInfoBlock();
            infoBlock.Model = DeviceDataSupport.GetPaddedString(bytes, 16, 16);
            infoBlock.SerialNumber = DeviceDataSupport.GetPaddedString(bytes, 32, 8);
            infoBlock.SoftwareReference = T1(new Span<byte>(bytes, 40, 2));
            infoBlock.HardwareReference = DeviceDataSupport.GetPaddedString(bytes, 42, 2);
            // Bytes 48 to 51 are read, and the result is hyphen-separated hex such as "C0-A8-01-0A"
            // rather than dotted decimal.
            infoBlock.IpAddress = BitConverter.ToString(new []
            {
                bytes[48],
                bytes[49],
                bytes[50],
                bytes[51]
            });
            return infoBlock;
        }

        public virtual Device7MReadings DeserializeReadings(byte[] bytes)
        {
            var readings = new Device7MReadings();
            readings.UpdateCounter = T3(new Span<byte>(bytes, 16, 4));
            readings.RunTime = T3(new Span<byte>(bytes, 20, 4));
            // Only the low six bits of byte 28 become tariff flags.
            readings.ActiveTariffs = CreateTariffSelector(T1_8b(new Span<byte>(bytes, 28, 1)));
            readings.Counters = new double[NumberOfCounters];
            for (int i = 0; i < NumberOfCounters; i++)
            {
                // The cast to double before dividing keeps the fraction, so raw 123456 gives
                // 123.456. Raw values with the top bit set stay negative because T3 is signed.
                readings.Counters[i] = (double)T3(new Span<byte>(bytes, 32 + 4 * i, 4)) / 1000;
            }
            return readings;
        }

        /// <summary>
        /// The order of steps matters. Display must exist before the scroll-mode and backlight
        /// tuples write into it, both limit groups before their delay, hysteresis and enable
        /// assignments, and IrRelay before its operating mode is set.
        /// </summary>
        public virtual Device7MSettings DeserializeSettings(byte[] bytes)
        {
            var settings = new Device7MSettings();

            settings.User = User(new Span<byte>(bytes, 32, 8));

            settings.Counters = new Device7MCounter[NumberOfCounters];
            for (int i = 0; i < NumberOfCounters; i++)
            {
                settings.Counters[i] = Counter(new Span<byte>(bytes, 80 + 4 * i, 4), i + 1);
            }

            // This creates the Display object that the following two tuple assignments fill.
            // Moving them above it would dereference null.
            settings.Display = LcdScrollParameters(new Span<byte>(bytes, 272, 8));

            (settings.Display.ScrollMode, settings.Display.ScrollInterval, settings.CounterDescriptionMode) = LcdReturnMode(new Span<byte>(bytes, 280, 4));

            (settings.Display.BacklightIntensity, settings.Display.BacklightTimeOff) = BacklightControl(new Span<byte>(bytes, 284, 2));

            settings.LimitGroupE = new Device7MLimitGroup();
            settings.LimitGroupE.Limits = new Device7MLimit[4]; // number of alarms in Group E
            for (var i = 0; i < settings.LimitGroupE.Limits.Length; i++)
            {
                // Group E entries are 8 bytes each, at offsets 288, 296, 304 and 312.
                settings.LimitGroupE.Limits[i] = LimitE(new Span<byte>(bytes, 288 + 8 * i, 8), i + 1);
            }

            settings.LimitGroup1 = new Device7MLimitGroup();
            settings.LimitGroup1.Limits = new Device7MLimit[4];
            for (var i = 0; i < settings.LimitGroup1.Limits.Length; i++)
            {
                // Group 1 entries are 4 bytes each, from offset 320. Limit12 marks them disabled,
                // and DeserializeSettings replaces each flag from byte 428 (group 2 from byte
                // 429).
                settings.LimitGroup1.Limits[i] = Limit12(new Span<byte>(bytes, 320 + 4 * i, 4), i + 1);
            }
            // Both groups must exist before the following tuple assignment, which writes DelayTime
            // and Histeresys into them from bytes 384 to 391.
            settings.LimitGroup2 = new Device7MLimitGroup();
            settings.LimitGroup2.Limits = new Device7MLimit[4];
            for (var i = 0; i < settings.LimitGroup2.Limits.Length; i++)
            {
                settings.LimitGroup2.Limits[i] = Limit12(new Span<byte>(bytes, 336 + 4 * i, 4), i + 1);
            }
            (settings.LimitGroup1.DelayTime, settings.LimitGroup1.Histeresys, settings.LimitGroup2.DelayTime, settings.LimitGroup2.Histeresys) = DelayAndHysteresis(new Span<byte>(bytes, 384, 8));

            // The two logic functions are consecutive 8-byte records at offsets 400 and 408.
            settings.LogicFunction1 = LogicFunction(new Span<byte>(bytes, 400, 8));
            settings.LogicFunction2 = LogicFunction(new Span<byte>(bytes, 408, 8));

            (settings.LimitGroup1.Limits[0].IsEnabled, settings.LimitGroup1.Limits[1].IsEnabled, settings.LimitGroup1.Limits[2].IsEnabled, settings.LimitGroup1.Limits[3].IsEnabled) = AlarmEnableFlags(bytes[428]);
            (settings.LimitGroup2.Limits[0].IsEnabled, settings.LimitGroup2.Limits[1].IsEnabled, settings.LimitGroup2.Limits[2].IsEnabled, settings.LimitGroup2.Limits[3].IsEnabled) = AlarmEnableFlags(bytes[429]);

            // OperatingMode stays at its default here and is set later from byte 460.
            settings.IrRelay = IrRelay(new Span<byte>(bytes, 432, 4));

            // The helper reads only the first 12 bytes of its 17-byte slice. Byte 460 lies inside
            // that slice but is read separately for the relay mode.
            settings.Communication = new Device7MCommunication();
            (
                settings.Communication.ModbusAddress,
                settings.Communication.ModbusSpeed,
                settings.Communication.ModbusStopBit,
                settings.Communication.ModbusParity,
                settings.Communication.MbusAddress,
                settings.Communication.MbusSpeed,
                settings.Communication.MbusSecondaryAddress
                ) = CommunicationAndBluetooth(new Span<byte>(bytes, 448, 17));

            // The int from the single byte is widened to double for the property.
            settings.IrRelay.OperatingMode = IrRelayOperatingMode(new Span<byte>(bytes, 460, 1));

            // The 39 bytes from offset 528 are copied into a new array, so indexes inside
            // DeserializeCommands are relative: index 26 is byte 554, and indexes 34 and 35 are
            // bytes 562 and 563.
            settings = DeserializeCommands(new Span<byte>(bytes, 528, 39).ToArray(), settings);

            return settings;
        }

        /// <summary>
        /// If settings is null, a fresh object is used, so the method can also decode the command
        /// area on its own.
        /// </summary>
        private static Device7MSettings DeserializeCommands(byte[] bytes, Device7MSettings settings)
        {
            if (settings == null)
            {
                settings = new Device7MSettings();
            }
            settings.DeviceNfcCommand = bytes[26];
            SettingsUpdateStatus(new Span<byte>(bytes, 34, 2));
            return settings;
        }

        /// <summary>
        /// In byte 0, bits 0x01 and 0x02 enable groups 1 and 2, 0x10 enables group E, and 0x20 and
        /// 0x40 enable the logic functions; 0x31, for example, enables group 1, group E and logic
        /// function 1. Byte 1 is the output signal and bytes 2 and 3 hold the little-endian pulse
        /// length.
        /// </summary>
        private static Device7MIrRelay IrRelay(Span<byte> data)
        {
            if (data.Length != 4)
            {
                throw new ArgumentException("data.Length for IrRelay should be 4", nameof(data));
            }
            return new Device7MIrRelay
            {
                EnableGroup1 = (data[0] & 0x01) != 0,
                EnableGroup2 = (data[0] & 0x02) != 0,
                EnableGroupE = (data[0] & 0x10) != 0,
                EnableLogicFunction1 = (data[0] & 0x20) != 0,
                EnableLogicFunction2 = (data[0] & 0x40) != 0,
                OutputSignal = data[1],
                PulseLength = T1(data.Slice(2, 2)),
            };
        }

        /// <summary>
        /// Returns the byte unsigned, from 0 to 255.
        /// </summary>
        private static int IrRelayOperatingMode(Span<byte> data)
        {
            if (data.Length != 1)
            {
                throw new ArgumentException("data.Length for IrRelayOperatingMode should be 1", nameof(data));
            }
            return T1_8b(data);
        }

        /// <summary>
        /// Bytes 0 to 3 hold the level-one password and bytes 4 to 7 the level-two password.
        /// </summary>
        private static Device7MUser User(Span<byte> data)
        {
            if (data.Length != 8)
            {
                throw new ArgumentException("data.Length for User should be 8", nameof(data));
            }
            return new Device7MUser
            {
                LevelOnePassword = T_Str4(data.Slice(0, 4)),
                LevelTwoPassword = T_Str4(data.Slice(4, 4))
            };
        }

        /// <summary>
        /// Both values are returned as raw bytes with no scaling.
        /// </summary>
        private static (int BacklightIntensity, int BacklightTimeOff) BacklightControl(Span<byte> data)
        {
            if (data.Length != 2)
            {
                throw new ArgumentException("data.Length for BacklightControl should be 2", nameof(data));
            }
            return
            (
                BacklightIntensity: data[0],
                BacklightTimeOff: data[1]
            );
        }

        /// <summary>
        /// Both halves are little-endian signed 32-bit ints read by T3.
        /// </summary>
        private static (int Settings, int CRC32) SettingsAndCRC32(Span<byte> data)
        {
            if (data.Length != 8)
            {
                throw new ArgumentException("data.Length for SettingsAndCRC32 should be 8", nameof(data));
            }
            return
            (
                Settings: T3(data.Slice(0, 4)),
                CRC32: T3(data.Slice(4, 4))
            );
        }

        /// <summary>
        /// Byte 0 is the Modbus address. Bytes 1 to 3 are speed, stop-bit and parity codes, bytes 4
        /// and 5 the M-Bus address, bytes 6 and 7 the M-Bus speed code, and bytes 8 to 11 the
        /// signed 32-bit secondary address. Any unknown code throws ApplicationException, which
        /// aborts the whole settings decode.
        /// </summary>
        private static (
            int ModbusAddress, int ModbusSpeed, int ModbusStopBit, string ModbusParity,
            int MbusAddress, int MbusSpeed, int MbusSecondaryAddress)
            CommunicationAndBluetooth(Span<byte> data)
        {
            if (data.Length != 17)
            {
                throw new ArgumentException("data.Length for CommunicationAndBluetooth should be 17", nameof(data));
            }

            // Codes 0 to 5 double from 300, so code 3 gives 2400.
            int ConvertMbusSpeed(int value)
            {
                switch (value)
                {
                    case 0: return 300;
                    case 1: return 600;
                    case 2: return 1200;
                    case 3: return 2400;
                    case 4: return 4800;
                    case 5: return 9600;
                    default: throw new ApplicationException($"Mbus speed value {value} not handled");
                }
            }

            // Codes 0 to 4 double from 1200, then codes 5, 6 and 7 give 38400, 57600 and 115200.
            int ConvertModbusSpeed(int value)
            {
                switch (value)
                {
                    case 0: return 1200;
                    case 1: return 2400;
                    case 2: return 4800;
                    case 3: return 9600;
                    case 4: return 19200;
                    case 5: return 38400;
                    case 6: return 57600;
                    case 7: return 115200;
                    default: throw new ApplicationException($"Modbus speed value {value} not handled");
                }
            }

            string ConvertModbusParity(int value)
            {
                switch (value)
                {
                    case 0: return "NO";
                    case 1: return "ODD";
                    case 2: return "EVEN";
                    default: throw new ApplicationException($"Modbus parity value {value} not handled");
                }
            }

            // Code 0 means one stop bit and code 1 means two.
            int ConvertModbusStopBit(int value)
            {
                switch (value)
                {
                    case 0: return 1;
                    case 1: return 2;
                    default: throw new ApplicationException($"Modbus stop bit value {value} not handled");
                }
            }

            return (
                data[0],
                ConvertModbusSpeed(data[1]),
                ConvertModbusStopBit(data[2]),
                ConvertModbusParity(data[3]),
                T1(data.Slice(4, 2)),
                ConvertMbusSpeed(T1(data.Slice(6, 2))),
                T3(data.Slice(8, 4)));
        }

        /// <summary>
        /// Each of the low four bits gives one flag, and higher bits are ignored. For example, 0x05
        /// gives (true, false, true, false).
        /// </summary>
        protected static (bool Event1, bool Event2, bool Event3, bool Event4) AlarmEnableFlags(byte value)
        {
            return (
                (value & 0x01) != 0,
                (value & 0x02) != 0,
                (value & 0x04) != 0,
                (value & 0x08) != 0);
        }

        /// <summary>
        /// The three bytes are returned as a boxed tuple, and byte 3 is not read.
        /// </summary>
        private static object AlarmOutput(Span<byte> data)
        {
            if (data.Length != 4)
            {
                throw new ArgumentException("data.Length for AlarmOutput should be 4", nameof(data));
            }
            return (data[0], data[1], data[2]);
        }

        /// <summary>
        /// Byte 0 is the parameter code, and any nonzero code counts as enabled. Byte 1 holds
        /// quadrant and value bits, byte 2 is a signed exponent (0xFD gives -3), and byte 3 holds
        /// tariff bits.
        /// </summary>
        private static Device7MCounter Counter(Span<byte> data, int index)
        {
            if (data.Length != 4)
            {
                throw new ArgumentException("data.Length for Counter should be 4", nameof(data));
            }

            return new Device7MCounter
            {
                IsEnabled = data[0] != 0,
                IsReset = false,
                Index = index,
                Parameter = data[0],
                TariffSelector = CreateTariffSelector(data[3]),
                Exponent = (sbyte)data[2],
                Configuration = new Device7MCounterConfiguration
                {
                    QuadrantI = (0x01 & data[1]) != 0,
                    QuadrantII = (0x02 & data[1]) != 0,
                    QuadrantIII = (0x04 & data[1]) != 0,
                    QuadrantIV = (0x08 & data[1]) != 0,
                    AbsoluteValue = (0x10 & data[1]) != 0,
                    InvertValue = (0x20 & data[1]) != 0,
                }
            };
        }

        /// <summary>
        /// Bytes 1, 3 and 7 are not read, and display fields not assigned here keep their defaults.
        /// </summary>
        private static Device7MDisplay LcdScrollParameters(Span<byte> data)
        {
            if (data.Length != 8)
            {
                throw new ArgumentException("data.Length for LcdScrollParameters should be 8", nameof(data));
            }

            var display = new Device7MDisplay();

            // Each of these throws a plain Exception if its bit is clear, so a byte 0 of 0x07
            // rejects the whole settings block.
            display.Counter1 = (data[0] & 0x01) == 0x01 ? true : throw new Exception("Counter n1 should be always active.");
            display.Counter2 = (data[0] & 0x02) == 0x02 ? true : throw new Exception("Counter n2 should be always active.");
            display.Counter3 = (data[0] & 0x04) == 0x04 ? true : throw new Exception("Counter n3 should be always active.");
            display.Counter4 = (data[0] & 0x08) == 0x08 ? true : throw new Exception("Counter n4 should be always active.");
            // All eight bits of byte 2 are used, one for each of counters 5 to 12.
            display.Counter5 = (data[2] & 0x01) == 0x01;
            display.Counter6 = (data[2] & 0x02) == 0x02;
            display.Counter7 = (data[2] & 0x04) == 0x04;
            display.Counter8 = (data[2] & 0x08) == 0x08;
            display.Counter9 = (data[2] & 0x10) == 0x10;
            display.Counter10 = (data[2] & 0x20) == 0x20;
            display.Counter11 = (data[2] & 0x40) == 0x40;
            display.Counter12 = (data[2] & 0x80) == 0x80;

            // The measurement flags use scattered bits: 0x01, 0x04, 0x10 and 0x40 of byte 4.
            display.ActivePower = (data[4] & 0x01) == 0x01;
            display.ReactivePower = (data[4] & 0x04) == 0x04;
            display.ApparentPower = (data[4] & 0x10) == 0x10;
            display.InstantaneousVoltage = (data[4] & 0x40) == 0x40;
            display.InstantaneousCurrent = (data[5] & 0x04) == 0x04;
            display.Frequency = (data[5] & 0x10) == 0x10;
            display.ActiveTarif = (data[5] & 0x20) == 0x20;
            display.PowerFactor = (data[5] & 0x40) == 0x40;
            display.PowerAngle = (data[6] & 0x01) == 0x01;
            display.ThdVoltage = (data[6] & 0x04) == 0x04;
            display.ThdCurrent = (data[6] & 0x08) == 0x08;

            return display;
        }

        /// <summary>
        /// Byte 0 is the scroll mode code (0 to 2), byte 1 the raw interval, and byte 2 the
        /// description code (0 or 1). Byte 3 is not read, and unknown codes throw.
        /// </summary>
        private static (string ScrollMode, int ScrollInterval, string CounterDescriptionMode) LcdReturnMode(Span<byte> data)
        {
            if (data.Length != 4)
            {
                throw new ArgumentException("data.Length for LcdReturnMode should be 4", nameof(data));
            }

            string ConvertCounterDescriptionMode(int v)
            {
                switch (v)
                {
                    case 0: return "OBIS";
                    case 1: return "LETTERS";
                    default: throw new ApplicationException($"Counter description code {v} not handled");
                }
            }

            byte scrollMode = data[0];
            string scrollModeString = String.Empty;
            switch (scrollMode)
            {
                case 0:
                    scrollModeString = "AUTO";
                    break;
                case 1:
                    scrollModeString = "KWH";
                    break;
                case 2:
                    scrollModeString = "HOLD";
                    break;
                default:
                    throw new Exception($"{nameof(LcdReturnMode)}: value [{scrollMode}] not handled.");
            }
            int scrollInterval = T1_8b(data.Slice(1, 1));
            string counterDescriptionMode = ConvertCounterDescriptionMode(T1_8b(data.Slice(2,1)));
            return (scrollModeString, scrollInterval, counterDescriptionMode);
        }

        /// <summary>
        /// Bytes 0 and 1 hold the unsigned parameter. In byte 2, bit 0x40 selects "GT" over "LT"
        /// and bit 0x10 sets the relay flag. Byte 3 is not read, and bytes 4 to 7 hold the signed
        /// compare value.
        /// </summary>
        private static Device7MLimit LimitE(Span<byte> data, int index)
        {
            if (data.Length != 8)
            {
                throw new ArgumentException("data.Length for LimitE should be 8", nameof(data));
            }

            return new Device7MLimit
            {
                IsEnabled = true,
                Index = index,
                Parameter = T1(data.Slice(0, 2)),
                Function = (data[2] & 0x40) == 0 ? "LT" : "GT",
                SwitchOnRelay = (data[2] & 0x10) != 0,
                CompareValue = T3(data.Slice(4, 4))
            };
        }

        /// <summary>
        /// Byte 0 is the parameter, and byte 1 uses the same 0x40 and 0x10 bits as group E. The
        /// compare value is a 16-bit unsigned number from 0 to 65535.
        /// </summary>
        protected static Device7MLimit Limit12(Span<byte> data, int index)
        {
            if (data.Length != 4)
            {
                throw new ArgumentException("data.Length for Limit12 should be 4", nameof(data));
            }

            byte d = data[1];
            return new Device7MLimit
            {
                IsEnabled = false,
                Index = index,
                Parameter = data[0],
                Function = (d & 0x40) == 0 ? "LT" : "GT",
                SwitchOnRelay = (d & 0x10) != 0,
                CompareValue = T1(data.Slice(2, 2))
            };
        }

        /// <summary>
        /// The tuple holds two delay and hysteresis pairs, for group 1 then group 2. Hysteresis
        /// uses integer division by 100, which drops the remainder, so raw 250 gives 2.
        /// </summary>
        protected static (
            int DelayTime_T_Phase1,
            int Hysteresis_H_Phase1,
            int DelayTime_T_Phase2,
            int Hysteresis_H_Phase2)
            DelayAndHysteresis(Span<byte> data)
        {
            if (data.Length != 8)
            {
                throw new ArgumentException("data.Length for DelayAndHysteresis should be 8", nameof(data));
            }
            return
            (
                DelayTime_T_Phase1: T1(data.Slice(0, 2)),
                Hysteresis_H_Phase1: T1(data.Slice(2, 2)) / 100,
                DelayTime_T_Phase2: T1(data.Slice(4, 2)),
                Hysteresis_H_Phase2: T1(data.Slice(6, 2)) / 100
            );
        }

        /// <summary>
        /// Bytes 0 to 3 are raw parameters and bytes 4 to 6 are function codes; byte 7 is not read.
        /// A code other than 0 or 1 throws NotImplementedException.
        /// </summary>
        protected static Device7MLogicFunction LogicFunction(Span<byte> data)
        {
            if (data.Length != 8)
            {
                throw new ArgumentException("data.Length for LogicFunction should be 8", nameof(data));
            }

            string FunctionToString(int function)
            {
                switch (function)
                {
                    case 0:
                        return "AND";
                    case 1:
                        return "OR";
                    default:
                        throw new NotImplementedException($"Function {function} not handled.");
                }
            }

            return new Device7MLogicFunction
            {
                Parameter1 = data[0],
                Parameter2 = data[1],
                Parameter3 = data[2],
                Parameter4 = data[3],
                Function1 = FunctionToString(data[4]),
                Function2 = FunctionToString(data[5]),
                Function3 = FunctionToString(data[6])
            };
        }

        /// <summary>
        /// Adds one message per recognised bit. Any of the low four bits gives the single
        /// data-value message, bits 0x20 and 0x2000 give the same text, as do 0x40 and 0x4000, and
        /// bits 0x10 and 0x0200 to 0x1000 add nothing. For example, status 0x0021 yields two
        /// messages.
        /// </summary>
        private static IEnumerable<string> SettingsUpdateStatus(Span<byte> bytes)
        {
            if (bytes.Length != 2)
            {
                throw new ArgumentException("data.Length for SettingsUpdateStatus should be 2", nameof(bytes));
            }

            List<string> updateStatuses = new List<string>();
            int status = T1(bytes);
            if ((status & 0x000F) != 0)
            {
                updateStatuses.Add("# of data value errors (checked for command " + 1 + ", "
                                    + 32 + " and " + 128 + ")");
            }
            if ((status & 0x0020) != 0)
            {
                updateStatuses.Add("Password L1 error (checked for command " + 4 + " or " + 8 + ")");
            }
            if ((status & 0x0040) != 0)
            {
                updateStatuses.Add("Password L2 error (checked for command " + 1 + ")");
            }
            if ((status & 0x0080) != 0)
            {
                updateStatuses.Add("MSG4 data CRC error (211 2..3) (checked for command " + 1 + ")");
            }
            if ((status & 0x0100) != 0)
            {
                updateStatuses.Add("Installation password error (checked for command " + 128 + ")");
            }
            if ((status & 0x2000) != 0)
            {
                updateStatuses.Add("Password L1 error (checked for command " + 4 + " or " + 8 + ")");
            }
            if ((status & 0x4000) != 0)
            {
                updateStatuses.Add("Password L2 error (checked for command " + 1 + ")");
            }
            if ((status & 0x8000) != 0)
            {
                updateStatuses.Add("MSG4 passwords CRC error (211 0..1) (checked for command " + 1 + ")");
            }
            return updateStatuses;
        }

        /// <summary>
        /// Tariff switch off status - on each bit - 1 is ON, 0 is OFF
        /// </summary>
        private static Device7MCounterTariffSelector CreateTariffSelector(int value)
        {
            // Bits 0x01 to 0x20 map to tariffs 1 to 6, so 0x05 sets Tariff1 and Tariff3.
            return new Device7MCounterTariffSelector()
            {
                Tariff1 = (0x01 & value) != 0,
                Tariff2 = (0x02 & value) != 0,
                Tariff3 = (0x04 & value) != 0,
                Tariff4 = (0x08 & value) != 0,
                Tariff5 = (0x10 & value) != 0,
                Tariff6 = (0x20 & value) != 0
            };
        }

        /// <summary>
        /// Combines the first two bytes little-endian into an unsigned value from 0 to 65535, so
        /// 0x34 0x12 gives 4660. Any further bytes are ignored, and a shorter span throws.
        /// </summary>
        public static int T1(Span<byte> data)
        {
            return data[1] << 8 | data[0];
        }

        /// <summary>
        /// The sbyte cast makes 0xFF read as -1.
        /// </summary>
        protected static int T2_8b(Span<byte> data)
        {
            return (sbyte)data[0];
        }

        /// <summary>
        /// The shift by 24 puts data[3] in the sign bit, so FF FF FF FF gives -1, while 0x10 0x27
        /// 0x00 0x00 gives 10000.
        /// </summary>
        protected static int T3(Span<byte> data)
        {
            return data[3] << 24 | data[2] << 16 | data[1] << 8 | data[0];
        }

        /// <summary>
        /// Returns the first byte unsigned, from 0 to 255.
        /// </summary>
        protected static int T1_8b(Span<byte> data)
        {
            return data[0];
        }

        /// <summary>
        /// Each byte becomes the char with the same code, so zero bytes become '\0' characters in
        /// the string.
        /// </summary>
        private static string T_Str4(Span<byte> data)
        {
            if (data.Length != 4)
            {
                throw new ArgumentException("data.Length for T_Str4 should be 4", nameof(data));
            }
            return new string(
                new[] { (char)data[0], (char)data[1], (char)data[2], (char)data[3] });
        }
    }
}
