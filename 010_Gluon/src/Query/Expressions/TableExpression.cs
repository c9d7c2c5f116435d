using System;
using System.Linq.Expressions;

namespace Gluon.Query.Expressions
{
    /// <summary>
    /// A db table expression.
    /// </summary>
    public class TableExpression : TableBaseExpression
    {
        /// <summary>
        /// Instantiates a new <see cref="TableExpression"/>.
        /// </summary>
        /// <param name="name">The table name.</param>
        /// <param name="nameSpace">The table namespace.</param>
        /// <param name="alias">The table alias.</param>
        internal TableExpression(string name, string nameSpace, string alias)
            : base(alias)
        {
            // NameSpace and alias are optional, but a table always needs a name.
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            Name = name;
            NameSpace = nameSpace;
        }


        /// <summary>
        /// Gets the table name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the table namespace.
        /// </summary>
        public string NameSpace { get; }


        /// <inheritdoc/>
        protected override Expression Accept(ExpressionVisitor visitor)
        {
            if (visitor is SqlExpressionVisitor v)
                return v.VisitTable(this);
            else
                return base.Accept(visitor);
        }


        /// <inheritdoc/>
        public override string ToString()
        {
            // Strings concatenated with null become empty, so namespace "dbo", name "Users" and no
            // alias give "dbo.Users", and alias "u" adds " AS u".
            var s1 = NameSpace != null ? NameSpace + "." : null;
            var s3 = Alias != null ? " AS " + Alias : null;
            return s1 + Name + s3;
        }
    }
}
