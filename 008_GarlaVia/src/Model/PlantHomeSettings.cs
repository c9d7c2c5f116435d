/*
 * Models a plant's home layout: its settings, rooms, room-to-remote links and remotes. It also has
 * lookups that find the remote bound to a device channel or to a virtual button.
 */
using Newtonsoft.Json;
using System.Linq;

namespace GarlaVia.Model
{
    public class PlantHomeSettings
    {
        public PlantSettings Settings { get; set; }
        public PlantRoom[] Rooms { get; set; }
        public PlantRoomRemote[] RoomRemotes { get; set; }
        public PlantRemote[] Remotes { get; set; }

        public PlantRemote FindRemote(IDevice device, int channel)
        {
            // A missing Remotes array means no match rather than an error.
            if (Remotes == null)
            {
                return null;
            }
            // SingleOrDefault returns null when nothing matches but throws if two remotes share
            // the same device handle and channel.
            return Remotes.SingleOrDefault(x => x.DeviceHandle == device.Handle && x.DeviceChannel == channel);
        }

        public PlantRemote FindRemote(IVirtualButton virtualButton)
        {
            if (Remotes == null)
            {
                return null;
            }
            // Same rule for virtual buttons: no match gives null, and more than one match throws.
            return Remotes.SingleOrDefault(x => x.VirtualButtonHandle == virtualButton.Handle);
        }
    }

    public class PlantSettings
    {
        public int? UserId { get; set; }
        public string PlantHandle { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
    }

    public class PlantRoom
    {
        public string Handle { get; set; }
        public string PlantHandle { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public string Color { get; set; }
    }

    public class PlantRoomRemote
    {
        public string RoomHandle { get; set; }
        public string RemoteHandle { get; set; }
    }

    public class PlantRemote
    {
        public string Handle { get; set; }
        public string DeviceHandle { get; set; }
        public int DeviceChannel { get; set; }
        public int ChannelsCount { get; set; }
        public int ButtonsCount { get; set; }
        public string VirtualButtonHandle { get; set; }
        public string Name1 { get; set; }
        public string Name2 { get; set; }
        /// <summary>
        /// Both button icons default to the same icon name when not set.
        /// </summary>
        public string Icon1 { get; set; } = "device_light_bulb";
        public string Icon2 { get; set; } = "device_light_bulb";
    }
}
