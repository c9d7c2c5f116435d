using System;
using System.Linq;
using System.Text;

namespace Gluon.Schema
{
    /// <summary>
    /// Represents a column reference.
    /// </summary>
    /// <seealso cref="SchemaElement" />
    public class SchemaColumnRef : SchemaElement
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="columnName">The name.</param>
        /// <exception cref="ArgumentNullException"><paramref name="columnName"/> is <see langword="null"/>.</exception>
        public SchemaColumnRef(string columnName)
            : base(null)
        {
            // The base element gets a null name; the reference is identified only by ColumnName.
            if(columnName == null)
                throw new ArgumentNullException(nameof(columnName));

            ColumnName = columnName;
        }

        /// <summary>
        /// Gets the name of the column.
        /// </summary>
        /// <value>
        /// The name of the column.
        /// </value>
        public string ColumnName { get; }

        /// <summary>
        /// Accepts the specified visitor.
        /// </summary>
        /// <param name="visitor">The visitor.</param>
        /// <exception cref="ArgumentNullException"><paramref name="visitor"/> is <see langword="null"/>.</exception>
        public override SchemaElement Accept(SchemaVisitor visitor)
        {
            if (visitor == null)
                throw new ArgumentNullException(nameof(visitor));

            return visitor.VisitColumnRef(this);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            return new StringBuilder()
                .Append("[COLUMN ").Append(ColumnName)
                .Append(']')
                .ToString();
        }
    }
}
