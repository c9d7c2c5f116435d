using Gluon.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Gluon.Query.Expressions
{
    /// <summary>
    /// A SQL SELECT expression.
    /// </summary>
    public class SelectExpression : TableBaseExpression
    {
        /// <summary>
        /// Instantiates a new <see cref="SelectExpression"/>.
        /// </summary>
        /// <param name="type">The type of the query items.</param>
        /// <param name="alias">The table alias for the selection.</param>
        /// <param name="table">The table to select from.</param>
        /// <param name="columns">The list of columns to select.</param>
        internal SelectExpression(
            Type type, string alias, TableBaseExpression table, IEnumerable<ColumnProjectionExpression> columns
        )
            : this(type, alias, table, columns, null, null, null, null)
        { }

        /// <summary>
        /// Instantiates a new <see cref="SelectExpression"/>.
        /// </summary>
        /// <param name="type">The type of the query items.</param>
        /// <param name="alias">The table alias for the selection.</param>
        /// <param name="table">The table to select from.</param>
        /// <param name="columns">The list of columns to select.</param>
        /// <param name="whereCondition">The where condition to apply to the selection.</param>
        /// <param name="orderBy">The ordering terms to apply to the selection.</param>
        /// <param name="offset">The offset parameter.</param>
        /// <param name="limit">The limit parameter.</param>
        internal SelectExpression(
            Type type, string alias, TableBaseExpression table,
            IEnumerable<ColumnProjectionExpression> columns, Expression whereCondition, IEnumerable<OrderByTermExpression> orderBy,
            BackendParameterExpression offset, BackendParameterExpression limit
        ) 
            : base(alias)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            if (table == null)
                throw new ArgumentNullException(nameof(table));
            if (columns == null)
                throw new ArgumentNullException(nameof(columns));

            Type = type;
            Table = table;
            // Columns is never null here because of the check above, so the array copy always
            // happens; the copy keeps later changes to the caller's sequence out of this node.
            Columns = columns != null ? columns.ToArray() : null;
            Where = whereCondition;
            // OrderBy stays null when no ordering was given, and an empty input becomes an empty
            // array, so readers have to handle null as well as empty.
            OrderBy = orderBy != null ? orderBy.ToArray() : null;
            Offset = offset;
            Limit = limit;
        }

        /// <summary>
        /// Gets the type of the query items.
        /// </summary>
        public sealed override Type Type { get; }

        /// <summary>
        /// Gets the table to select from.
        /// </summary>
        public TableBaseExpression Table { get; }

        /// <summary>
        /// Gets the columns to select.
        /// </summary>
        public IReadOnlyList<ColumnProjectionExpression> Columns { get; }

        /// <summary>
        /// Gets an expression specifying any where restrictions.
        /// </summary>
        public Expression Where { get; }

        /// <summary>
        /// Gets the ordering terms.
        /// </summary>
        public IReadOnlyList<OrderByTermExpression> OrderBy { get; }

        /// <summary>
        /// Gets the offset parameter.
        /// </summary>
        public BackendParameterExpression Offset { get; }

        /// <summary>
        /// Gets the limit parameter.
        /// </summary>
        public BackendParameterExpression Limit { get; }


        /// <inheritdoc/>
        protected override Expression Accept(ExpressionVisitor visitor)
        {
            // Only a SqlExpressionVisitor knows about SELECT nodes; any other visitor falls back
            // to the standard extension-node handling.
            if (visitor is SqlExpressionVisitor v)
                return v.VisitSelect(this);
            else
                return base.Accept(visitor);
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            // This text is for debugging only and always prints WHERE, even when Where is null;
            // order, offset and limit are left out.
            return $"SELECT {string.Join(", ", Columns.Select(x => x.ToString()))} FROM {Table} WHERE {Where}";
        }

        /// <summary>
        /// Gets a new <see cref="SelectExpression"/> that with an additional where clause.
        /// If there's an existing where clause it will be logically AND'ed.
        /// </summary>
        /// <param name="expression">The extra where expression.</param>
        public SelectExpression WithWhere(Expression expression)
        {
            // Expression.And is bitwise/logical And, not AndAlso, so both sides are always
            // evaluated when compiled; two boolean conditions a and b become "a And b".
            if (Where != null)
                expression = Expression.MakeBinary(ExpressionType.And, Where, expression);

            // Each With* method returns a new node and leaves this one unchanged, so a
            // SelectExpression can be shared between queries.
            return new SelectExpression(Type, Alias, Table, Columns, expression, OrderBy, Offset, Limit);
        }

        /// <summary>
        /// Gets a new <see cref="SelectExpression"/> with an additional orderBy item applied.
        /// </summary>
        /// <param name="expression">The extra order by item to apply.</param>
        public SelectExpression WithOrderBy(OrderByTermExpression expression)
        {
            var orderBy = OrderBy;
            // A null OrderBy becomes a one-item array; otherwise the new term goes after the
            // existing ones, so earlier terms keep higher sort priority.
            var newOrderBy = orderBy?.Concat(expression) ?? new[] { expression };
            return new SelectExpression(Type, Alias, Table, Columns, Where, newOrderBy, Offset, Limit);
        }

        /// <summary>
        /// Gets a new <see cref="SelectExpression"/> with an additional offset parameter applied.
        /// </summary>
        /// <param name="expression">The extra offset parameter to apply.</param>
        public SelectExpression WithOffset(BackendParameterExpression expression)
        {
            // This replaces any existing offset rather than combining with it.
            return new SelectExpression(Type, Alias, Table, Columns, Where, OrderBy, expression, Limit);
        }

        /// <summary>
        /// Gets a new <see cref="SelectExpression"/> with an additional limit parameter applied.
        /// </summary>
        /// <param name="expression">The extra limit parameter to apply.</param>
        public SelectExpression WithLimit(BackendParameterExpression expression)
        {
            // This replaces any existing limit rather than combining with it.
            return new SelectExpression(Type, Alias, Table, Columns, Where, OrderBy, Offset, expression);
        }
    }
}
