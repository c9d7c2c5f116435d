/*
 * Runs one NFC operation for the newest Active command in the database and records the outcome on
 * that command. Execute loads and validates the command, parses its Type, connects, reads the info
 * block and checks the device tag. It then picks a serializer and dispatches to the abstract
 * operations a platform subclass implements. Each failure sets Status to Error and returns a
 * specific NfcResult. Once the try block is entered, the finally block disconnects with the
 * current result and saves the command, and a successful Read fills Payload and Stamp and marks
 * the command Done.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Velravo.WebApp;
using GarlaVia;
using Gluon;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ToolboxNfc.Model;

namespace ToolboxNfc
{
    public abstract class ToolboxNfcService
    {
        protected readonly INfcService nfcService;
        protected readonly ILogger<ToolboxNfcService> logger;

        /// <summary>
        /// Used both to open a per-call scope for the database context and to resolve the
        /// serializer factory.
        /// </summary>
        private readonly IServiceProvider serviceProvider;

        public ToolboxNfcService(
            INfcService nfcService,
            IServiceProvider serviceProvider,
            ILogger<ToolboxNfcService> logger)
        {
            this.nfcService = nfcService
                ?? throw new ArgumentNullException(nameof(nfcService));
            this.serviceProvider = serviceProvider
                ?? throw new ArgumentNullException(nameof(serviceProvider));
            this.logger = logger
                ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Execute treats a null from ReadInfoBlock or Read, or an exception from BuildInfoData, as
        /// a read error.
        /// </summary>
        protected abstract Task<NfcDeviceData> ReadInfoBlock();

        protected abstract InfoData BuildInfoData(NfcDeviceData data);

        protected abstract Task<NfcDeviceData> Read(
            Command command, DeviceNfcSerializer serializer);

        protected abstract Task<NfcResult> Write(
            Command command, DeviceNfcSerializer serializer);

        protected abstract Task<NfcResult> WriteTime(
            Command command, DeviceNfcSerializer serializer);

        protected abstract Task<NfcResult> InstallAndWrite(
            Command command, DeviceNfcSerializer serializer);

        public async Task<NfcResult> Execute()
        {
            // Each Execute call gets its own DatabaseContext; the scope is disposed on return,
            // after the finally block has saved the command.
            using var scope = serviceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<DatabaseContext>();

            // Starts as Done and stays so for a successful Read; the finally block hands whatever
            // result holds to Disconnect.
            var result = NfcResult.Done;

            var command = await GetLastCommand(db);

            // With no Active command there is nothing to mark, so this returns before connecting
            // and without saving anything.
            if (command == null)
            {
                logger.LogError("No command found. Aborting NFC operation.");
                return NfcResult.NoCommandFound;
            }

            // An invalid command is marked Error; this early return skips the finally block, so
            // the status is saved here.
            if (command.Validate() == false)
            {
                command.Status = Command.CommandStatus.Error.ToString();
                logger.LogError("Command is not valid. Aborting NFC operation.");
                await db.UpdateAsync(command);
                return NfcResult.InvalidCommand;
            }

            // Preset so the catch block has a type to switch on if Enum.Parse throws: a null Type,
            // or a name that does not match exactly such as "write", ends as ErrorRead.
            var commandType = Command.CommandType.Read;

            try
            {
                commandType = (Command.CommandType)Enum.Parse(
                    typeof(Command.CommandType), command.Type);

                // From here on, even a failed connect goes through the finally block, which calls
                // Disconnect and saves the Error status.
                var connected = await nfcService.Connect(
                    command.DeviceTag, commandType);

                if (connected is false)
                {
                    command.Status = Command.CommandStatus.Error.ToString();
                    logger.LogError("Could not start NFC session. Aborting operation");
                    return NfcResult.ErrorHardware;
                }

                var infoBlock = await ReadInfoBlock();
                if (infoBlock == null)
                {
                    command.Status = Command.CommandStatus.Error.ToString();
                    logger.LogError("Error while reading NFC data.");
                    // Assigning result in the return matters: the finally block passes result to
                    // Disconnect, so it receives ErrorRead rather than Done.
                    return result = NfcResult.ErrorRead;
                }

                InfoData infoCheck = null;
                string deviceTag = null;
                var expectedTag = command.DeviceTag;
                // A separate try keeps a malformed info block from reaching the outer catch, which
                // would report ErrorWrite for write commands; here it is always ErrorRead.
                try
                {
                    infoCheck = BuildInfoData(infoBlock);
                    deviceTag = infoCheck.DeviceTag;
                }
                catch(Exception ex)
                {
                    command.Status = Command.CommandStatus.Error.ToString();
                    logger.LogWarning($"Error reading InfoData: {ex.Message}");
                    return result = NfcResult.ErrorRead;
                }

                // The two tags are compared as ordinal, case-sensitive strings; any difference
                // stops the operation with ErrorWrongDevice before any read or write.
                if (deviceTag != expectedTag)
                {
                    command.Status = Command.CommandStatus.Error.ToString();
                    logger.LogError("Invalid sync operation: wrong device.");
                    return result = NfcResult.ErrorWrongDevice;
                }

                // The tag is unchanged by this line; the serial number and versions read from the
                // device are copied so the finally block saves them with the command.
                command.DeviceTag = deviceTag;
                command.SerialNumber = infoCheck.SerialNumber;
                command.FirmwareVersion = infoCheck.FirmwareVersion;
                command.HardwareVersion = infoCheck.HardwareVersion;

                logger.LogTrace("Read data from device {serialNumber}.",
                    infoCheck.SerialNumber);

                var serializerFactory = serviceProvider
                    .GetRequiredService<DeviceNfcSerializerFactory>();

                // A tag that passes Validate can still have no serializer; in that case this
                // returns UnknownDevice.
                var serializer = serializerFactory.GetSerializer(deviceTag);
                if (serializer is null)
                {
                    command.Status = Command.CommandStatus.Error.ToString();
                    logger.LogError(
                        "Unexpected device tag. Aborting NFC read operation.");
                    return result = NfcResult.UnknownDevice;
                }

                switch (commandType)
                {
                    case Command.CommandType.Read:
                        var read = await Read(command, serializer);
                        if (read == null)
                        {
                            command.Status = Command.CommandStatus.Error.ToString();
                            logger.LogError("Error while reading NFC data.");
                            return result = NfcResult.ErrorRead;
                        }

                        var deviceData = serializer
                            .Deserialize(read.Config, command.DeviceTag);

                        // For 12A4 devices, one extra byte at PwmSpeedOffset is read and its
                        // serial number is compared with the first read's. A mismatch throws into
                        // the outer catch and returns ErrorRead.
                        if (command.DeviceTag == "12A4")
                        {
                            var serialCheck = await nfcService.ReadData(
                                Device12A4Serializer.PwmSpeedOffset, 1);

                            if (serialCheck.SerialNumber != read.SerialNumber)
                            {
                                throw new InvalidOperationException(
                                    "Read 12A4 device is not the same.");
                            }

                            var speed = serialCheck.Config.FirstOrDefault();
                            // FirstOrDefault yields 0 for an empty Config, and a zero is replaced
                            // with 2, so Config [] or [0] gives PwmSpeed 2 while [5] gives 5.
                            if (speed == 0) speed = 2;

                            (deviceData as Device12A4Data).PwmSpeed = speed;
                        }

                        var json = JsonSupport.Serialize(deviceData, true);
                        command.Status = Command.CommandStatus.Done.ToString();

                        logger.LogTrace("Read NFC payload: {payload}", json);
                        command.Payload = json;
                        // The round-trip "o" format writes UTC time in ISO 8601 with fractional
                        // seconds and a Z suffix.
                        command.Stamp =
                            DateTime.UtcNow.ToString("o");
                        break;

                    case Command.CommandType.Write:
                        result = await Write(command, serializer);
                        // A result other than Done returns at once and skips the 12A4 step; the
                        // finally block still disconnects with that result and saves the command.
                        if (result != NfcResult.Done) { return result; }

                        if (command.DeviceTag == "12A4")
                        {
                            // The PWM speed from the payload is written as one byte at
                            // PwmSpeedOffset after the main write, matching the separate read done
                            // for Read commands.
                            var data = serializer.JsonToData(command.Payload)
                                as Device12A4Data;

                            await nfcService.WriteData(new byte[] {
                                (byte)data.PwmSpeed
                            },
                            Device12A4Serializer.PwmSpeedOffset);
                        }

                        break;

                    // Execute does not change Status on these two paths; the finally block saves
                    // the command as it stands.
                    case Command.CommandType.WriteTime:
                        result = await WriteTime(command, serializer);
                        return result;

                    case Command.CommandType.InstallAndWrite:
                        result = await InstallAndWrite(command, serializer);
                        return result;

                    default:
                        break;
                }

                serializer = null;

            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected exception in NFC service");
                command.Status = Command.CommandStatus.Error.ToString();
                // Any other type falls through, so the method returns the result value current
                // when the exception was thrown.
                switch (commandType)
                {
                    case Command.CommandType.Read:
                        // As with the early returns, result is assigned so that Disconnect in the
                        // finally block receives the error code.
                        return result = NfcResult.ErrorRead;

                    case Command.CommandType.Write:
                    case Command.CommandType.WriteTime:
                    case Command.CommandType.InstallAndWrite:
                        return result = NfcResult.ErrorWrite;

                    default:
                        break;
                }
            }
            finally
            {
                // Runs on every path after the try begins, including its early returns and the
                // catch.
                var disconnected = await nfcService.Disconnect(result);

                logger.LogTrace("Updating command on database.");
                await db.UpdateAsync(command);
            }

            return result;
        }

        private async Task<Command> GetLastCommand(DatabaseContext db)
        {
            // Highest id wins, so the newest Active row is chosen, with the status name passed as
            // the {0} argument; LIMIT 1 lets SingleOrDefault return at most that one row, or null
            // when none matches.
            var result = await db.ExecuteQueryAsync<Command>(@"
                    SELECT C.*
                    FROM commands C
                    WHERE status = {0}
                    ORDER BY id DESC
                    LIMIT 1
            ", Command.CommandStatus.Active.ToString());

            return result.SingleOrDefault();
        }
    }
}
