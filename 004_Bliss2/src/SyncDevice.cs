/*
 * Transfer shape for a device during sync. It holds the persisted device fields, including Role,
 * Secret, IsDeleted and SyncVersion, which the GraphQL device type does not expose. Validate
 * rejects a record that lacks any of five required fields.
 */
using System;
using Newtonsoft.Json;

namespace Bliss2
{
    public class SyncDevice
    {
        public string Role { get; set; }
        public string Handle { get; set; }
        public string SerialNumber { get; set; }
        public string Name { get; set; }
        public string Pin { get; set; }
        public string Settings { get; set; }
        public string Measures { get; set; }
        public string History { get; set; }
        public string Schedules { get; set; }
        public string HouseHandle { get; set; }
        public string LastUpdate { get; set; }
        public string HardwareMode { get; set; }
        public string Tz { get; set; }
        public string Tag { get; set; }
        public string GatewayHandle { get; set; }
        public string Channel { get; set; }
        public string Status { get; set; }
        public string Secret { get; set; }
        public long SyncVersion { get; set; }
        public bool IsDeleted { get; set; }
        
        /// <summary>
        /// Checks Handle, SerialNumber, Name, Settings and HouseHandle in that order and throws
        /// ArgumentException at the first null one. An empty string passes. The message includes
        /// the whole object serialized with default settings, so its property names appear in
        /// PascalCase rather than JsonSupport's camelCase.
        /// </summary>
        public void Validate()
        {
            if (this.Handle == null) { throw new ArgumentException("Handle cannot be null: " + JsonConvert.SerializeObject(this)); }
            if (this.SerialNumber == null) { throw new ArgumentException("SerialNumber cannot be null: " + JsonConvert.SerializeObject(this)); }
            if (this.Name == null) { throw new ArgumentException("Name cannot be null: " + JsonConvert.SerializeObject(this)); }
            if (this.Settings == null) { throw new ArgumentException("Settings cannot be null: " + JsonConvert.SerializeObject(this)); }
            if (this.HouseHandle == null) { throw new ArgumentException("HouseHandle cannot be null: " + JsonConvert.SerializeObject(this)); }
        }
    }
}
