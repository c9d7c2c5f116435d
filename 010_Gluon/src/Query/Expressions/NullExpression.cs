/*
 * Marks a SQL NULL literal in the translated tree. It has no state, reports object as its type,
 * and SQL visitors handle it through their own callback, which lets comparisons against it become
 * IS or IS NOT.
 */
using System;
using System.Linq.Expressions;

namespace Gluon.Query.Expressions
{
    public class NullExpression : Expression
    {
        internal NullExpression()
        {
        }

        public sealed override Type Type => typeof(object);

        public sealed override ExpressionType NodeType => ExpressionType.Extension;

        protected override Expression Accept(ExpressionVisitor visitor)
        {
            if (visitor is SqlExpressionVisitor sqlVisitor)
                return sqlVisitor.VisitNull(this);

            return base.Accept(visitor);
        }

        public override string ToString() => "NULL";
    }
}
