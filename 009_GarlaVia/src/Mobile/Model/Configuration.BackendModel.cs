using System.CodeDom.Compiler;
using Gluon.Model;

namespace GarlaVia.Mobile.Model {
    [GeneratedCode("Gluon", "2.0")]
    internal class ConfigurationConfiguration {
        
        public virtual void ConfigureEntity(MetaEntityBuilder<Configuration> builder) {
            builder.BackendName("configuration");
            builder.PrimaryKey(e => e.Id);
            builder.Property(e => e.Id).BackendName("_id").Required();
            builder.Property(e => e.SchemaVersion).BackendName("schema_version");
            builder.Property(e => e.UserId).BackendName("user_id");
            builder.Property(e => e.UserGivenName).BackendName("user_given_name");
            builder.Property(e => e.UserLastName).BackendName("user_last_name");
            builder.Property(e => e.UserEmail).BackendName("user_email");
            builder.Property(e => e.UserSharingCode).BackendName("user_sharing_code");
            builder.Property(e => e.UserCountry).BackendName("user_country");
            builder.Property(e => e.UserLanguage).BackendName("user_language");
            builder.Property(e => e.MobileToken).BackendName("mobile_token");
            builder.Property(e => e.LastUpdate).BackendName("last_update");
            builder.Property(e => e.UserMarkets).BackendName("user_markets");
            builder.Property(e => e.GcmToken).BackendName("gcm_token");
            builder.Property(e => e.ApnToken).BackendName("apn_token");
            builder.Property(e => e.PrivacyPolicyAcceptedOn).BackendName("privacy_policy_accepted_on");
            builder.Property(e => e.TutorialFinishedOn).BackendName("tutorial_finished_on");
            builder.Property(e => e.RegistrationSkippedOn).BackendName("registration_skipped_on");
            builder.Property(e => e.ClientId).BackendName("client_id");
            builder.Property(e => e.ClientModel).BackendName("client_model");
            builder.Property(e => e.CaCertificate).BackendName("ca_certificate");
            builder.Property(e => e.MqttCertificate).BackendName("mqtt_certificate");
            builder.Property(e => e.UserHandle).BackendName("user_handle");
            builder.Property(e => e.UserPfx).BackendName("user_pfx");
        }
    }
}
