namespace Gluon.Schema
{
    /// <summary>
    /// A backend's SQL schema type entry
    /// </summary>
    public interface ISchemaType
    {
        /// <summary>
        /// Gets the more general data type encompassing this schema type.
        /// </summary>
        string DataType { get; }
        /// <summary>
        /// Gets a parameter that may be used to fine-grain tune the schema type.
        /// </summary>
        /// <remarks>
        /// <c>LENGTH</c> as per MySql documentation
        /// </remarks>
        /// <value>
        /// The schema type's length.
        /// </value>
        int? Length { get; }
        /// <summary>
        /// Gets a parameter that may be used to fine-grain tune the schema type.
        /// </summary>
        /// <remarks>
        /// <c>PRECISION</c> as per PostgreSQL documentation
        /// </remarks>
        /// <value>
        /// The schema type's precision.
        /// </value>
        int? Precision { get; }
        /// <summary>
        /// Gets a parameter that may be used to fine-grain tune the schema type.
        /// </summary>
        /// <remarks>
        /// <c>SCALE</c> as per PostgreSQL documentation
        /// </remarks>
        /// <value>
        /// The schema type's scale.
        /// </value>
        int? Scale { get; }
    }
}
