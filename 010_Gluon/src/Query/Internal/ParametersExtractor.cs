/*
 * Collects the runtime values that a query expression carries, in visit order, into a fresh array
 * on each call. A member read on a constant adds the constant's own object, not the member's
 * value. Other constants add their value unless it is null or IQueryable, the same cases
 * QueryTranslator leaves out when it numbers parameters.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Gluon.Query.Internal
{
    public class ParametersExtractor : ExpressionVisitor
    {
        private List<object> parameters;

        public object[] Extract(Expression expression)
        {
            parameters = new List<object>();

            Visit(expression);

            return parameters.ToArray();
        }

        protected override Expression VisitMember(MemberExpression node)
        {
            if (node.Expression != null && node.Expression.NodeType == ExpressionType.Constant)
            {
                parameters.Add(((node.Expression as ConstantExpression)).Value);
            }
            return node;
        }

        protected override Expression VisitConstant(ConstantExpression node)
        {
            if (!(node.Value is IQueryable) && node.Value != null)
                parameters.Add(node.Value);

            return node;
        }
    }
}
