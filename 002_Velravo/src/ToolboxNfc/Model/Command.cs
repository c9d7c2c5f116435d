using System.CodeDom.Compiler;
using System.Linq;
using GarlaVia;
using Gluon;

namespace ToolboxNfc.Model
{
    [GeneratedCode("Gluon", "2.0")]
    public class Command
    {
        public bool Validate()
        {
            if (this.DeviceTag == null || !(DeviceNfcTag.AllTags().Contains(this.DeviceTag) || DeviceInfo.Is7MFamilyTag(this.DeviceTag)))
            {
                return false;
            }
            if (this.Type == Command.CommandType.Write.ToString() && this.Payload == null)
            {
                return false;
            }
            return true;
        }

        public int? Id { get; set; }

        public string DeviceHandle { get; set; }

        public string DeviceTag { get; set; }

        public string SerialNumber { get; set; }

        public string HardwareVersion { get; set; }

        public string FirmwareVersion { get; set; }

        public string Type { get; set; }

        public string Payload { get; set; }

        public string Pin { get; set; }

        public string Status { get; set; }

        public string Latitude { get; set; }

        public string Longitude { get; set; }

        public string Stamp { get; set; }
        public enum CommandStatus
        {
            Active,
            Done,
            Error
        }

        public enum CommandType
        {
            Read,
            Write,
            WriteTime,
            InstallAndWrite
        }
    }
}
