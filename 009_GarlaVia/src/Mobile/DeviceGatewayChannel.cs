/*
 * Talks to a gateway over Bluetooth LE characteristics. It reads WiFi scan results, writes WiFi
 * and gateway settings, and sends encoded commands addressed to thermostats and actuators behind
 * the gateway. Each public method builds a GatewayEncoder from the caller's secret and selects the
 * device's default service. It then serializes a command with a serializer given the scanned
 * firmware version and hands the bytes to one of the private writers. Settings go through
 * WriteConfiguration (header, chunks, status poll), commands through WriteCommand (counter read,
 * framing, encoding, up to three attempts) and firmware through WriteFirmware. Replies come back
 * through ReadCommandResult or ReadMultipleChunks, and status polling runs through
 * CheckWithPredicate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GarlaVia.Mobile.Model;

namespace GarlaVia.Mobile
{
    /// <summary>
    /// Declares no fields, so every call rebuilds its encoder from the secret it receives. The
    /// logger and AwakeAndConnect come from BluetoothChannelBase.
    /// </summary>
    public class DeviceGatewayChannel : BluetoothChannelBase
    {
        public DeviceGatewayChannel(IBluetoothService btService, ILogger Logger) : base(btService, Logger)
        {

        }

        /// <summary>
        /// The base class reads this override; the value is specific to this gateway channel.
        /// </summary>
        protected override byte AwakeBroadcastId => 4;

        /// <summary>
        /// Returns null when the size header or any chunk read fails, and an empty array when the
        /// reported size is zero.
        /// </summary>
        public async Task<string[]> ReadWifiNetworks(IBluetoothDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            // ReadMultipleChunks passes only a characteristic id, so the service has to be
            // selected first.
            device.SetDefaultService(GatewayData.UuidDevice);

            byte[] data = await ReadMultipleChunks(device, GatewayData.UuidWiFiScan);
            if (data == null) return null;

            // Interpret data
            List<string> networks = new List<string>();
            List<byte> builder = new List<byte>();

            // Each zero byte ends one network name. For example, bytes 'A','B',0,'C',0 give
            // ["AB","C"]. Two zeros in a row give an empty name, and any bytes after the last zero
            // are dropped because only a zero flushes the builder.
            foreach (byte b in data)
            {
                if (b != 0) builder.Add(b);
                else
                {
                    networks.Add(Encoding.UTF8.GetString(builder.ToArray()));
                    builder.Clear();
                }
            }

            return networks.ToArray();
        }

        /// <summary>
        /// Writes the device key first, then the SSID and password if an SSID is given. On first
        /// setup only the key write uses permanentEncoder, built from the fixed key bytes 0 through
        /// 15. The SSID and password always use the encoder derived from the new secret.
        /// </summary>
        public async Task<bool> SendWifiConfiguration(IBluetoothDevice device, byte[] secret, string wifiSsid, string wifiPassword, bool isFirstSetup)
        {
            GatewayEncoder permanentEncoder = CreateEncoder(device, Enumerable.Range(0, 16).Select(x => (byte) x).ToArray());

            GatewayEncoder enc2 = CreateEncoder(device, secret);
            // Write device key
            device.SetDefaultService(GatewayData.UuidDevice);
            // A failed key write stops here, so no WiFi credentials are sent after it.
            if (!await WriteConfiguration(device, GatewayData.UuidDeviceKey, secret, isFirstSetup ? permanentEncoder : enc2, false))
                return false;

            // Write WIFI credentials
            if (!string.IsNullOrWhiteSpace(wifiSsid))
            {
                // Short-circuit order matters: if the SSID write fails, the password is never
                // sent. The password write waits 2000 ms between status polls instead of the
                // default 1000 ms, and neither value gets a trailing zero.
                if (!await WriteConfiguration(device, GatewayData.UuidWifiSsid, Encoding.UTF8.GetBytes(wifiSsid), enc2).ConfigureAwait(false) ||
                    !await WriteConfiguration(device, GatewayData.UuidWifiPassword, Encoding.UTF8.GetBytes(wifiPassword), enc2, false, 50, 2000)
                        .ConfigureAwait(false))
                    return false;

                // After both writes the SSID characteristic is polled until its first byte is 0x08
                // or 0x09. Only 0x08 counts as success, and a read error yields false.
                return await CheckWithPredicate(device, GatewayData.UuidWifiSsid,
                    data => data != null && data.Length != 0 && data[0] == 0x08,
                    data => data != null && data.Length != 0 && (data[0] == 0x08 || data[0] == 0x09)).ConfigureAwait(false);
            }

            return true;
        }

        /// <summary>
        /// Writes eight settings in a fixed order. Each gets its own 30-second retry window, and
        /// the progress percentage is reported after each one succeeds.
        /// </summary>
        public async Task<bool> SendGatewayConfiguration(IBluetoothDevice device, byte[] secret, string mqttHostAddress, string tz, GatewaySettings settings, IProgress<ProgressState> progress = null)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);
            // Keeps only the part of GatewayId before the first colon. For example, "ab12:xyz"
            // becomes "ab12._mqtts._tcp.local"; an id without a colon is used whole.
            string clientName = settings.GatewayId.Split(':')[0]+ "._mqtts._tcp.local";
            // Each tuple holds the characteristic, the payload, whether WriteConfiguration appends
            // a zero byte, and the percentage reported once that item is written. The last item
            // reports 98, not 100.
            var configurations = new[]
            {
                (GatewayData.UuidPlantHandle, Encoding.UTF8.GetBytes(settings.PlantHandle), false, 30),
                (GatewayData.UuidGatewayHandle, Encoding.UTF8.GetBytes(settings.GatewayHandle), false, 33),
                (GatewayData.UuidCACertificate, Encoding.UTF8.GetBytes(settings.CACertificate), true, 52),
                (GatewayData.UuidClientCrt, Encoding.UTF8.GetBytes(settings.GatewayCrt), true, 70),
                (GatewayData.UuidClientKey, Encoding.UTF8.GetBytes(settings.GatewayKey), true, 91),
                (GatewayData.UuidClientName, Encoding.UTF8.GetBytes(clientName), true, 94),
                (GatewayData.UuidClientKeyIndex, new[] {(byte) settings.ClientKeyIndex}, false, 96),
                (GatewayData.UuidServerAddress, Encoding.UTF8.GetBytes(mqttHostAddress), true, 98)
            };
            try
            {
                foreach (var (uuid, data, trailing, percent) in configurations)
                {
                    // A new token source per item gives every setting a fresh 30-second budget
                    // instead of sharing one deadline.
                    var cts = new CancellationTokenSource();
                    cts.CancelAfter(30000);
                    // On a failed or cancelled write it waits 500 ms, reconnects by the scanned
                    // address, reselects the service and tries again until the token fires. The
                    // reconnected device replaces the local variable, so later items use it.
                    do
                    {
                        try
                        {
                            if (await WriteConfiguration(device, uuid, data, enc, trailing))
                                break;
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancelled write is logged and retried like a write that returned
                            // false.
                            Logger.LogWarning("Operation canceled. Try again.");
                        }

                        await Task.Delay(500);
                        // If AwakeAndConnect throws, including when the token fires inside it, the
                        // outer catch turns that into a false result.
                        device = await AwakeAndConnect(device.ScanDevice.Address, true, cts.Token);
                        device.SetDefaultService(GatewayData.UuidDevice);
                    } while (!cts.Token.IsCancellationRequested);
                    // When the token is cancelled at this point the method stops and the remaining
                    // items are not written.
                    if (cts.Token.IsCancellationRequested) return false;

                    progress?.Report("GATEWAY-SETUP", percent);
                }
            }
            catch (Exception ex)
            {
                // Any exception outside the retry's own catch, such as a failed reconnect, ends
                // the configuration with false.
                Logger.LogWarning(ex, "Exception while sending gateway configuration");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends the single byte "r" to the command characteristic through WriteReboot. There is no
        /// status poll, so true only means both writes returned without throwing.
        /// </summary>
        public async Task<bool> SendRebootCommand(IBluetoothDevice device, byte[] secret)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);
            (Guid uuid, byte[] data) = (GatewayData.UuidCommands, Encoding.UTF8.GetBytes("r"));
            try
            {
                return await WriteReboot(device, uuid, data, enc);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Exception while sending gateway configuration");
                return false;
            }
        }

        /// <summary>
        /// The only command method that forwards a caller cancellation token. It returns the full
        /// CommandResult instead of collapsing it to a bool.
        /// </summary>
        public async Task<CommandResult> SendCommand(IBluetoothDevice device, byte[] secret, byte[] command, CancellationToken cancellationToken = default)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);
            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return await WriteCommand(device, nonce, command, enc, 50, cancellationToken);
        }

        /// <summary>
        /// Returns WriteCommand's task directly without awaiting, so exceptions thrown before
        /// WriteCommand's own try block surface to the caller.
        /// </summary>
        public Task<CommandResult> SendAddDevice(IBluetoothDevice device, byte[] secret)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            byte[] command = new Bliss2CommandSerializer(device.ScanDevice.FirmwareVersion).CreateAddDeviceCommand();

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return WriteCommand(device, nonce, command, enc);
        }

        public async Task<bool> SendRemoveDevice(IBluetoothDevice device, byte[] secret, Bliss2Address blissAddress)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            byte[] command;

            // Actuator addresses get the actuator serializer. Every other device type uses the
            // Bliss2 serializer.
            if(blissAddress.DeviceType == Bliss2DeviceType.Actuator)
            {
                command = new ActuatorCommandSerializer(device.ScanDevice.FirmwareVersion).CreateRemoveDeviceCommand(blissAddress);
            } else
            {
                command = new Bliss2CommandSerializer(device.ScanDevice.FirmwareVersion).CreateRemoveDeviceCommand(blissAddress);
            }

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return await WriteCommand(device, nonce, command, enc) == CommandResult.Success;
        }

        public async Task<Bliss2Data> SendGetCurrentMeasures(IBluetoothDevice device, byte[] secret, Bliss2Address address)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            byte[] command = new Bliss2CommandSerializer(device.ScanDevice.FirmwareVersion).CreateGetCurrentMeasures(address);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            // The write result is not checked. The reply is read from the result characteristic
            // either way, and a null reply becomes a null return.
            await WriteCommand(device, nonce, command, enc);

            byte[] data = await ReadCommandResult(device);
            // An empty reply from ReadCommandResult is not null, so it still reaches the builder.
            return (data != null) ? new Bliss2DataBuilder().WithMeasures(data.AsSpan()).Build() : null;
        }


        public async Task<IList<Bliss2Address>> SendListDevices(IBluetoothDevice device, byte[] secret)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            byte[] command = new Bliss2CommandSerializer(device.ScanDevice.FirmwareVersion).CreateListDevicesCommand();

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            await WriteCommand(device, nonce, command, enc);

            byte[] data = await ReadCommandResult(device);

            // The parsed list is cast to IList; a failed read of the result gives null rather than
            // an empty list.
            return (data != null) ? (IList<Bliss2Address>)new Bliss2DataBuilder().ParseDevices(data.AsSpan()) : null;
        }

        public async Task<Bliss2Data> SendGetDeviceState(IBluetoothDevice device, byte[] secret, Bliss2Address blissAddress, string timezone)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            byte[] command = new Bliss2CommandSerializer(device.ScanDevice.FirmwareVersion).CreateGetDeviceStateCommand(blissAddress);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            await WriteCommand(device, nonce, command, enc);

            byte[] data = await ReadCommandResult(device);

            // The timezone is used only while the builder interprets the state bytes; it is not
            // sent to the gateway.
            return (data != null) ? new Bliss2DataBuilder().WithDeviceAddress(blissAddress).WithDeviceState(data.AsSpan(), timezone).Build() : null;
        }

        /// <summary>
        /// The CommandResult is discarded by the non-generic Task, so callers cannot tell success
        /// from failure.
        /// </summary>
        public Task SendDateTime(IBluetoothDevice device, byte[] secret, Bliss2Address address, DateTime dateTime)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            byte[] command = new Bliss2CommandSerializer(device.ScanDevice.FirmwareVersion).CreateSetDateTimeCommand(address, dateTime);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return WriteCommand(device, nonce, command, enc);
        }

        public async Task<bool> SendCalibrateCommand(IBluetoothDevice device, byte[] secret, Bliss2Address blissAddress)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            byte[] command = new Bliss2CommandSerializer(device.ScanDevice.FirmwareVersion).CreateCalibrateCommand(blissAddress);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return await WriteCommand(device, nonce, command, enc) == CommandResult.Success;
        }


        public async Task<bool> SendBlockCommand(IBluetoothDevice device, byte[] secret, Bliss2Address blissAddress, Bliss2BlockParameters blockParams)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            byte[] command = new Bliss2CommandSerializer(device.ScanDevice.FirmwareVersion).CreateBlockCommand(blissAddress, blockParams);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return await WriteCommand(device, nonce, command, enc) == CommandResult.Success;
        }

        public async Task<bool> SendIdentificationCommand(IBluetoothDevice device, byte[] secret, Bliss2Address blissAddress)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            byte[] command = new Bliss2CommandSerializer(device.ScanDevice.FirmwareVersion).CreateIdentificationCommand(blissAddress);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return await WriteCommand(device, nonce, command, enc) == CommandResult.Success;
        }

        public async Task<bool> SendLuminosityCommand(IBluetoothDevice device, byte[] secret, Bliss2Address blissAddress, Bliss2Brightness brightness)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            byte[] command = new Bliss2CommandSerializer(device.ScanDevice.FirmwareVersion).CreateBrightnessCommand(blissAddress, brightness);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return await WriteCommand(device, nonce, command, enc) == CommandResult.Success;
        }

        public async Task<bool> SendThermalInertiaCommand(IBluetoothDevice device, byte[] secret, Bliss2Address blissAddress, int inertia)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            byte[] command = new Bliss2CommandSerializer(device.ScanDevice.FirmwareVersion).CreateThermalInertiaCommand(blissAddress, inertia);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return await WriteCommand(device, nonce, command, enc) == CommandResult.Success;
        }

        public async Task<bool> SendTemperatureOffsetCommand(IBluetoothDevice device, byte[] secret, Bliss2Address blissAddress, int temperature)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            byte[] command = new Bliss2CommandSerializer(device.ScanDevice.FirmwareVersion).CreateTemperatureOffsetCommand(blissAddress, temperature);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return await WriteCommand(device, nonce, command, enc) == CommandResult.Success;
        }

        public async Task<bool> SendGatewayFunctioningMode(IBluetoothDevice device, byte[] secret, bool onlyBle)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            byte[] command = new Bliss2CommandSerializer(device.ScanDevice.FirmwareVersion).CreateSendGatewayFunctioningMode(onlyBle);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return await WriteCommand(device, nonce, command, enc) == CommandResult.Success;
        }

        public async Task<bool> SendName(IBluetoothDevice device, byte[] secret, Bliss2Address address, string name)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            byte[] command = new Bliss2CommandSerializer(device.ScanDevice.FirmwareVersion).CreateSetNameCommand(address, name);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return await WriteCommand(device, nonce, command, enc) == CommandResult.Success;
        }

        /// <summary>
        /// Unlike the other senders, this passes the progress reporter through, and WriteFirmware
        /// builds its own packets instead of using WriteCommand framing.
        /// </summary>
        public Task<bool> SendBliss2Firmware(IBluetoothDevice device, byte[] secret, Bliss2Address address, byte[] firmware, IProgress<ProgressState> progress)
        {
            var encoder = CreateEncoder(device, secret);
            device.SetDefaultService(GatewayData.UuidDevice);
            return WriteFirmware(device, firmware, encoder, address, progress);
        }

        public async Task<bool> SendAcquisitionCommand(IBluetoothDevice device, byte[] secret, Bliss2Address address, bool isBeginning)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            byte[] command = new Bliss2CommandSerializer(device.ScanDevice.FirmwareVersion).CreateAcquisitionCommand(address, isBeginning);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return await WriteCommand(device, nonce, command, enc) == CommandResult.Success;
        }

        /// <summary>
        /// cmd goes to WriteCommand exactly as given, with no serializer involved.
        /// </summary>
        public async Task<bool> SendGenericCommand(IBluetoothDevice device, byte[] secret, Bliss2Address blissAddress, byte[] cmd)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return await WriteCommand(device, nonce, cmd, enc) == CommandResult.Success;
        }




        public Task<CommandResult> SendPairActuator(IBluetoothDevice device, byte[] secret, Bliss2Address actuatorAddress, ActuatorSettings settings)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);
            // A missing BlissSerialNumber is replaced by "00:00:00", parsed as a thermostat
            // address.
            Bliss2Address blissSerialAddress = Bliss2Address.Parse(settings.BlissSerialNumber ?? "00:00:00", Bliss2DeviceType.Thermostat);

            var command = new ActuatorCommandSerializer(device.ScanDevice.FirmwareVersion)
                .CreateAddDeviceCommand(actuatorAddress, settings.Mode,  blissSerialAddress);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return WriteCommand(device, nonce, command, enc);
        }

        public Task<CommandResult> SendActuatorHumidityChange(IBluetoothDevice device, byte[] secret, Bliss2Address actuatorAddress, ActuatorSettings settings)
        {
            // Humidity is nullable; reading Value when it has none throws before anything is
            // encoded or sent.
            ActuatorHumiditySettings humiditySettings = settings.Humidity.Value;

            GatewayEncoder enc = CreateEncoder(device, secret);

            var command = new ActuatorCommandSerializer(device.ScanDevice.FirmwareVersion)
                .CreateChangeHumidity(actuatorAddress, humiditySettings.InfThreshold, humiditySettings.SupThreshold);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return WriteCommand(device, nonce, command, enc);
        }

        public Task<CommandResult> SendActuatorName(IBluetoothDevice device, byte[] secret, Bliss2Address actuatorAddress, string name)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);
            byte[] command = new ActuatorCommandSerializer(device.ScanDevice.FirmwareVersion).CreateSetNameCommand(actuatorAddress, name);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return WriteCommand(device, nonce, command, enc);
        }

        public Task<CommandResult> SendActuatorAcquisition(IBluetoothDevice device, byte[] secret, Bliss2Address actuatorAddress, bool isBeginning)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            byte[] command = new ActuatorCommandSerializer(device.ScanDevice.FirmwareVersion).CreateAcquisitionCommand(actuatorAddress, isBeginning);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            return WriteCommand(device, nonce, command, enc);
        }

        /// <summary>
        /// Same write-then-read pattern as SendGetDeviceState, but parsed by ActuatorDataBuilder
        /// and without a timezone.
        /// </summary>
        public async Task<ActuatorData> SendGetActuatorState(IBluetoothDevice device, byte[] secret, Bliss2Address actuatorAddress)
        {
            GatewayEncoder enc = CreateEncoder(device, secret);

            byte[] command = new ActuatorCommandSerializer(device.ScanDevice.FirmwareVersion).CreateGetDeviceStateCommand(actuatorAddress);

            short nonce = GenerateNonce();
            device.SetDefaultService(GatewayData.UuidDevice);
            await WriteCommand(device, nonce, command, enc);

            byte[] data = await ReadCommandResult(device);

            return (data != null) ? new ActuatorDataBuilder().WithDeviceAddress(actuatorAddress).WithDeviceState(data.AsSpan()).Build() : null;

        }


        /// <summary>
        /// Sends a 7-byte header, then the raw payload. The header holds a two-byte big-endian
        /// length, 0xff, and a 32-bit checksum of the payload at offset 3. Only the header is
        /// encoded, and only when an encoder is given. For "r", size is 1, so the header starts 0,
        /// 1, 0xff.
        /// </summary>
        private async Task<bool> WriteReboot(IBluetoothDevice device, Guid uuid, byte[] data, GatewayEncoder encoder)
        {
            int size = data.Length;
            byte[] b = { (byte)(size / 256), (byte)(size % 256), 0xff, 0, 0, 0, 0 };
            BitUtils.PutUInt32(BitUtils.Checksum32(data), b, 3);

            if (encoder != null) b = encoder.EncodeGatewayWrite(b);

            Logger.LogTrace("Writing initial configuration packet: {Data}", BitUtils.EncodeHexString(b, " "));
            await device.WriteCharacteristic(uuid, b, false);

            b = new byte[size];
            // The second write is a plain copy of the payload in one packet, with no chunking and
            // no encoding.
            Array.Copy(data, b, b.Length);
            await Task.Delay(50);
            Logger.LogTrace("Writing final configuration packet: {Data}", BitUtils.EncodeHexString(b, " "));
            await device.WriteCharacteristic(uuid, b, false);

            return true;
        }

        /// <summary>
        /// Same header layout as WriteReboot. Here the length includes the optional trailing zero
        /// but the checksum covers only data. The body goes out in 20-byte packets with
        /// writeDelayMs between them, then the characteristic is polled for a status byte.
        /// </summary>
        private async Task<bool> WriteConfiguration(IBluetoothDevice device, Guid uuid, byte[] data, GatewayEncoder encoder, bool appendTrailing0 = false, int writeDelayMs = 50, int checkDelayMs = 1000)
        {
            int size = data.Length + (appendTrailing0 ? 1 : 0);
            byte[] b = { (byte)(size >> 8), (byte)(size & 0xff), 0xff, 0, 0, 0, 0 };
            BitUtils.PutUInt32(BitUtils.Checksum32(data), b, 3);

            if(encoder != null) b = encoder.EncodeGatewayWrite(b);

            Logger.LogTrace("Writing initial configuration packet: {Data}", BitUtils.EncodeHexString(b, " "));
            await device.WriteCharacteristic(uuid, b, false);
            await Task.Delay(writeDelayMs);

            int i = 0;
            // The strict comparison keeps 1 to 20 bytes for the final packet. For 45 data bytes
            // plus a trailing zero, size is 46: two full packets cover bytes 0 to 39, and the last
            // packet is data 40 to 44 followed by the zero. For exactly 40 bytes without a
            // trailing zero, one full packet is sent here and the other 20 become the final
            // packet.
            while (size > i + 20)
            {
                b = new byte[20];
                Array.Copy(data, i, b, 0, 20);
                Logger.LogTrace("Writing configuration packet: {Data}", BitUtils.EncodeHexString(b, " "));
                await device.WriteCharacteristic(uuid, b, false);
                await Task.Delay(writeDelayMs);
                i += 20;
            }

            // Format last payload
            if (i > 0)
            {
                b = new byte[size - i];
                // The copy length leaves the last slot free when a trailing zero is requested; the
                // next step fills it.
                Array.Copy(data, i, b, 0, b.Length - (appendTrailing0 ? 1 : 0));
            }
            else
            {
                // A payload of 20 bytes or fewer skips the loop and goes out whole in this single
                // packet. Empty data with no trailing zero sends an empty packet.
                b = new byte[size];
                Array.Copy(data, b, b.Length - (appendTrailing0 ? 1 : 0));
            }

            if (appendTrailing0) b[b.Length - 1] = 0;

            Logger.LogTrace("Writing final configuration packet: {Data}", BitUtils.EncodeHexString(b, " "));
            await device.WriteCharacteristic(uuid, b, false);

            // Polls until the first byte is 2 or higher. Only exactly 2 counts as success, and a
            // read error returns false.
            return await CheckWithPredicate(device, uuid, buffer => buffer != null && buffer.Length != 0 && buffer[0] == 2, buffer => buffer != null && buffer.Length != 0 && buffer[0] >= 2, checkDelayMs);
        }

        /// <summary>
        /// Frames the command as a big-endian length, a big-endian nonce and the command bytes. The
        /// length counts the nonce and data but not itself: 10 command bytes give a 14-byte frame
        /// with length 12. The frame is encoded with the device's current counter, written in
        /// chunks and polled for a status byte.
        /// </summary>
        private async Task<CommandResult> WriteCommand(IBluetoothDevice device, short nonce, byte[] data, GatewayEncoder encoder, int writeDelayMs = 50, CancellationToken cancellationToken = default)
        {
            // A token already cancelled returns ErrorBle without touching the device.
            if (cancellationToken.IsCancellationRequested) return CommandResult.ErrorBle;

            try
            {
                var counter = await device.ReadCharacteristic(GatewayData.UuidCounter);
                // The counter must read successfully as exactly 4 bytes. Otherwise nothing is
                // written and the result is ErrorBle.
                if (counter.Status != BluetoothDeviceOperationStatus.Success || counter.Data.Length != 4) return CommandResult.ErrorBle;

                byte[] b = new byte[data.Length + 2 + 2];

                int payloadSize = b.Length - 2;
                b[0] = (byte)(payloadSize / 256);
                b[1] = (byte)(payloadSize % 256);
                b[2] = (byte)(nonce / 256);
                b[3] = (byte)(nonce % 256);
                Array.Copy(data, 0, b, 4, data.Length);

                // Encoded once: every retry below resends these same bytes without reading the
                // counter again.
                data = encoder.EncodeGatewayWrite(b, counter.Data);

                (bool success, byte opState) result = (false, 0);
                // Only status 6 leads to another attempt, up to three in total. Any other failing
                // status leaves the loop at once.
                for (int repeatCount = 0; repeatCount < 3; repeatCount++)
                {
                    // Chunks of at most 20 bytes. The third WriteCharacteristic argument is true
                    // here, unlike in the configuration and firmware writes.
                    for (int i = 0; i < data.Length;)
                    {
                        int segmentSize = Math.Min(data.Length - i, 20);
                        b = new byte[segmentSize];
                        Array.Copy(data, i, b, 0, segmentSize);

                        Logger.LogTrace("Writing command packet: {Data}", BitUtils.EncodeHexString(b, " "));
                        await device.WriteCharacteristic(GatewayData.UuidCommands, b, true);
                        await Task.Delay(writeDelayMs);

                        i += segmentSize;
                    }

                    // Polls every 1000 ms until the first byte is between 1 and 7 but not 3.
                    // Status 4 gives (true, 4); any other ready status is carried out in opState.
                    // A read error gives the default (false, 0), and a cancelled token throws into
                    // the catch below, which returns ErrorBle.
                    result = await CheckWithPredicate(device, GatewayData.UuidCommands, a => a != null && a.Length != 0 && a[0] == 4 ? (true, a[0]) : (false, a[0]), by => by != null && by.Length != 0 && by[0] >= 1 && by[0] <= 7 && by[0] != 3, 1000, cancellationToken);

                    if (result.success) return CommandResult.Success;
                    if (result.opState != 6) break;
                }

                // Status 2 maps to WrongSignature. Status 6 maps to ErrorSubghz only after every
                // retry has also ended on 6. Everything else, including 0 from a read error, maps
                // to ErrorBle.
                if (result.opState == 2) return CommandResult.WrongSignature;
                if (result.opState == 6) return CommandResult.ErrorSubghz;
                return CommandResult.ErrorBle;
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, "Unexpected exception in WriteCommand");
                return CommandResult.ErrorBle;
            }
        }

        /// <summary>
        /// Sends an address packet and a size/checksum packet, each encoded with a freshly read
        /// counter. After the gateway reports 0xFE in byte 3, it streams unencoded data packets of
        /// up to 16 firmware bytes each. Progress covers 0 to 50 during the upload and 50 to 100
        /// from the gateway's status afterward.
        /// </summary>
        private async Task<bool> WriteFirmware(IBluetoothDevice device, byte[] firmware, GatewayEncoder encoder, Bliss2Address address, IProgress<ProgressState> progress, int writeDelayMs = 5, int subghzDelayMs = 1000)
        {
            ushort packId = 0;
            var counter = await device.ReadCharacteristic(GatewayData.UuidCounter);
            if (counter.Status != BluetoothDeviceOperationStatus.Success || counter.Data.Length != 4) return false;


            // For firmware version 24 and newer, two bytes (0x20 and the device type) go between
            // the packet id and the address.
            var deviceTypeAndAddressBytes = device.ScanDevice.FirmwareVersion >= 24
                ? new byte[] { 0x20, (byte)address.DeviceType }
                : new byte[0];

            // Byte 0 stays 0 to mark the first packet, and bytes 1 and 2 carry packId 0
            // little-endian.
            byte[] buffer = new byte[3];
            packId.CopyToLe(buffer, 1);
            buffer = buffer.Concat(deviceTypeAndAddressBytes).Concat(address.ToByteArray(false)).ToArray();
            buffer = encoder.EncodeGatewayWrite(buffer, counter.Data);

            Logger.LogTrace("Writing configuration packet 1: {Data}", BitUtils.EncodeHexString(buffer, " "));
            if ((await device.WriteCharacteristic(GatewayData.UuidFirmwareUpgrade, buffer, false)).IsFailure) return false;
            await Task.Delay(writeDelayMs);

            // The counter is read again because the second packet must be encoded with the value
            // current after the first write.
            counter = await device.ReadCharacteristic(GatewayData.UuidCounter);
            if (counter.Status != BluetoothDeviceOperationStatus.Success || counter.Data.Length != 4) return false;

            packId++;
            buffer = new byte[10];
            // Packet 2 layout: type 1, packId at 1 to 2, the firmware length in 3 little-endian
            // bytes at 3 to 5, and the 32-bit firmware checksum at 6 to 9.
            buffer[0] = 1; packId.CopyToLe(buffer, 1); ((uint)firmware.Length).CopyToLe3(buffer, 3); BitUtils.Checksum32(firmware).CopyToLe(buffer, 6);
            buffer = encoder.EncodeGatewayWrite(buffer, counter.Data);

            Logger.LogTrace("Writing configuration packet 2: {Data}", BitUtils.EncodeHexString(buffer, " "));
            if ((await device.WriteCharacteristic(GatewayData.UuidFirmwareUpgrade, buffer, false)).IsFailure) return false;

            // Waits until byte 3 is between 1 and 9 or is 0xFE. Only 0xFE lets the data upload
            // start.
            if (!await CheckWithPredicate(device, GatewayData.UuidFirmwareUpgrade, data => data != null && data.Length >= 4 && data[3] == 0xFE, data => data != null && data.Length >= 4 && ((data[3] >= 1 && data[3] <= 9) || data[3] == 0xFE))) return false;

            int index = 0;
            int packetCount = 0;
            // The strict comparison leaves the last 1 to 16 bytes to the block below. For 40
            // bytes, this loop sends 0 to 15 and 16 to 31, and the final packet carries 32 to 39.
            // For exactly 32 bytes, the second 16 also go through the final packet.
            while (index + 16 < firmware.Length)
            {
                if (packetCount % 10 == 0)
                {
                    // Reported every tenth packet as the share already sent, scaled to 50, in
                    // integer arithmetic. For 1600 bytes at index 800, that is 50 - 50*800/1600 =
                    // 25.
                    progress.Report("FIRMWARE-UPDATE", (50 - (50 * (firmware.Length - index) / firmware.Length)));
                }

                buffer = new byte[16 + 4]; packId++;
                buffer[0] = 2; packId.CopyToLe(buffer, 1);
                Array.Copy(firmware, index, buffer, 3, buffer.Length - 4);
                // Each data packet is type 2, then the id, then 16 firmware bytes, then a one-byte
                // checksum over the first 19 bytes.
                buffer[buffer.Length - 1] = BitUtils.Checksum8(buffer, 0, buffer.Length - 1);

                Logger.LogTrace("Writing data packet {Id}: {Data}", packId, BitUtils.EncodeHexString(buffer, " "));
                if ((await device.WriteCharacteristic(GatewayData.UuidFirmwareUpgrade, buffer, false)).IsFailure)
                    return false;
                await Task.Delay(writeDelayMs);
                
                index += 16;
                packetCount++;
            }
            progress.Report("FIRMWARE-UPDATE", 50);

            if (index < firmware.Length)
            {
                // The final packet is the remainder plus 4 bytes of type, id and checksum. It is
                // skipped only for empty firmware.
                buffer = new byte[firmware.Length - index + 4]; packId++;
                buffer[0] = 2; packId.CopyToLe(buffer, 1);
                Array.Copy(firmware, index, buffer, 3, buffer.Length - 4);
                buffer[buffer.Length - 1] = BitUtils.Checksum8(buffer, 0, buffer.Length - 1);

                Logger.LogTrace("Writing data packet {Id}: {Data}", packId, BitUtils.EncodeHexString(buffer, " "));
                if ((await device.WriteCharacteristic(GatewayData.UuidFirmwareUpgrade, buffer, false)).IsFailure)
                    return false;
            }

            // Polls every subghzDelayMs until byte 3 is between 1 and 9 or is 0xFF; only 0xFF is
            // success. While waiting, byte 2 is halved and shifted into the 50 to 100 range for
            // progress: a value of 60 reports 80, and values above 101 are not reported. Replies
            // shorter than 3 bytes just keep the polling going.
            return await CheckWithPredicate(device, GatewayData.UuidFirmwareUpgrade,
                data => data != null && data.Length >= 4 && data[3] == 0xFF,
                data =>
                {
                    if (data == null || data.Length < 3) return false;
                    int p = data[2] / 2 + 50;
                    if (p >= 50 && p <= 100) progress.Report("FIRMWARE-UPDATE", p);
                    return data != null && data.Length >= 4 && ((data[3] >= 1 && data[3] <= 9) || data[3] == 0xFF);
                }, subghzDelayMs).ConfigureAwait(false);
        }

        /// <summary>
        /// The first read starts with a big-endian length that counts its own two bytes. For
        /// example, [0, 10, then 8 bytes] yields those 8 bytes with no further reads. Shorter first
        /// reads are completed by appending later reads in order until the length is reached.
        /// </summary>
        private async Task<byte[]> ReadCommandResult(IBluetoothDevice device)
        {
            var characteristic = GatewayData.UuidCommandResult;
            var response = await device.ReadCharacteristic(characteristic).ConfigureAwait(false);
            // Any non-zero status is treated as a failed read, giving null.
            if (response.Status != 0)
            {
                Logger.LogWarning("Reading command result: error while reading characteristic");
                return null;
            }

            // Fewer than 2 bytes means no length header, which returns null rather than an empty
            // array.
            if (response.Data.Length < 2)
            {
                Logger.LogTrace("Reading command result: empty");
                return null;
            }

            int length = response.Data[0] * 256 + response.Data[1] - 2;
            // A header of 2 or less means no payload; this returns an empty array, so callers can
            // tell it apart from a failed read.
            if (length <= 0)
            {
                Logger.LogTrace("Reading command result: length is <= 0");
                return Array.Empty<byte>();
            }

            byte[] buffer = new byte[length];
            int i = response.Data.Length - 2;

            Logger.LogTrace("Reading command result: length = {Length}, data = {Data}", length, BitUtils.EncodeHexString(response.Data, " "));
            Array.Copy(response.Data, 2, buffer, 0, i);
            while (i < length)
            {
                response = await device.ReadCharacteristic(characteristic);
                if (response.Status != 0)
                {
                    Logger.LogWarning("Reading command result: error while reading characteristic");
                    return null;
                }

                Logger.LogTrace("Reading command result: index = {Index}, data = {Data}", i, BitUtils.EncodeHexString(response.Data, " "));
                Array.Copy(response.Data, 0, buffer, i, response.Data.Length);
                i += response.Data.Length;
            }

            return buffer;
        }

        /// <summary>
        /// Unlike ReadCommandResult, the first read must be exactly 2 bytes. It holds only the
        /// big-endian total size, which does not count itself, so [0x01, 0x2C] announces 300 bytes.
        /// Every later read is appended until that size is reached.
        /// </summary>
        private async Task<byte[]> ReadMultipleChunks(IBluetoothDevice device, Guid characteristic)
        {
            var response = await device.ReadCharacteristic(characteristic).ConfigureAwait(false);
            if (response.Status != 0 || response.Data.Length != 2) return null;

            int size = response.Data[0] * 256 + response.Data[1];
            // A zero size returns an empty array without any further reads.
            if (size <= 0) return Array.Empty<byte>();

            var buffer = new byte[size];
            int i = 0;
            while (i < size)
            {
                response = await device.ReadCharacteristic(characteristic).ConfigureAwait(false);
                if (response.Status != 0) return null;

                Array.Copy(response.Data, 0, buffer, i, response.Data.Length);
                i += response.Data.Length;
            }

            return buffer;
        }

        /// <summary>
        /// Waits readDelayMs before every read, including the first. It keeps reading until
        /// readyPredicate accepts the data, then returns successPredicate of that same reply. There
        /// is no cap on the number of polls. A read error returns default(T), which is false for
        /// bool and (false, 0) for WriteCommand's tuple. Cancellation is checked before each delay
        /// and throws OperationCanceledException.
        /// </summary>
        private async Task<T> CheckWithPredicate<T>(IBluetoothDevice device, Guid uuid, Func<byte[], T> successPredicate, Func<byte[], bool> readyPredicate, int readDelayMs = 1000, CancellationToken cancellationToken = default)
        {
            byte[] startResponse = null;
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(readDelayMs);
                var check = await device.ReadCharacteristic(uuid);
                if (check.Status != BluetoothDeviceOperationStatus.Success)
                {
                    Logger.LogTrace("Checking characteristic {Uuid} resulted in a read error", uuid);
                    return default;
                }
                   
                Logger.LogTrace("Checking characteristic {Uuid}: {Data}", uuid, BitUtils.EncodeHexString(check.Data, " "));
                startResponse = check.Data;
            } while (!readyPredicate(startResponse));
            Logger.LogTrace("Checking characteristic {Uuid}: data is ready", uuid);

            var result = successPredicate(startResponse);
            Logger.LogTrace("Checking characteristic {Uuid}: result is {Result}", uuid, result);
            return result;
        }

        /// <summary>
        /// Draws two random bytes from the cryptographic generator. The modulo maps 0xFFFF to 0,
        /// and the cast to short turns values from 32768 to 65534 into negative numbers.
        /// </summary>
        private short GenerateNonce()
        {
            byte[] bytes = new byte[2];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return (short)(BitConverter.ToUInt16(bytes, 0) % ushort.MaxValue);
        }

        /// <summary>
        /// Wraps the secret in a Key for the scanned device. The as-cast yields null if the created
        /// encoder is not a GatewayEncoder; WriteReboot and WriteConfiguration then skip encoding
        /// the header.
        /// </summary>
        private GatewayEncoder CreateEncoder(IBluetoothDevice device, byte[] secret)
        {
            return BleDeviceEncoder.CreateWithKey(device.ScanDevice.ToDevice(), new Model.Key{Secret = secret}, default) as GatewayEncoder;
        }


        /// <summary>
        /// Produced by WriteCommand: Success for status 4, WrongSignature for 2, and ErrorSubghz
        /// for 6 after all retries. ErrorBle covers everything else, including counter or status
        /// read failures, exceptions and cancellation.
        /// </summary>
        public enum CommandResult
        {
            Success,
            ErrorBle,
            ErrorSubghz,
            WrongSignature
        }
    }
}
