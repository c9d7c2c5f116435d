/*
 * Describes how the Key entity is stored: rows live under the backend name "keys", Id is the
 * primary key stored as "_id", and each other property is bound to a snake_case backend column.
 * ConfigureEntity only records these settings on the MetaEntityBuilder it receives and keeps no
 * state of its own.
 */
using GarlaVia;
using GarlaVia.Mobile.Model;
using System;
using System.Linq;
using Gluon.Model;

namespace GarlaVia.Mobile.Model
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Gluon", "2.0")]
    internal class KeyConfiguration
    {
        /// <summary>
        /// Virtual, so a subclass can override it to change or add mappings. Each Property lambda
        /// must name a property that Key declares, or the code will not compile.
        /// </summary>
        public virtual void ConfigureEntity(MetaEntityBuilder<Key> builder)
        {
            builder.BackendName("keys");
            builder.PrimaryKey(e => e.Id);
            // Id is the only property in this mapping marked Required and BackendGenerated. Every
            // other property is left with the builder's defaults.
            builder.Property(e => e.Id).BackendName("_id").Required(true).BackendGenerated(true);
            builder.Property(e => e.UserId).BackendName("user_id");
            builder.Property(e => e.Type).BackendName("type");
            builder.Property(e => e.Handle).BackendName("handle");
            builder.Property(e => e.DeviceHandle).BackendName("device_handle");
            builder.Property(e => e.DeviceButtonHandle).BackendName("device_button_handle");
            builder.Property(e => e.VirtualButtonHandle).BackendName("virtual_button_handle");
            builder.Property(e => e.ScenarioHandle).BackendName("scenario_handle");
            builder.Property(e => e.Pin).BackendName("pin");
            builder.Property(e => e.Secret).BackendName("secret");
            builder.Property(e => e.Counter).BackendName("counter");
            builder.Property(e => e.LastSave).BackendName("last_save");
            builder.Property(e => e.IsCloud).BackendName("is_cloud");
            builder.Property(e => e.Channel).BackendName("channel");
            builder.Property(e => e.Button).BackendName("button");
            builder.Property(e => e.Index).BackendName("index");
        }
    }
}
