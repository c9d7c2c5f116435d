using System;

namespace Gluon.Schema
{
    /// <summary>Represents a single view in <see cref="SchemaDatabase"/>.</summary>
    public class SchemaView : SchemaObject
    {
        /// <summary>Initializes a new instance of <see cref="SchemaView"/> class.</summary>
        public SchemaView(SchemaName name, System.Collections.Generic.IEnumerable<SchemaColumn> columns, string ownerName, bool isSystemObject)
            : base(name, ownerName)
        {
            // Columns are wrapped in a new collection, so the view keeps its own instance.
            this.IsSystemObject = isSystemObject;
            this.Columns = new SchemaCollection<SchemaColumn>(columns);
            this.Constraints = new SchemaCollection<SchemaConstraint>(new SchemaConstraint[0]);
        }

        /// <summary>Gets a flag indicating if this is a system view or user defined view.</summary>
        /// <remarks>System views generally should not be updated.</remarks>
        public bool IsSystemObject { get; }

        /// <summary>Gets a collection of columns returned by this view.</summary>
        public SchemaCollection<SchemaColumn> Columns { get; }

        /// <summary>Gets all constraints (includes primary and foreign keys) defined in this view (rarely found in databases).</summary>
        public SchemaCollection<SchemaConstraint> Constraints { get; }

        /// <summary>Accepts specified schema element visitor.</summary>
        public override SchemaElement Accept(SchemaVisitor visitor)
        {
            if (visitor == null)
                throw new ArgumentNullException("visitor");

            // Returning the visitor's result lets a visitor replace the view with an updated copy.
            return visitor.VisitView(this);
        }
        
        /// <summary>Returns short display string which includes type, name and other key elements of this view (e.g. list of columns).</summary>
        /// <returns> 
        /// Returns "[VIEW qualifiedName]";
        /// </returns>
        public override string ToString()
        {
            // Only the qualified name is shown, e.g. "[VIEW dbo.V]".
            return string.Format("[VIEW {0}]", QualifiedName);
        }
    }
}
