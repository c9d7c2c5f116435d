using Gluon.Model;
using System.CodeDom.Compiler;
using System.Linq.Expressions;

namespace Bliss2.Model
{
    /// <summary>
    /// A Bliss Device
    /// </summary>
    [GeneratedCode("Gluon", "2.0")]
    public class Device
    {
        /// <summary>
        /// Received over TLS
        /// </summary>
        public string GatewayAddress { get; set; }

        /// <summary>
        /// Received Over TLS
        /// </summary>
        public string GatewaySecret { get; set; }

        /// <summary>
        /// Received over TLS
        /// </summary>
        public string GatewaySettings { get; set; }

        /// <summary>
        /// Owner, Follower from finder
        /// </summary>
        public string Role { get; set; }

        /// <summary>
        /// Unique
        /// </summary>
        public string Handle { get; set; }

        /// <summary>
        /// Manufacturer-Generated unique id
        /// </summary>
        public string SerialNumber { get; set; }

        public string Name { get; set; }

        public string Pin { get; set; }

        /// <summary>
        /// Setting that influenced latest measures
        /// </summary>
        public string Settings { get; set; }

        public string Measures { get; set; }

        public string History { get; set; }

        public string Schedules { get; set; }

        public string HouseHandle { get; set; }

        public string UserId { get; set; }

        public string LastUpdate { get; set; }

        public string LastServerUpdate { get; set; }


        /// <summary>
        /// On or Off
        /// </summary>
        public string HardwareMode { get; set; }

        /// <summary>
        /// is_deleted indicates whether the device should be considered deleted and should be sent to clients.
        /// It's not used to determine whether the owner, house or user should have access to the device.
        /// </summary>
        public bool IsDeleted { get; set; }


        /// <summary>
        /// Device sync version tracks every change to the firmware settings and status
        /// </summary>
        public long SyncVersion { get; set; }

        /// <summary>
        /// "Local Timezone for the Device"
        /// </summary>
        public string Tz { get; set; }


        /// <summary>
        /// Optimistic concurrency control token
        /// </summary>
        public string Tag { get; set; }


        public string Secret { get; set; }

        public string Channel { get; set; }

        public string GatewayHandle { get; set; }

        /// <summary>
        /// online / offline
        /// </summary>
        public string Status { get; set; }

    }
}
