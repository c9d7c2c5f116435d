/*
 * Defines PlantShared, a flat record describing a plant passed from a sender to a recipient, and
 * the mapping that stores it under the backend name "plants_shared". The entity carries identity
 * handles, sender and recipient contact fields, two flags, opaque string payloads, three optional
 * timestamps and a Status. PlantSharedConfiguration.ConfigureEntity binds every property
 * one-to-one to a snake_case column, with Id as the backend-generated primary key "_id". No
 * behavior lives here; the types only carry and describe data.
 */
using GarlaVia.Mobile.Model;
using System;
using Gluon.Model;

namespace GarlaVia.Mobile.Model
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Gluon", "2.0")]
    public class PlantShared
    {
        public int Id
        {
            get;
            set;
        }

        public int? UserId
        {
            get;
            set;
        }

        public string Handle
        {
            get;
            set;
        }

        public string PlantHandle
        {
            get;
            set;
        }

        public string PlantName
        {
            get;
            set;
        }

        public string PlantType
        {
            get;
            set;
        }

        /// <summary>
        /// SenderUserId is a separate nullable int from UserId. Nothing here links the two, so the
        /// owning user and the sender are stored independently.
        /// </summary>
        public int? SenderUserId
        {
            get;
            set;
        }

        public string SenderFullName
        {
            get;
            set;
        }

        public string SenderEmail
        {
            get;
            set;
        }

        public string RecipientGivenName
        {
            get;
            set;
        }

        public string RecipientLastName
        {
            get;
            set;
        }

        public string RecipientEmail
        {
            get;
            set;
        }

        /// <summary>
        /// HasPin and ShowInHome are nullable, so each has three states: true, false and unset
        /// (null). Code that reads them should not treat null as false unless it means to.
        /// </summary>
        public bool? HasPin
        {
            get;
            set;
        }

        public bool? ShowInHome
        {
            get;
            set;
        }

        /// <summary>
        /// Salt, Data and HomeSettings are plain strings. Any structure or encoding inside them is
        /// not described by this class.
        /// </summary>
        public string Salt
        {
            get;
            set;
        }

        public string Data
        {
            get;
            set;
        }

        public string HomeSettings
        {
            get;
            set;
        }

        /// <summary>
        /// The three timestamps are independent nullable DateTime values. No rule here ties them to
        /// Status or stops more than one from being set.
        /// </summary>
        public DateTime? SharedOn
        {
            get;
            set;
        }

        public DateTime? AcceptedOn
        {
            get;
            set;
        }

        public DateTime? RejectedOn
        {
            get;
            set;
        }

        /// <summary>
        /// Status, SenderRole and RecipientRole are free strings, so no allowed set of values is
        /// enforced here.
        /// </summary>
        public string Status
        {
            get;
            set;
        }

        public string SenderRole
        {
            get;
            set;
        }

        public string RecipientRole
        {
            get;
            set;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Gluon", "2.0")]
    internal class PlantSharedConfiguration
    {
        public virtual void ConfigureEntity(MetaEntityBuilder<PlantShared> builder)
        {
            builder.BackendName("plants_shared");
            builder.PrimaryKey(e => e.Id);
            builder.Property(e => e.Id).BackendName("_id").Required(true).BackendGenerated(true);
            builder.Property(e => e.UserId).BackendName("user_id");
            builder.Property(e => e.Handle).BackendName("handle");
            builder.Property(e => e.PlantHandle).BackendName("plant_handle");
            builder.Property(e => e.PlantName).BackendName("plant_name");
            builder.Property(e => e.PlantType).BackendName("plant_type");
            builder.Property(e => e.SenderUserId).BackendName("sender_user_id");
            builder.Property(e => e.SenderFullName).BackendName("sender_full_name");
            builder.Property(e => e.SenderEmail).BackendName("sender_email");
            builder.Property(e => e.RecipientGivenName).BackendName("recipient_given_name");
            builder.Property(e => e.RecipientLastName).BackendName("recipient_last_name");
            builder.Property(e => e.RecipientEmail).BackendName("recipient_email");
            builder.Property(e => e.HasPin).BackendName("has_pin");
            builder.Property(e => e.ShowInHome).BackendName("show_in_home");
            builder.Property(e => e.Salt).BackendName("salt");
            builder.Property(e => e.Data).BackendName("data");
            builder.Property(e => e.HomeSettings).BackendName("home_settings");
            builder.Property(e => e.SharedOn).BackendName("shared_on");
            builder.Property(e => e.AcceptedOn).BackendName("accepted_on");
            builder.Property(e => e.RejectedOn).BackendName("rejected_on");
            builder.Property(e => e.Status).BackendName("status");
            builder.Property(e => e.SenderRole).BackendName("sender_role");
            builder.Property(e => e.RecipientRole).BackendName("recipient_role");
        }
    }
}
