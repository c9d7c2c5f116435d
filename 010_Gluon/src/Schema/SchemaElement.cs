namespace Gluon.Schema
{
    /// <summary>Represents an abstract element of <see cref="SchemaDatabase"/>.</summary>
    public abstract class SchemaElement
    {
        /// <summary>Initializes a new instance.</summary>
        /// <param name="definition">T-SQL definition or null.</param>
        protected SchemaElement(string definition)
        {
            // Stored as given; object-level elements pass null here, so a null definition is
            // normal and callers must handle it.
            this.Definition = definition;
        }

        /// <summary>Text of T-SQL definition (usually ALTER script) of this element or null if not available.</summary>
        public string Definition { get; }

        /// <summary>Accepts specified visitor. Subclasses should implement this method by calling appropriate visitor method.</summary>
        /// <remarks>This method is used by <see cref="SchemaVisitor"/>.</remarks>
        public abstract SchemaElement Accept(SchemaVisitor visitor);
    }
}
