using System.Linq.Expressions;

namespace Gluon.Query.Expressions
{
    /// <summary>
    /// Base class for SQL-specific expressions.
    /// </summary>
    public abstract class SqlExpression : Expression
    {
        /// <summary>
        /// Instantiates a new <see cref="SqlExpression"/>.
        /// </summary>
        protected SqlExpression()
        { }
    }
}
