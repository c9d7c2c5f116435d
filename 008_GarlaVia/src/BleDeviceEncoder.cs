/*
 * Builds authenticated BLE frames for one device and checks received byte frames against per-tag
 * layout rules. CreateWithKey picks a subclass from device.Tag. Init stores the device, key and
 * optional key store and derives a six-byte prefix from the device address. The Encode methods
 * first update Key.Counter, either through KeyStore.UpdateKeyCounter or, in EncodeCommand and
 * EncodeFirmwareUpdate when no key store or key handle is set, locally. They then build a 13-byte
 * nonce from the prefix and counter and append a four-byte AES-CCM tag computed over the frame as
 * associated data, so frame bytes are authenticated but not encrypted. The static IsValid methods
 * need no instance and only inspect lengths and field ranges.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace GarlaVia {
    public class BleDeviceEncoder {
        public IDevice Device { get; private set; }
        public IKey Key { get; private set; }

        /// <summary>
        /// Optional. When it is null or Key.Handle is null, EncodeCommand and EncodeFirmwareUpdate
        /// step the counter locally with IncrementKeyCounter instead.
        /// </summary>
        protected IKeyStore KeyStore;

        /// <summary>
        /// Six bytes set by Init: two fixed bytes, then address bytes 2 to 5 (or zeros). Both
        /// CreateIV overloads copy them to the start of every nonce.
        /// </summary>
        private byte[] hwaddr;

        /// <summary>
        /// The new() constraint lets any subclass with a public parameterless constructor be built.
        /// The key store is left null, so EncodeCommand and EncodeFirmwareUpdate then use
        /// IncrementKeyCounter.
        /// </summary>
        public static TEncoder CreateWithNewMasterKey<TEncoder>(IDevice device, IKey masterKey)
            where TEncoder : BleDeviceEncoder, new() {
            if (device == null) {
                throw new ArgumentNullException("device");
            }

            return (TEncoder)new TEncoder().Init(device, masterKey, null);
        }

        public static BleDeviceEncoder CreateWithKey(IDevice device, IKey key, IKeyStore keyStore = null) {
            if (device == null) {
                throw new ArgumentNullException("device");
            }

            if (key == null) {
                throw new ArgumentNullException("key");
            }

            // Tags map to encoder subclasses. "12B2" never receives the key store even when one is
            // passed, and any unlisted tag raises NotSupportedException.
            switch (device.Tag) {
                case "1372":
                case "1321":
                case "1322":
                case "13S2":
                    return new Device13xxEncoder().Init(device, key, keyStore);
                case "1571":
                case "1521":
                case "1521LED":
                    return new Device15xxEncoder().Init(device, key, keyStore);
                case "GATEWAY":
                    return new GatewayEncoder().Init(device, key, keyStore);
                case "12B2":
                    return new Device12B2Encoder().Init(device, key, null);
                case "1YP2":
                    return new Device1YxxEncoder().Init(device, key, keyStore);
                default:
                    throw new NotSupportedException("Device " + device.Tag + " doesn't support common BLE encoder");
            }
        }

        /// <summary>
        /// Protected, so instances come from the static factories, which call Init right after
        /// construction.
        /// </summary>
        protected BleDeviceEncoder() {
        }

        /// <summary>
        /// Returns this so the factories can chain it after construction and cast the result to the
        /// requested subclass.
        /// </summary>
        protected BleDeviceEncoder Init(IDevice device, IKey key, IKeyStore keyStore) {
            Device = device;
            Key = key;
            KeyStore = keyStore;

            // Drops the first two address bytes and needs the next four, so an address shorter
            // than six bytes throws IndexOutOfRangeException below. A null device or null address
            // gives a zeroed tail instead.
            var address = device?.GetAddressBytes()?.Skip(2)?.ToArray();
            if (address != null) {
                hwaddr = new byte[] { 0x05, 0x61, address[0], address[1], address[2], address[3] };
            }
            else {
                hwaddr = new byte[] { 0x05, 0x61, 0x00, 0x00, 0x00, 0x00 };
            }

            return this;
        }

        /// <summary>
        /// Nonce layout: bytes 0–5 come from hwaddr, 6–9 from Key.Counter via BitUtils.PutInt32,
        /// and 10–12 stay zero. Thirteen bytes is the longest nonce AES-CCM accepts.
        /// </summary>
        protected byte[] CreateIV() {
            var r = new byte[13];
            Array.Copy(hwaddr, r, 6);
            BitUtils.PutInt32(Key.Counter, r, 6);
            return r;
        }

        /// <summary>
        /// Same layout, but the four counter bytes come from the caller's array. Only its first
        /// four bytes are used, and a shorter array makes Array.Copy throw.
        /// </summary>
        protected byte[] CreateIV(byte[] counter) {
            var r = new byte[13];
            Array.Copy(hwaddr, r, 6);
            Array.Copy(counter, 0, r, 6, 4);
            return r;
        }

        /// <summary>
        /// Writes four fixed bytes, then nonce bytes 6–9 (left zero when iv is null), then value at
        /// index 8. Data follows from index 9, and extraLength adds trailing zero bytes; with no
        /// data and no extra the buffer is 9 bytes.
        /// </summary>
        protected static byte[] CreateInputBufferForAdv(byte[] iv, byte value, byte[] data = null, int extraLength = 0) {
            var buffer = new byte[9 + (data != null ? data.Length : 0) + extraLength];
            buffer[0] = 0x0c;
            buffer[1] = 0xff;
            buffer[2] = 0x61;
            buffer[3] = 0x05;
            if (iv != null) {
                buffer[4] = iv[6];
                buffer[5] = iv[7];
                buffer[6] = iv[8];
                buffer[7] = iv[9];
            }

            buffer[8] = value;
            if (data != null) {
                Array.Copy(data, 0, buffer, 9, data.Length);
            }

            return buffer;
        }

        /// <summary>
        /// Runs AES-CCM with a 32-bit MAC, feeding the whole buffer as associated data and no
        /// plaintext, so DoFinal emits only the four-byte tag. The result has ib's length: ib minus
        /// its first four bytes, then the tag. A 9-byte buffer thus becomes counter(4), value,
        /// tag(4), which is the non-MQTT layout the validators below read.
        /// </summary>
        protected byte[] EncodeInputBufferForAdv(byte[] iv, byte[] ib) {
            var tag = new byte[4];
            var cipher = new CcmBlockCipher(new AesEngine());
            cipher.Init(true, new AeadParameters(new KeyParameter(Key.Secret), 32, iv));
            cipher.ProcessAadBytes(ib, 0, ib.Length);
            cipher.DoFinal(tag, 0);

            var result = new byte[ib.Length];
            Array.Copy(ib, 4, result, 0, ib.Length - 4);
            Array.Copy(tag, 0, result, ib.Length - 4, 4);
            return result;
        }

        /// <summary>
        /// Requires KeyStore to be set; this method has no local-counter path.
        /// </summary>
        public async Task<byte[]> EncodeScenarioButton(int buttonIndex, bool isPressed) {
            await KeyStore.UpdateKeyCounter(Key, 0);

            var iv = CreateIV();
            // Bit 0 carries the pressed flag and bit buttonIndex marks the button; e.g. index 2
            // pressed gives 1 | 4 = 0x05. A negative index yields 0, the only value
            // IsValidScenario accepts.
            var v = buttonIndex >= 0 ? (byte)((isPressed ? 1 : 0) | (1 << buttonIndex)) : (byte)0;
            var ib = CreateInputBufferForAdv(iv, v);
            return EncodeInputBufferForAdv(iv, ib);
        }

        /// <summary>
        /// length, when given, sets the total frame size and must be at least payload.Length + 5
        /// (command byte, four counter bytes, payload).
        /// </summary>
        public async Task<byte[]> EncodeCommand(byte command, byte[] payload, int? length = null) {
            if (payload == null) {
                throw new ArgumentNullException("payload");
            }

            if (length.HasValue && (length < payload.Length + 5)) {
                throw new ArgumentException("should be greater then payload.Length + 5", "length");
            }

            if ((KeyStore != null) && (Key.Handle != null)) {
                await KeyStore.UpdateKeyCounter(Key, 0);
            }
            else {
                Key.Counter = IncrementKeyCounter(Key.Counter);
            }

            var iv = CreateIV();
            // Frame: command at 0, counter bytes 1–4, payload from 5, zero padding up to length.
            // With length 32 this gives the 32-byte size IsValidCommand requires, and its fields
            // at 21–27 fall on payload bytes 16–22.
            var ib = new byte[length ?? payload.Length + 5];
            ib[0] = command;
            Array.Copy(iv, 6, ib, 1, 4);
            Array.Copy(payload, 0, ib, 5, payload.Length);

            var tag = new byte[4];
            var cipher = new CcmBlockCipher(new AesEngine());
            cipher.Init(true, new AeadParameters(new KeyParameter(Key.Secret), 32, iv));
            cipher.ProcessAadBytes(ib, 0, ib.Length);
            cipher.DoFinal(tag, 0);
            // The tag is copied over the last four bytes after the MAC was computed over the
            // buffer as it stood, those bytes included. With length 32 it lands at 28–31.
            Array.Copy(tag, 0, ib, ib.Length - 4, 4);
            return ib;
        }

        /// <summary>
        /// Frame: payload, four counter bytes, four-byte tag, then extraLength zero bytes. An
        /// 11-byte payload with no extra gives 19 bytes and a 12-byte one gives 20, the sizes
        /// IsValidFirmwareUpgradeLength and IsValidFirmwareUpgradeData check.
        /// </summary>
        public async Task<byte[]> EncodeFirmwareUpdate(byte[] payload, int extraLength) {
            if (payload == null) {
                throw new ArgumentNullException("payload");
            }

            if ((KeyStore != null) && (Key.Handle != null)) {
                await KeyStore.UpdateKeyCounter(Key, 0);
            }
            else {
                Key.Counter = IncrementKeyCounter(Key.Counter);
            }

            var iv = CreateIV();
            var ib = new byte[(payload.Length + 8 + extraLength)];
            Array.Copy(payload, 0, ib, 0, payload.Length);
            Array.Copy(iv, 6, ib, payload.Length, 4);

            var tag = new byte[4];
            var cipher = new CcmBlockCipher(new AesEngine());
            cipher.Init(true, new AeadParameters(new KeyParameter(Key.Secret), 32, iv));
            // Only payload and counter are authenticated; the tag slot and the trailing extra
            // bytes are left out of the MAC.
            cipher.ProcessAadBytes(ib, 0, ib.Length - 4 - extraLength);
            cipher.DoFinal(tag, 0);
            Array.Copy(tag, 0, ib, ib.Length - 4 - extraLength, 4);
            return ib;
        }

        /// <summary>
        /// Adds one, then adds 128 if the low byte fell below 128, so for non-negative input the
        /// result's low byte stays in 128–255. Traces: 200 gives 201; 255 gives 256, whose low byte
        /// is 0, so 384 (low byte 0x80); 0 gives 129.
        /// </summary>
        private static int IncrementKeyCounter(int counter) {
            counter += 1;
            if ((counter % 256) < 128) {
                counter += 128;
            }

            return counter;
        }

        /// <summary>
        /// The checks short-circuit left to right, so header and value bytes are read only after
        /// the length matches. Non-MQTT frames are 9 bytes with no header check and the value at
        /// index 4. MQTT frames are 13 bytes that start with the four fixed bytes
        /// CreateInputBufferForAdv writes and hold the value at index 8. Tags outside the listed
        /// ones throw ApplicationException.
        /// </summary>
        public static bool IsValidCommandAdv(string deviceTag, int deviceFirmwareVersion, int gatewayFirmwareVersion, byte[] data, bool isMqtt) {
            return IsValidLength() && IsValidHeader() && IsValidValue();

            // private functions

            bool IsValidLength() {
                return !isMqtt ? data.Length == 9 : data.Length == 13;
            }

            bool IsValidHeader() {
                return !isMqtt ? true : (data[0] == 0x0c) && (data[1] == 0xff) && (data[2] == 0x61) && (data[3] == 0x05);
            }

            bool IsValidValue() {
                int i = !isMqtt ? 4 : 8;
                var v = data[i];

                switch (deviceTag) {
                    case "1372":
                    case "1321":
                    case "1322":
                        return IsValidButtonPress();
                    case "1571":
                    case "1521":
                    case "1521LED":
                        return IsValidPercentage(v);
                    case "13S2":
                        // For "13S2" the rule depends on firmware: below 16 the value is a button
                        // mask, from 16 on a percentage.
                        return (deviceFirmwareVersion < 16) ? IsValidButtonPress() : IsValidPercentage(v);
                    default:
                        throw new ApplicationException("Device with tag " + deviceTag + " not handled.");
                }

                bool IsValidButtonPress() {
                    // (v | 0x07) == 0x07 allows only bits 0–2, so valid values are 0 to 7.
                    bool isValidButton = ((v & 0x80) == 0) && ((v | 0x07) == 0x07);
                    return isValidButton;
                }
            }
        }

        /// <summary>
        /// Values with bit 7 clear pass unchecked. With bit 7 set, the low seven bits must be at
        /// most 100: 0xB2 (50) passes and 0xE5 (101) fails.
        /// </summary>
        private static bool IsValidPercentage(byte value) {
            if ((value & 0x80) != 0) {
                value &= 0x7f;
                return (value >= 0) && !(value > 100);
            }
            else {
                return true;
            }
        }

        /// <summary>
        /// Uses the same length and header rules as IsValidCommandAdv, but the value byte must be
        /// 0.
        /// </summary>
        public static bool IsValidScenario(int gatewayFirmwareVersion, byte[] data, bool isMqtt) {
            return IsValidLength() && IsValidHeader() && IsValidValue();

            // private functions

            bool IsValidLength() {
                return !isMqtt ? data.Length == 9 : data.Length == 13;
            }

            bool IsValidHeader() {
                return !isMqtt ? true : (data[0] == 0x0c) && (data[1] == 0xff) && (data[2] == 0x61) && (data[3] == 0x05);
            }

            bool IsValidValue() {
                int i = !isMqtt ? 4 : 8;
                return (data[i] == 0);
            }
        }

        /// <summary>
        /// Accepts only 9-byte frames whose bytes 5–8 are all zero; that is where
        /// EncodeInputBufferForAdv puts the tag in a 9-byte frame.
        /// </summary>
        public static bool IsValidAwake(int gatewayFirmwareVersion, byte[] data) {
            if (IsValidLength() && IsValidEmptySignature()) {
                return true;
            }

            return false;

            // private functions

            bool IsValidLength() {
                return data.Length == 9;
            }

            bool IsValidEmptySignature() {
                return (data[5] == 0x00) && (data[6] == 0x00) && (data[7] == 0x00) && (data[8] == 0x00);
            }
        }

        /// <summary>
        /// Needs exactly 32 bytes before any field is read, and byte 0 selects which field checks
        /// apply; unknown commands fail. Field offsets: 21 channel (&gt;0), 22 one of 3/5/9/17, 23
        /// index, 24 button, 25 scenario 1–8, 26–27 values.
        /// </summary>
        public static bool IsValidCommand(string deviceTag, int deviceFirmwareVersion, int gatewayFirmwareVerion, byte[] data) {
            if (!IsValidLength()) {
                return false;
            }

            byte cmd = data[0];
            byte button = data[24];
            switch (cmd) {
                case 0x10:
                    return IsValidChannel() && IsValidButton();
                case 0x50:
                    return true;
                case 0x51:
                    return IsValidIndex();
                case 0x52:
                    return true;
                case 0x53:
                    return IsValidIndex();
                case 0x60:
                    // For 0x60 the button byte picks the variant. 0 or 1 need channel, pls, index
                    // and button; 2 needs pls, button and scenario; anything else fails.
                    switch (button) {
                        case 0x00:
                        case 0x01:
                            return IsValidChannel() && IsValidPls() && IsValidIndex() && IsValidButton();
                        case 0x02:
                            return IsValidPls() && IsValidButton() && IsValidScenario();
                        default:
                            return false;
                    }
                case 0x61:
                    return IsValidChannel() && IsValidIndex();
                case 0x63:
                    return IsValidScenario() && IsValidValue(data[26]) && IsValidValue(data[27]);
                case 0x64:
                    return IsValidScenario();
                case 0x70:
                    return true;
                case 0x71:
                    // 0x71 and 0x72 split on the button byte the same way, accepting only 0 and 2.
                    return button == 0x00 ? IsValidIndex() : button == 0x02 ? IsValidScenario() : false;
                case 0x72:
                    return button == 0x00 ? IsValidChannel() && IsValidPls() && IsValidIndex() : button == 0x02 ? IsValidPls() && IsValidScenario() : false;
                default:
                    return false;
            }

            bool IsValidLength() {
                return (data.Length == 32);
            }

            bool IsValidChannel() {
                return (data[21] > 0);
            }

            bool IsValidIndex() {
                byte i = data[23];
                // Commands 0x60 and 0x72 use a family range, 1–4 for the 13xx family and 1–16 for
                // 15xx, and throw for other tags. Every other command uses 1–10.
                if ((cmd == 0x60) || (cmd == 0x72)) {
                    if (DeviceInfo.Is13xxFamilyTag(deviceTag)) {
                        return ((i >= 1) && !(i > 4));
                    }
                    else if (DeviceInfo.Is15xxFamilyTag(deviceTag)) {
                        return ((i >= 1) && !(i > 16));
                    }
                    else {
                        throw new ApplicationException("Device tag " + deviceTag + " not handled.");
                    }
                }
                else {
                    return ((i >= 1) && !(i > 10));
                }
            }

            bool IsValidButton() {
                if (cmd == 0x60) {
                    return (button == 0x00) || (button == 0x01) || (button == 0x02);
                }
                else {
                    // Outside 0x60, only command 0x10 with button 0 or 1 passes.
                    return (cmd == 0x10) && ((button == 0) || button == 1);
                }
            }

            bool IsValidPls() {
                var pls = data[22];
                switch (pls) {
                    case 3:
                    case 5:
                    case 9:
                    case 17:
                        return true;
                }

                return false;
            }

            bool IsValidScenario() {
                byte s = data[25];
                return ((s >= 1) && !(s > 8));
            }

            // 0xff, 0 and 1 always pass. For the 15xx family, and for "13S2" from firmware 16 on,
            // IsValidPercentage also admits any byte with bit 7 clear, plus bit-7 bytes whose low
            // seven bits are at most 100.
            bool IsValidValue(byte value) {
                bool b = value == 0xff;
                b |= value == 0x00;
                b |= value == 0x01;
                if ((DeviceInfo.Is15xxFamilyTag(deviceTag)) || (deviceTag == "13S2" && (deviceFirmwareVersion >= 16))) {
                    b |= IsValidPercentage(value);
                }
                return b;
            }
        }

        public static bool IsValidChannel1(string deviceTag, int deviceFirmwareVersion, int gatewayFirmwareVerion, byte[] data) {
            return IsValidChannel(deviceTag, deviceFirmwareVersion, gatewayFirmwareVerion, data, 1);
        }

        public static bool IsValidChannel2(string deviceTag, int deviceFirmwareVersion, int gatewayFirmwareVerion, byte[] data) {
            return IsValidChannel(deviceTag, deviceFirmwareVersion, gatewayFirmwareVerion, data, 2);
        }

        /// <summary>
        /// Checks a 32-byte channel frame per tag. "1571", "1521", "1521LED", "1321" and "13S2"
        /// accept only channel 1 and throw for others; "1372" and "1322" take any channel; "1YP2"
        /// needs data[5] to be 0 or 1; unknown tags return false.
        /// </summary>
        public static bool IsValidChannel(string deviceTag, int deviceFirmwareVersion, int gatewayFirmwareVerion, byte[] data, int channel) {
            bool IsValidLength() {
                return (data.Length == 32);
            }

            bool IsValidFunction() {
                var f = data[5];
                // 0xff at data[5] passes as a function and also skips the parameter checks.
                if (f == 0xff) {
                    return true;
                }
                // Any other byte must equal the Code of a function listed for this tag and
                // channel.
                return Device13xxFunction.ByPosition(deviceTag, channel).Select(x => x.Code).Any(x => x == f);
            }

            bool IsValidParameter(int p) {
                var f = data[5];
                if (f == 0xff) {
                    return true;
                }
                // Runs after IsValidFunction in the && chain of IsValidLength1372, so f is a code
                // already found for this tag. When the function has parameter 1 or 2, data[6] or
                // data[7] respectively must be 1–223.
                var t = Device13xxFunction.ByCode[f];
                var hasParameter = (p == 1) ? t.HasParameterT1 : t.HasParameterT2;
                if (hasParameter) {
                    var v = data[6 + (p - 1)];
                    return (v >= 1 && !(v > 223));
                }
                else {
                    return true;
                }
            }

            bool IsValidThreshold() {
                // Only "13S2" checks data[24] (0–30), and only "1321" checks data[25] (0 or 1);
                // other tags pass both.
                if (deviceTag == "13S2") {
                    var v = data[24];
                    return (v >= 0 && !(v > 30));
                }
                return true;
            }

            bool IsValidReaction() {
                if (deviceTag == "1321") {
                    var v = data[25];
                    return (v == 0 || v == 1);
                }
                return true;
            }

            switch (deviceTag) {
                case "1571":
                case "1521":
                case "1521LED":
                    if (channel == 1) {
                        return IsValidLength1571(); 
                    }
                    else {
                        throw new ApplicationException(String.Format("Channel {0} not handled for device {1}", channel, deviceTag));
                    }
                case "1372":
                case "1322":
                    return IsValidLength1372();
                case "1321":
                case "13S2":
                    if (channel == 1) {
                        return IsValidLength1372();
                    }
                    throw new ApplicationException(String.Format("Channel {0} not handled for device {1}", channel, deviceTag));
                case "1YP2":
                    return IsValidLength1Yxx();
                default:
                    return false;
            }

            // These local functions sit after the switch that calls them, which C# allows anywhere
            // in the method body.
            bool IsValidLength1372() {
                return (IsValidLength() && IsValidFunction() && IsValidParameter(1) && IsValidParameter(2) && IsValidThreshold() && IsValidReaction());
            }

            bool IsValidLength1Yxx() {
                return (IsValidLength() && IsValidValue1Yxx());
            }

            bool IsValidValue1Yxx() {
                var v = data[5];
                return (v == 0 || v == 1);
            }

            bool IsValidLength1571() {
                return (IsValidLength() && IsValuePercentage1571() && IsValidParameter1571() && IsValidHighNibble1571());
            }

            // data[5] must be from 5 to 60, or from 1 to 60 for "1521LED".
            bool IsValuePercentage1571() {
                var v = data[5];
                int min = 5;
                if (deviceTag == "1521LED") {
                    min = 1;
                }
                return (v >= min && !(v > 60));
            }

            bool IsValidParameter1571() {
                var p = data[6];

                // Splits data[6] into the low nibble, bits 4–5 and bits 6–7, and range-checks each
                // part.
                var lsn = p & 0x0f;
                bool b = lsn >= 0 && !(lsn > 0x0f);
                var m = (p & 0x30) >> 4;
                b &= (m >= 0 && !(m > 3));
                var h = (p & 0xc0) >> 6;
                b &= (h >= 0 && !(h > 3));

                return b;
            }

            bool IsValidHighNibble1571() {
                // The nibble BitUtils.MostSignificantNibble returns for data[7] may be at most 7,
                // or 3 for "1521LED".
                var msn = BitUtils.MostSignificantNibble(data[7]);
                int max = 7;
                if (deviceTag == "1521LED") {
                    max = 3;
                }
                return (msn >= 0 && !(msn > max));
            }
        }

        /// <summary>
        /// Accepts 19-byte frames whose first byte is packet type 1 or 2;
        /// IsValidFirmwareUpgradeData applies the same test to 20-byte frames.
        /// </summary>
        public static bool IsValidFirmwareUpgradeLength(string deviceTag, int deviceFirmwareVersion, int gatewayFirmwareVerion, byte[] data) {
            return IsValidLength() && IsValidFirmwarePacketType(data[0]);

            // private functions

            bool IsValidLength() {
                return data.Length == 19;
            }
        }

        public static bool IsValidFirmwareUpgradeData(string deviceTag, int deviceFirmwareVersion, int gatewayFirmwareVerion, byte[] data) {
            return IsValidLength() && IsValidFirmwarePacketType(data[0]);

            // private functions

            bool IsValidLength() {
                return data.Length == 20;
            }
        }

        private static bool IsValidFirmwarePacketType(byte value) {
            return (value == 0x01 || value == 0x02);
        }

        /// <summary>
        /// Accepts a 4-byte frame with packet type 1 or 2 whose byte 3 is 1–7, 0xfe or 0xff.
        /// </summary>
        public static bool IsValidFirmwareUpgradeCheck(string deviceTag, int deviceFirmwareVersion, int gatewayFirmwareVerion, byte[] data) {
            return IsValidLength() && IsValidFirmwarePacketType(data[0]) && IsValidResult();

            // private functions

            bool IsValidLength() {
                return data.Length == 4;
            }

            bool IsValidResult() {
                return Array.Exists(new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0xfe, 0xff }, x => x == data[3]);
            }
        }
    }
}
