using System;
using System.CodeDom.Compiler;
using Gluon.Model;

namespace GarlaVia.Mobile.Model {
    [GeneratedCode("Gluon", "2.0")]
    public class Configuration {
        public int Id { get; set; }
        public int? SchemaVersion { get; set; }
        public int? UserId { get; set; }
        public string UserGivenName { get; set; }
        public string UserLastName { get; set; }
        public string UserEmail { get; set; }
        public string UserSharingCode { get; set; }
        public string UserCountry { get; set; }
        public string UserLanguage { get; set; }
        public string MobileToken { get; set; }
        public DateTime? LastUpdate { get; set; }
        public string UserMarkets { get; set; }
        public string GcmToken { get; set; }
        public string ApnToken { get; set; }
        public DateTime? PrivacyPolicyAcceptedOn { get; set; }
        public DateTime? TutorialFinishedOn { get; set; }
        public DateTime? RegistrationSkippedOn { get; set; }
        public string ClientId { get; set; }
        public string ClientModel { get; set; }
        public string CaCertificate { get; set; }
        public string MqttCertificate { get; set; }
        public string UserHandle { get; set; }
        public string UserPfx { get; set; }
    }
}
