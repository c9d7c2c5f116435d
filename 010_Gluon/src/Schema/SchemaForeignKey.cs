using System;
using System.Linq;
using System.Text;

namespace Gluon.Schema
{
    /// <summary>Represents a foreign key constraint. Constraint can reference multiple columns (compound foreign key).</summary>
    public class SchemaForeignKey : SchemaConstraint
    {
        /// <summary>Creates a new instance.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="columns"/> or <paramref name="foreignColumns"/> is null.</exception>
        public SchemaForeignKey(string name, System.Collections.Generic.IEnumerable<SchemaColumnRef> columns, SchemaName foreignTable, System.Collections.Generic.IEnumerable<SchemaColumnRef> foreignColumns)
            : base(SchemaConstraintCategory.ForeignKey, name, columns)
        {
            // The base constructor has already received columns before this check runs.
            if (columns == null)
                throw new ArgumentNullException("columns");

            if (foreignColumns == null)
                throw new ArgumentNullException("foreignColumns");

            this.ForeignTable = foreignTable;
            // The referenced columns are copied into a new collection, so later changes to the
            // source sequence do not show here.
            this.ForeignColumns = new SchemaCollection<SchemaColumnRef>(foreignColumns);
        }

        /// <summary>Gets qualified name of the foreign table referenced by this constraint.</summary>
        public SchemaName ForeignTable { get; }

        /// <summary>Gets collection of columns referenced by this constraint.</summary>
        public SchemaCollection<SchemaColumnRef> ForeignColumns { get; }

        /// <summary>Returns short display string which includes type, name and other key elements of this constraint (e.g. list of columns covered by it).</summary>
        /// <returns> 
        /// <para>A <see cref="T:System.String"></see> containing "CONSTRAINT name FOREIGN KEY (columns) REFERENCES table (columns)".</para>
        /// </returns>
        public override string ToString()
        {
            // Columns are joined without spaces, e.g. FK_A with columns a,b referencing dbo.T(x,y)
            // gives "[CONSTRAINT FK_A FOREIGN KEY (a,b) REFERENCES dbo.T (x,y)]".
            return new StringBuilder().Append("[CONSTRAINT ").Append(Name)
                .AppendFormat(" FOREIGN KEY ({0})", string.Join(",", Columns.Select(x => x.ColumnName).ToArray()))
                .AppendFormat(" REFERENCES {0} ({1})", ForeignTable, string.Join(",", ForeignColumns.Select(x => x.ColumnName).ToArray()))
                .Append(']').ToString();
        }
    }
}
