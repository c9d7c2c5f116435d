using System.CodeDom.Compiler;

namespace ToolboxNfc.Model
{
    [GeneratedCode("Gluon", "2.0")]
    public class DeviceConfigurationShared
    {
        public bool IsReceived { get; set; }
        public int? Id { get; set; }
        public int? RecipientId { get; set; }
        public int? UserId { get; set; }
        public string Name { get; set; }
        public string DeviceTag { get; set; }
        public string Configuration { get; set; }
        public string Notes { get; set; }
        public bool IsUserDeleted { get; set; }
        public bool IsRecipientDeleted { get; set; }
        public string Stamp { get; set; }
        public string SharedToToken { get; set; }
        public string SharedToFullname { get; set; }
        public string SharedToEmail { get; set; }
        public string SharedByToken { get; set; }
        public string SharedByFullname { get; set; }
        public string SharedByEmail { get; set; }
        public string Status { get; set; }
    }
}
