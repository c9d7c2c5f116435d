using System;
using System.CodeDom.Compiler;
using Gluon.Model;

namespace GarlaVia.Mobile.Model {
    [GeneratedCode("Gluon", "2.0")]
    public class DeviceButton {
        public int Id { get; set; }
        public int? UserId { get; set; }
        public string Type { get; set; }
        public string Handle { get; set; }
        public string PlantHandle { get; set; }
        public string Name { get; set; }
        public string Data { get; set; }
        public DateTime? LastSave { get; set; }
        public bool? IsCloud { get; set; }
        public int DeviceCount { get; set; }
    }
}
