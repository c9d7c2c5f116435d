/*
 * Share records exchanged during sync: a recipient's details plus the devices shared with them,
 * each device with a role. The JsonProperty attributes pin the device keys to deviceHandle and
 * role.
 */
using Newtonsoft.Json;

namespace Bliss2
{
    public class SyncShare
    {
        public string RecipientEmail { get; set; }

        public string RecipientGivenName { get; set; }

        public string RecipientLastName { get; set; }

        public string Status { get; set; }

        public string Language { get; set; }

        public SyncShareDevice[] Devices { get; set; }
    }

    public class SyncShareDevice
    {
        [JsonProperty("deviceHandle")]
        public string DeviceHandle { get; set; }

        [JsonProperty("role")]
        public string Role { get; set; }
    }

}
