using System;

namespace Gluon.Schema
{
    /// <summary>An abstract base class for parts of schema objects (columns, indexes, constraints and parameters).</summary>
    public abstract class SchemaObjectPart : SchemaElement
    {
        /// <summary>Initializes a new instance.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null.</exception>
        protected SchemaObjectPart(string name, string definition = null)
            : base(definition)
        {
            // Null is rejected, but an empty part name is accepted.
            if (name == null)
                throw new ArgumentNullException("name");

            this.Name = name;
        }

        /// <summary>Name of this schema object part.</summary>
        public string Name { get; }
    }
}
