/*
 * Collects the topmost nodes of a tree that belong to a candidate set, without descending into
 * them and without changing the tree. The predicate overload builds that set with SubtreeNominator
 * and then delegates to the set overload. Each call resets the state, and the roots come back in
 * visit order.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Gluon.Query.Internal
{
    public class SubtreeExtractor : ExpressionVisitor
    {
        private HashSet<Expression> candidates;
        private List<Expression> roots;

        public IReadOnlyList<Expression> Extract(Expression expression, Func<Expression, bool> predicate)
        {
            if (expression == null)
                throw new ArgumentNullException(nameof(expression));
            if (predicate == null)
                throw new ArgumentNullException(nameof(predicate));

            return Extract(expression, new SubtreeNominator(predicate).Nominate(expression));
        }

        public IReadOnlyList<Expression> Extract(Expression expression, HashSet<Expression> candidates)
        {
            if (expression == null)
                throw new ArgumentNullException(nameof(expression));
            if (candidates == null)
                throw new ArgumentNullException(nameof(candidates));

            this.candidates = candidates;
            roots = new List<Expression>();
            Visit(expression);

            return roots.ToArray();
        }

        public override Expression Visit(Expression node)
        {
            if (node == null)
                return null;

            // A candidate is recorded and its children are skipped, so with candidates {b*c, b, c}
            // in a + b*c only b*c is returned.
            if (candidates.Contains(node))
                roots.Add(node);
            else
                base.Visit(node);

            return node;
        }
    }
}
