/*
 * Rewrites a LINQ Queryable call chain into the SQL node tree. The innermost IQueryable constant
 * becomes a SELECT over every mapped property of its entity. Each Where, OrderBy, ThenBy, Skip or
 * Take call translates its source first and then applies its clause to the resulting select.
 * Inside lambdas, members of the lambda parameter become column references, while constants and
 * captured members become numbered parameters. Translate resets the alias and parameter counters,
 * so each query starts again at A and 0.
 */
using Gluon.Model;
using Gluon.Query.Expressions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Gluon.Query.Internal
{
    public class QueryTranslator : ExpressionVisitor
    {
        private readonly IModel model;
        private readonly List<KeyValuePair<string, MetaEntity>> tables = new List<KeyValuePair<string, MetaEntity>>();
        private int aliasIndex;
        private int paramIndex;

        public QueryTranslator(IModel repository)
        {
            model = repository;
        }

        public Expression Translate(Expression expression)
        {
            aliasIndex = 0;
            paramIndex = 0;
            tables.Clear();

            return Visit(expression);
        }
        /// <summary>
        /// The first 26 calls give A to Z. On the 27th call the counter is 27, which yields 'A'+1
        /// and 'A'+0, that is BA.
        /// </summary>
        private string NextAlias()
        {
            if (aliasIndex++ < 26) 
                return new string((char)('A' + aliasIndex - 1), 1);

            return new string(new[]
            {
                    (char)('A' + aliasIndex / 26),
                    (char)('A' + aliasIndex % 26 - 1)
            });
        }

        /// <summary>
        /// Returns 0, 1, 2 and so on in visit order; these numbers become the {n} placeholders and
        /// the positions in the runtime argument array.
        /// </summary>
        private int NextParameterIndex()
        {
            return paramIndex++;
        }

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            // Calls are matched by method name only, so neither the declaring type nor the
            // overload is checked; any other call, Select included, throws.
            if (node.Method.Name == "Where")
            {
                return TransformWhere(node);
            }

            if (node.Method.Name == "OrderBy" || node.Method.Name == "ThenBy")
            {
                return TransformOrderBy(node, "ASC");
            }

            if (node.Method.Name == "OrderByDescending" || node.Method.Name == "ThenByDescending")
            {
                return TransformOrderBy(node, "DESC");
            }

            if (node.Method.Name == "Skip")
            {
                return TransformOffset(node);
            }

            if (node.Method.Name == "Take")
            {
                return TransformLimit(node);
            }

            throw new NotSupportedException($"Unexpected method call: {node}");
        }

        protected override Expression VisitConstant(ConstantExpression node)
        {
            if (node.Value is IQueryable)
            {
                // The first generic argument of the constant's static type is taken as the entity
                // type, so an IQueryable<T> root maps entity T through the model, and an unmapped
                // type throws.
                var entityType = node.Type.GenericTypeArguments[0];
                var metaEntity = model.GetMetaEntity(entityType);
                if (metaEntity == null)
                {
                    throw new InvalidOperationException("Type isn't mapped to backend: " + node.Type.GenericTypeArguments[0]);
                }

                var alias = NextAlias();
                tables.Add(new KeyValuePair<string, MetaEntity>(alias, metaEntity));

                // The select uses the entity's backend table name with the new alias and projects
                // every mapped property under that same alias, without output aliases.
                return new SelectExpression(
                    metaEntity.EntityType,
                    null,
                    new TableExpression(metaEntity.BackendName, null, alias),
                    metaEntity.Properties.Select(x => new ColumnProjectionExpression(x.BackendName, alias, null)).ToArray());
            }
            else if (node.Value == null)
            {
                return new NullExpression();
            }
            else
            {
                // Any other constant becomes a fixed-value parameter with the next index, so
                // Take(10) yields a parameter holding 10.
                return new BackendParameterExpression(NextParameterIndex(), node.Value);
            }
        }

        protected override Expression VisitUnary(UnaryExpression node)
        {
            switch (node.NodeType)
            {
                case ExpressionType.Not:
                    var o = Visit(node.Operand);
                    if (o != node.Operand)
                        return Expression.MakeUnary(node.NodeType, o, node.Type);
                    return node;
                default:
                    throw new NotSupportedException($"Unexpected unary expression: {node}");
            }
        }

        protected override Expression VisitBinary(BinaryExpression node)
        {
            switch (node.NodeType)
            {
                case ExpressionType.And:
                case ExpressionType.Or:
                case ExpressionType.AndAlso:
                case ExpressionType.OrElse:
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                    // The left side is visited before the right, so parameter indexes follow
                    // left-to-right order. When nothing earlier took an index, x.A == a && x.B ==
                    // b numbers a as 0 and b as 1. A new node is built only if a side changed.
                    var l = Visit(node.Left);
                    var r = Visit(node.Right);
                    if (node.Left != l || node.Right != r)
                        return Expression.MakeBinary(node.NodeType, l, r);
                    return node;
                default:
                    throw new NotSupportedException($"Unexpected binary expression: {node}");
            }
        }

        protected override Expression VisitMember(MemberExpression node)
        {
            // A member of the lambda parameter is looked up in the model by declaring type and
            // member name. It becomes a column reference with table name A, the alias that
            // NextAlias hands out first, typed as the member.
            if (node.Expression != null && node.Expression.NodeType == ExpressionType.Parameter)
            {
                var metaEntity = model.GetMetaEntity(node.Member.DeclaringType);
                if (metaEntity == null)
                {
                    throw new InvalidOperationException("Type is not mapped to backend: " + node.Member.DeclaringType);
                }

                var metaProperty = metaEntity.GetProperty(node.Member.Name);
                if (metaProperty == null)
                {
                    throw new InvalidOperationException("Property is not mapped to backend: " + node.Member.Name);
                }

                return new ColumnReferenceExpression(metaProperty.BackendName, "A", node.Type);
            }
            else if(node.Expression != null && node.Expression.NodeType == ExpressionType.Constant)
            {
                return new BackendParameterExpression(NextParameterIndex(), node);
            }
            else
                throw new NotSupportedException($"Unexpected member expression: {node}");
        }

        private Expression TransformWhere(MethodCallExpression node)
        {
            // The source is visited before the predicate, so indexes taken in the source come
            // first; the translated predicate body becomes the select's WHERE.
            return ExpectSelect(Visit(node.Arguments[0]))
                .WithWhere(Visit(ExpectLambda(node).Body));
        }

        private Expression TransformOffset(MethodCallExpression node)
        {
            // The count must translate to a parameter, meaning a constant or a captured member;
            // anything else throws.
            return ExpectSelect(Visit(node.Arguments[0]))
                .WithOffset(ExpectBackendParameter(Visit(node.Arguments[1])));
        }

        private Expression TransformLimit(MethodCallExpression node)
        {
            return ExpectSelect(Visit(node.Arguments[0]))
                .WithLimit(ExpectBackendParameter(Visit(node.Arguments[1])));
        }

        private Expression TransformOrderBy(MethodCallExpression node, string direction)
        {
            var select = ExpectSelect(Visit(node.Arguments[0]));
            var term = ExpectColumnReference(Visit(ExpectLambda(node).Body));
            return select.WithOrderBy(new OrderByTermExpression(term, direction));
        }

        private SelectExpression ExpectSelect(Expression node)
        {
            if (!(node is SelectExpression select))
                throw new NotSupportedException($"Unexpected expression: {node} (expected: SELECT)");

            return select;
        }

        private BackendParameterExpression ExpectBackendParameter(Expression node)
        {
            if (!(node is BackendParameterExpression parameter))
                throw new NotSupportedException($"Unexpected expression: {node} (expected: PARAMETER)");

            return parameter;
        }

        private ColumnReferenceExpression ExpectColumnReference(Expression node)
        {
            if (!(node is ColumnReferenceExpression reference))
                throw new NotSupportedException($"Unexpected expression: {node} (expected: COLUMN REFERENCE)");

            return reference;
        }

        private LambdaExpression ExpectLambda(MethodCallExpression node)
        {
            // Queryable methods pass their lambda wrapped in a Quote node as the second argument;
            // any other shape throws.
            if (!(node.Arguments[1] is UnaryExpression unary) || unary.NodeType != ExpressionType.Quote || unary.Operand.NodeType != ExpressionType.Lambda)
                throw new NotSupportedException($"Unexpected expression: {node.Arguments[1]} (expected: Quote(Lambda))");

            return (LambdaExpression)unary.Operand;
        }
    }
}
