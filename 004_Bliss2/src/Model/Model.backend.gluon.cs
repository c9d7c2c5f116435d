using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;


using Gluon;
using Gluon.Query;
using Gluon.Model;

namespace Bliss2.Model
{
    [GeneratedCode("Gluon", "2.0")]
    public class UserHouses
    {
        public string UserId { get; set; }
        public string Data { get; set; }
        public long SyncVersion { get; set; }
    }

    [GeneratedCode("Gluon", "2.0")]
    internal class UserHousesConfiguration
    {
        public virtual void ConfigureEntity(Gluon.Model.MetaEntityBuilder<global::Bliss2.Model.UserHouses> builder)
        {
            builder.BackendName("users_houses");
            builder.PrimaryKey(e => e.UserId);

            builder.Property(e => e.UserId).BackendName("user_id").Required();
            builder.Property(e => e.Data).BackendName("data");
            builder.Property(e => e.SyncVersion).BackendName("sync_version").Required().BackendGenerated();
        }
    }

    [GeneratedCode("Gluon", "2.0")]
    public class UserShares
    {
        public string UserId { get; set; }
        public string Data { get; set; }
        public long SyncVersion { get; set; }
    }

    [GeneratedCode("Gluon", "2.0")]
    internal class UserSharesConfiguration
    {
        public virtual void ConfigureEntity(Gluon.Model.MetaEntityBuilder<global::Bliss2.Model.UserShares> builder)
        {
            builder.BackendName("users_shares");
            builder.PrimaryKey(e => e.UserId);

            builder.Property(e => e.UserId).BackendName("user_id").Required();
            builder.Property(e => e.Data).BackendName("data");
            builder.Property(e => e.SyncVersion).BackendName("sync_version").Required().BackendGenerated();
        }
    }

    [GeneratedCode("Gluon", "2.0")]
    public class Bliss2Model : ModelBuilder
    {

        public virtual Bliss2Model ConfigureEntities()
        {

            ConfigureEntity<global::Bliss2.Model.Device>(builder => {
                new DeviceConfiguration().ConfigureEntity(builder);
            });

            ConfigureEntity<global::Bliss2.Model.UserHouses>(builder => {
                new UserHousesConfiguration().ConfigureEntity(builder);
            });

            ConfigureEntity<global::Bliss2.Model.UserShares>(builder => {
                new UserSharesConfiguration().ConfigureEntity(builder);
            });

            return this;
        }
    }
}
