using System;
using System.CodeDom.Compiler;
using Gluon.Model;
using System.Linq;

namespace GarlaVia.Mobile.Model {
    [GeneratedCode("Gluon", "2.0")]
    public class Device : IDevice {
        public int Id { get; set; }
        public int? UserId { get; set; }
        public string Handle { get; set; }
        public string PlantHandle { get; set; }
        public string Tag { get; set; }
        public string DeviceId { get; set; }
        public string Address { get; set; }
        public string Name { get; set; }
        public string Pin { get; set; }
        public byte[] Data { get; set; }
        public string Configuration { get; set; }
        public DateTime? LastSave { get; set; }
        public bool? IsCloud { get; set; }
        public string GatewayHandle { get; set; }
        public int DeviceCount { get; set; }
        public int FirmwareVersion { get; set; }

        public byte[] AddressBytes => BitUtils.DecodeHexString(Address, ":");

        public override string ToString() => "[Device " + Handle + " Plant = " + PlantHandle + "]";

        public byte[] GetHandleBytes()
        {
            if (Handle == null) return null;

            return Guid.Parse(Handle).ToByteArray();
        }

        [Obsolete]
        public byte[] GetAddressBytes()
        {
            if (Address == null) return null;

            return Address.Split(':')
                .Select(x => Convert.ToByte(x, 16))
                .ToArray();
        }
    }
}
