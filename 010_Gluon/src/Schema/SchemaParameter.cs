using System;
using System.Linq;
using System.Text;

namespace Gluon.Schema
{
    /// <summary>Represents a single procedure or function parameter.</summary>
    public class SchemaParameter : SchemaObjectPart, ISchemaType
    {
        /// <summary>Initializes a new instance of <see cref="SchemaParameter"/> class.</summary>
        public SchemaParameter(string name, string dataType, int? length, int? precision, int? scale, int position) : base(name, null) 
        {
            this.DataType = dataType;
            this.Length = length;
            this.Precision = precision;
            this.Scale = scale;
            this.Position = position;
        }

        /// <summary>Gets a full type name, including length, precision and scale qualifiers.</summary>	
        public string FullType
        {
            get
            {
                // Length is appended only when neither a precision nor a scale qualifier is
                // present.
                var sb = new StringBuilder(DataType);

                // A scale without precision adds nothing, e.g. decimal with scale 2 and no
                // precision prints just "decimal".
                if (Scale != default(int?))
                {
                    if (Precision != default(int?))
                    {
                        sb.AppendFormat("({0},{1})", Precision.Value, Scale.Value);
                    }
                }
                else if (Precision != default(int?))
                {
                    sb.AppendFormat("({0})", Precision.Value);
                }
                else if (Length > 0)
                {
                    sb.AppendFormat("({0})", Length.Value);
                }

                return sb.ToString();
            }
        }

        /// <summary>Gets a name of data type in this parameter (unqualified type name).</summary>
        public string DataType { get; }

        /// <summary>Length in bytes or - for character types - count of array elements used to store value of this parameter.</summary>
        /// <remarks>This property returns null when the type has no length qualifier (i.e. when length qualifier is not specified or when
        /// it is not applicable, for example for integer types).</remarks>
        public int? Length { get; }

        /// <summary>Gets the maximum number of digits that can be stored in this parameter or null if the type has no precision qualifier.</summary>
        /// <remarks>This property returns null when the type has no precision qualifier (i.e. when precision qualifier is not specified or when
        /// it is not applicable, for example for string and datetime types).</remarks>
        public int? Precision { get; }

        /// <summary>Gets the maximum number of decimal places that can be stored in this parameter or null if the type has no scale qualifier.</summary>
        /// <remarks>This property returns null when the type has no scale qualifier (i.e. when scale qualifier is not specified or when
        /// it is not applicable, for example for string and datetime types).</remarks>
        public int? Scale { get; }

        /// <summary>Gets a zero based index of this parameter (corresponds to an ordinal position in parameter list).</summary>
        public int Position { get; }

        /// <summary>Accepts specified schema element vistior.</summary>
        public override SchemaElement Accept(SchemaVisitor visitor)
        {
            if (visitor == null)
                throw new ArgumentNullException("visitor");

            return visitor.VisitParameter(this);
        }

        /// <summary>Returns short display string which includes type, name and other key elements of this parameter.</summary>
        public override string ToString()
        {
            var sb = new StringBuilder()
                .Append("[PARAMETER ")
                .Append(this.Name)
                .Append(' ')
                .Append(this.DataType);

            // Lifted comparisons: a null or zero scale fails, so precision 10 with scale 0 prints
            // "(10)" rather than "(10,0)".
            if (this.Scale > 0)
            {
                sb.AppendFormat("({0},{1})", this.Precision, this.Scale);
            }
            else if (this.Precision > 0)
            {
                sb.AppendFormat("({0})", this.Precision);
            }

            sb.Append(']');
            return sb.ToString();
        }
    }
}
