using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Gluon.Query.Internal
{
    /// <summary>
    /// Meant to mark subtrees whose every node passes the predicate. The flag is cleared on the
    /// first failing node and not set back.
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
            // Children are visited first, so a node is judged only after all its descendants have
            // been.
            base.Visit(node);

            // isCandidate starts as false and is only ever cleared, never set to true, so with
            // this flow no node is added.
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

            return node;
        }
    }
}
