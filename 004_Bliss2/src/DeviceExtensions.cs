/*
 * Copies a Device into a new SyncDevice field by field, carrying over its handle, identity,
 * settings, measures, schedules, house link, deletion flag, sync version and tag.
 */
using Bliss2.Model;
using System;

namespace Bliss2
{
    public static class DeviceExtensions
    {
        public static SyncDevice CreateSyncDevice(this Device device)
        {
            // A null device fails fast with ArgumentNullException instead of yielding an empty
            // SyncDevice.
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            return new SyncDevice()
            {
                Handle = device.Handle,
                SerialNumber = device.SerialNumber,
                Name = device.Name,
                Pin = device.Pin,
                Settings = device.Settings,
                Measures = device.Measures,
                Channel = device.Channel,
                Status = device.Status,
                Schedules = device.Schedules,
                HouseHandle = device.HouseHandle,
                IsDeleted = device.IsDeleted,
                SyncVersion = device.SyncVersion,
                Tag = device.Tag
            };
        }
    }
}
