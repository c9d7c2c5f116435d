using System;
using System.Text;

namespace Gluon.Schema
{
    /// <summary>Extension methods for <see cref="ISchemaType"/> interface.</summary>
    public static class SchemaTypeExtensions
    {
        /// <summary>Appends string representation of <see cref="ISchemaType"/> to string builder.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="sb"/> is null.</exception>
        public static StringBuilder Append(this StringBuilder sb, ISchemaType type)
        {
            if (sb == null)
                throw new ArgumentNullException("sb");

            // A null type makes this throw NullReferenceException, since only sb is checked.
            sb.Append(type.DataType);

            // Precision and scale take priority over length; length is used only when there is no
            // precision.
            if (type.Scale != null && type.Precision != null)
            {
                sb.AppendFormat("({0},{1})", type.Precision.Value, type.Scale.Value);
            }
            else if (type.Precision != null)
            {
                sb.AppendFormat("({0})", type.Precision.Value);
            }
            else if (type.Length > 0)
            {
                sb.AppendFormat("({0})", type.Length);
            }

            return sb;
        }
    }
}
