using System.Linq.Expressions;

namespace Gluon.Query.Expressions
{
    /// <summary>
    /// A visitor for <see cref="SqlExpression"/>.
    /// </summary>
    public class SqlExpressionVisitor : ExpressionVisitor
    {
        /// <summary>
        /// Visits an expression of type <see cref="SelectExpression"/>.
        /// </summary>
        /// <param name="node">The node to visit.</param>
        protected internal virtual Expression VisitSelect(SelectExpression node)
        {
            // The default visits return the node as it is without visiting children; subclasses
            // that rewrite nested parts must visit them themselves.
            return node;
        }


        /// <summary>
        /// Visits an expression of type <see cref="TableExpression"/>.
        /// </summary>
        /// <param name="node">The node to visit.</param>
        protected internal virtual Expression VisitTable(TableExpression node)
        {
            // Tables have no child expressions, so returning the node is a complete visit unless a
            // subclass renames or re-aliases it.
            return node;
        }


        /// <summary>
        /// Visits an expression of type <see cref="ColumnProjectionExpression"/>.
        /// </summary>
        /// <param name="node">The node to visit.</param>
        protected internal virtual Expression VisitColumnProjection(ColumnProjectionExpression node)
        {
            // The base implementation leaves projections unchanged; override it to rewrite
            // projected columns.
            return node;
        }


        /// <summary>
        /// Visits an expression of type <see cref="ColumnReferenceExpression"/>.
        /// </summary>
        /// <param name="node">The node to visit.</param>
        protected internal virtual Expression VisitColumnReference(ColumnReferenceExpression node)
        {
            // Column references are returned as they are; override it to rebind them to another
            // alias.
            return node;
        }


        /// <summary>
        /// Visits an expression of type <see cref="BackendParameterExpression"/>.
        /// </summary>
        /// <param name="node">The node to visit.</param>
        protected internal virtual Expression VisitBackendParameter(BackendParameterExpression node)
        {
            // Parameters are returned as they are; override it to inline or renumber them.
            return node;
        }


        /// <summary>
        /// Visits an expression of type <see cref="NullExpression"/>.
        /// </summary>
        /// <param name="node">The node to visit.</param>
        protected internal virtual Expression VisitNull(NullExpression node)
        {
            // Null literals are returned as they are.
            return node;
        }

        /// <summary>
        /// Visits an expression of type <see cref="OrderByTermExpression"/>.
        /// </summary>
        /// <param name="node">The node to visit.</param>
        protected internal virtual Expression VisitOrderByTerm(OrderByTermExpression node)
        {
            // Ordering terms are returned as they are; override it to rewrite the sort expression.
            return node;
        }
    }
}
