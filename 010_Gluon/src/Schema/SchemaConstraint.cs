using System;
using System.Collections.Generic;

namespace Gluon.Schema
{
    /// <summary>
    /// Represents a schema constraint.
    /// </summary>
    /// <seealso cref="SchemaObjectPart" />
    public class SchemaConstraint : SchemaObjectPart
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="name">The name.</param>
        /// <param name="columns">List of columns.</param>
        public SchemaConstraint(SchemaConstraintCategory category, string name, IEnumerable<SchemaColumnRef> columns)
            : base(name)
        {
            Category = category;
            // Null columns give an empty collection instead of an exception.
            Columns = SchemaCollection.Create(columns);
        }

        /// <summary>
        /// Gets the columns.
        /// </summary>
        /// <value>
        /// The columns.
        /// </value>
        public SchemaCollection<SchemaColumnRef> Columns { get; }

        /// <summary>
        /// Gets the category.
        /// </summary>
        /// <value>
        /// The category.
        /// </value>
        public SchemaConstraintCategory Category { get; }

        /// <summary>
        /// Accepts the specified visitor.
        /// </summary>
        /// <param name="visitor">The visitor.</param>
        /// <exception cref="ArgumentNullException"><paramref name="visitor"/> is <see langword="null"/>.</exception>
        public override SchemaElement Accept(SchemaVisitor visitor)
        {
            if (visitor == null)
                throw new ArgumentNullException(nameof(visitor));

            return visitor.VisitConstraint(this);
        }
    }
}
