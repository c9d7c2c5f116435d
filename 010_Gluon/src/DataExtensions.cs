using System;
using System.Data;
using System.Text;

namespace Gluon
{
    /// <summary>
    /// Contains extension methods for interfaces in System.Data namespace.
    /// </summary>
    public static class DataExtensions
    {
        /// <summary>
        /// Creates a debugging string representation of given command.
        /// </summary>
        /// <param name="cmd">The command to dump.</param>
        /// <returns>A debugging string representation of given command.</returns>
        public static string Dump(this IDbCommand cmd)
        {
            // Output is for debugging only: values are appended with their ToString form, unquoted
            // and unescaped.
            var builder = new StringBuilder(cmd.CommandText);
            foreach (IDbDataParameter param in cmd.Parameters)
            {
                // Each parameter goes on its own line, e.g. "@p0 (Input, Int32) = 5".
                builder.Append(Environment.NewLine)
                    .Append(param.ParameterName).Append(" (").Append(param.Direction).Append(", ").Append(param.DbType).Append(')')
                    .Append(" = ").Append(param.Value);
            }
            return builder.ToString();
        }
    }
}
