using System;
using System.Linq;
using System.Text;

namespace Gluon.Schema
{
    /// <summary>Represents unique constraint in relational databases.</summary>
    public class SchemaUniqueConstraint : SchemaConstraint
    {
        /// <summary>Creates a new instance.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="columns"/> is null.</exception>
        public SchemaUniqueConstraint(string name, System.Collections.Generic.IEnumerable<SchemaColumnRef> columns)
            : base(SchemaConstraintCategory.Unique, name, columns)
        {
            // The base constructor has already received columns before this check runs.
            if (columns == null)
                throw new ArgumentNullException("columns");
        }

        /// <summary>Returns short display string which includes type, name and other key elements of this constraint (e.g. list of columns covered by it).</summary>
        /// <returns> 
        /// <para>A <see cref="T:System.String"></see> containing "CONSTRAINT name UNIQUE (columns)".</para>
        /// </returns>
        public override string ToString()
        {
            // Columns are joined by commas with no spaces, e.g. "[CONSTRAINT UQ UNIQUE (a,b)]".
            return new StringBuilder().Append("[CONSTRAINT ").Append(Name)
                .AppendFormat(" UNIQUE ({0})", string.Join(",", Columns.Select(x => x.ColumnName).ToArray()))
                .Append(']').ToString();
        }
    }
}
