using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Gluon.Query
{
    /// <summary>Represents a query of entities.</summary>
    public class Query<TEntity> : IOrderedQueryable<TEntity>
    {
        private readonly QueryProvider provider;
        
        /// <summary>Initializes a new instance.</summary>
        public Query(DatabaseContext context)
        {
            if(context == null)
                throw new ArgumentNullException("context");

            this.provider = new QueryProvider(context);
            // The root expression is a constant holding this query, which the provider's
            // translation starts from.
            this.Expression = Expression.Constant(this);
        }

        /// <summary>Initializes a new instance.</summary>
        public Query(QueryProvider provider, Expression expression)
        {
            if (provider == null)
                throw new ArgumentNullException("provider");

            if (expression == null)
                throw new ArgumentNullException("expression");

            this.provider = provider;
            this.Expression = expression;
        }

        /// <summary>Gets query expression.</summary>
        public Expression Expression { get; }

        /// <summary>Gets the query provider.</summary>
        public IQueryProvider Provider
        {
            get { return provider; }
        }

        /// <summary>Gets the element type.</summary>
        public Type ElementType
        {
            // This returns the entity type, TEntity.
            get { return typeof(TEntity); }
        }

        /// <summary>Returns an enumerator that iterates through this instance.</summary>
        public IEnumerator<TEntity> GetEnumerator()
        {
            // Execution is asked for a task and blocks on Result; the provider must return a Task
            // of IEnumerable of TEntity, or the cast fails.
            return provider.Execute<System.Threading.Tasks.Task<IEnumerable<TEntity>>>(Expression).Result.GetEnumerator();
        }

        /// <summary>Returns an enumerator that iterates through this instance.</summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
