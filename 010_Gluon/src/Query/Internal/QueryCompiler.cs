/*
 * Builds a lambda that takes a DatabaseContext and an object array and runs the prepared SQL
 * through the context's generic ExecuteQueryAsync, typed by the select node. Compile stores the
 * SQL text and the parameter list in fields that VisitSelect then reads, so one instance has to
 * run them in that order. For a captured-member parameter, the runtime array must hold the
 * member's owning object at that parameter's Index.
 */
using Gluon.Query.Expressions;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Gluon.Query.Internal
{
    public class QueryCompiler : SqlExpressionVisitor
    {
        private ParameterExpression pContext;
        private ParameterExpression pParameters;
        private string query;
        private IReadOnlyList<BackendParameterExpression> parameters;

        public LambdaExpression Compile(Expression expression, IReadOnlyList<BackendParameterExpression> parameters, string query)
        {
            this.query = query;
            this.parameters = parameters;

            pContext = Expression.Parameter(typeof(DatabaseContext), "context");
            pParameters = Expression.Parameter(typeof(object[]), "parameters");
            return Expression.Lambda(Visit(expression), pContext, pParameters);
        }

        protected internal override Expression VisitSelect(SelectExpression node)
        {
            var method = typeof(DatabaseContext).GetMethod("ExecuteQueryAsync", new[]
            {
                typeof(string),
                typeof(object[])
            }).MakeGenericMethod(node.Type);

            if (parameters.Count > 0)
            {
                // A single captured-member parameter forces a new argument array with one entry
                // per listed parameter, in list order. Each entry is the member read from
                // parameters[Index] after a cast, or parameters[Index] itself. Expression-form
                // parameters must be MemberExpression nodes, as QueryTranslator creates them.
                if (parameters.Any(x => x.Expression != null))
                {
                    var arrIndex = new List<Expression>();

                    foreach (var parm in parameters)
                    {
                        var expMem = parm.Expression as MemberExpression;
                        Expression pInd = Expression.ArrayIndex(pParameters, Expression.Constant(parm.Index));
                        if (parm.Expression != null)
                            arrIndex.Add(Expression.MakeMemberAccess(Expression.Convert(pInd, expMem.Member.DeclaringType), expMem.Member));
                        else
                            arrIndex.Add(pInd);
                    }

                    return Expression.Call(pContext, method, Expression.Constant(query), Expression.NewArrayInit(typeof(object), arrIndex));
                }
                else
                {
                    return Expression.Call(pContext, method, Expression.Constant(query), pParameters);
                }
            }
            else
            {
                return Expression.Call(pContext, method, Expression.Constant(query), Expression.Constant(null, typeof(object[])));
            }
        }
    }
}
