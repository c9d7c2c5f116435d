/*
 * Pairs a required column reference with a required sort direction string to form one ORDER BY
 * term, and the term reports the column's type as its own.
 */
using System;
using System.Linq.Expressions;

namespace Gluon.Query.Expressions
{
    public class OrderByTermExpression : Expression
    {
        internal OrderByTermExpression(ColumnReferenceExpression column, string direction)
        {
            Column = column ?? throw new ArgumentNullException(nameof(column));
            Direction = direction ?? throw new ArgumentNullException(nameof(direction));
        }

        public sealed override Type Type => Column.Type;

        public sealed override ExpressionType NodeType => ExpressionType.Extension;

        public ColumnReferenceExpression Column { get; }
        public string Direction { get; }

        protected override Expression Accept(ExpressionVisitor visitor)
        {
            if (visitor is SqlExpressionVisitor sqlVisitor)
                return sqlVisitor.VisitOrderByTerm(this);

            return base.Accept(visitor);
        }

        public override string ToString()
        {
            // The direction is written verbatim after the column, as in A.Name DESC, so it must
            // already be valid SQL text.
            return Column.ToString() + " " + Direction;
        }
    }
}
