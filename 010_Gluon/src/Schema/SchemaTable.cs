using System;

namespace Gluon.Schema
{
    /// <summary>Represents a single table in <see cref="SchemaDatabase"/>.</summary>
    public class SchemaTable : SchemaObject
    {
        /// <summary>Initializes a new instance of <see cref="SchemaTable"/> class.</summary>
        public SchemaTable(SchemaName name, System.Collections.Generic.IEnumerable<SchemaColumn> columns, System.Collections.Generic.IEnumerable<SchemaConstraint> constraints, string ownerName, bool isSystemObject)
            : base(name, ownerName)
        {
            // Columns and constraints are wrapped in new collections, so the table keeps its own
            // instances.
            this.IsSystemObject = isSystemObject;
            this.Columns = new SchemaCollection<SchemaColumn>(columns);
            this.Constraints = new SchemaCollection<SchemaConstraint>(constraints);
        }

        /// <summary>Gets a flag indicating if this table is a system defined table.</summary>
        public bool IsSystemObject { get; }

        /// <summary>Gets all columns in this table.</summary>
        public SchemaCollection<SchemaColumn> Columns { get; }

        /// <summary>Gets all constraints (includes primary and foreign keys) in this table.</summary>
        public SchemaCollection<SchemaConstraint> Constraints { get; }

        /// <summary>Accepts specified schema element visitor.</summary>
        public override SchemaElement Accept(SchemaVisitor visitor)
        {
            if (visitor == null)
                throw new ArgumentNullException("visitor");

            // Returning the visitor's result lets a visitor replace the table with an updated
            // copy.
            return visitor.VisitTable(this);
        }

        /// <summary>Returns short display string which includes type, qualified name and other key elements of this table (e.g. list of columns).</summary>
        /// <returns> 
        /// <para>A <see cref="T:System.String"></see> containing a simple "TABLE qualifiedName" message.</para>
        /// </returns>
        /// <filterpriority>2</filterpriority>
        public override string ToString()
        {
            // Only the qualified name is shown, so two tables with the same name but different
            // columns print identically.
            return string.Format("[TABLE {0}]", QualifiedName);
        }
    }
}
