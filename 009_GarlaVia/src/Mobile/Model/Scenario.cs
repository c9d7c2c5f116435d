/*
 * Defines Scenario, a record that gives a name to a typed configuration for a device handle, and
 * its mapping to the backend name "scenarios". ConfigureEntity binds each property to a snake_case
 * column and makes Id the backend-generated primary key "_id". The class has no behavior; every
 * field is an auto-property.
 */
using GarlaVia;
using GarlaVia.Mobile;
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Gluon.Model;

namespace GarlaVia.Mobile.Model
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Gluon", "2.0")]
    public class Scenario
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

        public string DeviceHandle
        {
            get;
            set;
        }

        public string Type
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// An opaque string; its format is not parsed or checked here.
        /// </summary>
        public string Configuration
        {
            get;
            set;
        }

        public DateTime? LastSave
        {
            get;
            set;
        }

        /// <summary>
        /// IsCloud and Index are nullable and mirror the same-named columns in the Key mapping
        /// ("is_cloud", "index").
        /// </summary>
        public bool? IsCloud
        {
            get;
            set;
        }

        public int? Index
        {
            get;
            set;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Gluon", "2.0")]
    internal class ScenarioConfiguration
    {
        public virtual void ConfigureEntity(MetaEntityBuilder<Scenario> builder)
        {
            builder.BackendName("scenarios");
            builder.PrimaryKey(e => e.Id);
            builder.Property(e => e.Id).BackendName("_id").Required(true).BackendGenerated(true);
            builder.Property(e => e.UserId).BackendName("user_id");
            builder.Property(e => e.Handle).BackendName("handle");
            builder.Property(e => e.DeviceHandle).BackendName("device_handle");
            builder.Property(e => e.Type).BackendName("type");
            builder.Property(e => e.Name).BackendName("name");
            builder.Property(e => e.Configuration).BackendName("configuration");
            // Maps to "last_save", the same column name used by Key and PlantUser.
            builder.Property(e => e.LastSave).BackendName("last_save");
            builder.Property(e => e.IsCloud).BackendName("is_cloud");
            builder.Property(e => e.Index).BackendName("index");
        }
    }
}
