/*
 * Converts Device8402Data, which holds the timer settings of two channels, to and from a 28-byte
 * configuration block. Serialize starts from the buffer the base serializer builds. It puts the
 * command and an optional PIN in the first four bytes, then each channel's function, scales, count
 * mode, flags and two 16-bit times, and ends with a CRC16. Deserialize reads the same positions
 * back and uses each channel's TimesRequired result to decide how many times to load. JsonToData
 * builds the same data type from JSON, and GetNfcCommand picks the command to send with it.
 */
using System;

namespace GarlaVia
{
    public class Device8402Serializer : DeviceNfcFinderSerializer
    {
        public override int InfoOffset => 0;

        public override int ReadOffset => 32;

        public override int WriteOffset => 96;

        /// <summary>
        /// Covers indices 0 through 27, the highest index either method writes or reads;
        /// Deserialize rejects anything shorter.
        /// </summary>
        public override int ConfigSize => 28;

        public override bool CheckTag(string tag)
        {
            return DeviceInfo.Is8402FamilyTag(tag);
        }

        public override byte[] Serialize(DeviceNfc data, NfcCommand? command, string pin, byte[] startingBuffer = null, bool toInnerRepresentation = false, Microsoft.Extensions.Logging.ILogger logger = null)
        {
            if (!(data is Device8402Data))
            {
                throw new ArgumentNullException("Data to serialize is not an instance of Device8402Data.");
            }
            if (!command.HasValue)
            {
                throw new ArgumentNullException("command");
            }
            Device8402Data data1 = data as Device8402Data;
            // Validation runs before any buffer is built, so invalid data throws without touching
            // bytes.
            if (!data1.IsValid(null))
            {
                throw new InvalidOperationException("Device8402Data is not valid.");
            }
            // Bytes this method never writes, 22 through 25, keep whatever the base serializer
            // placed there.
            byte[] buffer = base.Serialize(data, command, pin, null, false, null);
            buffer[0] = (byte)command.Value;
            // Bytes 1 to 3 are cleared first, so without a usable PIN the flag bit and both PIN
            // bytes stay zero.
            buffer[1] = 0x00;
            buffer[2] = 0x00;
            buffer[3] = 0x00;
            int pin1, pin2;
            // The PIN must be exactly four characters whose two halves each parse as int; "1234"
            // gives pin1 12 and pin2 34, stored as byte 2 = 34 and byte 3 = 12, with bit 0x01 set
            // in byte 1.
            if (pin != null && pin.Length == 4 && int.TryParse(pin.Substring(0, 2), out pin1) && int.TryParse(pin.Substring(2, 2), out pin2))
            {
                buffer[1] = (byte)(buffer[1] | 0x01);
                buffer[2] = (byte)pin2;
                buffer[3] = (byte)pin1;
            }
            buffer[4] = (byte)data1.Channel1.Function;
            buffer[5] = (byte)data1.Channel1.T1.Scale;
            buffer[6] = (byte)data1.Channel1.T2.Scale;
            buffer[7] = (byte)data1.Channel1.CountMode;
            buffer[8] = (byte)(data1.Channel1.PauseEnabled ? 0x01 : 0x00);
            // This scratch array is reused for every 16-bit time value below.
            byte[] twoBytes = new byte[2];
            // PutInt16 fills twoBytes, then its two bytes go into the buffer in reverse order;
            // Deserialize fills twoBytes from the higher index first, which undoes the swap so a
            // round trip gives the same value.
            BitUtils.PutInt16(data1.Channel1.T1.ScaleToDevice(), twoBytes, 0, false);
            buffer[9] = twoBytes[1];
            buffer[10] = twoBytes[0];
            BitUtils.PutInt16(data1.Channel1.T2.ScaleToDevice(), twoBytes, 0, false);
            buffer[11] = twoBytes[1];
            buffer[12] = twoBytes[0];
            // Channel 2 uses the same layout as channel 1, shifted by 9 bytes to indices 13 to 21.
            buffer[13] = (byte)data1.Channel2.Function;
            buffer[14] = (byte)data1.Channel2.T1.Scale;
            buffer[15] = (byte)data1.Channel2.T2.Scale;
            buffer[16] = (byte)data1.Channel2.CountMode;
            buffer[17] = (byte)(data1.Channel2.PauseEnabled ? 0x01 : 0x00);
            BitUtils.PutInt16(data1.Channel2.T1.ScaleToDevice(), twoBytes, 0, false);
            buffer[18] = twoBytes[1];
            buffer[19] = twoBytes[0];
            BitUtils.PutInt16(data1.Channel2.T2.ScaleToDevice(), twoBytes, 0, false);
            buffer[20] = twoBytes[1];
            buffer[21] = twoBytes[0];
            // The reset flags sit apart from the other channel fields, after the untouched gap at
            // 22 to 25.
            buffer[26] = (byte)(data1.Channel1.ResetEnabled ? 0x01 : 0x00);
            buffer[27] = (byte)(data1.Channel2.ResetEnabled ? 0x01 : 0x00);
            // The CRC16 is computed from index 0 only after every field is written and is stored
            // at index 2; anything written to the buffer after this would not be covered.
            BitUtils.PutInt16(BitUtils.CRC16(buffer, 0), buffer, 2, false);
            return buffer;
        }

        public override DeviceNfc Deserialize(byte[] config, string tag = null, Microsoft.Extensions.Logging.ILogger logger = null)
        {
            // Too-short input throws before any byte is read; bytes 0 to 3, which hold the command
            // and PIN, are never read here.
            if (config.Length < ConfigSize)
            {
                throw new ArgumentNullException("config");
            }
            Device8402Data data = new Device8402Data();
            byte[] twoBytes = new byte[2];
            data.Channel1.Function = (SmartTimerFunction)config[4];
            // TimesRequired is called after Function is set from byte 4; a result of 0, 1 or 2
            // sets how many times are loaded, and any unused time is set to null. Any other result
            // leaves T1 and T2 as the new object created them.
            switch (data.Channel1.TimesRequired())
            {
                case 0:
                    {
                        data.Channel1.T1 = null;
                        data.Channel1.T2 = null;
                        break;
                    }
                case 1:
                    {
                        data.Channel1.T1.Scale = (SmartTimerScale)config[5];
                        // Bytes are copied in reverse order to match the swap Serialize applies.
                        twoBytes[0] = config[10];
                        twoBytes[1] = config[9];
                        data.Channel1.T1.ScaleFromDevice(BitUtils.GetInt16(twoBytes, 0, false));
                        data.Channel1.T2 = null;
                        break;
                    }
                case 2:
                    {
                        data.Channel1.T1.Scale = (SmartTimerScale)config[5];
                        twoBytes[0] = config[10];
                        twoBytes[1] = config[9];
                        data.Channel1.T1.ScaleFromDevice(BitUtils.GetInt16(twoBytes, 0, false));
                        data.Channel1.T2.Scale = (SmartTimerScale)config[6];
                        twoBytes[0] = config[12];
                        twoBytes[1] = config[11];
                        data.Channel1.T2.ScaleFromDevice(BitUtils.GetInt16(twoBytes, 0, false));
                        break;
                    }
            }
            // Each flag decodes as true only for exactly 0x01; any other byte gives false.
            data.Channel1.CountMode = (SmartTimerCountMode)config[7];
            data.Channel1.PauseEnabled = (config[8] == 0x01);
            data.Channel1.ResetEnabled = (config[26] == 0x01);
            // Channel 2 is decoded the same way from indices 13 to 21 and 27.
            data.Channel2.Function = (SmartTimerFunction)config[13];
            switch (data.Channel2.TimesRequired())
            {
                case 0:
                    {
                        data.Channel2.T1 = null;
                        data.Channel2.T2 = null;
                        break;
                    }
                case 1:
                    {
                        data.Channel2.T1.Scale = (SmartTimerScale)config[14];
                        twoBytes[0] = config[19];
                        twoBytes[1] = config[18];
                        data.Channel2.T1.ScaleFromDevice(BitUtils.GetInt16(twoBytes, 0, false));
                        data.Channel2.T2 = null;
                        break;
                    }
                case 2:
                    {
                        data.Channel2.T1.Scale = (SmartTimerScale)config[14];
                        twoBytes[0] = config[19];
                        twoBytes[1] = config[18];
                        data.Channel2.T1.ScaleFromDevice(BitUtils.GetInt16(twoBytes, 0, false));
                        data.Channel2.T2.Scale = (SmartTimerScale)config[15];
                        twoBytes[0] = config[21];
                        twoBytes[1] = config[20];
                        data.Channel2.T2.ScaleFromDevice(BitUtils.GetInt16(twoBytes, 0, false));
                        break;
                    }
            }
            data.Channel2.CountMode = (SmartTimerCountMode)config[16];
            data.Channel2.PauseEnabled = (config[17] == 0x01);
            data.Channel2.ResetEnabled = (config[27] == 0x01);
            return data;
        }

        public override DeviceNfc JsonToData(string config)
        {
            // Unlike Serialize, this path does not call IsValid on the result.
            return JsonSupport.Deserialize<Device8402Data>(config);
        }

        public override NfcCommand GetNfcCommand(DeviceNfc data)
        {
            // Returns UpdateParameters whatever data is passed in.
            return NfcCommand.UpdateParameters;
        }
    }
}
