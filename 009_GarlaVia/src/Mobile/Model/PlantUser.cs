/*
 * Defines PlantUser, a record pairing a PlantHandle with a person's name, email, role, access
 * policy, access window and status, and its mapping to the backend name "plants_users".
 * ConfigureEntity binds each property to a snake_case column and makes Id the backend-generated
 * primary key "_id".
 */
using GarlaVia.Mobile.Model;
using System;
using Gluon.Model;

namespace GarlaVia.Mobile.Model
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Gluon", "2.0")]
    public class PlantUser
    {
        /// <summary>
        /// Unlike the other entities in this document, PlantUser has no UserId; the person is
        /// described by Handle, the name fields and Email instead.
        /// </summary>
        public int Id
        {
            get;
            set;
        }

        public string Handle
        {
            get;
            set;
        }

        public string FirstName
        {
            get;
            set;
        }

        public string LastName
        {
            get;
            set;
        }

        public string Email
        {
            get;
            set;
        }

        public string Role
        {
            get;
            set;
        }

        public string AccessPolicy
        {
            get;
            set;
        }

        /// <summary>
        /// AccessTo is declared before AccessFrom, and nothing here checks that AccessFrom comes
        /// before AccessTo. Either one may be null.
        /// </summary>
        public DateTime? AccessTo
        {
            get;
            set;
        }

        public DateTime? AccessFrom
        {
            get;
            set;
        }

        public string Status
        {
            get;
            set;
        }

        /// <summary>
        /// Mapped to "last_save", the same column name used by the LastSave fields in Key and
        /// Scenario.
        /// </summary>
        public DateTime? LastSave
        {
            get;
            set;
        }

        public string PlantHandle
        {
            get;
            set;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Gluon", "2.0")]
    internal class PlantUserConfiguration
    {
        public virtual void ConfigureEntity(MetaEntityBuilder<PlantUser> builder)
        {
            builder.BackendName("plants_users");
            builder.PrimaryKey(e => e.Id);
            builder.Property(e => e.Id).BackendName("_id").Required(true).BackendGenerated(true);
            builder.Property(e => e.Handle).BackendName("handle");
            builder.Property(e => e.FirstName).BackendName("first_name");
            builder.Property(e => e.LastName).BackendName("last_name");
            builder.Property(e => e.Email).BackendName("email");
            builder.Property(e => e.Role).BackendName("role");
            builder.Property(e => e.AccessPolicy).BackendName("access_policy");
            builder.Property(e => e.AccessTo).BackendName("access_to");
            builder.Property(e => e.AccessFrom).BackendName("access_from");
            builder.Property(e => e.Status).BackendName("status");
            builder.Property(e => e.LastSave).BackendName("last_save");
            builder.Property(e => e.PlantHandle).BackendName("plant_handle");
        }
    }
}
