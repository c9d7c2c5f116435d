/*
 * Splits a SQL type definition into a type name and optional numeric qualifiers. For non-numeric
 * types, a single qualifier is moved into the caller's length.
 */
using System;
using System.Text.RegularExpressions;

namespace Gluon.Schema
{
    /// <summary>Contains routines and utilities used by schema providers.</summary>
    public static class SchemaSupport
    {
        /// <summary>Parses SQL data type definition string (which may include length, precision and scale).</summary>
        /// <exception cref="ArgumentNullException"><paramref name="definition"/> is null.</exception>
        public static bool TryParseSQLType(DatabaseBackend backend, string definition, ref int length, out string type, out int? precision, out int? scale)
        {
            // Group 1 holds the name (word characters, whitespace and brackets), group 2 the first
            // number and group 3 an optional second number after a comma; "decimal(10,2)" yields
            // decimal, 10 and 2.
            var match = Regex.Match(definition, @"^([\w\d\s\[\]]+)(?:\((\d+)\s*(?:,(\d+))?\))?");
            if (match.Success)
            {
                type = match.Groups[1].Value;

                if (match.Groups.Count > 2 && !string.IsNullOrEmpty(match.Groups[2].Value))
                    precision = int.Parse(match.Groups[2].Value);
                else
                    precision = null;

                if (match.Groups.Count > 3 && !string.IsNullOrEmpty(match.Groups[3].Value))
                    scale = int.Parse(match.Groups[3].Value);
                else
                    scale = null;
            }
            else
            {
                type = definition;
                scale = precision = null;
            }

            // With "nvarchar(50)" and an incoming length of 0, the backend does not report
            // nvarchar as numeric, so length becomes 50 and precision and scale become null.
            if (length == 0 && precision != null && !backend.IsNumericType(type))
            {
                length = precision.Value;
                scale = precision = null;
            }

            // The out values are set even when this returns false.
            return match.Success;
        }
    }
}
