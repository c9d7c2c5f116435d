using System;
using System.Text;

namespace Gluon.Schema
{
    /// <summary>
    /// Represents a column.
    /// </summary>
    /// <seealso cref="SchemaObjectPart" />
    /// <seealso cref="ISchemaType" />
    public class SchemaColumn : SchemaObjectPart, ISchemaType
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public SchemaColumn(string name, bool isNullable, bool hasDefaultValue, string defaultValue, string dataType, int? length, int? precision, int? scale, int position)
            : base(name)
        {
            IsNullable = isNullable;
            HasDefaultValue = hasDefaultValue;
            DefaultValue = defaultValue;
            // DataType may be null; Type then yields an empty string.
            DataType = dataType;
            Length = length;
            Precision = precision;
            Scale = scale;
            Position = position;
        }

        /// <summary>
        /// Gets a <see langword="true"/> if column is nullable.
        /// </summary>
        public bool IsNullable { get; }
        /// <summary>
        /// Gets a <see langword="true"/> if column has a default value.
        /// </summary>
        public bool HasDefaultValue { get; }
        /// <summary>
        /// Gets a default value (if any).
        /// </summary>
        public string DefaultValue { get; }
        /// <summary>
        /// Gets a data type.
        /// </summary>
        public string DataType { get; }
        /// <summary>
        /// Gets the data length.
        /// </summary>
        public int? Length { get; }
        /// <summary>
        /// Gets the data precision.
        /// </summary>
        public int? Precision { get; }
        /// <summary>
        /// Gets tht data scale.
        /// </summary>
        public int? Scale { get; }
        /// <summary>
        /// Gets the column position in table (id).
        /// </summary>
        public int Position { get; }
        /// <summary>
        /// Gets the type of the data stored in this column.
        /// </summary>
        public string Type => new StringBuilder().Append(DataType).ToString();

        /// <summary>
        /// Accepts the specified visitor.
        /// </summary>
        /// <param name="visitor">The visitor.</param>
        public override SchemaElement Accept(SchemaVisitor visitor)
        {
            if (visitor == null)
                throw new ArgumentNullException(nameof(visitor));

            return visitor.VisitColumn(this);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        public override string ToString()
        {
            // Length, precision and scale are not shown, e.g. "[COLUMN price numeric NOT NULL
            // DEFAULT 0]".
            var builder = new StringBuilder("[COLUMN ")
                .Append(Name)
                .Append(' ')
                .Append(Type);

            if (!IsNullable)
                builder.Append(" NOT NULL");
            if (HasDefaultValue)
                builder.Append(" DEFAULT ").Append(DefaultValue);

            return builder.Append(']').ToString();
        }
    }
}
