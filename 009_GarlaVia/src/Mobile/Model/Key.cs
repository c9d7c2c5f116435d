using System;
using System.CodeDom.Compiler;
using Gluon.Model;

namespace GarlaVia.Mobile.Model {
    [GeneratedCode("Gluon", "2.0")]
    public class Key : IKey {
        public const int MasterKeySize = 16;
        public const int SlaveKeySize = 16;
        public const int EnoceanKeySize = 16;

        public int Id { get; set; }
        public int? UserId { get; set; }
        public string Type { get; set; }
        public string Handle { get; set; }
        public string DeviceHandle { get; set; }
        public string DeviceButtonHandle { get; set; }
        public string VirtualButtonHandle { get; set; }
        public string ScenarioHandle { get; set; }
        public string Pin { get; set; }
        public byte[] Secret { get; set; }
        public int? Counter { get; set; }
        public DateTime? LastSave { get; set; }
        public bool? IsCloud { get; set; }
        public int? Channel { get; set; }
        public int? Button { get; set; }
        public int? Index { get; set; }

        int IKey.Index => Index ?? 0;

        bool IKey.IsVolatile => Handle != null;

        int IKey.Counter {
            get => Counter ?? 0;
            set => Counter = value;
        }
    }
}
