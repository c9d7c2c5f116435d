/*
 * Turns a translated SQL expression tree into command text plus the list of parameters that still
 * need binding. Translate is the entry point, and the Visit overrides append fragments to one
 * shared buffer in tree order. Each override returns its node unchanged, so the result's
 * expression is the input tree. Table and column names go through the backend's quoting.
 * Parameters become numbered placeholders, or inline text when they are numeric constants.
 */
using Gluon.Query.Expressions;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;

namespace Gluon.Query.Internal
{
    public class BackendTranslator : SqlExpressionVisitor
    {
        private readonly DatabaseBackend backend;
        /// <summary>
        /// Shared output buffer that every Visit override appends to.
        /// </summary>
        private readonly StringBuilder b = new StringBuilder();
        /// <summary>
        /// Holds the parameters that received a placeholder, in the order their placeholders were
        /// written.
        /// </summary>
        private readonly List<BackendParameterExpression> parameters = new List<BackendParameterExpression>();

        public BackendTranslator(DatabaseBackend backend)
        {
            this.backend = backend;
        }

        public BackendTranslateResult Translate(Expression expression)
        {
            // The text buffer and parameter list are reset here, and each result gets its own copy
            // of the parameters.
            b.Clear();
            parameters.Clear();

            return new BackendTranslateResult(Visit(expression), parameters.ToArray(), b.ToString());
        }

        protected override Expression VisitUnary(UnaryExpression node)
        {
            // A constant operand is written bare and anything else goes in parentheses, so NOT
            // over a column gives NOT (column).
            var shouldWrapInParens = node.Operand != null && node.Operand.NodeType != ExpressionType.Constant;

            switch (node.NodeType)
            {
                case ExpressionType.Not:
                    b.Append("NOT ");
                    if (shouldWrapInParens)
                        b.Append('(');
                    break;
                // Only logical negation is supported; any other unary kind throws before anything
                // is written for it.
                default:
                    throw new NotSupportedException($"Unexpected unary expression: {node}");
            }

            Visit(node.Operand);

            if (shouldWrapInParens)
                b.Append(')');

            return node;
        }

        protected override Expression VisitBinary(BinaryExpression node)
        {
            // Each binary node is wrapped in parentheses unless its right side is a
            // NullExpression, so a > b becomes (a > b) while a == null becomes a IS NULL.
            var shouldWrapInParens = node.Right.NodeType == ExpressionType.Extension && node.Right is NullExpression ? false
                : true;

            if (shouldWrapInParens)
                b.Append('(');
            Visit(node.Left);

            switch (node.NodeType)
            {
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                    b.Append(" AND ");
                    break;
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    b.Append(" OR ");
                    break;
                case ExpressionType.Equal:
                    // Equality against a NullExpression on the right becomes IS, because = NULL
                    // never matches in SQL. A NullExpression on the left side still gets =.
                    if (node.Right.NodeType == ExpressionType.Extension && node.Right is NullExpression)
                        b.Append(" IS ");
                    else
                        b.Append(" = ");
                    break;
                case ExpressionType.NotEqual:
                    if (node.Right.NodeType == ExpressionType.Extension && node.Right is NullExpression)
                        b.Append(" IS NOT ");
                    else
                        b.Append(" != ");
                    break;
                case ExpressionType.LessThan:
                    b.Append(" < ");
                    break;
                case ExpressionType.LessThanOrEqual:
                    b.Append(" <= ");
                    break;
                case ExpressionType.GreaterThan:
                    b.Append(" > ");
                    break;
                case ExpressionType.GreaterThanOrEqual:
                    b.Append(" >= ");
                    break;
                default:
                    throw new NotSupportedException($"Unexpected binary expression: {node}");
            }
            Visit(node.Right);
            if (shouldWrapInParens)
                b.Append(')');

            return node;
        }

        protected override Expression VisitConstant(ConstantExpression node)
        {
            // QueryTranslator turns null constants into NullExpression nodes, so a raw null here
            // is rejected. Any other value is appended as its string form, without quotes.
            if (node.Value == null)
                throw new NotSupportedException($"Unexpected NULL constant expression: {node}");

            b.Append(node.Value);
            return node;
        }

        protected internal override Expression VisitSelect(SelectExpression node)
        {
            // An alias makes this a nested query: the whole statement is wrapped in parentheses
            // and followed by the alias, as in (SELECT ... FROM ...) B.
            if (node.Alias != null)
                b.Append('(');
            b.Append("SELECT ");
            for (var i = 0; i < node.Columns.Count; i++)
            {
                if (i > 0)
                    b.Append(", ");
                VisitColumnProjection(node.Columns[i]);
            }
            b.Append(" FROM ");
            Visit(node.Table);

            // Clauses are written in the fixed order WHERE, ORDER BY, LIMIT, OFFSET, each one only
            // when it is present, whatever order the query methods were called in.
            if (node.Where != null)
            {
                b.Append(" WHERE ");
                Visit(node.Where);
            }

            if (node.OrderBy != null && node.OrderBy.Count > 0)
            {
                b.Append(" ORDER BY ");
                for (var i = 0; i < node.OrderBy.Count; i++)
                {
                    if (i > 0)
                        b.Append(", ");
                    VisitOrderByTerm(node.OrderBy[i]);
                }
            }

            if (node.Limit != null)
            {
                b.Append(" LIMIT ");
                Visit(node.Limit);
            }

            if (node.Offset != null)
            {
                b.Append(" OFFSET ");
                Visit(node.Offset);
            }

            if (node.Alias != null)
                b.Append(") ").Append(node.Alias);

            return node;
        }

        protected internal override Expression VisitColumnProjection(ColumnProjectionExpression node)
        {
            // Table and column are joined as Table.Name before quoting, so the backend receives
            // the qualified name as one string.
            if (node.TableName != null)
                b.Append(backend.QuoteColumnName($"{node.TableName}.{node.Name}"));
            else
                b.Append(backend.QuoteColumnName(node.Name));

            if (node.Alias != null)
                b.Append(" AS ").Append(node.Alias);

            return node;
        }

        protected internal override Expression VisitColumnReference(ColumnReferenceExpression node)
        {
            if (node.TableName != null)
                b.Append(backend.QuoteColumnName($"{node.TableName}.{node.Name}"));
            else
                b.Append(backend.QuoteColumnName(node.Name));

            return node;
        }

        protected internal override Expression VisitOrderByTerm(OrderByTermExpression node)
        {
            // Writes the column the same way as in predicates and then the direction text, giving
            // the quoted A.Name followed by ASC.
            VisitColumnReference(node.Column);
            b.Append(' ').Append(node.Direction);

            return node;
        }

        protected internal override Expression VisitTable(TableExpression node)
        {
            // The quoted text is built as NameSpace.Name, with the namespace first and the name
            // second.
            if (node.NameSpace != null)
                b.Append(backend.QuoteTableName($"{node.NameSpace}.{node.Name}"));
            else
                b.Append(backend.QuoteTableName(node.Name));

            // The alias is quoted with the table-name quoting and follows the table after a single
            // space.
            if (node.Alias != null)
                b.Append(' ').Append(backend.QuoteTableName(node.Alias));

            return node;
        }

        protected internal override Expression VisitBackendParameter(BackendParameterExpression node)
        {
            // Constants that IsNumericConstant accepts are written inline and are not added to the
            // parameter list. Everything else is written as {Index}, such as {2}, and recorded so
            // the caller can bind it.
            if (node.IsConstant && node.IsNumericConstant())
            {
                b.Append(node.Value);
            }
            else
            {
                b.Append('{').Append(node.Index).Append('}');
                parameters.Add(node);
            }

            return node;
        }

        protected internal override Expression VisitNull(NullExpression node)
        {
            b.Append("NULL");
            return node;
        }
    }

    /// <summary>
    /// Carries the result of one translation: the visited tree, an array of the parameters to bind,
    /// and the SQL text with its {n} placeholders.
    /// </summary>
    public struct BackendTranslateResult
    {
        public BackendTranslateResult(Expression expression, IReadOnlyList<BackendParameterExpression> parameters, string commandText)
        {
            Expression = expression;
            Parameters = parameters;
            CommandText = commandText;
        }

        public Expression Expression { get; }
        public IReadOnlyList<BackendParameterExpression> Parameters { get; }
        public string CommandText { get; }

        public override string ToString() => $"[BackendTranslateResult Parameters={Parameters?.Count}, SQL: {CommandText}]";
    }
}
