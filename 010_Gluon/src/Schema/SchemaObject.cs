using System;

namespace Gluon.Schema
{
    /// <summary>An abstract base class for schema objects (tables, views, procedures and functions).</summary>
    public abstract class SchemaObject : SchemaElement
    {
        /// <summary>Initializes a new instance.</summary>
        protected SchemaObject(SchemaName name, string ownerName):
            base(null)
        {
            // Rejects the default SchemaName so every object has a name to look up and print.
            if (name.IsEmpty)
                throw new ArgumentException("Name cannot be empty", "name");

            this.Name = name;
            this.OwnerName = ownerName;
        }

        /// <summary>Qualified name of this object, which includes the namespace name.</summary>
        public SchemaName Name { get; }

        /// <summary>Gets a name of database principal (user) that owns this object.</summary>
        public string OwnerName { get; }

        /// <summary>Gets a qualified name of this object.</summary>
        public string QualifiedName
        {
            get { return this.Name.QualifiedName; }
        }
    }
}
