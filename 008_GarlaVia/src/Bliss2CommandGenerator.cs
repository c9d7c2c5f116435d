/*
 * Compares target thermostat settings with the current ones field by field and emits one
 * serialized command for each difference, in a fixed order. Date, time and time zone commands may
 * come first, and the whole list may be wrapped in configuration start and end commands. The
 * constructor fixes the address, the settings and a serializer for the gateway firmware. Each
 * GenerateCommands call builds a new list.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace GarlaVia
{
    /// <summary>
    /// Builds the commands that bring a Bliss2 thermostat from its current settings to the target
    /// ones. With no current settings (unknown device state) or forceAll, every setting is sent.
    /// </summary>
    public class Bliss2CommandGenerator
    {
        private readonly Bliss2Address address;
        private readonly Bliss2Settings target;
        private readonly Bliss2Settings current;
        private readonly string timezone;
        private readonly string name;
        private readonly bool forceAll;
        private readonly ILogger logger;
        private readonly Bliss2CommandSerializer serializer;

        public Bliss2CommandGenerator(Bliss2Address address, Bliss2Settings target, Bliss2Settings current, int gwFirmwareVersion, int blissFirmwareVersion, string timezone, string name, bool forceAll = false, ILogger logger = null)
        {
            this.address = address;
            this.target = target;
            this.current = current;
            this.timezone = timezone;
            this.name = name;
            this.forceAll = forceAll;
            this.logger = logger;
            this.serializer = new Bliss2CommandSerializer(gwFirmwareVersion);
        }

        /// <summary>
        /// Generates the commands.
        /// </summary>
        /// <param name="deviceTimestamp">Device clock in UTC, when known</param>
        /// <param name="updateStoreAndTime">Wraps the commands in a configuration transaction, so the device stores them, and corrects a device clock that is more than a minute off</param>
        /// <param name="setTime">Always sends date, time and time zone</param>
        public IEnumerable<byte[]> GenerateCommands(DateTime? deviceTimestamp, bool updateStoreAndTime, bool setTime)
        {
            var commands = new List<byte[]>();
            // With no target the list is empty, so no configuration wrapper is added either.
            if (target == null) return commands;

            // When current is null, all is true and short-circuits every test below, so current is
            // never dereferenced.
            var all = forceAll || current == null;
            // For example, a device clock 90 s behind UTC counts as off, while 45 s does not; an
            // unknown timestamp never counts as off.
            var clockOff = deviceTimestamp.HasValue && Math.Abs((deviceTimestamp.Value - DateTime.UtcNow).TotalSeconds) > 60;

            // Clock commands come before any setting.
            if (setTime || (updateStoreAndTime && clockOff))
            {
                commands.Add(serializer.CreateSetDateTimeCommand(address, DateTime.UtcNow));
                commands.Add(serializer.CreateSetTimeZoneCommand(address, timezone));
            }

            // A null name never sends a name command, even when all is true.
            if (name != null && (all || name != current.Name))
                commands.Add(serializer.CreateSetNameCommand(address, name));
            if (all || target.Season != current.Season)
                commands.Add(serializer.CreateSeasonCommand(address, target.Season));
            if (all || target.UnitOfMeasure != current.UnitOfMeasure)
                commands.Add(serializer.CreateUnitOfMeasureCommand(address, target.UnitOfMeasure));
            if (all || target.ThermalDifferential != current.ThermalDifferential)
                commands.Add(serializer.CreateThermalDifferentialCommand(address, target.ThermalDifferential));
            if (all || target.AntiFreezeTemperature != current.AntiFreezeTemperature)
                commands.Add(serializer.CreateAntiFreezeCommand(address, target.AntiFreezeTemperature));
            // A null target for schedule, away, inertia, brightness, power supply or primary
            // leaves that setting unchanged, even when all is true.
            if (target.AutomaticSchedule != null && (all || !target.AutomaticSchedule.Equals(current.AutomaticSchedule)))
                commands.Add(serializer.CreateScheduleCommand(address, target.AutomaticSchedule));
            if (target.Away != null && (all || !target.Away.Equals(current.Away)))
                commands.Add(serializer.CreateAwayCommand(address, target.Away));
            // Timer, future program and block are sent even when the target is null, as soon as
            // current has a value: the test is true when exactly one side is null or Equals fails.
            if (all || !(target.ManualTimer?.Equals(current.ManualTimer) ?? current.ManualTimer == null))
                commands.Add(serializer.CreateManualTimerCommand(address, target.ManualTimer));
            if (all || !(target.FutureProgram?.Equals(current.FutureProgram) ?? current.FutureProgram == null))
                commands.Add(serializer.CreateFutureProgramCommand(address, target.FutureProgram));
            if (all || !(target.Block?.Equals(current.Block) ?? current.Block == null))
                commands.Add(serializer.CreateBlockCommand(address, target.Block));
            if (target.ThermalInertia != null && (all || target.ThermalInertia != current.ThermalInertia))
                commands.Add(serializer.CreateThermalInertiaCommand(address, target.ThermalInertia.Value));
            if (all || target.TemperatureOffset != current.TemperatureOffset)
                commands.Add(serializer.CreateTemperatureOffsetCommand(address, target.TemperatureOffset));
            if (target.Brightness != null && (all || !target.Brightness.Equals(current.Brightness)))
                commands.Add(serializer.CreateBrightnessCommand(address, target.Brightness));
            if (target.PowerSupplySet != null && (all || target.PowerSupplySet != current.PowerSupplySet))
                commands.Add(serializer.CreatePowerSupplyCommand(address, target.PowerSupplySet.Value));
            // The primary mode goes last, once what it may refer to (timer, program, away) is set.
            if (target.Primary != null && (all || !target.Primary.Equals(current.Primary)))
                commands.Add(serializer.CreatePrimaryModeCommand(address, target.Primary));

            // Added only when something is sent: configuration start goes first and end goes last,
            // with the clock commands inside.
            if (updateStoreAndTime && commands.Count > 0)
            {
                commands.Insert(0, serializer.CreateConfigurationCommand(address, true));
                commands.Add(serializer.CreateConfigurationCommand(address, false));
            }

            logger?.LogTrace("{Count} commands generated for {Address}", commands.Count, address);
            return commands;
        }
    }
}
