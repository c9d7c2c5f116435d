/*
 * Runs a background loop that connects over BLE to the gateways listed in the Bliss2Store, reads
 * thermostat and actuator state, pushes configuration commands to thermostats that are not yet
 * SYNCHED, saves the results back to the store and then syncs with the API. Initialize starts the
 * loop once; SetForeground, SetEnabled and AwakeService steer it through the shared
 * enabled/isForeground flags, a cancellation source that is swapped on every stop, and a one-slot
 * semaphore that acts both as a wake signal and as the lock guarding tcs and repeat. Callers of
 * AwakeService get a task that completes when a sweep finishes. A wake that arrives while a sweep
 * is running sets repeat, so the gateway sweep runs again before that task completes. BleLoopImpl
 * returns true when the store reported a change, and BleServiceLoop then runs it again without
 * disconnecting; otherwise devices are disconnected after each active pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GarlaVia.Mobile;
using GarlaVia;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Velravo.WebApp;
using IPlatformService = Velravo.WebApp.IPlatformService;
using Microsoft.Extensions.DependencyInjection;
using Gluon.Extensions;
using Bliss2.Model;
using Bliss2;

namespace Bliss2
{
    public class Bliss2BleService
    {
        private readonly Bliss2BleServiceOptions options;
        private readonly IBluetoothServiceAccessor bluetoothServiceAccessor;
        private readonly ApiService apiService;
        private readonly IPlatformService platformService;
        private readonly IServiceProvider serviceProvider;
        private readonly ILogger<Bliss2BleService> logger;
        /// <summary>
        /// Starts with one free slot, so the first wait after the first pass returns at once and a
        /// second pass follows immediately. After that, each wait lasts up to options.Delay unless
        /// AwakeService releases the slot. Many wakes collapse into one, because Release is only
        /// called when the count is 0.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Completion handed to AwakeService callers. It is created by the first wake, set to null
        /// under the lock when a sweep ends without a repeat, completed with true after the save,
        /// or completed with false when the loop catches an unexpected error.
        /// </summary>
        private TaskCompletionSource<bool> tcs;
        /// <summary>
        /// Completed at the end of every loop iteration and then set to null, so a stop request can
        /// await the pass that is running, including its disconnect.
        /// </summary>
        private TaskCompletionSource<bool> loopTcs;
        /// <summary>
        /// Cleared at the start of each sweep in BleLoopImpl and read under the lock at its end.
        /// Only wakes that arrive during a sweep cause another sweep.
        /// </summary>
        private bool repeat;
        private bool enabled;
        private bool isForeground;

        /// <summary>
        /// Read once per loop iteration. Stop requests cancel it and install a fresh one, so the
        /// next iteration gets a token that is not cancelled.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private Task loopTask;

        /// <summary>
        /// Every dependency is required. The service starts enabled but not in the foreground, so
        /// the loop skips its passes until SetForeground(true) or SetEnabled is called.
        /// </summary>
        public Bliss2BleService(IServiceProvider serviceProvider, ApiService apiService, IPlatformService platformService, IBluetoothServiceAccessor bluetoothServiceAccessor, IOptions<Bliss2BleServiceOptions> options, ILogger<Bliss2BleService> logger)
        {
            this.options = options.Value ?? throw new ArgumentNullException(nameof(options));
            this.bluetoothServiceAccessor = bluetoothServiceAccessor ?? throw new ArgumentNullException(nameof(bluetoothServiceAccessor));
            this.apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            this.platformService = platformService ?? throw new ArgumentNullException(nameof(platformService));
            this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            enabled = true;
            isForeground = false;
        }

        /// <summary>
        /// Must run before SetForeground or SetEnabled, because both use cancellationTokenSource to
        /// stop the loop.
        /// </summary>
        public void Initialize()
        {
            logger.LogInformation("Starting Bliss2BleService");
            cancellationTokenSource = new CancellationTokenSource();
#pragma warning disable CS4014
            // LongRunning asks the default scheduler for a dedicated thread. Unwrap makes loopTask
            // stand for the whole async loop, not just the delegate that started it.
            loopTask = Task.Factory.StartNew(() => BleServiceLoop(), cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
#pragma warning restore CS4014
        }

        /// <summary>
        /// Going to the foreground only wakes the loop when it is enabled, and the task returned by
        /// AwakeService is not awaited. Going to the background cancels the running pass and waits
        /// until that iteration has finished and disconnected.
        /// </summary>
        public async Task SetForeground(bool isForeground)
        {
            logger.LogTrace("Received Bliss2BleService.SetForeground({IsForeground})", isForeground);
            this.isForeground = isForeground;
            if (isForeground)
            {
                // start loop immediately
                if (enabled)
                {
                    logger.LogTrace("Loop was enabled. Awake it.");
                    AwakeService();
                }
            }
            else if (enabled)
            {
                // stop ble loop
                cancellationTokenSource.Cancel();
                // The replacement is installed before awaiting, so the loop's next iteration picks
                // up a live token.
                cancellationTokenSource = new CancellationTokenSource();
                if (loopTcs != null)
                    await loopTcs.Task;
            }
        }

        /// <summary>
        /// Always marks the service as foreground. With disconnectDevices it acts only on a real
        /// change. Disabling cancels the pass and waits for it. In both directions all BLE devices
        /// are then disconnected, and enabling this way does not wake the loop; it resumes at the
        /// next Delay timeout. Without disconnectDevices it only stores the flag and wakes the loop
        /// when enabling.
        /// </summary>
        public async Task SetEnabled(bool enabled, bool disconnectDevices)
        {
            isForeground = true;
            logger.LogTrace("Received Bliss2BleService.SetEnabled({Enabled},{DisconnectDevices})", enabled, disconnectDevices);
            if (disconnectDevices)
            {
                // disconnect devices and stop ble loop
                if (this.enabled != enabled)
                {
                    this.enabled = enabled;
                    if (!enabled)
                    {
                        cancellationTokenSource.Cancel();
                        cancellationTokenSource = new CancellationTokenSource();
                        if (loopTcs != null)
                            await loopTcs.Task;
                    }
                    await DisconnectBluetoothDevices();
                }
            }
            else
            {
                // just modify state
                this.enabled = enabled;
                if (enabled)
                    AwakeService();
            }
        }

        /// <summary>
        /// Returns a task that completes with true after the sweep that picks up this request has
        /// saved its results. If the service is disabled or in the background, the task stays
        /// pending until a later pass runs a sweep. Example: a first call creates tcs, and a second
        /// call during that sweep sets repeat. The sweep then runs again, and both callers share
        /// the same task.
        /// </summary>
        public Task AwakeService()
        {
            var semaphore = this.semaphore;
            lock (semaphore)
            {
                if (tcs == null)
                {
                    // first repetition
                    tcs = new TaskCompletionSource<bool>();
                }
                else
                {
                    // service is already running
                    // suggest a repetition
                    repeat = true;
                }
                // Releasing a SemaphoreSlim beyond its maximum count of 1 throws
                // SemaphoreFullException, so the slot is only freed when it is taken.
                if (semaphore.CurrentCount == 0)
                    semaphore.Release();
                return tcs.Task;
            }
        }

        /// <summary>
        /// Each iteration runs an active pass only when the service is both enabled and foreground.
        /// It repeats BleLoopImpl while that returns true, then disconnects, signals loopTcs and
        /// sleeps on the semaphore. Exceptions inside BleLoopImpl are handled per pass. The outer
        /// handlers catch failures in the other steps, end the loop, and still disconnect once
        /// more.
        /// </summary>
        async Task BleServiceLoop()
        {
            logger.LogInformation("Starting Bliss2BleService loop");
            try
            {
                while (true)
                {
                    // Creates the completion that a stop request awaits for this iteration.
                    loopTcs = loopTcs ?? new TaskCompletionSource<bool>();
                    // The token is captured once per iteration. A Cancel during the pass affects
                    // this token, while the replacement source only applies to the next iteration.
                    var cancellationToken = cancellationTokenSource.Token;
                    if (enabled && isForeground)
                    {
                        try
                        {
                            while (await BleLoopImpl(cancellationToken))
                            {
                                // if db has been updated, repeat loop without disconnecting
                                logger.LogDebug("Device updated on db, repeating ble loop withoud disconnecting.");
                            }
                        }
                        catch (TaskCanceledException)
                        {
                            logger.LogDebug("Bliss2BleService loop canceled.");
                        }
                        catch (Exception ex)
                        {
                            logger.LogError("Unexpected exception in Bliss2BleService loop: {0}", ex);
                            // Callers waiting on AwakeService see false instead of waiting
                            // indefinitely for this pass.
                            tcs?.TrySetResult(false);
                        }

                        // Runs after every active pass, whether it ended normally, by cancellation
                        // or with an error.
                        await DisconnectBluetoothDevices();
                    }
                    else
                    {
                        logger.LogDebug("BLE loop is disabled. Skipping iteration.");
                    }

                    loopTcs.TrySetResult(true);
                    loopTcs = null;

                    // Returns after options.Delay, or earlier when AwakeService frees the slot.
                    // The bool result is not used; both outcomes start the next iteration.
                    await semaphore.WaitAsync(options.Delay);
                }
            }
            catch (TaskCanceledException)
            { }
            catch (OperationCanceledException)
            { }
            catch (Exception ex)
            {
                logger.LogError("Exception in Bliss2BleServiceLoop: {0}", ex);
            }
            await DisconnectBluetoothDevices();
            logger.LogInformation("Exiting from Bliss2BleServiceLoop");
        }

        /// <summary>
        /// Performs one or more gateway sweeps in a single DI scope, collecting changed devices in
        /// updatedDevices. It then saves them in one locked batch, completes the pending
        /// AwakeService task, and returns true if any store update reported a change.
        /// </summary>
        private async Task<bool> BleLoopImpl(CancellationToken cancellationToken)
        {
            // Keyed by device handle, so a later entry for the same device overwrites an earlier
            // one, across repeated sweeps too. The nonce -1 marks an error entry, default 0 is
            // used for gateway settings changes, and the store receives nonce != 0 as a flag.
            var updatedDevices = new Dictionary<string, (Device device, int nonce)>();
            var gateways = Enumerable.Empty<Device>();

            var bluetoothService = await this.bluetoothServiceAccessor.GetBluetoothService();
            // One channel object serves every gateway in every sweep of this call.
            var deviceGatewayChannel = new DeviceGatewayChannel(bluetoothService, logger);
            TaskCompletionSource<bool> localTcs;

            // The scope keeps the same Bliss2Store instance for the reads, the save and the
            // Release calls.
            using (var scope = serviceProvider.CreateScope())
            {
                var blissStore = scope.ServiceProvider.GetRequiredService<Bliss2Store>();

                while (true)
                {
                    repeat = false;

                    // Devices are reloaded on every sweep, so a repetition sees changes made in
                    // the meantime.
                    var _devices = await blissStore.GetDevices(cancellationToken);
                    // Thermostats are taken from BLE devices and from MQTT devices currently in
                    // ERROR-MQTT. These LINQ queries are deferred and re-enumerate _devices each
                    // time they are used.
                    var blissDevices = _devices
                        .Where(d => d.Tag == "BLISS2" && (d.Channel == Bliss2Channel.Ble || (d.Channel == Bliss2Channel.Mqtt && d.Status == "ERROR-MQTT")));
                    // Only actuators whose GatewayHandle parses as a non-empty GUID are included.
                    var actuators = _devices
                        .Where(d => d.Tag == "1321-8-230-S000" && d.Channel == Bliss2Channel.Ble && Guid.TryParse(d.GatewayHandle, out var gw) && gw != Guid.Empty);
                    // Only gateways referenced by a selected thermostat or actuator are kept.
                    // gateways is also read later, in the save step, over the last sweep's device
                    // list.
                    gateways = _devices
                        .Where(g => g.Tag == "GATEWAY" && (blissDevices.Select(d => d.GatewayHandle).Contains(g.Handle) || actuators.Select(d => d.GatewayHandle).Contains(g.Handle)));

                    // FOR EVERY GATEWAY DO
                    var blissGatewayDevices = gateways
                        .Select(x => (gateway: x, devices: blissDevices.Where(d => d.GatewayHandle == x.Handle).OrderBy(d => d.Status != "SYNCHED").ToArray()))
                        .OrderByDescending(x => x.devices.Count(d => d.Status == "SYNCHED"));

                    // Each gateway comes with its thermostats, SYNCHED ones first (false sorts
                    // before true). Gateways with more SYNCHED thermostats come first: a gateway
                    // with 3 is handled before one with 1. Any exception for one gateway is caught
                    // below, so the remaining gateways still run.
                    foreach (var (gateway, devices) in blissGatewayDevices)
                    {
                        try
                        {
                            // Limits clock corrections to one per gateway per sweep, shared by its
                            // thermostats and actuators.
                            var updateBleTime = true;
                            if (gateway.Secret == null)
                                throw new ArgumentNullException("Gateway secret is null. Gateway " + gateway.Handle);

                            // INIT GATEWAY COMMUNICATION
                            var cts = CancellationTokenSource.CreateLinkedTokenSource(new CancellationTokenSource(options.MaxGatewayConnectionWait).Token, cancellationToken);
                            // Invalid Base64 throws here and goes through the same catch as the
                            // null-secret case, which marks the gateway's pending thermostats.
                            var secret = Convert.FromBase64String(gateway.Secret);
                            // The connection attempt is cut off by
                            // options.MaxGatewayConnectionWait or by loop cancellation. A null
                            // result skips the whole gateway, actuators included, after marking
                            // its pending thermostats.
                            var bleDevice = await ConnectGateway(deviceGatewayChannel, gateway.SerialNumber, cts.Token);
                            if (bleDevice is null)
                            {
                                logger.LogDebug("Cannot connect to gateway {GatewayHandle} via BLE", gateway.Handle);
                                MarkPendingDevices(gateway, devices, updatedDevices);
                                continue;
                            }

                            // True means gateway.Settings was rewritten, so the gateway itself is
                            // queued with nonce 0.
                            if (await AlignGatewayDeviceList(deviceGatewayChannel, bleDevice, gateway))
                                updatedDevices[gateway.Handle] = (gateway, default);

                            // FOR EVERY DEVICE DO
                            foreach (var bliss in devices)
                            {
                                var blissAddress = Bliss2Address.Parse(bliss.SerialNumber, Bliss2DeviceType.Thermostat);

                                // GET BLISS2 DATA
                                logger.LogDebug("Retrieving data for bliss {BlissHandle} via BLE", bliss.Handle);
                                // A null result marks the thermostat ERROR-BLE and queues it with
                                // -1. The remaining thermostats on this gateway are still read.
                                var data = await deviceGatewayChannel.SendGetDeviceState(bleDevice, secret, blissAddress, bliss.Tz);
                                if (data is null)
                                {
                                    logger.LogError("Error while trying to parse device state.");
                                    bliss.Status = "ERROR-BLE";
                                    updatedDevices[bliss.Handle] = (bliss, -1);
                                    continue;
                                }
                                else
                                {
                                    logger.LogDebug("Received data from bliss {SerialNumber}: {Bliss2Data}", bliss.SerialNumber, data);
                                }

                                // UPDATE BLE TIMESTAMP IF IT IS OUT-OF-SYNC
                                if (updateBleTime && Math.Abs((data.Timestamp - DateTime.UtcNow).TotalMilliseconds) > options.MaxGatewayClockError)
                                {
                                    // Compares the timestamp the gateway reports with UtcNow in
                                    // milliseconds. With a limit of 5000, a reading 8 s off
                                    // triggers one date/time command.
                                    logger.LogTrace("Found out-of-sync gateway while reading bliss data: sending date and time command: difference is {Delta} seconds.", Math.Abs((data.Timestamp - DateTime.UtcNow).TotalSeconds));
                                    // Address 0 of the Thermostat type is used to set the date
                                    // and time on the gateway itself.
                                    await deviceGatewayChannel.SendDateTime(bleDevice, secret, new Bliss2Address(Bliss2DeviceType.Thermostat, 0), DateTime.UtcNow);
                                    // Later devices on the same gateway skip the clock check once
                                    // it has been corrected.
                                    updateBleTime = false;
                                }

                                var blissUpdated = false;
                                // When the cached measures are invalid, the thermostat is queried
                                // directly. On success, its nonce and measures replace the cached
                                // ones. On failure, the stored measures are put back into data, so
                                // later code that reads FirmwareVersion still has values.
                                if (!data.Measures.IsValid(logger))
                                {
                                    logger.LogError("WARNING: Received measures are not valid, awake bliss to fill gateway cache.");
                                    var ping = await deviceGatewayChannel.SendGetCurrentMeasures(bleDevice, secret, blissAddress);
                                    if (ping is null)
                                    {
                                        logger.LogError("Error while trying to retrieve current measures.");
                                        data.Measures = Bliss2Values.Deserialize(bliss.Measures);
                                    }
                                    else
                                    {
                                        blissUpdated = true;
                                        data.Nonce = ping.Nonce;
                                        bliss.Measures = ping.Measures.Serialize();
                                    }

                                }
                                else
                                {
                                    blissUpdated = true;
                                    bliss.Measures = data.Measures.Serialize();
                                }
                                // Invalid settings are replaced by null. The null is passed to the
                                // comparison and the command generator as the device's current
                                // settings, and it keeps the nonce-0 branch below from copying
                                // them into the store.
                                if (!data.Settings.IsValid(logger))
                                {
                                    // THIS SHOULD NEVER HAPPEN!!!
                                    // But if it does, be sure to send a full configuration to restore consistent state.
                                    logger.LogError("WARNING: Received settings are not valid. Sending all command to restore a consistent configuration.");
                                    data.Settings = null;
                                }

                                // BLISS IS NOT YET INITIALIZED. SEND SOME COMMANDS
                                if (bliss.Status != "SYNCHED")
                                {
                                    // Only devices not yet SYNCHED are configured. When the stored
                                    // settings already match the device settings and firmware
                                    // versions, the device is marked SYNCHED without sending
                                    // anything.
                                    var clientConfiguration = Bliss2SettingsExtensions.Deserialize(bliss.Settings);
                                    if (!clientConfiguration.Equals(data.Settings, data.Measures.FirmwareVersion, bleDevice.ScanDevice.FirmwareVersion))
                                    {
                                        // PREPARE COMMANDS
                                        var firmwareVersion = bleDevice.ScanDevice.FirmwareVersion;
                                        var commandGenerator = new Bliss2CommandGenerator(blissAddress, Bliss2Settings.Deserialize(bliss.Settings), data.Settings,
                                            firmwareVersion, data.Measures.FirmwareVersion,
                                            bliss.Tz, bliss.Name, false, logger);
                                        // Store-and-time updates are generated only for gateway
                                        // firmware above 21.
                                        var updateStoreAndTime = firmwareVersion > 21;
                                        var setTime = false;            // flag per settare SEMPRE l'ora del BLISS o no
                                        var commands = commandGenerator.GenerateCommands(data.Timestamp, updateStoreAndTime, setTime);

                                        logger.LogDebug("{commandsCount} commands found for device {handle}/{serial}/{name}.", commands.Count(), bliss.Handle, bliss.SerialNumber, bliss.Name);

                                        // SEND COMMANDS
                                        var transmissionError = false;
                                        // Commands are sent in order, each with its own
                                        // options.MaxCommandWait timeout linked to the loop token.
                                        // The first failure stops the rest.
                                        foreach (var command in commands)
                                        {
                                            logger.LogDebug("Sending command type 0x{0:X2} : {1}", command[3], Convert.ToBase64String(command));

                                            var gatewayCommandTimeoutToken = CancellationTokenSource.CreateLinkedTokenSource(new CancellationTokenSource(options.MaxCommandWait).Token, cancellationToken);
                                            var result = await deviceGatewayChannel.SendCommand(bleDevice, secret, command, gatewayCommandTimeoutToken.Token);
                                            if (result != DeviceGatewayChannel.CommandResult.Success)
                                            {
                                                logger.LogError("Error while sending BLE command to {address}: {result}", blissAddress, result);
                                                // A sub-GHz failure gets its own status; any other
                                                // non-success result counts as a BLE error.
                                                if (result == DeviceGatewayChannel.CommandResult.ErrorSubghz)
                                                    bliss.Status = "ERROR-SUBGHZ";
                                                else
                                                    bliss.Status = "ERROR-BLE";
                                                transmissionError = true;
                                                break;
                                            }
                                        }
                                        // A failed BLE thermostat is queued with -1 so its error
                                        // status is saved. A failed MQTT one is not saved and only
                                        // gets a platform state notification. In both cases it is
                                        // not marked SYNCHED.
                                        if (transmissionError)
                                        {
                                            if (bliss.Channel == Bliss2Channel.Ble)
                                            {
                                                updatedDevices[bliss.Handle] = (bliss, -1);
                                            }
                                            else if (bliss.Channel == Bliss2Channel.Mqtt)
                                            {
                                                platformService.SendBluetoothDeviceState(bliss.Handle, false, false);
                                            }
                                            continue;
                                        }
                                    }

                                    // MARK AS SYNCHED
                                    bliss.Status = "SYNCHED";
                                    // Forces a save even if the re-read below fails.
                                    blissUpdated = true;

                                    // GET DEVICE STATE AGAIN
                                    logger.LogDebug("Retrieving updated data for bliss {BlissHandle} via BLE", bliss.Handle);
                                    // The state is read again after 200 ms, and the stored
                                    // measures are replaced only by a valid reading.
                                    await Task.Delay(200);
                                    data = await deviceGatewayChannel.SendGetDeviceState(bleDevice, secret, blissAddress, bliss.Tz);
                                    if (data != null && data.Measures is not null && data.Measures.IsValid())
                                        bliss.Measures = data.Measures.Serialize();
                                }
                                else if (data.Nonce == 0 && data.Settings != null)
                                {
                                    // A SYNCHED device reporting nonce 0 has its settings taken
                                    // into the store, but the Away value stays as stored.
                                    logger.LogDebug("Received valid settings with nonce equal to 0. Updating.");
                                    data.Settings.Away = Bliss2SettingsExtensions.Deserialize(bliss.Settings).Away;
                                    blissUpdated = true;
                                    bliss.Settings = data.Settings.Serialize();
                                }
                                else
                                {
                                    logger.LogDebug("No need to update bliss configuration.");
                                }

                                // The nonce queued here decides the store flag: 0 passes false,
                                // any other value passes true.
                                if (blissUpdated)
                                    updatedDevices[bliss.Handle] = (bliss, data.Nonce);
                            }

                            // FOR EVERY ACTUATOR DO
                            var actuatorDevices = actuators.Where(a => a.GatewayHandle == gateway.Handle);
                            // The loop variable is named bliss, but these are the gateway's
                            // actuators.
                            foreach (var bliss in actuatorDevices)
                            {
                                var blissAddress = Bliss2Address.Parse(bliss.SerialNumber, Actuator1321Helper.Type);

                                // GET ACTUATOR DATA
                                logger.LogDebug("Retrieving data for actuator {ActuatorHandle} via BLE", bliss.Handle);
                                // An unreadable actuator is skipped entirely and nothing is queued
                                // for it.
                                var data = await deviceGatewayChannel.SendGetActuatorState(bleDevice, secret, blissAddress);
                                if (data is null)
                                {
                                    logger.LogError("Error while trying to parse actuator {ActuatorHandle} state.", bliss.Handle);
                                    continue;
                                }
                                else
                                {
                                    logger.LogDebug("Received data from actuator {SerialNumber}: {ActuatorData}", bliss.SerialNumber, data);
                                    // Set bliss name
                                    if (data.Name != bliss.Name)
                                    {
                                        logger.LogDebug("actuator {Actuator} name to {Name}.", bliss.SerialNumber, bliss.Name);
                                        var err = await deviceGatewayChannel.SendActuatorName(bleDevice, secret, blissAddress, bliss.Name);
                                        if(err != DeviceGatewayChannel.CommandResult.Success)
                                            logger.LogWarning("Error while alinging actuator {Actuator} name to {Name}.", bliss.SerialNumber, bliss.Name);
                                    }


                                    // UPDATE BLE TIMESTAMP IF IT IS OUT-OF-SYNC
                                    if (updateBleTime && Math.Abs((data.Timestamp - DateTime.Now).TotalMilliseconds) > options.MaxGatewayClockError)
                                    {
                                        logger.LogTrace("Found out-of-sync gateway while reading actuator data: sending date and time command: difference is {Delta} seconds.", Math.Abs((data.Timestamp - DateTime.UtcNow).TotalSeconds));
                                        // Even for actuators, the clock is set through the
                                        // Thermostat address 0.
                                        await deviceGatewayChannel.SendDateTime(bleDevice, secret, new Bliss2Address(Bliss2DeviceType.Thermostat, 0), DateTime.UtcNow);
                                        updateBleTime = false;
                                    }

                                    // Invalid settings skip the actuator without queuing it. Valid
                                    // settings are queued even when the measures below turn out to
                                    // be invalid.
                                    if (!data.Settings.IsValid(logger))
                                    {
                                        logger.LogError("WARNING: Received settings for actuator {ActuatorHandle} are not valid.", bliss.Handle);
                                        continue;
                                    }

                                    bliss.Settings = data.Settings.Serialize();

                                    updatedDevices[bliss.Handle] = (bliss, data.Nonce);

                                    if (!data.Measures.IsValid(logger))
                                    {
                                        logger.LogError("WARNING: Received measures for actuator {ActuatorHandle} are not valid.", bliss.Handle);
                                        continue;
                                    }
                                    bliss.Measures = data.Measures.Serialize();

                                    // Re-queued so the entry includes the measures just set.
                                    updatedDevices[bliss.Handle] = (bliss, data.Nonce);
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            // Entries already queued for this gateway remain. Only unsynched
                            // thermostats not yet in the dictionary are marked; actuators are left
                            // as they are.
                            logger.LogDebug(ex, "Exception while communicating with gateway {GatewayAddress}.", gateway.SerialNumber);
                            MarkPendingDevices(gateway, devices, updatedDevices);
                        }

                    }

                    // EVALUATE REPETITION
                    lock (semaphore)
                    {
                        // in case this method is called from multiple thread,
                        // the flag prevents signaling completion multiple times
                        localTcs = tcs;
                        // When repeat is set, the while loop sweeps all gateways again into the
                        // same dictionary. Otherwise tcs is cleared under the lock, so the next
                        // wake creates a new task, while localTcs is completed after the save.
                        if (repeat)
                            logger.LogDebug("Repeating Bliss2BleService loop.");
                        else
                        {
                            tcs = null;
                            break;
                        }
                    }
                }

                // GENERATE DEVICE UPDATED EVENT
                var deviceUpdated = false;
                // Each queued device is saved with its gateway's channel, the nonce flag, its own
                // firmware version and the gateway's firmware version (0 when unknown). The OR of
                // the store results becomes the return value, which makes BleServiceLoop run
                // another pass.
                if (updatedDevices.Count() > 0)
                {
                    try
                    {
                        await blissStore.Lock(false, cancellationToken);
                        foreach (var device in updatedDevices.Values)
                        {
                            // A device with no matching gateway passes a null channel and gateway
                            // firmware 0.
                            var gateway = gateways.FirstOrDefault(g => g.Handle == device.device.GatewayHandle);
                            deviceUpdated |= await blissStore.UpdateBleDevice(device.device, gateway?.Channel, device.nonce != 0, Bliss2ValuesExtensions.Deserialize(device.device.Measures).FirmwareVersion, GatewayValuesExtensions.Deserialize(gateway?.Measures)?.FirmwareVersion ?? 0, cancellationToken);
                            // The flag passed is true exactly when the device status is SYNCHED.
                            var networkHasFailed = device.device.Status == "SYNCHED";
                            platformService.SendBluetoothDeviceState(device.device.Handle, false, networkHasFailed);
                        }
                        // Release is called here after a full save, and with true after an
                        // unexpected exception.
                        blissStore.Release();
                    }
                    catch (TaskCanceledException)
                    {
                        logger.LogDebug("Task canceled while saving devices.");
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "Unexpected exception while saving devices.");
                        blissStore.Release(true);
                    }
                    // The UI refresh and API sync run whenever something was queued, even if the
                    // save failed.
                    platformService.RequestUIRefresh();
                    await apiService.Sync();
                }

                // Completes the task returned by AwakeService for this sweep. It is null when
                // another thread already took it.
                localTcs?.TrySetResult(true);
                return deviceUpdated;
            }
        }

        /// <summary>
        /// Only unsynched BLISS2 thermostats that are not already queued are touched, so an outcome
        /// recorded earlier in the sweep is kept. BLE ones become ERROR-BLE with nonce -1. MQTT
        /// ones are only reported to the platform, not saved.
        /// </summary>
        private void MarkPendingDevices(Device gateway, Device[] devices, Dictionary<string, (Device device, int nonce)> updatedDevices)
        {
            foreach (var device in devices.Where(d => d.Tag == "BLISS2" && d.Status != "SYNCHED"))
            {
                // mark all bliss to retry
                if (!updatedDevices.ContainsKey(device.Handle))
                {
                    if (device.Channel == Bliss2Channel.Ble)
                    {
                        device.Status = "ERROR-BLE";
                        updatedDevices[device.Handle] = (device, -1);
                    }
                    else if (device.Channel == Bliss2Channel.Mqtt)
                    {
                        platformService.SendBluetoothDeviceState(device.Handle, false, false);
                    }
                }
            }
        }

        /// <summary>
        /// Returns whatever AwakeAndConnect yields; a null result is handled by the caller. The
        /// second log line is written even when that result is null.
        /// </summary>
        private async Task<IBluetoothDevice> ConnectGateway(DeviceGatewayChannel deviceGatewayChannel, string gatewayAddress, CancellationToken cancellationToken)
        {
            logger.LogDebug("Connecting to gateway {hwAddress}...", gatewayAddress);
            var d = await deviceGatewayChannel.AwakeAndConnect(gatewayAddress, false, cancellationToken);
            logger.LogDebug("Connected to gateway {hwAddress}.", gatewayAddress);
            return d;
        }

        /// <summary>
        /// Reconciles the gateway's paired list with the server's list. Devices the server marks as
        /// unpaired are removed from the gateway. The method returns true only when it rewrites
        /// gateway.Settings, and false when the server cannot be reached.
        /// </summary>
        private async Task<bool> AlignGatewayDeviceList(DeviceGatewayChannel deviceGatewayChannel, IBluetoothDevice bleDevice, Device gateway)
        {
            logger.LogDebug("Aligning paired devices list for gateway {GwAddress}.", gateway.SerialNumber);
            var secret = Convert.FromBase64String(gateway.Secret);
            var gatewaySettings = GatewaySettingsExtensions.Deserialize(gateway.Settings);

            var pairedDevices = await deviceGatewayChannel.SendListDevices(bleDevice, secret);
            var g = await apiService.GetGatewayServerDevices(gateway.Handle);
            if (g.IsError)
            {
                logger.LogWarning("Unable to retrieve server devices for gateway {GatewayHandle}: {Error}", gateway.Handle, g.Result);
                return false;
            }
            var serverDevices = g.Data.AsList();
            List<string> stillPairedDevices = new List<string>();

            foreach (var pairedDevice in pairedDevices)
            {
                // SingleOrDefault throws if two server entries share a serial. The exception
                // reaches the per-gateway catch in BleLoopImpl.
                var serverDevice = serverDevices.SingleOrDefault(p => p.SerialNumber == pairedDevice.ToString());

                if (serverDevice != null)
                {
                    // Server knows device.
                    if (!serverDevice.IsPaired)
                    {
                        // Pairing has been cancelled server side. Cancel it locally see UnpairedDevices.md
                        logger.LogDebug("Removing device {DeviceAddress} from gateway {GatewayAddress} pairing list.", pairedDevice, gateway.SerialNumber);
                        // A removed device is dropped from the server list and not counted as
                        // still paired. A failed removal falls through and is still counted.
                        if (await deviceGatewayChannel.SendRemoveDevice(bleDevice, secret, pairedDevice))
                        {
                            serverDevices.Remove(serverDevice);
                            continue;
                        }
                        else
                        {
                            logger.LogWarning("Error while trying to remove {SerialNumber} from gateway {GwAddress} pairing list.", pairedDevice.ToString(), gateway.SerialNumber);
                        }

                    }
                    else
                    {
                        // Confirmation read on ECHO, mark the device as final paired
                        logger.LogTrace("Device {SerialNumber} is still paired with gateway {GwSerialNumber}", pairedDevice.ToString(), gateway.SerialNumber);
                        serverDevices.Remove(serverDevice);
                    }
                }
                else
                {
                    // Server doesn't know that device.
                    // Pairing notification could arrived when server is down.
                    logger.LogWarning("Server does not know that device {SerialNumber} is paired with Gateway {GwSerialNumber}", pairedDevice.ToString(), gateway.SerialNumber);
                }

                // Reached for matched paired devices, unknown devices and failed removals.
                stillPairedDevices.Add(pairedDevice.ToString());
            }

            if (serverDevices.Where(d => d.IsPaired).Count() > 0)
            {
                // Something wrong
                // Server knows device for this gateway under pairing.
                // PLEASE ALERT
                logger.LogWarning("Warning: server assumes that gateway {GwAddress} has {Count} devices which are actually not paired.", gateway.SerialNumber, serverDevices.Count());
            }

            // Rewrites GatewayDevices when it is null, or when the sorted still-paired serials
            // differ from the sorted serials of server entries left unmatched after the loop.
            // Example: with no paired devices on either side, both lists are empty and the method
            // returns false, unless GatewayDevices was null.
            if (gatewaySettings.GatewayDevices is null || !stillPairedDevices.OrderBy(x => x).SequenceEqual(serverDevices.Select(x => x.SerialNumber).OrderBy(x => x)))
            {
                gatewaySettings.GatewayDevices = stillPairedDevices.Select(x => x.ToString());
                gateway.Settings = gatewaySettings.Serialize();
                return true;
            }
            return false;
        }

        private async Task DisconnectBluetoothDevices()
        {
            logger.LogDebug("Disconnecting from bluetooth devices");
            // Also runs from the loop's exit path. A missing service is only logged, so stopping
            // never fails here.
            var bluetoothService = await bluetoothServiceAccessor?.GetBluetoothService();
            if (bluetoothService == null)
            {
                logger.LogWarning("Cannot retrieve bluetooth service to disconnect devices.");
                return;
            }
            await bluetoothService.DisconnectAll();
            logger.LogDebug("Disconnected from bluetooth devices");
        }

    }

}
