/*
 * Represents one query parameter as a custom expression node that holds either a fixed value or an
 * expression to read at run time, never both. Its Index is the number shared by the SQL
 * placeholder and the runtime argument array. SQL visitors receive the node through their own
 * callback.
 */
using System;
using System.Linq.Expressions;

namespace Gluon.Query.Expressions
{
    public class BackendParameterExpression : Expression
    {
        internal BackendParameterExpression(int index, object value)
        {
            Index = index;
            Value = value ?? throw new ArgumentNullException(nameof(value));
        }

        internal BackendParameterExpression(int index, Expression expression)
        {
            Index = index;
            Expression = expression ?? throw new ArgumentNullException(nameof(expression));
        }

        /// <summary>
        /// When the node holds a value, the type is that value's runtime type, so a boxed 42 gives
        /// Int32; otherwise it is the stored expression's type.
        /// </summary>
        public sealed override Type Type => Expression == null ? Value.GetType() : Expression.Type;

        public sealed override ExpressionType NodeType => ExpressionType.Extension;
        public int Index { get; }
        public object Value { get; }
        public Expression Expression { get; }
        public bool IsConstant => Expression == null;

        protected override Expression Accept(ExpressionVisitor visitor)
        {
            if (visitor is SqlExpressionVisitor sqlVisitor)
                return sqlVisitor.VisitBackendParameter(this);

            return base.Accept(visitor);
        }

        public override string ToString() => $"[?{Index} = {(Expression != null ? Expression : Value)}]";
    }
}
