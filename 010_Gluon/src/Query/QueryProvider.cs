using System;
using System.Linq;
using System.Linq.Expressions;
using Gluon.Query.Internal;

namespace Gluon.Query
{
    /// <summary>Provides methods for manipulation and execution of queries.</summary>
    public class QueryProvider : IQueryProvider
    {
        private readonly DatabaseContext context;

        /// <summary>Initializes a new instance.</summary>
        public QueryProvider(DatabaseContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            this.context = context;
        }

        /// <summary>Constructs a new <see cref="Query{TEntity}"/> instance, which is a <see cref="IQueryable"/>.</summary>
        public IQueryable CreateQuery(Expression expression)
        {
            Type elementType = TypeSupport.GetElementType(expression.Type);

            // The element type comes from the expression's IEnumerable interface, so the created
            // query matches the sequence it wraps.
            return (IQueryable)Activator.CreateInstance(typeof(Query<>).MakeGenericType(elementType), this, expression);
        }

        /// <summary>Constructs a new <see cref="Query{TEntity}"/> instance, which is a <see cref="IQueryable{TElement}"/>.</summary>
        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new Query<TElement>(this, expression);
        }

        /// <summary>Executes the query represented by a specified expression tree.</summary>
        public object Execute(Expression expression)
        {
            // Order matters: the model-level translation runs first, and its output is what the
            // backend translator rewrites into backend form.
            Expression logicalExpression = new QueryTranslator(this.context.Model).Translate(expression);
            BackendTranslateResult backendExpression = new BackendTranslator(this.context.Backend).Translate(logicalExpression);

            // The compiled expression is itself compiled to a delegate, so each call to Execute
            // compiles again with no caching.
            Delegate fn = new QueryCompiler().Compile(backendExpression.Expression, backendExpression.Parameters, backendExpression.CommandText).Compile();
            // Parameter values come from the original expression, not the translated one.
            object[] parameters = new ParametersExtractor().Extract(expression);

            // The delegate is invoked with the context followed by the extracted parameter array.
            return fn.DynamicInvoke(this.context, parameters);
        }

        /// <summary>Executes the strongly-typed query represented by a specified expression tree.</summary>
        public TResult Execute<TResult>(Expression expression)
        {
            return (TResult)this.Execute(expression);
        }
    }
}
