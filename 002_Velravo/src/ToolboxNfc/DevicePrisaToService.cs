/*
 * Serves NFC devices whose serializer must be a DeviceNfcFinderSerializer, which supplies the
 * offsets and size used for every read and write. Info comes from a fixed block described by
 * DeviceNfcInfo. Write and WriteTime both read the current configuration first and deserialize it
 * to enforce the PIN rule. They then serialize the payload with a command and the PIN and write it
 * at the serializer's write offset. Time sync always uses UpdateCalendar and, for tag "1251",
 * keeps the device's own program; install-then-write is not supported.
 */
using GarlaVia;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using ToolboxNfc.Model;

namespace ToolboxNfc
{
    public class DevicePrisaToService : ToolboxNfcService
    {
        public DevicePrisaToService(INfcService nfcService, IServiceProvider serviceProvider, ILogger<ToolboxNfcService> logger) : base(nfcService, serviceProvider, logger)
        {
        }

        protected override Task<NfcDeviceData> ReadInfoBlock()
        {
            return nfcService.ReadData(DeviceNfcInfo.InfoOffset, DeviceNfcInfo.InfoSize);
        }

        protected override InfoData BuildInfoData(NfcDeviceData data)
        {
            // The same Config bytes feed both parsers; the serial number comes from the
            // NfcDeviceData itself rather than from the parsed block.
            var info = new DeviceNfcInfo(data.Config);
            var tag = new DeviceNfcTag(data.Config);

            return new InfoData
            {
                DeviceTag = tag.Value,
                SerialNumber = data.SerialNumber,
                FirmwareVersion = info.FirmwareRevision.ToString(),
                HardwareVersion = info.HardwareRevision.ToString()
            };
        }

        protected override Task<NfcDeviceData> Read(Command command, DeviceNfcSerializer serializer)
        {
            // A serializer of another type is logged and null is returned, whereas Write and
            // WriteTime throw InvalidOperationException instead.
            var finderSerializer = serializer as DeviceNfcFinderSerializer;
            if (finderSerializer == null)
            {
                logger.LogError("Serializer is not a DeviceNfcFinderSerializer");
                return null;
            }

            // Returns the raw configuration range without parsing it.
            return nfcService.ReadData(finderSerializer.ReadOffset, finderSerializer.ConfigSize);
        }

        protected override async Task<NfcResult> Write(Command command, DeviceNfcSerializer serializer)
        {
            var ser = serializer as DeviceNfcFinderSerializer;
            if (ser == null)
            {
                const string errorMessage = "Serializer is not a DeviceNfcFinderSerializer";
                logger.LogError(errorMessage);
                throw new InvalidOperationException(errorMessage);
            }

            // Pin may be null; it only becomes required when the device currently has PIN enabled.
            var pin = command.Pin;

            logger.LogTrace("Writing NFC payload: {payload}", command.Payload);

            var deviceData = serializer.JsonToData(command.Payload);
            if (deviceData == null)
            {
                command.Status = Command.CommandStatus.Error.ToString();
                logger.LogError("Invalid payload in write operation. Aborting NFC write operation.");
                return NfcResult.InvalidPayload;
            }

            // The current configuration is read before writing, so the PIN rule is judged on what
            // is stored on the device, not on the payload.
            var readSettingsData = await nfcService.ReadData(ser.ReadOffset, ser.ConfigSize);
            if (readSettingsData == null)
            {
                command.Status = Command.CommandStatus.Error.ToString();
                logger.LogError("Error while reading NFC data.");
                return NfcResult.ErrorRead;
            }

            var currentDevice = serializer.Deserialize(readSettingsData.Config);
            // Only a stored configuration that deserializes as DeviceNfcData with IsPinEnabled set
            // makes a null pin fatal; other stored types skip the check.
            if (currentDevice is DeviceNfcData && (currentDevice as DeviceNfcData).IsPinEnabled && pin == null)
            {
                command.Status = Command.CommandStatus.Error.ToString();
                logger.LogError("Invalid write operation: pin is required.");
                return NfcResult.PinRequired;
            }

            // The serializer picks the NFC command from the parsed payload.
            var nfcCommand = ser.GetNfcCommand(deviceData);

            byte[] data = null;
            try
            {
                // Only InvalidOperationException from serialization is mapped to InvalidPayload;
                // any other exception propagates to the caller.
                data = serializer.Serialize(deviceData, nfcCommand, pin);
            }
            catch (InvalidOperationException)
            {
                command.Status = Command.CommandStatus.Error.ToString();
                logger.LogError("Payload is not valid. Aborting NFC operation.");
                return NfcResult.InvalidPayload;
            }

            if (await nfcService.WriteData(data, ser.WriteOffset) == null)
            {
                command.Status = Command.CommandStatus.Error.ToString();
                logger.LogError("Error while writing NFC data.");
                return NfcResult.ErrorWrite;
            }

            return NfcResult.Done;
        }

        protected override async Task<NfcResult> WriteTime(Command command, DeviceNfcSerializer serializer)
        {
            var ser = serializer as DeviceNfcFinderSerializer;
            if (ser == null)
            {
                const string errorMessage = "Serializer is not a DeviceNfcFinderSerializer";
                logger.LogError(errorMessage);
                throw new InvalidOperationException(errorMessage);
            }

            var pin = command.Pin;

            var deviceData = serializer.JsonToData(command.Payload);
            // Only DeviceNfcData payloads can carry a time sync; any other payload returns
            // ErrorWrongDevice before the device is read.
            if (!(deviceData is DeviceNfcData))
            {
                logger.LogError("Invalid sync operation: cannot synchronize time on device {tag}.", command.DeviceTag);
                return NfcResult.ErrorWrongDevice;
            }

            var readSettingsData = await nfcService.ReadData(ser.ReadOffset, ser.ConfigSize);
            if (readSettingsData == null)
            {
                command.Status = Command.CommandStatus.Error.ToString();
                logger.LogError("Error while reading NFC data.");
                return NfcResult.ErrorRead;
            }

            var currentDevice = serializer.Deserialize(readSettingsData.Config);
            if (currentDevice is DeviceNfcData && (currentDevice as DeviceNfcData).IsPinEnabled && pin == null)
            {
                command.Status = Command.CommandStatus.Error.ToString();
                logger.LogError("Invalid write operation: pin is required.");
                return NfcResult.PinRequired;
            }

            // Temporary patch while PT is not finished
            if (command.DeviceTag == "1251")
            {
                // The stored configuration is taken to be Device1251Data here, and the payload's
                // program type is replaced with the device's.
                var currentChronoDevice = currentDevice as Device1251Data;
                (deviceData as Device1251Data).ProgramType = currentChronoDevice.ProgramType;

                // Daily keeps the stored daily program and clears the weekly one, Weekly does the
                // reverse, and any other type leaves both programs as parsed from the payload.
                switch (currentChronoDevice.ProgramType)
                {
                    case ChronoProgramType.Daily:
                        (deviceData as Device1251Data).DailyProgram = currentChronoDevice.DailyProgram;
                        (deviceData as Device1251Data).WeeklyProgram = null;
                        break;
                    case ChronoProgramType.Weekly:
                        (deviceData as Device1251Data).WeeklyProgram = currentChronoDevice.WeeklyProgram;
                        (deviceData as Device1251Data).DailyProgram = null;
                        break;
                }
            }

            byte[] data = null;
            try
            {
                // Unlike Write, the command is fixed to UpdateCalendar rather than chosen by the
                // serializer.
                data = serializer.Serialize(deviceData, NfcCommand.UpdateCalendar, pin);
            }
            catch (InvalidOperationException)
            {
                command.Status = Command.CommandStatus.Error.ToString();
                logger.LogError("Payload is not valid. Aborting NFC operation.");
                return NfcResult.InvalidPayload;
            }

            if (await nfcService.WriteData(data, ser.WriteOffset) == null)
            {
                command.Status = Command.CommandStatus.Error.ToString();
                logger.LogError("Error while writing sync NFC data.");
                return NfcResult.ErrorWrite;
            }

            return NfcResult.Done;
        }

        protected override Task<NfcResult> InstallAndWrite(Command command, DeviceNfcSerializer serializer)
        {
            // Always reports OperationNotSupported without touching the device.
            return Task.FromResult(NfcResult.OperationNotSupported);
        }
    }
}
