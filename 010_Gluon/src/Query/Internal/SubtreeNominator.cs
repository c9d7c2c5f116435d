using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Gluon.Query.Internal
{
    /// <summary>
    /// Marks subtrees whose every node passes the predicate. The flag is cleared on the
    /// first failing node, and that also clears it for every ancestor.
    /// </summary>
    public class SubtreeNominator : ExpressionVisitor
    {
        private readonly Func<Expression, bool> predicate;

        private bool isCandidate;
        private HashSet<Expression> candidates;

        public SubtreeNominator(Func<Expression, bool> predicate)
        {
            if (predicate == null)
                throw new ArgumentNullException(nameof(predicate));

            this.predicate = predicate;
        }

        public HashSet<Expression> Nominate(Expression expression)
        {
            if (expression == null)
                throw new ArgumentNullException(nameof(expression));

            isCandidate = false;
            candidates = new HashSet<Expression>();
            Visit(expression);

            return candidates;
        }

        public override Expression Visit(Expression node)
        {
            if (node == null)
                return node;

            bool parentIsCandidate = isCandidate;
            isCandidate = true;

            // Children are visited first, so a node is judged only after all its descendants have
            // been.
            base.Visit(node);

            // isCandidate is still true here only if every descendant passed the predicate.
            if (isCandidate)
            {
                if (predicate(node))
                {
                    candidates.Add(node);
                }
                else
                {
                    isCandidate = false;
                }
            }

            isCandidate &= parentIsCandidate;
            return node;
        }
    }
}
