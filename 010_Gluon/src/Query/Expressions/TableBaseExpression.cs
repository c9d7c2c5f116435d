using System.Linq.Expressions;

namespace Gluon.Query.Expressions
{
    /// <summary>
    /// Base class for table-like expressions.
    /// </summary>
    public abstract class TableBaseExpression : Expression
    {
        /// <summary>
        /// Instantiates a new <see cref="TableBaseExpression"/>.
        /// </summary>
        /// <param name="alias">The table alias.</param>
        protected TableBaseExpression(string alias)
        {
            // Alias may be null; TableExpression.ToString then leaves out the AS part.
            Alias = alias;
        }


        /// <inheritdoc/>
        public sealed override ExpressionType NodeType => ExpressionType.Extension;


        /// <summary>
        /// Gets the alias of the table.
        /// </summary>
        public string Alias { get; }
    }
}
