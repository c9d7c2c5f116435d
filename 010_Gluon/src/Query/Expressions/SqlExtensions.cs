using System;

namespace Gluon.Query.Expressions
{
    /// <summary>
    /// Extension methods for <see cref="SqlExpression"/> and <see cref="BackendParameterExpression"/>.
    /// </summary>
    public static class SqlExtensions
    {
        /// <summary>
        /// Tells whether the parameter value is a numeric literal.
        /// </summary>
        /// <param name="expression">The parameter.</param>
        /// <returns><c>true</c> if the parameter value is a constant of numeric type.</returns>
        public static bool IsNumericConstant(this BackendParameterExpression expression)
        {
            // A non-constant parameter is never counted as numeric, whatever its type.
            if (expression.IsConstant)
            {
                var t = expression.Type;
                // Only integer types count; sbyte, float, double and decimal return false, as do
                // nullable integer types.
                return t == typeof(long) || t == typeof(ulong) || t == typeof(int) || t == typeof(uint)
                    || t == typeof(short) || t == typeof(ushort) || t == typeof(byte);
            }

            return false;
        }
    }
}
