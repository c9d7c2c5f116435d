/*
 * Defines two kinds of column node for the SQL tree. Projections appear in a SELECT list and can
 * carry an output alias. References are used inside predicates and ordering and carry the CLR type
 * of the mapped member. Both kinds require a column name and a table name, and both route SQL
 * visitors to their own callbacks while other visitors take the default extension path.
 */
using System;
using System.Linq.Expressions;

namespace Gluon.Query.Expressions
{
    public abstract class ColumnBaseExpression : Expression
    {
        public sealed override ExpressionType NodeType => ExpressionType.Extension;
    }

    public class ColumnProjectionExpression : ColumnBaseExpression
    {
        internal ColumnProjectionExpression(string name, string tableName, string alias)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            TableName = tableName ?? throw new ArgumentNullException(nameof(tableName));
            Alias = alias;
        }

        public string Name { get; }
        public string TableName { get; }
        public string Alias { get; }

        protected override Expression Accept(ExpressionVisitor visitor)
        {
            if (visitor is SqlExpressionVisitor sqlVisitor)
                return sqlVisitor.VisitColumnProjection(this);

            return base.Accept(visitor);
        }

        public override string ToString()
        {
            // A null alias adds nothing, so column Id of table A prints as A.Id, and with alias X
            // it prints as A.Id AS X.
            var aliasPart = Alias != null ? " AS " + Alias : null;
            return TableName + "." + Name + aliasPart;
        }
    }

    public class ColumnReferenceExpression : ColumnBaseExpression
    {
        internal ColumnReferenceExpression(string name, string tableName, Type type)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            TableName = tableName ?? throw new ArgumentNullException(nameof(tableName));
            // The type is stored as given and is not checked; comparisons and order terms built on
            // this column report it as their type.
            Type = type;
        }

        public sealed override Type Type { get; }
        public string Name { get; }
        public string TableName { get; }

        protected override Expression Accept(ExpressionVisitor visitor)
        {
            if (visitor is SqlExpressionVisitor sqlVisitor)
                return sqlVisitor.VisitColumnReference(this);

            return base.Accept(visitor);
        }

        public override string ToString()
        {
            return TableName + "." + Name;
        }
    }
}
