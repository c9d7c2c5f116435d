using System;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;


using Gluon;
using Gluon.Query;
using Gluon.Model;

namespace Bliss2.Model
{
    [GeneratedCode("Gluon", "2.0")]
    public class MonthlyHistory
    {
        public string AppDeviceHandle { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public string Days { get; set; }
        public string PrevailingMode { get; set; }
        public int? ReadingsOn { get; set; }
        public int? HeatingOn { get; set; }
        public int? CoolingOn { get; set; }
        public int? ReadingsOff { get; set; }
        public int? HeatingOff { get; set; }
        public int? CoolingOff { get; set; }
        public int? Temperature { get; set; }
        public int? SetPoint { get; set; }
        public int? BatteryLevel { get; set; }
        public Boolean IsDeleted { get; set; }
        public long SyncVersion { get; set; }
    }

    [GeneratedCode("Gluon", "2.0")]
    internal class MonthlyHistoryConfiguration
    {
        public virtual void ConfigureEntity(Gluon.Model.MetaEntityBuilder<global::Bliss2.Model.MonthlyHistory> builder)
        {
            builder.BackendName("monthly_history");
            builder.PrimaryKey(e => new { e.AppDeviceHandle, e.Year, e.Month });

            builder.Property(e => e.AppDeviceHandle).BackendName("app_device_handle").Required();
            builder.Property(e => e.Year).BackendName("year").Required();
            builder.Property(e => e.Month).BackendName("month").Required();
            builder.Property(e => e.Days).BackendName("days");
            builder.Property(e => e.PrevailingMode).BackendName("prevailing_mode");
            builder.Property(e => e.ReadingsOn).BackendName("readings_on");
            builder.Property(e => e.HeatingOn).BackendName("heating_on");
            builder.Property(e => e.CoolingOn).BackendName("cooling_on");
            builder.Property(e => e.ReadingsOff).BackendName("readings_off");
            builder.Property(e => e.HeatingOff).BackendName("heating_off");
            builder.Property(e => e.CoolingOff).BackendName("cooling_off");
            builder.Property(e => e.Temperature).BackendName("temperature");
            builder.Property(e => e.SetPoint).BackendName("set_point");
            builder.Property(e => e.BatteryLevel).BackendName("battery_level");
            builder.Property(e => e.IsDeleted).BackendName("is_deleted").Required().BackendGenerated();
            builder.Property(e => e.SyncVersion).BackendName("sync_version").Required().BackendGenerated();
        }
    }
}
