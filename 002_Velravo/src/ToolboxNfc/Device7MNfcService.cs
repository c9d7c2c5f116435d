/*
 * Drives one NFC device family by writing command blocks into device memory and reading results
 * back after fixed delays. Every operation except the info read first writes a command at offset
 * 816, then pauses before the next access; these delays are the only synchronisation with the
 * device. Writes are built by serializing the payload together with the settings currently on the
 * device. Installation state is tracked through a single byte at offset 768. Time sync is not
 * supported, and install-then-write is limited to the 7M38 family.
 */
using GarlaVia;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using ToolboxNfc.Model;

namespace ToolboxNfc
{
    public class Device7MNfcService : ToolboxNfcService
    {
        public Device7MNfcService(INfcService nfcService, IServiceProvider serviceProvider, ILogger<ToolboxNfcService> logger) : base(nfcService, serviceProvider, logger)
        {
        }

        /// <summary>
        /// Reads 64 bytes from offset 0; BuildInfoData parses this block.
        /// </summary>
        protected override Task<NfcDeviceData> ReadInfoBlock()
        {
            return nfcService.ReadData(0, 64);
        }

        protected override InfoData BuildInfoData(NfcDeviceData data)
        {
            // Only the Config bytes are parsed; dots are stripped from the model, so a model of
            // "12.34" yields the tag "1234".
            var device7MData = Device7MDeserializer.DeserializeInfoBlock(data.Config);

            return new InfoData
            {
                DeviceTag = device7MData.Model.Replace(".", string.Empty),
                SerialNumber = device7MData.SerialNumber,
                FirmwareVersion = device7MData.SoftwareReference.ToString(),
                HardwareVersion = device7MData.HardwareReference
            };
        }

        protected override async Task<NfcDeviceData> Read(Command command, DeviceNfcSerializer serializer)
        {
            // The payload is serialized with the settings bytes currently on the device passed as
            // the last argument, the same pattern InternalWrite uses.
            var deviceData = serializer.JsonToData(command.Payload);
            var settingsData = await ReadSettingsData();

            var data = serializer.Serialize(deviceData, null, null, settingsData.Config);

            // The block written at 816 is the pre-read command; a null result from WriteData means
            // failure, and the method then returns null instead of a buffer.
            if (await nfcService.WriteData(data, 816) == null)
            {
                command.Status = Command.CommandStatus.Error.ToString();
                logger.LogError("Error while writing pre-read NFC data.");
                return null;
            }

            // Waits 4 seconds so the device has acted on the command before the 839-byte read from
            // offset 0.
            await WaitPreReadCommandExecuted();

            return await ReadEntireBuffer();
        }

        protected override async Task<NfcResult> Write(Command command, DeviceNfcSerializer serializer)
        {
            // The pattern both checks the parsed payload type and binds it, so a payload that
            // parses to anything other than Device7M is rejected before any NFC traffic.
            if (!(serializer.JsonToData(command.Payload) is Device7M deviceData))
            {
                command.Status = Command.CommandStatus.Error.ToString();
                logger.LogError("Invalid payload in write operation. Aborting NFC write operation.");
                return NfcResult.InvalidPayload;
            }

            try
            {
                // An UpdateReadings command is sent first, whatever command the payload holds; any
                // result other than Done, such as an invalid payload or a write error, is returned
                // as is.
                var result = await SendUpdateDataCommand(command, serializer);

                if (result != NfcResult.Done)
                    return result;

                await WaitPreWriteCommandExecuted();

                // For an installation request the device is refused if its installation byte is
                // already non-zero, even when the requested value equals the stored one;
                // InstallAndWrite allows that equal case.
                if (deviceData.Data.Settings.DeviceNfcCommand == (int)Device7MNfcCommand.SaveNfcInstallationSetting)
                {
                    var (alreadyInstalled, value) = await DeviceAlreadyInstalled();

                    if (alreadyInstalled)
                    {
                        logger.LogError($"Device already installed. Cannot install it with a different value again.\n" +
                                        $"                            Requested value: {deviceData.Data.Settings.InstallationValue}, Current value: {value}");
                        return NfcResult.DeviceAlreadyInstalled;
                    }
                }

                return await InternalWrite(command, serializer, deviceData);
            }
            catch (Exception ex)
            {
                logger.LogError($"Error while writing NFC data: {ex.Message}");
                return NfcResult.ErrorWrite;
            }
        }

        protected override Task<NfcResult> WriteTime(Command command, DeviceNfcSerializer serializer)
        {
            return Task.FromResult(NfcResult.OperationNotSupported);
        }

        protected override async Task<NfcResult> InstallAndWrite(Command command, DeviceNfcSerializer serializer)
        {
            // Checked before parsing, so an unsupported family gets OperationNotSupported even
            // with an invalid payload.
            if (!DeviceInfo.Is7M38FamilyTag(command.DeviceTag))
            {
                logger.LogError("Only 7M38 device family supports this operation. Aborting.");
                return NfcResult.OperationNotSupported;
            }

            if (!(serializer.JsonToData(command.Payload) is Device7M deviceData))
            {
                command.Status = Command.CommandStatus.Error.ToString();
                logger.LogError("Invalid payload in write operation. Aborting NFC write operation.");
                return NfcResult.InvalidPayload;
            }

            try
            {
                var result = await SendUpdateDataCommand(command, serializer);

                if (result != NfcResult.Done)
                    return result;

                // Here the pre-read delay, not the pre-write one, separates the update command
                // from the installation-byte read; both last 4 seconds.
                await WaitPreReadCommandExecuted();

                // Three cases follow: a zero byte means install and then write, a non-zero byte
                // equal to the requested value skips the install, and any other value aborts.
                var (alreadyInstalled, value) = await DeviceAlreadyInstalled();

                if (!alreadyInstalled)
                {
                    var originalCommand = deviceData.Data.Settings.DeviceNfcCommand;
                    // The command is swapped to SaveNfcInstallationSetting only for the first write and
                    // restored afterwards, so the second write carries the caller's command.
                    deviceData.Data.Settings.DeviceNfcCommand = (int)Device7MNfcCommand.SaveNfcInstallationSetting;

                    var installResult = await InternalWrite(command, serializer, deviceData);

                    if (installResult != NfcResult.Done)
                    {
                        logger.LogError($"Installation failed. Reason: {installResult}");

                        return NfcResult.DeviceInstallationFailed;
                    }

                    deviceData.Data.Settings.DeviceNfcCommand = originalCommand;
                }
                else if (value != deviceData.Data.Settings.InstallationValue)
                {
                    logger.LogError($"Device already installed. Cannot install it with a different value again.\n" +
                                    $"                        Requested value: {deviceData.Data.Settings.InstallationValue}, Current value: {value}");
                    return NfcResult.DeviceAlreadyInstalled;
                }

                // The 6-second wait runs in both the freshly installed and the already-installed
                // cases, before the caller's own command is written.
                await WaitInstallationCommandExecuted();

                return await InternalWrite(command, serializer, deviceData);
            }
            catch (Exception ex)
            {
                logger.LogError($"Error while writing NFC data: {ex.Message}");
                return NfcResult.ErrorWrite;
            }
        }

        /// <summary>
        /// Reads the single byte at offset 768 and returns it with a flag that is true for any
        /// non-zero value; for example 0 gives (false, 0) and 5 gives (true, 5). A null read result
        /// would throw here, and both callers turn that into ErrorWrite.
        /// </summary>
        private async Task<(bool, int)> DeviceAlreadyInstalled()
        {
            var installationData = await ReadInstallationData();
            var value = installationData.Config[0];

            return (value != 0, value);
        }

        private async Task<NfcResult> InternalWrite(Command command, DeviceNfcSerializer serializer, Device7M deviceData)
        {
            // Settings are read from offset 272 for 528 bytes on every call, even when the command
            // is CalculateInstallationValue and nothing is written.
            var settingsData = await ReadSettingsData();

            var data = serializer.Serialize(deviceData, null, null, settingsData.Config);

            var nfcCommand = (Device7MNfcCommand)deviceData.Data.Settings.DeviceNfcCommand;

            // CalculateInstallationValue ends with Done without any write.
            if (nfcCommand == Device7MNfcCommand.CalculateInstallationValue)
                return NfcResult.Done;

            // ActivateInstalledDevice goes to offset 816, the same place as the update and
            // pre-read commands; every other command goes to offset 272, the start of the settings
            // range.
            var result = nfcCommand == Device7MNfcCommand.ActivateInstalledDevice
                ? await nfcService.WriteData(data, 816)
                : await nfcService.WriteData(data, 272);

            if (result == null)
            {
                command.Status = Command.CommandStatus.Error.ToString();
                logger.LogError("Error while writing NFC data.");
                return NfcResult.ErrorWrite;
            }

            return NfcResult.Done;
        }

        /// <summary>
        /// Parses the payload again and forces UpdateReadings, so the caller's command in the
        /// payload is not sent here.
        /// </summary>
        private async Task<NfcResult> SendUpdateDataCommand(Command command, DeviceNfcSerializer serializer)
        {
            if (!(serializer.JsonToData(command.Payload) is Device7M deviceData))
            {
                command.Status = Command.CommandStatus.Error.ToString();
                logger.LogError("Invalid payload in write operation. Aborting NFC write operation.");
                return NfcResult.InvalidPayload;
            }

            deviceData.Data.Settings.DeviceNfcCommand = (int)Device7MNfcCommand.UpdateReadings;

            var data = serializer.Serialize(deviceData, null, null);

            if (await nfcService.WriteData(data, 816) == null)
            {
                command.Status = Command.CommandStatus.Error.ToString();
                logger.LogError("Error while writing NFC data.");
                return NfcResult.ErrorWrite;
            }

            return NfcResult.Done;
        }

        /// <summary>
        /// Covers offsets 0 through 838, which takes in the info block, the settings range and the
        /// installation byte.
        /// </summary>
        private Task<NfcDeviceData> ReadEntireBuffer()
        {
            return nfcService.ReadData(0, 839);
        }

        private Task<NfcDeviceData> ReadSettingsData()
        {
            return nfcService.ReadData(272, 528);
        }

        private Task<NfcDeviceData> ReadInstallationData()
        {
            return nfcService.ReadData(768, 1);
        }

        /*
        Some hardware imposes a wait before sending the read command.
        These delays have been found by experimentation. Could be more or less according with the situation.
        */

        private Task WaitPreWriteCommandExecuted()
        {
            return Task.Delay(4000);
        }

        private Task WaitPreReadCommandExecuted()
        {
            return Task.Delay(4000);
        }

        private Task WaitInstallationCommandExecuted()
        {
            return Task.Delay(6000);
        }
    }
}
