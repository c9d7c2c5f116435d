using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Gluon.Schema
{
    /// <summary>
    /// Represents a check constraint.
    /// </summary>
    /// <seealso cref="SchemaConstraint" />
    public class SchemaCheckConstraint : SchemaConstraint
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="columns">The columns.</param>
        public SchemaCheckConstraint(string name, IEnumerable<SchemaColumnRef> columns)
            : base(SchemaConstraintCategory.Check, name, columns)
        {
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            // Only the name is shown; the check expression and columns are not part of the output,
            // e.g. "[CONSTRAINT ck_age CHECK]".
            return new StringBuilder()
                .Append("[CONSTRAINT ").Append(Name)
                .AppendFormat(" CHECK")
                .Append(']')
                .ToString();
        }
    }
}
